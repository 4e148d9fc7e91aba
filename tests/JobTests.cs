/*
 * Runs each provider job once against the server at Session.Url, one xUnit fact per job. Most
 * facts open a Session in a using block and work through its Provider, Settings and Folder, plus
 * helpers that add, edit and locate files. Where a call shows a dialog, the fact first registers a
 * handler with Dialogs.When under the dialog's form name. The handler finds controls by name,
 * fills them and presses a button. Results are checked through the provider's own queries, the
 * files on disk and their read-only flags.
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
	/// <summary>One test a job of the provider, through TFSProvider as the example host joins it.</summary>
	public class JobTests
	{
		[Fact]
		public void Connect_FirstLoginAsksForTheWorkspaceThenFindsIt()
		{
			// No CustomSettings is given, so this first login has no workspace name; the
			// PropertiesDialog handler below supplies one.
			var settings = new ProviderSetting { Server = Session.Url, Username = "DEV\\alice", Password = "alice-pw" };
			var provider = new TFSProvider();
			Dialogs.When("PropertiesDialog", form =>
			{
				form.Find<ComboBox>("cbeWorkspace").Text = "connect-alice";
				form.Press("sbtnOK");
			});
			provider.Login(settings);
			// Login is expected to have stored the typed name in a TFSProperties object in
			// CustomSettings, and the second login reuses that object.
			Assert.Equal("connect-alice", ((TFSProperties)settings.CustomSettings).WorkspaceName);
			// A GUID-named folder under the temp path keeps each run's mapping apart from earlier
			// runs.
			string dir = Path.Combine(Path.GetTempPath(), "tfs-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			provider.SetVCFolderWorkingFolder("$/Web", dir, settings);
			provider.Logoff();

			// The second provider gets the same settings, which now hold the workspace name, and
			// no dialog handler is set for it; the folder mapped above must become its current
			// folder.
			var again = new TFSProvider();
			again.Login(settings);
			Assert.Equal("$/Web", again.CurrentFolder);
			again.Logoff();
		}

		[Fact]
		public void ValidateServer_AcceptsTheSettingsAndRefusesAWrongPassword()
		{
			using (var s = new Session("validate"))
			{
				// The unchanged settings must pass without an exception.
				s.Provider.ValidateServer(s.Settings);
				s.Settings.Password = "wrong";
				// Only the password changes, so the refusal comes from the credentials; the
				// message names the server URL.
				var e = Assert.Throws<VersionControlException>(() => s.Provider.ValidateServer(s.Settings));
				Assert.Equal("Unable to validate server " + Session.Url, e.Message);
			}
		}

		[Fact]
		public void SetupProperties_ListsTheWorkspacesAndStoresTheChosenName()
		{
			using (var s = new Session("props"))
			{
				string[] listed = null;
				bool keptOpen = false;
				// The handler first presses OK with an empty workspace name, then, in the nested
				// handler, checks that the same form is still open and presses OK with a new name.
				Dialogs.When("PropertiesDialog", form =>
				{
					var box = form.Find<ComboBox>("cbeWorkspace");
					listed = box.Items.Cast<object>().Select(o => o.ToString()).ToArray();
					box.Text = "";
					form.Press("sbtnOK");
					// A closing dialog is seen only in a later tick.
					Dialogs.When("PropertiesDialog", again =>
					{
						// Reference equality shows that OK with an empty name did not close the
						// dialog.
						keptOpen = again == form;
						box.Text = "props-renamed";
						again.Press("sbtnOK");
					});
				});
				s.Provider.SetupProperties(null, s.Settings, true, false);
				// The list must include props-alice, and the stored name must be the one given on
				// the second OK.
				Assert.Contains("props-alice", listed);
				Assert.True(keptOpen);
				Assert.Equal("props-renamed", ((TFSProperties)s.Settings.CustomSettings).WorkspaceName);
			}
		}

		[Fact]
		public void WorkingDirectory_IsMappedFetchedAndValidated()
		{
			using (var s = new Session("workdir"))
			{
				// Files from Add hold their own name as content, so the other workspace must read
				// back "a.txt".
				s.Add("a.txt");
				// A second session with its own workspace fetches what the first one checked in.
				using (var other = new Session("workdir-other"))
				{
					Assert.Equal("a.txt", File.ReadAllText(other.Local(s.Folder + "/a.txt")));
					Assert.Equal("$/Sales", other.Provider.CurrentFolder);
					// GetFolder maps the local directory of the fetched file back to its server
					// folder.
					Assert.Equal(s.Folder, other.Provider.GetFolder(other.Settings, Path.GetDirectoryName(other.Local(s.Folder + "/a.txt"))));
					Assert.Equal(other.Settings.WorkingDirectory, other.Provider.GetWorkingFolder("$/Sales", other.Settings));
					other.Provider.ValidateWorkingDirectory(other.Settings);
					// Pointing the second workspace at the first one's working directory must make
					// validation fail.
					other.Settings.WorkingDirectory = s.Settings.WorkingDirectory;
					Assert.Throws<VersionControlException>(() => other.Provider.ValidateWorkingDirectory(other.Settings));
				}
			}
		}

		[Fact]
		public void Browse_ListsFoldersAndFilesAndTellsWhatExistsUntilTheCacheIsCleared()
		{
			using (var s = new Session("browse"))
			{
				List<string> files = s.Add("a.txt", "b.txt");
				s.Provider.NewFolder(s.Folder + "/sub", s.Settings);
				// The new subfolder is the only folder listed; the files are sorted before
				// comparing, so the provider's order does not matter.
				Assert.Equal(new[] { "sub" }, s.Provider.GetFolderList(s.Folder));
				Assert.Equal(files, s.Provider.GetFileList(s.Folder).OrderBy(f => f));
				Assert.True(s.Provider.FolderExists(s.Folder + "/sub"));
				Assert.False(s.Provider.FolderExists(s.Folder + "/none"));
				Assert.True(s.Provider.FileExists(s.Folder + "/a.txt"));
				Assert.False(s.Provider.FileExists(s.Folder + "/none.txt"));
				// none.txt reaches the server after FileExists has already answered false for it;
				// the answer stays false until ClearCache is called for the folder.
				s.Add("none.txt");
				Assert.False(s.Provider.FileExists(s.Folder + "/none.txt"));
				s.Provider.ClearCache(s.Folder, null);
				Assert.True(s.Provider.FileExists(s.Folder + "/none.txt"));
			}
		}

		[Fact]
		public void NewFolder_AddsAndChecksInTheFolder()
		{
			using (var s = new Session("newfolder"))
			{
				IRevisionInfo info = s.Provider.NewFolder(s.Folder + "/docs", s.Settings);
				Assert.True(info.Success, info.Message);
				Assert.True(Directory.Exists(s.Path("docs")));
				// A list holding a single null asks for the folder's own history, as in the
				// History test; the first entry must be the add, whose message names the folder.
				Assert.Equal("Added folder " + s.Folder + "/docs", s.Provider.GetHistory(s.Folder + "/docs", new List<string> { null }, 1)[0].Message);
			}
		}

		[Fact]
		public void Add_ChecksTheFilesInAndKeepsThemCheckedOutWhenAsked()
		{
			using (var s = new Session("add"))
			{
				File.WriteAllText(s.Path("a.txt"), "A");
				// Without KeepCheckedOut the file ends up checked in and read-only, and its newest
				// history message is the comment that was given.
				IRevisionInfo added = s.Provider.Add(s.Folder, new List<string> { s.Path("a.txt") }, new ActionOptions("first"))[0];
				Assert.Equal(StatusType.CheckedIn, added.Status);
				Assert.True(new FileInfo(s.Path("a.txt")).IsReadOnly);
				Assert.Equal("first", s.Provider.GetHistory(s.Folder, new List<string> { s.Path("a.txt") }, -1)[0].Message);

				File.WriteAllText(s.Path("b.txt"), "B");
				// With KeepCheckedOut the same call leaves the file checked out and writable.
				IRevisionInfo kept = s.Provider.Add(s.Folder, new List<string> { s.Path("b.txt") }, new ActionOptions("second") { KeepCheckedOut = true })[0];
				Assert.Equal(StatusType.CheckedOut, kept.Status);
				Assert.False(new FileInfo(s.Path("b.txt")).IsReadOnly);
			}
		}

		[Fact]
		public void CheckOut_AfterTheCheckOutDialogMakesTheFileWritable()
		{
			using (var s = new Session("checkout"))
			{
				string file = s.Add("a.txt")[0];
				// The handler types the comment that CheckOutPrompt must return.
				Dialogs.When("CheckOutDialog", form =>
				{
					form.Find<TextBox>("meComment").Text = "fixing";
					form.Press("sbtnOK");
				});
				IActionOptions options = s.Provider.CheckOutPrompt("Check out", file, null, false, false);
				Assert.Equal("fixing", options.Comment);
				// The options from the prompt carry the comment into the check-out, which must
				// clear the read-only flag.
				IRevisionInfo info = s.Provider.CheckOut(s.Folder, new List<string> { file }, null, options)[0];
				Assert.True(info.Success);
				Assert.Equal(StatusType.CheckedOut, info.Status);
				Assert.False(new FileInfo(file).IsReadOnly);
				// No new handler is set for this call; with these flags the comment passed in must
				// come back unchanged.
				Assert.Equal("hidden", s.Provider.CheckOutPrompt("Check out", file, "hidden", true, false).Comment);
			}
		}

		[Fact]
		public void CheckIn_ThroughTheCheckInDialogResolvesAndLinksTheWorkItem()
		{
			using (var s = new Session("checkin"))
			{
				string file = s.Add("a.txt")[0];
				s.Provider.CheckOut(s.Folder, new List<string> { file }, null, null);
				File.WriteAllText(file, "changed");
				Dialogs.When("CheckInDialog", form =>
				{
					// The work item is picked through a query, the check-in action is typed, and
					// the comment is entered before OK.
					form.Choose("cbeQueries", "Active Bugs");
					form.Choose("cbeWorkItems", "Totals are rounded wrong");
					// The action is typed, not chosen from the list.
					form.Find<ComboBox>("cbeActions").Items.Clear();
					form.Find<ComboBox>("cbeActions").Text = "Microsoft.VSTS.Actions.Checkin";
					form.Find<TextBox>("meComment").Text = "fixed rounding";
					form.Press("sbtnOK");
				});
				IActionOptions options = s.Provider.CommitPrompt("Check in", new List<ICommitItemInfo> { new CommitItemInfo(file) });
				// options.Data is read by reflection; its Action field must hold the typed action.
				Assert.Equal("Microsoft.VSTS.Actions.Checkin", options.Data.GetType().GetField("Action").GetValue(options.Data));
				IRevisionInfo info = s.Provider.CheckIn(s.Folder, new List<string> { file }, options)[0];
				Assert.Equal(StatusType.CheckedIn, info.Status);
				Assert.True(new FileInfo(file).IsReadOnly);

				int changeset = s.Latest();
				WorkItem item = s.WorkItem(1);
				Assert.Equal("Resolved", item.State);
				RegisteredLinkType fixedIn = s.WorkItemStore().RegisteredLinkTypes.Single(t => t.Name == "Fixed in Changeset");
				Assert.Equal(new ExternalLink(fixedIn, "vstfs:///VersionControl/Changeset/" + changeset), item.Links.Single());
				Assert.Equal("fixed rounding", s.Provider.GetHistory(s.Folder, new List<string> { file }, 1)[0].Message);
			}
		}

		[Fact]
		public void UndoCheckOut_RestoresTheCheckedInContent()
		{
			using (var s = new Session("undo"))
			{
				string file = s.Add("a.txt")[0];
				s.Provider.CheckOut(s.Folder, new List<string> { file }, null, null);
				// The scratch edit must be thrown away, restoring the checked-in content (the
				// file's name) and the read-only flag.
				File.WriteAllText(file, "scratch");
				IRevisionInfo info = s.Provider.UndoCheckOut(s.Folder, new List<string> { file })[0];
				Assert.Equal(StatusType.CheckedIn, info.Status);
				Assert.Equal("a.txt", File.ReadAllText(file));
				Assert.True(new FileInfo(file).IsReadOnly);
			}
		}

		[Fact]
		public void Delete_RemovesTheFilesLocallyAndOnTheServer()
		{
			using (var s = new Session("delete"))
			{
				List<string> files = s.Add("a.txt", "b.txt");
				// Only the first of the two files is deleted; the message names its path, and the
				// server keeps just the second file.
				IRevisionInfo info = s.Provider.Delete(s.Folder, files.Take(1).ToList(), new ActionOptions("gone"))[0];
				Assert.True(info.Success);
				Assert.Equal("Deleted file " + files[0], info.Message);
				Assert.False(File.Exists(files[0]));
				Assert.Equal(new[] { files[1] }, s.Provider.GetFileList(s.Folder));
			}
		}

		[Fact]
		public void SubmitChanges_ChecksInAddsEditsAndDeletesAsOneChangeset()
		{
			using (var s = new Session("submit"))
			{
				List<string> files = s.Add("edit.txt", "drop.txt");
				// new.txt is written but never added, and edit.txt is made writable and changed
				// without a check-out; the three lists go in as adds, edits and deletes.
				File.WriteAllText(s.Path("new.txt"), "new");
				new FileInfo(files[0]).IsReadOnly = false;
				File.WriteAllText(files[0], "edited");
				List<IRevisionInfo> results = s.Provider.SubmitChanges(s.Folder, new List<string> { s.Path("new.txt") },
					new List<string> { files[0] }, new List<string> { files[1] }, new ActionOptions("all at once"));
				Assert.All(results, r => Assert.True(r.Success, r.Message));
				// All three changes must appear in the one latest changeset, as Edited, Deleted
				// and Added in the order of the names.
				IList<IRevisionInfo> items = s.Provider.GetRevisionItems(s.Settings.WorkingDirectory, s.Latest().ToString());
				Assert.Equal(new[] { StatusType.Edited, StatusType.Deleted, StatusType.Added },
					new[] { "edit.txt", "drop.txt", "new.txt" }.Select(n => items.Single(i => i.Name == s.Folder + "/" + n).Status).ToArray());
			}
		}

		[Fact]
		public void Get_FetchesWhatOthersCheckedIn()
		{
			using (var s = new Session("get"))
			{
				List<string> files = s.Add("a.txt", "b.txt", "c.txt");
				// Bob's session checks in new content for all three files and is disposed before
				// anything is fetched here.
				using (var bob = new Session("get-bob", "DEV\\bob", "bob-pw"))
				{
					files.ForEach(f => bob.Edit(bob.Local(s.Folder + "/" + Path.GetFileName(f)), "by bob"));
				}
				// The GetLatestDialog gets OK, so the prompt returns instead of throwing
				// OperationCanceledException.
				Dialogs.When("GetLatestDialog", form => form.Press("sbtnOK"));
				s.Provider.GetLatestPrompt("Get", new List<ICommitItemInfo> { new CommitItemInfo(files[0]) });
				// With a null target and a null revision, the latest version is fetched over the
				// working file.
				IRevisionInfo info = s.Provider.GetRevision(s.Folder, files[0], null, null);
				Assert.True(info.Success, info.Message);
				Assert.Equal("by bob", File.ReadAllText(files[0]));
				// UpdateFiles brings in only the named file, so c.txt keeps its old content until
				// UpdateFolder fetches the whole folder.
				s.Provider.UpdateFiles(s.Folder, new List<string> { files[1] });
				Assert.Equal("by bob", File.ReadAllText(files[1]));
				Assert.Equal("c.txt", File.ReadAllText(files[2]));
				s.Provider.UpdateFolder(s.Folder, null);
				Assert.Equal("by bob", File.ReadAllText(files[2]));
			}
		}

		[Fact]
		public void History_ListsTheChangesetsOfAFolderAndOfAFileWithItsCheckOut()
		{
			using (var s = new Session("history"))
			{
				string file = s.Add("a.txt")[0];
				s.Edit(file, "two");
				// Folder history runs newest first, the edit and then the add, and each changeset
				// names alice in Locker.
				List<IRevisionInfo> folder = s.Provider.GetHistory(s.Folder, new List<string> { null }, -1);
				Assert.Equal(new[] { "edited", "added" }, folder.Select(r => r.Message));
				Assert.All(folder, r => Assert.Equal("DEV\\alice", r.Locker));

				s.Provider.CheckOut(s.Folder, new List<string> { file }, null, null);
				// After the check-out, the file's history must list the same changesets, with the
				// newest entry marked checked out and locked.
				List<IRevisionInfo> history = s.Provider.GetHistory(s.Folder, new List<string> { file }, -1);
				Assert.Equal(folder.Select(r => r.Revision), history.Select(r => r.Revision));
				Assert.Equal(StatusType.CheckedOut, history[0].Status);
				Assert.True(history[0].Locked);

				// A path the server does not hold must yield a single entry with that name and
				// DoesNotExist, not an error.
				IRevisionInfo missing = s.Provider.GetHistory(s.Folder, new List<string> { s.Path("none.txt") }, -1).Single();
				Assert.Equal(s.Path("none.txt"), missing.Name);
				Assert.Equal(StatusType.DoesNotExist, missing.Status);
			}
		}

		[Fact]
		public void Status_TellsWhichFilesAreOutOfDate()
		{
			using (var s = new Session("status"))
			{
				List<string> files = s.Add("a.txt", "b.txt");
				using (var bob = new Session("status-bob", "DEV\\bob", "bob-pw"))
				{
					// Only b.txt is changed, by bob, after it was fetched here.
					bob.Edit(bob.Local(s.Folder + "/b.txt"), "newer");
				}
				// The untouched file must come back as CheckedIn and the file bob changed as
				// StatusType.Latest.
				IList<IRevisionInfo> status = s.Provider.GetStatus(s.Folder);
				Assert.Equal(StatusType.CheckedIn, status.Single(r => r.Name == files[0]).Status);
				Assert.Equal(StatusType.Latest, status.Single(r => r.Name == files[1]).Status);
			}
		}

		[Fact]
		public void RevisionItems_ListTheChangesOfAChangeset()
		{
			using (var s = new Session("revitems"))
			{
				string file = s.Add("a.txt")[0];
				// The .txt filter picks the file out of the changeset made by Add; the item must
				// have the server path, Added status and the comment "added".
				IList<IRevisionInfo> items = s.Provider.GetRevisionItems(s.Settings.WorkingDirectory, s.Latest().ToString());
				IRevisionInfo item = items.Single(i => i.Name.EndsWith(".txt"));
				Assert.Equal(s.Folder + "/a.txt", item.Name);
				Assert.Equal(StatusType.Added, item.Status);
				Assert.Equal("added", item.Message);
			}
		}
	}
}
