/*
 * Runs a TFS provider from the console. The five arguments become provider settings, and Main logs
 * in and prepares the working directory. It then reads one command per line from standard input
 * until input ends or a line reads "quit". Run splits each line into words, takes an optional
 * trailing "-m comment", turns the arguments into full local paths and a provider folder, and
 * calls the provider method the command names. Commit turns the comment, or else a prompt, into
 * action options, and Print writes each returned revision info as one line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Quest.VersionControl.Common;
using Quest.VersionControl.TFS.V11;

namespace TFSHost
{
	/// <summary>
	/// A short console host: it does the host program's part for the provider (settings, the
	/// calls behind each command, printing the results). Usage:
	/// TFSHost server user password root-server-folder working-directory
	/// then one command a line on standard input, as the README lists them.
	/// </summary>
	static class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			// Exit code 2 marks wrong usage, kept apart from 1, which reports a failed login or
			// setup.
			if (args.Length != 5)
			{
				Console.Error.WriteLine("usage: TFSHost <server> <user> <password> <root server folder> <working directory>");
				return 2;
			}
			// The working directory is made absolute against the current directory, so later path
			// comparisons see full paths.
			var settings = new ProviderSetting
			{
				Server = args[0],
				Username = args[1],
				Password = args[2],
				RootFolder = args[3],
				WorkingDirectory = Path.GetFullPath(args[4])
			};
			IVersionControlProvider provider = new TFSProvider();
			try
			{
				provider.Login(settings);
				// Login comes first, and the directory must exist before the provider initializes
				// it as its working directory.
				Directory.CreateDirectory(settings.WorkingDirectory);
				provider.InitializeWorkingDirectory(settings);
			}
			catch (Exception e) when (e is VersionControlException || e is OperationCanceledException)
			{
				Console.WriteLine("error: " + e.Message);
				return 1;
			}
			Console.WriteLine("logged in to {0} as {1}, {2} in {3}", settings.Server, settings.Username, settings.RootFolder, settings.WorkingDirectory);

			string line;
			while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
			{
				try
				{
					Run(provider, settings, line);
				}
				catch (Exception e) when (e is VersionControlException || e is OperationCanceledException
					|| e is Microsoft.TeamFoundation.VersionControl.Client.VersionControlException)
				{
					Console.WriteLine("error: " + e.Message);
				}
			}
			provider.Logoff();
			return 0;
		}

		static void Run(IVersionControlProvider provider, IProviderSetting settings, string line)
		{
			// A quoted run becomes one word without its quotes, else each run of non-spaces is a
			// word: add "my file.txt" b.txt gives add, my file.txt, b.txt.
			List<string> words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
				.Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
			if (words.Count == 0)
			{
				return;
			}
			// "-m comment" at the end runs the command without its prompt, as a host with
			// prompts turned off does.
			string comment = null;
			int mark = words.IndexOf("-m");
			// The comment is taken only when -m is second to last and not the command itself:
			// checkin a.txt -m "fix" leaves checkin, a.txt with comment fix; an -m elsewhere stays
			// an argument.
			if (mark > 0 && mark == words.Count - 2)
			{
				comment = words[mark + 1];
				words.RemoveRange(mark, 2);
			}
			string command = words[0];
			List<string> args = words.Skip(1).ToList();
			string arg = args.FirstOrDefault();
			// Every argument becomes a full path, but only the file commands use this list; the
			// others read arg as given.
			List<string> files = args.Select(Path.GetFullPath).ToList();
			// The folder comes from the directory of the first argument, and stays null when there
			// is none.
			string folder = files.Count > 0 ? provider.GetFolder(settings, Path.GetDirectoryName(files[0])) : null;

			switch (command)
			{
				case "folders":
					// Names are listed relative to arg, so each is joined back onto it before
					// printing.
					foreach (string name in provider.GetFolderList(arg))
					{
						Console.WriteLine(provider.CombineFolderPaths(arg, name, settings));
					}
					break;
				case "files":
					provider.GetFileList(arg).ForEach(Console.WriteLine);
					break;
				case "exists":
					provider.ClearCache(arg, null);
					Console.WriteLine("folder: {0}, file: {1}", provider.FolderExists(arg), provider.FileExists(arg));
					break;
				case "mkdir":
					Print(provider.NewFolder(arg, settings));
					break;
				case "add":
					Print(provider.Add(folder, files, Commit(provider, "Add", files, comment)));
					break;
				case "checkout":
					IActionOptions checkOut = provider.CheckOutPrompt("Check out", string.Join(", ", files), comment, comment != null, false);
					Print(provider.CheckOut(folder, files, null, checkOut));
					break;
				case "checkin":
					Print(provider.CheckIn(folder, files, Commit(provider, "Check in", files, comment)));
					break;
				case "undo":
					Print(provider.UndoCheckOut(folder, files));
					break;
				case "delete":
					Print(provider.Delete(folder, files, Commit(provider, "Delete", files, comment)));
					break;
				case "rmdir":
					Print(provider.Delete(arg, null, Commit(provider, "Delete", new List<string> { arg }, comment)));
					break;
				case "submit":
					// Each submit argument starts with +, ~ or - for added, modified or deleted,
					// as in submit +new.txt ~a.txt -old.txt; arguments without a mark are left
					// out.
					List<string> added = Marked(args, '+'), modified = Marked(args, '~'), deleted = Marked(args, '-');
					IActionOptions submit = Commit(provider, "Submit", added.Concat(modified).Concat(deleted).ToList(), comment);
					// The folder is taken again from the unmarked paths, adds first; First()
					// throws when no argument is marked.
					folder = provider.GetFolder(settings, Path.GetDirectoryName(added.Concat(modified).Concat(deleted).First()));
					Print(provider.SubmitChanges(folder, added, modified, deleted, submit));
					break;
				case "get":
					// Without -m the get prompt is shown, but its answer is not used.
					if (comment == null)
					{
						provider.GetLatestPrompt("Get", Items(files.Take(1)));
					}
					// The optional second argument is the revision, the optional third a target
					// path: get a.txt 5 out.txt.
					IRevisionInfo revision = args.Count > 1 ? new RevisionInfo { Revision = args[1] } : null;
					Print(provider.GetRevision(folder, files[0], args.Count > 2 ? files[2] : null, revision));
					break;
				case "update":
					// An argument starting with $/ is a server folder; anything else is treated as
					// local files.
					if (arg.StartsWith("$/"))
					{
						provider.UpdateFolder(arg, null);
					}
					else
					{
						provider.UpdateFiles(folder, files);
					}
					Console.WriteLine("updated");
					break;
				case "history":
					Print(arg.StartsWith("$/")
						? provider.GetHistory(arg, new List<string> { null }, -1)
						: provider.GetHistory(folder, files, -1));
					break;
				case "status":
					Print(provider.GetStatus(arg));
					break;
				case "changeset":
					Print(provider.GetRevisionItems(settings.WorkingDirectory, arg));
					break;
				case "validate":
					provider.ValidateServer(settings);
					provider.ValidateWorkingDirectory(settings);
					Console.WriteLine("server and working directory are valid");
					break;
				case "properties":
					if (provider.HasProperties)
					{
						provider.SetupProperties(null, settings, true, false);
						Console.WriteLine("workspace: " + ((TFSProperties)settings.CustomSettings).WorkspaceName);
					}
					break;
				case "current":
					Console.WriteLine("{0} -> {1}", provider.CurrentFolder, provider.GetWorkingFolder(provider.CurrentFolder, settings));
					break;
				default:
					Console.WriteLine("unknown command: " + command);
					break;
			}
		}

		static IActionOptions Commit(IVersionControlProvider provider, string caption, List<string> files, string comment)
		{
			// A given comment skips the commit prompt entirely.
			return comment != null ? new ActionOptions(comment) : provider.CommitPrompt(caption, Items(files));
		}

		static ICollection<ICommitItemInfo> Items(IEnumerable<string> files)
		{
			return files.Select(f => (ICommitItemInfo)new CommitItemInfo(f)).ToList();
		}

		/// <summary>The full paths of the submit arguments that start with the given mark.</summary>
		static List<string> Marked(List<string> args, char mark)
		{
			return args.Where(a => a[0] == mark).Select(a => Path.GetFullPath(a.Substring(1))).ToList();
		}

		static void Print(IEnumerable<IRevisionInfo> infos)
		{
			// A null result prints (none), while an empty one prints nothing.
			if (infos == null)
			{
				Console.WriteLine("(none)");
				return;
			}
			foreach (IRevisionInfo info in infos)
			{
				Print(info);
			}
		}

		static void Print(IRevisionInfo r)
		{
			// string.Join writes a null field as an empty string, so the separators stay in place.
			Console.WriteLine(string.Join(" | ", r.Success ? "ok" : "failed", r.Status, r.Revision, r.Name, r.Folder, r.Locker, r.Message));
		}
	}
}
