/*
 * Checks the rules and error paths under the jobs: refused logins, completion of a bare host name,
 * path joining, check-outs blocked by another user or made on unknown files, merging on check-in,
 * older revisions, deleting and creating folders, and how the check-in dialog handles work items.
 * Each theory row or fact builds its own settings or Session. Where a result is reported on
 * standard output or standard error, the fact swaps Console's writer for a StringWriter and
 * restores it in a finally block, so a failed call does not leave the stream redirected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Quest.VersionControl.Common;
using Quest.VersionControl.TFS.V11;
using Xunit;

namespace Tests
{
	/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
	public class RuleTests
	{
		/// <summary>
		/// Each row gives server, password, workspace and the expected start of the message. The
		/// rows cover an empty server, an old server and an unreachable one (both reported as an
		/// incompatible client), a wrong password, and a workspace that lives on another computer.
		/// </summary>
		[Theory]
		[InlineData("", "alice-pw", "login-empty", "No server specified")]
		[InlineData("http://oldtfs:8080/", "alice-pw", "login-old", "Currently installed version of TFS client is incompatible")]
		[InlineData("http://nowhere:8080/", "alice-pw", "login-none", "Currently installed version of TFS client is incompatible")]
		[InlineData(Session.Url, "wrong", "login-pw", "The user name or password of DEV\\alice was refused")]
		[InlineData(Session.Url, "alice-pw", "LAPTOP", "The workspace \"LAPTOP\" does not reside on this computer but on LAPTOP")]
		public void Login_Refuses(string server, string password, string workspace, string message)
		{
			var settings = new ProviderSetting { Server = server, Username = "DEV\\alice", Password = password, CustomSettings = new TFSProperties { WorkspaceName = workspace } };
			var e = Assert.Throws<VersionControlException>(() => new TFSProvider().Login(settings));
			Assert.StartsWith(message, e.Message);
		}

		[Fact]
		public void Login_MakesAUrlOfABareHostName()
		{
			// A bare host name goes in; after login the settings must hold the full Session.Url.
			var settings = new ProviderSetting { Server = "localhost", Username = "DEV\\alice", Password = "alice-pw", CustomSettings = new TFSProperties { WorkspaceName = "login-host" } };
			new TFSProvider().Login(settings);
			Assert.Equal(Session.Url, settings.Server);
		}

		[Fact]
		public void CheckOut_ReportsAFileThatAnotherUserHasCheckedOut()
		{
			using (var s = new Session("shared"))
			{
				string file = s.Add("a.txt")[0];
				// Bob opens the same session name and directory, so both users work on one file;
				// bob checks out first, and the second check-out must fail and name him.
				using (var bob = new Session("shared", "DEV\\bob", "bob-pw", s.Dir))
				{
					Assert.True(bob.Provider.CheckOut(bob.Folder, new List<string> { file }, null, null)[0].Success);
					IRevisionInfo info = s.Provider.CheckOut(s.Folder, new List<string> { file }, null, null)[0];
					Assert.False(info.Success);
					Assert.Equal("File already checked out by the user DEV\\bob.", info.Message);
				}
			}
		}

		[Fact]
		public void CheckOut_OfAFileTheServerDoesNotHoldFailsWithTheServersWarningInTheOutput()
		{
			using (var s = new Session("nofile"))
			{
				string file = s.Add("a.txt")[0];
				// The server's warning is expected on standard output as title, colon, message,
				// the form in which Util.SendOutput writes.
				var output = new StringWriter();
				TextWriter stdout = Console.Out;
				Console.SetOut(output);
				List<IRevisionInfo> results;
				try
				{
					results = s.Provider.CheckOut(s.Folder, new List<string> { file, s.Path("none.txt") }, null, null);
				}
				finally
				{
					Console.SetOut(stdout);
				}
				// One known and one unknown path go in a single call: the first succeeds, and the
				// second gets its own failed result.
				Assert.True(results[0].Success);
				IRevisionInfo info = results[1];
				Assert.False(info.Success);
				Assert.Equal("Failed to check out", info.Message);
				Assert.Contains("Team Foundation Server Provider: The file " + s.Path("none.txt") + " is not under version control.", output.ToString());
			}
		}

		[Fact]
		public void CheckIn_ResolvesAConflictByMergeAndRetries()
		{
			using (var s = new Session("merge"))
			using (var bob = new Session("merge-bob", "DEV\\bob", "bob-pw"))
			{
				string file = s.Add("a.txt")[0], bobs = bob.Local(s.Folder + "/a.txt");
				// Three lines leave room for edits on separate lines and on the same line.
				s.Edit(file, "one\ntwo\nthree\n");
				bob.Provider.UpdateFolder(s.Folder, null);
				// Different lines: both changes are kept; the same line: yours stays.
				foreach (string[] edits in new[] { new[] { "ONE\ntwo\nthree\n", "one\ntwo\nTHREE\n", "ONE\ntwo\nTHREE\n" }, new[] { "ONE\nbob\nTHREE\n", "ONE\nalice\nTHREE\n", "ONE\nalice\nTHREE\n" } })
				{
					// In each round this session checks out, bob checks in his edit, and then this
					// session checks in over it. In round one bob changes line one and this side
					// line three, giving ONE/two/THREE. In round two both change line two, and
					// "alice" wins over "bob".
					s.Provider.CheckOut(s.Folder, new List<string> { file }, null, null);
					bob.Edit(bobs, edits[0]);
					File.WriteAllText(file, edits[1]);
					Assert.True(s.Provider.CheckIn(s.Folder, new List<string> { file }, new ActionOptions("merged"))[0].Success);
					Assert.Equal(edits[2], File.ReadAllText(file));
					// Bob's fetch must match the merged result that was checked in.
					bob.Provider.UpdateFolder(s.Folder, null);
					Assert.Equal(edits[2], File.ReadAllText(bobs));
				}
				// Newest first: each round adds bob's edit and then the merge, and under them lie
				// the first edit and the add, six entries in all.
				Assert.Equal(new[] { "merged", "edited", "merged", "edited", "edited", "added" }, s.Provider.GetHistory(s.Folder, new List<string> { file }, -1).Select(r => r.Message));
			}
		}

		[Theory]
		[InlineData("$/A/", "/b", "$/A/b")]
		[InlineData("$/A", "b", "$/A/b")]
		[InlineData("$/A/", "b", "$/A/b")]
		[InlineData("", "b", "b")]
		[InlineData("$/A", null, "$/A")]
		public void CombineFolderPaths_JoinsWithOneSlash(string root, string append, string combined)
		{
			// One slash joins the parts, so "$/A/" with "/b" gives "$/A/b"; an empty root gives
			// the part alone, and a null part leaves the root unchanged.
			Assert.Equal(combined, new TFSProvider().CombineFolderPaths(root, append, null));
		}

		[Fact]
		public void GetRevision_WritesAnOlderRevisionToAnotherFileOrSaysItIsNotFound()
		{
			using (var s = new Session("older"))
			{
				string file = s.Add("a.txt")[0];
				// The changeset of the add is kept as the older revision before the second edit.
				string first = s.Latest().ToString();
				s.Edit(file, "two");
				// The older revision goes to old.txt, while the working file keeps "two".
				IRevisionInfo info = s.Provider.GetRevision(s.Folder, file, s.Path("old.txt"), new RevisionInfo { Revision = first });
				Assert.True(info.Success);
				Assert.Equal(first, info.Revision);
				Assert.Equal("a.txt", File.ReadAllText(s.Path("old.txt")));
				Assert.Equal("two", File.ReadAllText(file));

				// Revision 1 is not among this file's changesets; the message shows it with a C
				// prefix.
				IRevisionInfo none = s.Provider.GetRevision(s.Folder, file, s.Path("old.txt"), new RevisionInfo { Revision = "1" });
				Assert.False(none.Success);
				Assert.Equal("Revision C1 not found for file " + file, none.Message);
			}
		}

		[Fact]
		public void Delete_OfAWholeFolder()
		{
			using (var s = new Session("rmdir"))
			{
				s.Add("a.txt", "b.txt");
				// A null file list deletes the folder itself, gives one result and removes the
				// local directory.
				IRevisionInfo info = s.Provider.Delete(s.Folder, null, new ActionOptions("gone")).Single();
				Assert.True(info.Success);
				Assert.Equal("Deleted folder " + s.Folder, info.Message);
				Assert.False(Directory.Exists(s.Dir));
				Assert.False(s.Provider.FolderExists(s.Folder));
			}
		}

		[Fact]
		public void NewFolder_RefusesATeamProjectRoot()
		{
			using (var s = new Session("root"))
			{
				// $/Marketing sits directly under $/, at team-project level, so it must be refused
				// and not created.
				IRevisionInfo info = s.Provider.NewFolder("$/Marketing", s.Settings);
				Assert.False(info.Success);
				Assert.StartsWith("Unable to create version control folder \"$/Marketing\".", info.Message);
				Assert.False(s.Provider.FolderExists("$/Marketing"));
			}
		}

		[Fact]
		public void CheckInDialog_PicksTheProjectListsTheQueryGivesTheNextStateAndResetsOnCancel()
		{
			using (var s = new Session("dialog"))
			{
				string project = null, typed = null;
				string[] listed = null;
				WorkItem item = null;
				Dialogs.When("CheckInDialog", form =>
				{
					// The project box must start on Sales, the project of the session's folder.
					project = form.Find<ComboBox>("cbeProjects").Text;
					form.Choose("cbeQueries", "All Work Items");
					// Each entry ends in a bracketed part, as in "Login page typo [id: 4]"; the
					// check cuts each entry at " [" and expects three titles in query order.
					listed = form.Find<ComboBox>("cbeWorkItems").Items.Cast<object>().Select(i => i.ToString()).ToArray();
					form.Choose("cbeWorkItems", "Add region column");
					// An action that the list doesn't hold is typed.
					form.Find<ComboBox>("cbeActions").Items.Clear();
					form.Find<ComboBox>("cbeActions").Text = "Microsoft.VSTS.Actions.Checkin";
					// The typed check-in action must show Closed as the next state.
					typed = form.Find<TextBox>("teNextState").Text;
					object chosen = form.Find<ComboBox>("cbeWorkItems").SelectedItem;
					// The selected entry's Item field holds the WorkItem; its State is changed
					// before Cancel, so the test can check that cancelling leaves it Active and
					// not dirty.
					item = (WorkItem)chosen.GetType().GetField("Item").GetValue(chosen);
					item.State = "Closed";
					form.Press("sbtnCancel");
				});
				// Cancel must make CommitPrompt throw OperationCanceledException, as cancelling
				// the GetLatest and CheckOut dialogs does.
				Assert.Throws<OperationCanceledException>(() => s.Provider.CommitPrompt("Check in", new List<ICommitItemInfo>()));
				Assert.Equal("Sales", project);
				Assert.Equal(new[] { "Totals are rounded wrong", "Add region column", "Old report crash" }, listed.Select(i => i.Substring(0, i.IndexOf(" ["))));
				Assert.Equal("Closed", typed);
				Assert.Equal("Active", item.State);
				Assert.False(item.IsDirty);
			}
		}

		[Fact]
		public void CheckIn_StandsWhenTheServerRefusesTheWorkItemSave()
		{
			using (var s = new Session("refused"))
			{
				string file = s.Add("a.txt")[0];
				Dialogs.When("CheckInDialog", form =>
				{
					form.Choose("cbeProjects", "Web");
					form.Choose("cbeQueries", "All Work Items");
					form.Choose("cbeWorkItems", "Login page typo");
					form.Choose("cbeActions", "Microsoft.VSTS.Actions.Checkin");
					// Somebody else resolves and closes the work item meanwhile.
					WorkItem other = s.WorkItem(4);
					other.State = "Resolved";
					other.Save();
					other.State = "Closed";
					other.Save();
					form.Press("sbtnOK");
				});
				IActionOptions options = s.Provider.CommitPrompt("Check in", new List<ICommitItemInfo>());
				var errors = new StringWriter();
				TextWriter stderr = Console.Error;
				Console.SetError(errors);
				try
				{
					s.Provider.CheckOut(s.Folder, new List<string> { file }, null, null);
					File.WriteAllText(file, "linked");
					// The check-in must still succeed and leave the file read-only, while the
					// failed work-item save is reported on standard error, where
					// Util.HandleException writes.
					Assert.True(s.Provider.CheckIn(s.Folder, new List<string> { file }, options)[0].Success);
				}
				finally
				{
					Console.SetError(stderr);
				}
				Assert.StartsWith("Save failed for work item Login page typo [id: 4]", errors.ToString());
				Assert.Equal("linked", File.ReadAllText(file));
				Assert.True(new FileInfo(file).IsReadOnly);
			}
		}
	}
}
