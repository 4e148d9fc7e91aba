// Stand-in for the host program's API (Quest.VersionControl), written for this project: the
// provider interface and the settings, options and result types, holding only what the plug-in
// and the example host call. It is not the host's real library.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;

namespace Quest.VersionControl.Common
{
	/// <summary>What the host calls on a version-control provider.</summary>
	public interface IVersionControlProvider
	{
		string CurrentFolder { get; }
		void SelectServer(IProviderSetting settings, bool forceDialog);
		List<string> GetDefaultServerList(IProviderSetting settings);
		void Login(IProviderSetting settings);
		void Logoff();
		string GetWorkingFolder(string folder, IProviderSetting settings);
		string GetFolder(IProviderSetting setting, string workingDirectory);
		string FixFilename(string file, IProviderSetting settings);
		bool WorkingFolderIsMirror { get; }
		string SetVCFolderWorkingFolder(string folder, string workingPath, IProviderSetting settings);
		List<string> GetFileList(string folder);
		List<string> GetFolderList(string folder);
		IRevisionInfo GetRevision(string folder, string filename, string outFilename, IRevisionInfo revision);
		IRevisionInfo UndeleteFile(string folder, string filename);
		List<IRevisionInfo> CheckOut(string folder, List<string> files, List<IRevisionInfo> revisions, IActionOptions options);
		List<IRevisionInfo> CheckIn(string folder, List<string> files, IActionOptions options);
		List<IRevisionInfo> UndoCheckOut(string folder, List<string> files);
		List<IRevisionInfo> Add(string folder, List<string> files, IActionOptions options);
		List<IRevisionInfo> Delete(string folder, List<string> files, IActionOptions options);
		List<IRevisionInfo> SubmitChanges(string folder, List<string> addedFiles, List<string> modifiedFiles, List<string> deletedFiles, IActionOptions options);
		List<IRevisionInfo> GetHistory(string folder, List<string> files, int count);
		string CombineFolderPaths(string root, string append, IProviderSetting settings);
		IRevisionInfo NewFolder(string folder, IProviderSetting providerSetting);
		bool FolderExists(string folder);
		bool FileExists(string vcfile);
		void ClearCache(string folder, List<string> files);
		void UpdateFiles(string folder, List<string> files);
		void Commit(string folder, List<string> files);
		bool GetIsDifferent(string folder, string filename, IRevisionInfo revision, string localFile, out bool isDifferent);
		bool ChangeComment(string folder, string fileName, IRevisionInfo info, string newComment);
		IActionOptions CheckOutPrompt(string caption, string localpath, string comment, bool hideDialog, bool requireComment);
		IActionOptions CommitPrompt(string caption, ICollection<ICommitItemInfo> items);
		IActionOptions GetLatestPrompt(string caption, ICollection<ICommitItemInfo> items);
		bool HasProperties { get; }
		void SetupProperties(Form parentForm, IProviderSetting settings, bool forceDialog, bool readOnlyCriticalProperties);
		void ValidateServer(IProviderSetting settings);
		IList<IRevisionInfo> GetStatus(string folder);
		void UpdateFolder(string folder, string revision);
		IList<IRevisionInfo> GetRevisionItems(string pathDir, string revision);
		void ValidateWorkingDirectory(IProviderSetting settings);
		void InitializeWorkingDirectory(IProviderSetting settings);
		bool HasSubtypes { get; }
		List<string> GetSubtypeIds(bool allowInternet);
		string GetSubtypeDisplayName(string subtypeId);
		XmlDocument GetDisplayData();
	}

	/// <summary>One server connection as the host keeps it; CustomSettings belongs to the provider.</summary>
	public interface IProviderSetting
	{
		string Server { get; set; }
		string Username { get; set; }
		string Password { get; set; }
		string RootFolder { get; set; }
		string WorkingDirectory { get; set; }
		ICloneable CustomSettings { get; set; }
	}

	public class ProviderSetting : IProviderSetting
	{
		public string Server { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public string RootFolder { get; set; }
		public string WorkingDirectory { get; set; }
		public ICloneable CustomSettings { get; set; }
	}

	public enum StatusType
	{
		Normal,
		CheckedOut,
		CheckedOutByOther,
		CheckedIn,
		DoesNotExist,
		Latest,
		Added,
		Deleted,
		Edited
	}

	/// <summary>The outcome of an action on one file or folder, or one entry of a history.</summary>
	public interface IRevisionInfo
	{
		bool Success { get; set; }
		string Message { get; set; }
		string Folder { get; set; }
		string Name { get; set; }
		string Revision { get; set; }
		DateTime TimeStamp { get; set; }
		StatusType Status { get; set; }
		string Locker { get; set; }
		bool Locked { get; set; }
	}

	public class RevisionInfo : IRevisionInfo
	{
		public bool Success { get; set; }
		public string Message { get; set; }
		public string Folder { get; set; }
		public string Name { get; set; }
		public string Revision { get; set; }
		public DateTime TimeStamp { get; set; }
		public StatusType Status { get; set; }
		public string Locker { get; set; }
		public bool Locked { get; set; }
	}

	/// <summary>What the user chose in a prompt; Data carries a provider's own extra choices.</summary>
	public interface IActionOptions
	{
		string Comment { get; set; }
		bool KeepCheckedOut { get; set; }
		object Data { get; set; }
	}

	public class ActionOptions : IActionOptions
	{
		public ActionOptions()
		{
		}

		public ActionOptions(string comment)
		{
			Comment = comment;
		}

		public string Comment { get; set; }
		public bool KeepCheckedOut { get; set; }
		public object Data { get; set; }
	}

	/// <summary>An item that the commit and get dialogs list.</summary>
	public interface ICommitItemInfo
	{
		/// <summary>The item's file path.</summary>
		string Path { get; set; }
	}

	public class CommitItemInfo : ICommitItemInfo
	{
		public CommitItemInfo(string path)
		{
			Path = path;
		}

		public string Path { get; set; }
	}

	public class VersionControlException : Exception
	{
		public VersionControlException(string message)
			: base(message)
		{
		}

		public VersionControlException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
