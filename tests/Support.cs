using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Quest.VersionControl.Common;
using Quest.VersionControl.TFS.V11;

// The server's state is shared by the whole process, and dialogs are forms: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// A provider joined as the example host joins it: settings, Login against the
	/// http://localhost:8080/ server of servers.xml and InitializeWorkingDirectory, which maps
	/// $/Sales to a new temporary folder. Each session has its own workspace, and Folder / Dir is
	/// its own folder under the team project.
	/// </summary>
	sealed class Session : IDisposable
	{
		public const string Url = "http://localhost:8080/";
		public readonly TFSProvider Provider = new TFSProvider();
		public readonly ProviderSetting Settings;
		public readonly string Folder;
		public readonly string Dir;

		public Session(string name, string user = "DEV\\alice", string password = "alice-pw", string mapped = null)
		{
			string root = mapped ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tfs-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(root);
			this.Settings = new ProviderSetting
			{
				Server = Url,
				Username = user,
				Password = password,
				RootFolder = mapped == null ? "$/Sales" : "$/Sales/" + name,
				WorkingDirectory = root,
				CustomSettings = new TFSProperties { WorkspaceName = name + "-" + user.Substring(4) }
			};
			this.Provider.Login(this.Settings);
			this.Provider.InitializeWorkingDirectory(this.Settings);
			this.Folder = "$/Sales/" + name;
			this.Dir = mapped ?? System.IO.Path.Combine(root, name);
			Directory.CreateDirectory(this.Dir);
		}

		public string Path(string name)
		{
			return System.IO.Path.Combine(this.Dir, name);
		}

		/// <summary>Writes the files (each holding its own name) and adds them in one changeset.</summary>
		public List<string> Add(params string[] names)
		{
			List<string> files = names.Select(Path).ToList();
			files.ForEach(f => File.WriteAllText(f, System.IO.Path.GetFileName(f)));
			this.Provider.Add(this.Folder, files, new ActionOptions("added"));
			return files;
		}

		/// <summary>Checks the file out, writes the text into it and checks it in.</summary>
		public IRevisionInfo Edit(string file, string text)
		{
			this.Provider.CheckOut(this.Folder, new List<string> { file }, null, null);
			File.WriteAllText(file, text);
			return this.Provider.CheckIn(this.Folder, new List<string> { file }, new ActionOptions("edited"))[0];
		}

		public string Local(string serverItem)
		{
			return this.Provider.GetWorkingFolder(serverItem, this.Settings);
		}

		public WorkItemStore WorkItemStore()
		{
			return new WorkItemStore(new TeamFoundationServer(Url, new NetworkCredential("alice", "alice-pw", "DEV")));
		}

		/// <summary>The work item as the server holds it now.</summary>
		public WorkItem WorkItem(int id)
		{
			return WorkItemStore().Query("SELECT [System.Id] FROM WorkItems WHERE [System.Id] = '" + id + "'").Cast<WorkItem>().Single();
		}

		public int Latest()
		{
			return int.Parse(this.Provider.GetHistory(this.Folder, new List<string> { null }, 1)[0].Revision);
		}

		public void Dispose()
		{
			this.Provider.Logoff();
		}
	}

	/// <summary>Drives a dialog from the test: the action runs once the named form is shown.</summary>
	static class Dialogs
	{
		static Dialogs()
		{
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
		}

		public static void When(string formName, Action<Form> action)
		{
			Timer timer = new Timer { Interval = 50 };
			timer.Tick += (sender, e) =>
			{
				Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == formName && f.Visible);
				if (form != null)
				{
					timer.Dispose();
					action(form);
				}
			};
			timer.Start();
		}

		public static T Find<T>(this Form form, string name) where T : Control
		{
			return (T)form.Controls.Find(name, true).Single();
		}

		/// <summary>Chooses the first entry of the box whose text starts with the given text.</summary>
		public static void Choose(this Form form, string box, string text)
		{
			ComboBox combo = form.Find<ComboBox>(box);
			combo.SelectedIndex = combo.Items.Cast<object>().ToList().FindIndex(i => i.ToString().StartsWith(text));
		}

		public static void Press(this Form form, string button)
		{
			form.Find<Button>(button).PerformClick();
		}
	}
}
