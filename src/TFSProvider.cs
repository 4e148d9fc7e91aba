/*
 * Implements IVersionControlProvider on a Team Foundation Server connection. Login builds an
 * authenticated server object, takes its version-control service, hooks event handlers, and opens
 * or creates the named workspace that later operations use. Many public operations first call
 * CheckWorkspace, which throws when no workspace exists and logs in again when the active settings
 * name a different workspace. Check-in, add, delete and bulk submit pend changes in the workspace,
 * pass them to AddChanged for the server check-in (with conflict retries and work-item linking),
 * then match the requested paths against those changes to build result records. File existence
 * answers are cached in a case-insensitive dictionary that ClearCache empties.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.ComponentModel;
using System.Windows.Forms;
using System.Globalization;
using System.Text;
using System.IO;           
using System.Xml.Serialization;
using System.Drawing;
using System.Linq;
using Quest.VersionControl.Common;
using PendingChange = Microsoft.TeamFoundation.VersionControl.Client.PendingChange;
using RecursionType = Microsoft.TeamFoundation.VersionControl.Client.RecursionType;

namespace Quest.VersionControl.TFS.V11
{

	/// <summary>
	/// Holds one server connection, one version-control service and one workspace at a time. Login
	/// replaces them together and Logoff clears the server and service. Logoff leaves the workspace
	/// field as it is; Login resets it after its own Logoff.
	/// </summary>
	public class TFSProvider : IVersionControlProvider
	{

		/// <summary>
		/// Set by Login, either fetched by name for the authenticated user or newly created.
		/// CheckWorkspace compares its name with the workspace name in the active settings.
		/// </summary>
		private Microsoft.TeamFoundation.VersionControl.Client.Workspace workspace;
		/// <summary>
		/// Assigned only at the end of a successful Login. Properties and CheckWorkspace read its
		/// CustomSettings as TFSProperties.
		/// </summary>
		private IProviderSetting activeSettings;

		// cache all files queried since the last refresh
		// and whether or not they exist
		readonly Dictionary<string, bool> existingFiles = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);



		/// <summary>
		/// Obtained from the server object in Login, which also attaches the four event handlers to
		/// it. Logoff detaches them before dropping the reference, so the old service no longer
		/// calls into this provider.
		/// </summary>
		private Microsoft.TeamFoundation.VersionControl.Client.VersionControlServer versionControl;
		/// <summary>
		/// Owned by this provider: Logoff disposes it. SetupProperties reuses it for the active
		/// settings instead of opening a temporary connection.
		/// </summary>
		private Microsoft.TeamFoundation.Client.TeamFoundationServer tfsServer;
		/// <summary>
		/// Consulted in Login right after the server is created; an incompatible result aborts the
		/// login.
		/// </summary>
		private TFSVersionChecker versionChecker;

		/// <summary>
		/// Null before the first Login and after Logoff.
		/// </summary>
		internal Microsoft.TeamFoundation.Client.TeamFoundationServer TfsServer
		{
			get { return tfsServer; }
		}

		/// <summary>
		/// Only the version checker is created here; no connection exists until Login runs.
		/// </summary>
		public TFSProvider()
		{
			this.versionChecker = new TFSVersionChecker();
		}

		/// <summary>
		/// Null until the first successful Login.
		/// </summary>
		public IProviderSetting ActiveSetting
		{
			get { return activeSettings; }
		}

		internal TFSProperties Properties
		{
			get
			{
				// Returns null rather than throwing when no login has succeeded. The cast throws
				// if CustomSettings holds an object of another type.
				return activeSettings == null ? null : (TFSProperties) activeSettings.CustomSettings;
			}
		}

		/// <summary>
		/// Falls back to the active settings when settings is null; if both are null, reading
		/// CustomSettings throws. When no custom settings exist yet, a fresh TFSProperties is
		/// stored and the properties dialog is shown with critical properties editable, so the
		/// object returned may hold values the user just entered.
		/// </summary>
		private TFSProperties GetProperties(IProviderSetting settings, Microsoft.TeamFoundation.Client.TeamFoundationServer server)
		{
			// if settings is null try to use active settings
			if (settings == null)
			{
				settings = activeSettings;
			}
			if (settings.CustomSettings == null)
			{
				settings.CustomSettings = new TFSProperties();
				// no custom settings prompt for them
				PropertiesDialog.ShowDialog(settings, server, false);
			}
			return (TFSProperties) settings.CustomSettings;
		}


		/// <summary>
		/// Guard called before workspace operations. A missing workspace throws
		/// VersionControlException, which GetWorkingFolder catches to fall back to a temporary
		/// connection. A name that differs from the active settings triggers a full Login with
		/// those settings.
		/// </summary>
		private void CheckWorkspace()
		{
			if (workspace == null)
			{
				throw new VersionControlException(Util.GetString(typeof (TFSProvider), "Workspace not initialized"));
			}
			TFSProperties properties = (TFSProperties) activeSettings.CustomSettings;
            // string.Equals here is ordinal and case-sensitive, so a workspace name that differs
            // only in letter case also leads to a new login.
            if (!workspace.Name.Equals(properties.WorkspaceName))
			{
				// need to login again
				this.Login(activeSettings);
			}
		}

		/// <summary>
		/// Builds a result record with no revision or timestamp. Callers set Status, Locker,
		/// Revision or TimeStamp afterwards where they need them.
		/// </summary>
		private RevisionInfo Info(
			string folder,
			string filename,
			bool success,
			string message)
		{
			return new RevisionInfo
					   {
						   Success = success,
						   Message = message,
						   Folder = folder,
						   Name = filename
					   };
		}

		/// <summary>
		/// Name is the local path of the change, while Folder is the server path of the change's
		/// folder, mapped through the workspace. Revision is the change's version number as text.
		/// </summary>
		private RevisionInfo InfoSuccess(
			Microsoft.TeamFoundation.VersionControl.Client.PendingChange change
			)
		{
			return new RevisionInfo
					   {
						   Success = true,
						   Name = change.LocalItem,
						   Folder = workspace.GetServerItemForLocalItem(change.LocalOrServerFolder),
						   Revision = change.Version.ToString(),
						   TimeStamp = change.CreationDate
					   };
		}

		/// <summary>
		/// Used after a Get, where ItemSpec.Item holds the local file path, so its directory is
		/// mapped to a server folder. Revision is the display string of the requested version spec,
		/// not a resolved changeset number, and no timestamp is set.
		/// </summary>
		private RevisionInfo InfoSuccess(Microsoft.TeamFoundation.VersionControl.Client.GetRequest request
			)
		{

			return new RevisionInfo
					   {
						   Success = true,
						   Name = request.ItemSpec.Item,
                           Folder = workspace.GetServerItemForLocalItem(System.IO.Path.GetDirectoryName(request.ItemSpec.Item)),
						   Revision = request.VersionSpec.DisplayString
					   };
		}

		/// <summary>
		/// Reports only events for the workspace this provider holds, matched by name, so errors
		/// raised for other workspaces on the same service are ignored. A failure message and an
		/// ItemNotMappedException message are each sent as a warning; other exceptions carried by
		/// the event are not reported.
		/// </summary>
		private void versionControl_NonFatalError(object sender, Microsoft.TeamFoundation.VersionControl.Client.ExceptionEventArgs e)
		{
			if (workspace != null && e.Workspace != null && e.Workspace.Name == workspace.Name)
			{
				if (e.Failure != null)
				{
					SendOutputWarning(e.Failure.Message);
				}


				if (e.Exception != null && e.Exception is Microsoft.TeamFoundation.VersionControl.Client.ItemNotMappedException)
				{
					SendOutputWarning(e.Exception.Message);
				}
			}
		}
		
		/// <summary>
		/// Subscribed in Login and removed in Logoff; it takes no action.
		/// </summary>
		private void versionControl_NewPendingChange(object sender, Microsoft.TeamFoundation.VersionControl.Client.PendingChangeEventArgs e)
		{
		}

		/// <summary>
		/// Subscribed in Login and removed in Logoff; it takes no action.
		/// </summary>
		private void versionControl_Getting(object sender, Microsoft.TeamFoundation.VersionControl.Client.GettingEventArgs e)
		{
		}

		/// <summary>
		/// Subscribed in Login and removed in Logoff; it takes no action.
		/// </summary>
		private void versionControl_Conflict(object sender, Microsoft.TeamFoundation.VersionControl.Client.ConflictEventArgs e)
		{
		}

		/// <summary>
		/// Sends the message to the program's output with the system warning icon and the
		/// provider's localized title.
		/// </summary>
		void SendOutputWarning(string message)
		{
			Util.SendOutput(SystemIcons.Warning.ToBitmap(),	Util.GetString(typeof(TFSProvider), "Team Foundation Server Provider"),	message);
		}
	


		/// <summary>
		/// Runs after a successful check-in in AddChanged. It moves the work item to NextState when
		/// one is given and differs from the current state, adds an external link to the changeset
		/// when a link type is set, and saves only if these edits made the item dirty. A save
		/// failure goes to Util.HandleException instead of propagating, so the check-in still
		/// counts as done.
		/// </summary>
		private void LinkItemToChangeSetOrFiles(
			TFSOptionData data,
			int changeSetId,
			string comment)
		{
			// Make a link to the work item if one was provided
			if (data != null && data.WorkItem != null)
			{
				// Set the new state
				if (!string.IsNullOrEmpty(data.NextState) && data.WorkItem.State != data.NextState)
				{
					data.WorkItem.State = data.NextState;
				}
				if (data.LinkType != null) // Links only work on team projects
				{
					//Create the artifact identifier
					var artifactID = new Microsoft.TeamFoundation.ArtifactId();
					// These three parts name the changeset, and EncodeUri turns them into the
					// artifact URI that the link points at. For changeset 123, ToolSpecificId is
					// "123".
					artifactID.Tool = "VersionControl";
					artifactID.ArtifactType = "Changeset";
					artifactID.ToolSpecificId = changeSetId.ToString();
                    //Make the artifact URI
					var artifactUri = Microsoft.TeamFoundation.LinkingUtilities.EncodeUri(artifactID);

					//Create the link to the artifact
					var link = new Microsoft.TeamFoundation.WorkItemTracking.Client.ExternalLink(data.LinkType, artifactUri);
					// A null comment leaves the link without one. AddChanged always passes
					// non-null text, using a fixed fallback when the options carry no comment.
					if (comment != null)
						link.Comment = comment;
					//Add the link to the work item
                    if (!data.WorkItem.Links.Contains(link))
                    {
                        data.WorkItem.Links.Add(link);
                    }
				}
				//Save the work item
				try
				{
					// Open is called before Save only when something changed; an unchanged work
					// item is neither opened nor saved.
					if (data.WorkItem.IsDirty)
					{
						data.WorkItem.Open();
						data.WorkItem.Save();
					}
				}
				catch (Exception ex)
				{
					// The exception is wrapped with the work item's title and id and handed to the
					// shared handler instead of being thrown.
					Util.HandleException(
						new VersionControlException(
							Util.GetString(
								typeof(TFSProvider), "Save failed for work item {0} [id: {1}]",
								data.WorkItem.Title, data.WorkItem.Id),
							ex));
				}
			}
		}


        #region IVersionControlProvider Members



		/// <summary>
		/// Returns the server path of the first workspace mapping. If none is cached, the mappings
		/// are refreshed from the server once and checked again. Null means there is no workspace
		/// or still no mapping.
		/// </summary>
		public string CurrentFolder
		{
			get
			{
				if (workspace != null && workspace.Folders.Length > 0)
				{
					return workspace.Folders[0].ServerItem;
				}
			    if (workspace != null)
			    {
			        workspace.RefreshMappings();
			        if (workspace.Folders.Length > 0)
			        {
			            return workspace.Folders[0].ServerItem;
			        }
                }
                return null;
			}
		}

        /// <summary>
        /// Does nothing for this provider.
        /// </summary>
        public void SelectServer(IProviderSetting settings, bool forceDialog)
        {
        }

        /// <summary>
        /// Returns null, not an empty list.
        /// </summary>
        public List<string> GetDefaultServerList(IProviderSetting settings)
        {
            return null;
        }

        /// <summary>
        /// Connects to the server named in settings and opens its workspace. Every failure inside,
        /// including the explicit checks, is turned into a VersionControlException after a Logoff,
        /// so a failed call leaves no server or service connected.
        /// </summary>
        public void Login(IProviderSetting settings)
        {
            try
            {
                // Checked first because CreateServer needs a server string to build the connection
                // URI.
                if (String.IsNullOrEmpty(settings.Server))
                {
                    throw new VersionControlException(Util.GetString(typeof (TFSProvider), "No server specified"));
                }
                // A new connection is built when there is no server, the server name differs under
                // a culture-sensitive comparison, there is no workspace, or the workspace name
                // does not equal settings.CustomSettings read as a string. Otherwise the call does
                // nothing and activeSettings keeps its value.
                if (this.tfsServer == null ||
                    !this.tfsServer.Name.Equals(settings.Server, StringComparison.CurrentCulture) ||
                    this.workspace == null ||
                    !workspace.Name.Equals(settings.CustomSettings as string))
                {
                    // Disposes any previous server and detaches the handlers from the old service
                    // before new ones are created.
                    Logoff();
                    if (String.IsNullOrEmpty(settings.Server))
                    {
                        throw new VersionControlException(Util.GetString(typeof (TFSProvider), "Please enter the connect string for a server"));
                    }
                    // Cleared so that a failure below leaves no workspace from the previous
                    // connection, and so that the null test after the lookup shows whether an
                    // existing workspace was found.
                    workspace = null;
                    try
                    {
                        tfsServer = CreateServer(settings);
                    }
                    catch (Microsoft.TeamFoundation.TeamFoundationServiceUnavailableException e)
                    {
                        // A service-unavailable error while creating the server is reported as a
                        // client and server version mismatch; the outer catch then wraps it again.
                        throw new VersionControlException("Currently installed version of TFS client is incompatible with the version of TFS server you are trying to connect to.", e);
                    }

                    // A false result stops the login before the service is taken or any workspace
                    // is looked up.
                    var isCompatible = versionChecker.CheckCompatibility(this.tfsServer);
                    if (!isCompatible)
                    {
                        throw new VersionControlException("Currently installed version of TFS client is incompatible with the version of TFS server you are trying to connect to.");
                    }

                    // The handlers attached here stay on this service until Logoff removes them.
                    versionControl = (Microsoft.TeamFoundation.VersionControl.Client.VersionControlServer)tfsServer.GetService(typeof(Microsoft.TeamFoundation.VersionControl.Client.VersionControlServer));
                    versionControl.Getting += versionControl_Getting;
                    versionControl.NewPendingChange += versionControl_NewPendingChange;
                    versionControl.NonFatalError += versionControl_NonFatalError;
                    versionControl.Conflict += versionControl_Conflict;
                    // May show the properties dialog when the settings carry no TFS properties
                    // yet.
                    TFSProperties properties = this.GetProperties(settings, this.tfsServer);
                    // workspaces are stored on the server against a computer and user name
                    try
                    {
                        // An empty workspace name opens the properties dialog with critical
                        // properties read-only before the lookup; the name is then read from the
                        // properties object fetched above.
                        if (string.IsNullOrEmpty(properties.WorkspaceName))
                        {
                            PropertiesDialog.ShowDialog(settings, this.tfsServer, true);
                        }
                        // Workspaces are looked up by name and owner. One that exists but lives on
                        // another computer is rejected with an error naming that computer instead
                        // of being used.
                        workspace = versionControl.GetWorkspace(properties.WorkspaceName, versionControl.AuthenticatedUser);
                        if (!workspace.IsLocal)
                        {
                            throw new VersionControlException(
                                Util.GetString(typeof (TFSProvider), "The workspace \"{0}\" does not reside on this computer but on {1}, please choose another workspace name.", properties.WorkspaceName, workspace.Computer));
                        }
                    }
                    catch (Microsoft.TeamFoundation.VersionControl.Client.WorkspaceNotFoundException)
                    {
                    }
                    // The workspace is still null here only when the lookup threw
                    // WorkspaceNotFoundException, so a missing workspace is created under the same
                    // name for the authenticated user.
                    if (workspace == null)
                    {

                        workspace = versionControl.CreateWorkspace(properties.WorkspaceName, versionControl.AuthenticatedUser);
                    }
                    // Assigned only after every step above has succeeded.
                    activeSettings = settings;
                }
            }
            catch (Exception ex)
            {
                // Disconnects before rethrowing. The new exception keeps ex.Message but takes
                // ex.InnerException as its cause, so the caught exception itself is not attached;
                // for the version-mismatch case the cause is the service-unavailable exception.
                Logoff();
                throw new VersionControlException(ex.Message,  ex.InnerException); 
            }
        }

	    /// <summary>
	    /// Returns an authenticated server object that the caller owns and must dispose. When
	    /// authentication fails, the object is disposed here and the exception is rethrown
	    /// unchanged.
	    /// </summary>
	    private Microsoft.TeamFoundation.Client.TeamFoundationServer CreateServer(IProviderSetting settings)
        {
	        Microsoft.TeamFoundation.Client.TeamFoundationServer server;
            
            try
            {
                new Uri(settings.Server);
            }
            catch
            {
                // try to fix name to uri if unable yet still
                Uri url = new Uri(string.Format("http://{0}:8080/", settings.Server));
                settings.Server = url.AbsoluteUri;
            }
            if (!String.IsNullOrEmpty(settings.Username))
            {
                // A name with no '\' is passed as a plain user name. Otherwise split[0] is passed
                // as the domain and the remaining parts, joined again with '\', as the user name.
                string[] split = settings.Username.Split(new[] { '\\' });
                if (split.Length <= 1)
                {
                    // No domain is given here; the stored password is passed through Util.Decrypt
                    // before it goes into the credential.
                    server = new Microsoft.TeamFoundation.Client.TeamFoundationServer(
                        settings.Server, new System.Net.NetworkCredential(
                                            settings.Username, Util.Decrypt(settings.Password)));
                }
                else
                {
                    string domain = split[0];
                    string userName = split[1];
                    // For "CORP\svc\build", domain is "CORP", userName starts as "svc", and the
                    // loop appends "\build" to give "svc\build".
                    for (int i = 2; i < split.Length; i++)
                    {
                        userName = userName + "\\" + split[i];
                    }
                    server = new Microsoft.TeamFoundation.Client.TeamFoundationServer(
                        settings.Server,
                        new System.Net.NetworkCredential(userName, Util.Decrypt(settings.Password), domain));
                }
            }
            else
            {
                // With no user name, the default network credentials of the process are used.
                server = new Microsoft.TeamFoundation.Client.TeamFoundationServer(
                    settings.Server, System.Net.CredentialCache.DefaultNetworkCredentials);
            }
            try
            {
                // Authenticate contacts the server, so connection and credential errors surface
                // here.
                server.Authenticate();
            }
            catch (Exception)
            {
                server.Dispose();
                throw;
            }
	        return server;
        }

        /// <summary>
        /// Each part is checked for null first, so calling it again or before any Login does
        /// nothing extra. The workspace field is left as it is.
        /// </summary>
        public void Logoff()
        {
            if (tfsServer != null)
            {
                tfsServer.Dispose();
                tfsServer = null;
            }
            if (versionControl != null)
            {
                versionControl.Getting -=
                    versionControl_Getting;
                versionControl.NonFatalError -=
                    versionControl_NonFatalError;
                versionControl.NewPendingChange -=
                    versionControl_NewPendingChange;
                versionControl.Conflict -= 
                    versionControl_Conflict;
                versionControl = null;
            }
        }

        /// <summary>
        /// Maps a server folder to a local path. With a usable workspace it uses that one;
        /// otherwise it opens a temporary connection from the given settings, finds the named
        /// workspace there, and disposes that connection in the finally block. A
        /// VersionControlException from CheckWorkspace, including one from the re-login it may
        /// trigger, leads to this fallback.
        /// </summary>
        public string GetWorkingFolder(string folder, IProviderSetting settings)
        {
            Microsoft.TeamFoundation.VersionControl.Client.Workspace theWorkspace;
            Microsoft.TeamFoundation.Client.TeamFoundationServer useTFSServer = null;
            try
            {
                try
                {
                    CheckWorkspace();
                    theWorkspace = workspace;
                }
                catch (VersionControlException)
                {
                    //force login for webservice
                    useTFSServer = CreateServer(settings);

                    var vcs = (Microsoft.TeamFoundation.VersionControl.Client.VersionControlServer)useTFSServer.GetService(
                        typeof (Microsoft.TeamFoundation.VersionControl.Client.VersionControlServer));
                    TFSProperties properties = GetProperties(settings, useTFSServer);
                    theWorkspace = vcs.GetWorkspace(properties.WorkspaceName, vcs.AuthenticatedUser);
                }
                // The empty check comes after the workspace is resolved, so an empty folder still
                // opens the fallback connection when the workspace check fails.
                if (string.IsNullOrEmpty(folder))
                {
                    return folder;
                }
                // Backslashes become forward slashes before the lookup, so "$\P\src" is looked up
                // as "$/P/src"; an unmapped folder gives whatever the Try variant returns.
                folder = folder.Replace('\\', '/');
                return theWorkspace.TryGetLocalItemForServerItem(folder);

            }
            finally
            {
                if (useTFSServer != null)
                {
                    useTFSServer.Dispose();
                }
            }

        }

       	public string GetFolder(IProviderSetting setting, string workingDirectory)
       	{
            // A directory that does not exist locally gives null. The workspace is read without
            // CheckWorkspace, so an earlier Login is needed.
            if (Directory.Exists(workingDirectory))
            {
                return workspace.TryGetServerItemForLocalItem(workingDirectory);
            }
			return null;
       	}

       	public string FixFilename(string file, IProviderSetting settings)
       	{
       		// Paths are passed through unchanged.
       		return file;
       	}


       	public bool WorkingFolderIsMirror
      	{
          	// This provider always reports that the working folder is not a mirror.
          	get { return false; }
      	}

      	public string SetVCFolderWorkingFolder(string folder, string workingPath, IProviderSetting settings)
		{
			// Maps a server folder to a local path in the workspace and returns the local path
			// passed in, not a value read back from the workspace.
			CheckWorkspace();
			if(string.IsNullOrEmpty(folder))
			{
				// An empty folder maps the server root "$/".
				folder = "$/";
			}
			try
			{
				workspace.Map(folder, workingPath);
			}
			catch(Microsoft.TeamFoundation.VersionControl.Client.WorkingFolderInUseException ex)
			{
				// Only the message is kept; the original exception is not attached as the cause.
				throw new VersionControlException(ex.Message);
			}
			return workingPath;
		}

		/// <summary>
		/// Retrieves a string array containing all files at the current folder
		/// </summary>
		/// <returns></returns>
		public List<string> GetFileList(string folder)
		{
			List<string> files = new List<string>();
			// A null folder gives an empty list. Unlike GetFolderList this does not call
			// CheckWorkspace, so versionControl and workspace must already be set by Login.
			if (folder != null)
			{
				Microsoft.TeamFoundation.VersionControl.Client.ItemSet items = versionControl.GetItems(folder, Microsoft.TeamFoundation.VersionControl.Client.RecursionType.OneLevel);

				foreach (Microsoft.TeamFoundation.VersionControl.Client.Item theFile in items.Items)
				{
					// The OneLevel query returns the folder itself as well as its children, so the
					// entry equal to folder under a culture-sensitive comparison is skipped. Only
					// files are kept, each converted to its local path.
					if (!theFile.ServerItem.Equals(folder, StringComparison.CurrentCulture) &&
						theFile.ItemType == Microsoft.TeamFoundation.VersionControl.Client.ItemType.File)
					{
						string localitem = workspace.GetLocalItemForServerItem(theFile.ServerItem);
						files.Add(localitem);
					}
				}
			}
			return files;
		}

		/// <summary>
		/// Retrieves a string array containing all folders at the current folder
		/// </summary>
		/// <returns></returns>
		public List<string> GetFolderList(string folder)
		{
			CheckWorkspace();
			List<string> folders = new List<string>();
			// A null or empty folder returns just the server root "$/", which starts browsing from
			// the top.
			if (!string.IsNullOrEmpty(folder))
			{

				Microsoft.TeamFoundation.VersionControl.Client.ItemSet items = versionControl.GetItems(folder, Microsoft.TeamFoundation.VersionControl.Client.RecursionType.OneLevel);
				foreach (Microsoft.TeamFoundation.VersionControl.Client.Item theFolder in items.Items)
				{
					if (!theFolder.ServerItem.Equals(folder, StringComparison.CurrentCulture) &&
						theFolder.ItemType == Microsoft.TeamFoundation.VersionControl.Client.ItemType.Folder)
					{
						// Returns the child names relative to folder. For example, with "$/A" and
						// the child "$/A/b", Substring(4) gives "b".
						if (folder.EndsWith("/"))
						{
							// A folder ending in "/" already includes the separator: for "$/" and
							// the child "$/P", Substring(2) gives "P".
							folders.Add(theFolder.ServerItem.Substring(folder.Length));
						}
						else
						{
							folders.Add(theFolder.ServerItem.Substring(folder.Length + 1));
						}
					}
				}
			}
			else
			{
				folders.Add("$/");
			}
			return folders;
		}

		#region revision info
		/// <summary>
		/// Has two paths. When outFilename is given and differs from filename, a historic version
		/// is downloaded into outFilename. Otherwise filename itself is fetched through the
		/// workspace. A null revision means the latest version; otherwise revision.Revision is
		/// parsed as a version spec, with the workspace owner as the default user name.
		/// </summary>
		public IRevisionInfo GetRevision(
			string folder,
			string filename,
			string outFilename,
			IRevisionInfo revision)
		{
			CheckWorkspace();
            
			// The comparison is culture-sensitive and case-sensitive, so the same path in another
			// letter case counts as a different output file.
			bool getPreviousVersion =
				! String.IsNullOrEmpty(outFilename)
				&& ! filename.Equals(outFilename, StringComparison.CurrentCulture);
			Microsoft.TeamFoundation.VersionControl.Client.VersionSpec versionSpec = revision == null 
                ? Microsoft.TeamFoundation.VersionControl.Client.VersionSpec.Latest 
                : Microsoft.TeamFoundation.VersionControl.Client.VersionSpec.ParseSingleSpec(revision.Revision, workspace.OwnerName);
            RevisionInfo result = null;
            //downloading a specific file version we're looking for a specific revision (changeset)
            if (getPreviousVersion)
            {
                // Server path of the file, built from folder and the bare file name. For folder
                // "$/P/src" and filename "C:\w\a.cs" it is "$/P/src/a.cs", and it must equal a
                // change's server path exactly, including case.
                string queryPath = CombineFolderPaths(folder, Path.GetFileName(filename), null);
                // An existing output file is made writable and deleted first, so a read-only copy
                // does not block the download and a failed download leaves no old file for the
                // File.Exists test below to mistake for success.
                if (File.Exists(outFilename))
                {
                    new FileInfo(outFilename).IsReadOnly = false;
                    File.Delete(outFilename);
                }

                // History is queried for at most one changeset with its changes included. When a
                // revision was given, the same spec also bounds the range at the top, so the
                // changeset returned is the most recent one up to that version.
                var results = versionControl.QueryHistory(filename, 
                    versionSpec, 
                    0, 
                    Microsoft.TeamFoundation.VersionControl.Client.RecursionType.None,
                    null, 
                    null, 
                    revision != null ? versionSpec : null, 
                    1, true, false);
                // Only the first changeset is examined: the outer break stops after it even when
                // none of its changes matched. Within it, the first change whose server path
                // equals queryPath is downloaded.
                foreach (Microsoft.TeamFoundation.VersionControl.Client.Changeset c in results)
                {
                    foreach (var item in c.Changes)
                    {
                        if (item.Item.ServerItem == queryPath)
                        {
                            item.Item.DownloadFile(outFilename);
                            // Success is judged by the file appearing on disk; when it does not
                            // appear, result stays null and the not-found message is returned.
                            if (File.Exists(outFilename))
                            {
                                result = new RevisionInfo();
                                result.Revision = item.Item.ChangesetId.ToString(CultureInfo.InvariantCulture);
                                result.Name = filename;
                                result.Folder = folder;
                                result.Success = true;
                            }
                            break;
                        }                        
                    }
                    break;
                }
                if (result == null)
                {
                    return Info(folder, filename, false, Util.GetString(typeof(TFSProvider), "Revision {0} not found for file {1}", versionSpec.DisplayString, filename));
                }
                result.Message = Util.GetString(typeof(TFSProvider), "Get revision \"{0};{1}\" successful", filename, result.Revision);

            }
            else //downloading latest, check out, update, or get
            {
                // A non-recursive get of the local file at the chosen version; Overwrite lets it
                // replace an existing local copy.
                Microsoft.TeamFoundation.VersionControl.Client.GetRequest request = 
                    new Microsoft.TeamFoundation.VersionControl.Client.GetRequest(filename, Microsoft.TeamFoundation.VersionControl.Client.RecursionType.None, versionSpec);
                Microsoft.TeamFoundation.VersionControl.Client.GetStatus status = workspace.Get(request, Microsoft.TeamFoundation.VersionControl.Client.GetOptions.Overwrite);
                // When several failures occur, only the first one's message is returned.
                if (status.NumFailures > 0)
                {
                    return Info(folder, filename, false, status.GetFailures()[0].Message);
                }
                // A get that reports no failures but leaves no local file is still treated as a
                // failure.
                if (! File.Exists(filename))
                {
                    return Info(folder, filename, false, Util.GetString(typeof(TFSProvider), "No file fetched."));
                }
                result = InfoSuccess(request);
                result.Message = Util.GetString(typeof(TFSProvider), "Get revision \"{0};{1}\" successful", request.ItemSpec.Item, request.VersionSpec.DisplayString);
            }
            return result;
		}

		/// <summary>
		/// Undeletes a file
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="filename"></param>
		/// <returns></returns>
		public IRevisionInfo UndeleteFile(string folder, string filename)
		{

			// Always returns an unsuccessful result with a not-supported message; nothing is sent
			// to the server.
			return Info(folder, filename, false, Util.GetString(typeof(TFSProvider), "Undelete is not supported"));
		}
		#endregion



        /// <summary>
        /// Performs a check out of the given files and returns a
        /// <tt>RevisionInfo</tt> object for each file
        /// </summary>
        public List<IRevisionInfo> CheckOut(string folder, List<string> files, List<IRevisionInfo> revisions, IActionOptions options)
        {
            // Checks out in three stages. Files with a pending change by another user are reported
            // as CheckedOutByOther and removed from the request. The remaining files are pended
            // for edit with up to three attempts. Then one result per input file is built in input
            // order.
            CheckWorkspace();

            // Matching throughout uses lower-case invariant paths, so paths that differ only in
            // case count as the same file.
            var lowerFiles = new List<string>();
            foreach (string file in files)
            {
                lowerFiles.Add(file.ToLowerInvariant());
            }

            var lowerDictionary = new Dictionary<string, RevisionInfo>();
            // submit queries for each folder to be checked out
            // create an enumeration 
            var pendingChanges =
                    from pendingSet in workspace.QueryPendingSets(files.ToArray(), RecursionType.None, null, null, false)
                    where pendingSet.OwnerName != versionControl.AuthenticatedUser
                    from pendingChange in pendingSet.PendingChanges
                    where lowerFiles.Contains(pendingChange.LocalItem.ToLowerInvariant())
                    select new { pendingSet, pendingChange.LocalItem };
                       
            // The query runs as it is enumerated here. Each pending change by another user on a
            // requested path gives one entry, stored under the lower-case path; the path is
            // removed from lowerFiles so PendEdit does not try it.
            foreach (var pending in pendingChanges)
            {
                var lowerLocalItem = pending.LocalItem.ToLowerInvariant();
                var currentRevision = Info(folder, pending.LocalItem, false, Util.GetString(typeof(TFSProvider), "File already checked out by the user {0}.", pending.pendingSet.OwnerName));
                // Status is changed only while it is still Normal, so any other value RevisionInfo
                // already carries is kept.
                if (currentRevision.Status == StatusType.Normal)
                {
                    currentRevision.Status = StatusType.CheckedOutByOther;
                }

                lowerDictionary[lowerLocalItem] = currentRevision;
                lowerFiles.Remove(lowerLocalItem);
            }

            string[] filesArray = lowerFiles.ToArray();

            // PendEdit returns how many of the paths have a pending edit, those pended before
            // included, so each retry's count stands alone. A count lower than the number of
            // files means some local paths could not be pended as they are.
            int changes = workspace.PendEdit(filesArray, RecursionType.None);
            // check for failure
            bool computeResults = true;

            // On a short count the local paths are turned into server paths in place and pended
            // again. If that also falls short, the whole workspace is updated with Get and a third
            // PendEdit is tried.
            if (changes != filesArray.Length)
            {

                // recalculate array
                for (int i = 0; i < filesArray.Length; i++) filesArray[i] = workspace.TryGetServerItemForLocalItem(filesArray[i]);
                changes = workspace.PendEdit(filesArray, RecursionType.None);

                if (changes != filesArray.Length)
                {
                    // try refresh again
                    workspace.Get();
                    if (workspace.PendEdit(filesArray, RecursionType.None) != filesArray.Length)
                    {
                        // After the third short count, any file not explained by the pending sets
                        // below is reported as failed instead of checked out.
                        computeResults = false;
                        // need more specific error info
                        // get pending pendingSet for files
                        foreach (var pendingSet in workspace.QueryPendingSets(files.ToArray(), RecursionType.None, null, null, false))
                        {
                            foreach (Microsoft.TeamFoundation.VersionControl.Client.PendingChange change in pendingSet.PendingChanges)
                            {
                                string lower = change.LocalItem.ToLowerInvariant();
                                if (lowerFiles.Contains(lower))
                                {
                                    if (pendingSet.OwnerName != versionControl.AuthenticatedUser)
                                    {
                                        RevisionInfo rev = Info(folder, change.LocalItem, false, Util.GetString(typeof(TFSProvider), "File already checked out by the user {0}.", pendingSet.OwnerName));
                                        if (rev.Status == StatusType.Normal)
                                        {
                                            rev.Status = StatusType.CheckedOutByOther;
                                        }
                                        lowerDictionary[lower] = rev;
                                    }
                                    else
                                    {
                                        RevisionInfo rev = Info(folder, change.LocalItem, true, Util.GetString(typeof(TFSProvider), "Checked out"));
                                        if (rev.Status == StatusType.Normal)
                                        {
                                            rev.Status = StatusType.CheckedOut;
                                        }
                                        lowerDictionary[lower] = rev;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // create results
            var results = new List<IRevisionInfo>();
            // Results follow the order of files. A stored entry receives folder and the caller's
            // exact spelling of the name. Any other file counts as checked out when computeResults
            // is still true, or as failed when it was cleared.
            foreach (var file in files)
            {
                string lowerLocalItem = file.ToLowerInvariant();
                if (lowerDictionary.ContainsKey(lowerLocalItem))
                {
                    var rev = lowerDictionary[lowerLocalItem];
                    rev.Folder = folder;
                    rev.Name = file;
                    results.Add(rev);
                }
                else
                {
                    RevisionInfo currentRevision;
                    if (computeResults)
                    {
                        currentRevision = Info(folder, file, true, Util.GetString(typeof(TFSProvider), "Checked out", file));
                        if (currentRevision.Status == StatusType.Normal)
                        {
                            currentRevision.Status = StatusType.CheckedOut;
                        }
                    }
                    else
                    {
                        currentRevision = Info(
                            folder,
                            file,
                            false,
                            Util.GetString(typeof(TFSProvider), "Failed to check out", file));
                    }
                    results.Add(currentRevision);
                }
            }
            return results;
        }

        /// <summary>
        /// checks in the given files and returns a
        /// <tt>RevisionInfo</tt> object for each file
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="files"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public List<IRevisionInfo> CheckIn(string folder, List<string> files, IActionOptions options)
        {
            // Pends an edit on each file, reads back the pending changes for those files, and
            // hands them to AddChanged, which checks them in on the server and may throw.
            CheckWorkspace();
            List<IRevisionInfo> resultList = new List<IRevisionInfo>();
            workspace.PendEdit(files.ToArray(), RecursionType.None);
            // The array is read before AddChanged checks it in, so the results below describe each
            // change as it was while pending.
            PendingChange[] changes = workspace.GetPendingChanges(files.ToArray(), RecursionType.None, true);
            AddChanged(options, changes);
            foreach (string fileName in files)
            {
                PendingChange pc = null;
                foreach (PendingChange change in changes)
                {
                    // Paths match ignoring case under the invariant culture, and the first
                    // matching change is used.
                    if (string.Compare(change.LocalItem, fileName, true, CultureInfo.InvariantCulture) == 0)
                    {
                        pc = change;
                        break;
                    }
                }
                RevisionInfo rev;
                if (pc == null)
                {
                    rev = Info(folder, fileName, false, Util.GetString(typeof(TFSProvider), "Failed to check in of \"{0}\", no pending changes", fileName));
                }
                else
                {
                    rev = InfoSuccess(pc);
                }
                // Only successful entries whose status is still Normal become CheckedIn; a failed
                // entry keeps its status.
                if (rev.Status == StatusType.Normal && rev.Success)
                {
                    rev.Status = StatusType.CheckedIn;
                }
                resultList.Add(rev);
            }
            // keep the files checked out after the check in
            if (options != null && options.KeepCheckedOut)
            {
                // With KeepCheckedOut set, the results built above are dropped and CheckOut's
                // results for the same files are returned instead. Commit does nothing in this
                // provider.
                Commit(null, null);
                return CheckOut(folder, files, null, options);
            }
            return resultList;
        }

        /// <summary>
        /// discards the check out
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="files"></param>
        /// <returns></returns>
        public List<IRevisionInfo> UndoCheckOut(string folder, List<string> files)
        {
            CheckWorkspace();
            Commit(null, null);
            // Only changes this workspace has pending for the given paths are undone.
            PendingChange[] pendingChanges = workspace.GetPendingChanges(files.ToArray(), RecursionType.None);
            List<IRevisionInfo> resultList = new List<IRevisionInfo>();
            // With nothing pending, every file is reported as a success with no message, so
            // undoing a file that was never checked out is not an error.
            if (pendingChanges.Length == 0)
            {
                foreach (string file in files)
                {
                    resultList.Add(Info(folder, file, true, null));
                }
            }
            else
            {
                // Undo returns how many changes it reverted. If any one of them was not reverted,
                // every file is reported through the "no pending changes" message, and a file that
                // had a pending change is then marked as a failure.
                bool result = workspace.Undo(pendingChanges) == pendingChanges.Length;
                foreach (string fileName in files)
                {
                    PendingChange pc = null;
                    foreach (PendingChange change in pendingChanges)
                    {
                        if (string.Compare(fileName, change.LocalItem, true, CultureInfo.InvariantCulture) == 0)
                        {
                            pc = change;
                            break;
                        }
                    }
                    RevisionInfo rev;
                    // Example with files A and B where only A is pending: if Undo reverts A, A
                    // gets InfoSuccess and B gets success true with the no-pending message. If
                    // Undo fell short, A would get success false with that same message.
                    if (pc == null || result == false)
                    {
                        rev = Info(folder, fileName, pc == null, Util.GetString(typeof (TFSProvider), "No pending changes on \"{0}\"", fileName));
                    }
                    else
                    {
                        rev = InfoSuccess(pc);
                    }
                    // Successful entries still at Normal are marked CheckedIn, the status this
                    // method uses after an undo.
                    if (rev.Status == StatusType.Normal && rev.Success)
                    {
                        rev.Status = StatusType.CheckedIn;
                    }
                    // Name is replaced by the caller's path because InfoSuccess sets it from the
                    // change's LocalItem, which may differ in case.
                    rev.Name = fileName;
                    resultList.Add(rev);
                }
            }
            return resultList;
        }

        /// <summary>
        /// Adds files to version control and performs a check-in.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="files"></param>
        /// <param name="options"></param>
        public List<IRevisionInfo> Add(string folder, List<string> files, IActionOptions options)
        {
            // Pends a non-recursive add for each path and then checks them in through AddChanged,
            // as CheckIn does.
            CheckWorkspace();
            List<IRevisionInfo> resultList = new List<IRevisionInfo>();
            workspace.PendAdd(files.ToArray(), false);
            PendingChange[] changes = workspace.GetPendingChanges(files.ToArray(), RecursionType.None, true);
            AddChanged(options, changes);

            foreach (string fileName in files)
            {
                PendingChange pc = null;
                foreach (PendingChange change in changes)
                {
                    if (string.Compare(change.LocalItem, fileName, true, CultureInfo.InvariantCulture) == 0)
                    {
                        pc = change;
                        break;
                    }
                }
                if (pc != null)
                {
                    RevisionInfo rev = InfoSuccess(pc);
                    // Unlike CheckIn, a matched add is marked CheckedIn whatever status
                    // InfoSuccess left.
                    rev.Status = StatusType.CheckedIn;
                    resultList.Add(rev);
                }
                else
                {
                    resultList.Add(Info(folder, fileName, false, Util.GetString(typeof(TFSProvider), "Failed to add {0}", fileName)));
                }
            }
            // keep the files checked out after the check in
            if (options != null && options.KeepCheckedOut)
            {
                Commit(null, null);
                // With KeepCheckedOut set, the files just added are checked out again and
                // CheckOut's results replace the ones built above.
                return CheckOut(folder, files, null, options);
            }
            return resultList;
        }

        /// <summary>
        /// Commits any changes made during a bulk modification operation
        /// </summary>
        /// <param name="options"></param>
        /// <param name="pendingChanges"></param>
        private void AddChanged(IActionOptions options, PendingChange[] pendingChanges)
        {
            // A null options object is replaced by default ActionOptions, so Comment and Data can
            // be read without null checks. Data is used only when it is a TFSOptionData.
            if (options == null)
            {
                options = new ActionOptions();
            }
            TFSOptionData data = options.Data as TFSOptionData;
            // With no pending changes nothing is checked in, and an attached work item is reset so
            // its unsaved edits are dropped.
            if (pendingChanges.Length > 0)
            {
                Int32 changeSetId=0;
                // Retries the check-in after forcing an AcceptMerge resolution on each conflict in
                // the workspace. It exits only on success or by rethrowing, and a conflict that the
                // forced merge leaves unresolved is rethrown, since every retry would fail on it.
                do
                {
                    try
                    {
                        // CheckIn returns the new changeset id, which is linked to the work item
                        // after the loop.
                        changeSetId = workspace.CheckIn(pendingChanges, options.Comment);
                    }
                    catch (Microsoft.TeamFoundation.VersionControl.Client.CheckinException ex)
                    {
                        // A check-in error that lists no conflicts is not retried: the work item's
                        // edits are reset and the original exception is rethrown with its stack.
                        if (ex.Conflicts.Length == 0)
                        {
                            if (data != null && data.WorkItem != null)
                            {
                                data.WorkItem.Reset();
                            }
                            throw;
                        }

                        // check to see if there is a conflict that is detected in the 
                        // workspace

                        string[] pendingChangeFiles = new string[pendingChanges.Length];
                        // Conflicts are queried only for the local paths of the changes being
                        // checked in, not for the whole workspace.
                        for (int i = 0; i < pendingChanges.Length; i++)
                        {
                            pendingChangeFiles[i] = pendingChanges[i].LocalItem;
                        }


                        var conflicts = workspace.QueryConflicts(pendingChangeFiles, false);
                        if (conflicts.Length == 0)
                        {
                            if (data != null && data.WorkItem != null)
                            {
                                data.WorkItem.Reset();
                            }
                            throw;
                        }
                        // resolve conflicts
                        if (conflicts.Length == 0)
                        {
                            break;
                        }
                        // accept merged vs versions
                        foreach (Microsoft.TeamFoundation.VersionControl.Client.Conflict conflict in conflicts)
                        {
                            // Each conflict is forced to AcceptMerge and resolved. The same paths
                            // are then queried again: a conflict still left causes a rethrow,
                            // otherwise the loop tries the check-in again.
                            conflict.Resolution = Microsoft.TeamFoundation.VersionControl.Client.Resolution.AcceptMerge;
                            conflict.IsForced = true;
                            workspace.ResolveConflict(conflict);
                        }
                        if (workspace.QueryConflicts(pendingChangeFiles, false).Length > 0)
                        {
                            if (data != null && data.WorkItem != null)
                            {
                                data.WorkItem.Reset();
                            }
                            throw;
                        }
                        continue;
                    }
                    // Reached only when CheckIn returned without throwing.
                    break;
                } while (true);
                // link to work item if exists
                LinkItemToChangeSetOrFiles(
                  data,
                  changeSetId,
                  options.Comment ?? Util.GetString(typeof(TFSProvider), "file check in")
                  );
            }
            else if (data != null && data.WorkItem != null)
            {
                data.WorkItem.Reset();
            }
        }

        /// <summary>
        /// Deletes files or the current folder and returns an array with the success
        /// of each deletion.  If no file is specified then the folder is removed and checked in
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="files"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public List<IRevisionInfo> Delete(string folder, List<string> files, IActionOptions options)
        {
            // With files given, each is pended for delete without recursion. With none, the
            // folder's local path is pended for a full recursive delete. Either way AddChanged
            // checks the changes in, and each file is then reported by whether a pending change
            // matched it.
            CheckWorkspace();
            PendingChange[] changes;
            if (files != null && files.Count > 0)
            {
                workspace.PendDelete(files.ToArray(), RecursionType.None, Microsoft.TeamFoundation.VersionControl.Client.LockLevel.None, true);
                changes = workspace.GetPendingChanges(files.ToArray());
            }
            else
            {
                var localFolder = workspace.GetLocalItemForServerItem(folder);
                workspace.PendDelete(new[] { localFolder }, Microsoft.TeamFoundation.VersionControl.Client.RecursionType.Full, Microsoft.TeamFoundation.VersionControl.Client.LockLevel.None, true);
                // A folder delete is reported as successful below only when this array holds
                // exactly one change.
                changes = workspace.GetPendingChanges(localFolder);
            }
            AddChanged(options, changes);
            List<IRevisionInfo> revinfos = new List<IRevisionInfo>();
            // An empty but non-null list still deletes the folder above, yet returns no entries,
            // because this branch is taken and loops over nothing.
            if (files != null)
            {
                foreach (string fileName in files)
                {
                    bool found = false;
                    foreach (PendingChange change in changes)
                    {
                        if (string.Compare(change.LocalItem, fileName, true, CultureInfo.InvariantCulture) == 0)
                        {
                            found = true;
                            break;
                        }
                    }
                    if(found)
                    {
                        revinfos.Add(Info(folder, fileName, true, Util.GetString(typeof(TFSProvider), "Deleted file {0}", fileName)));
                    }
                    else
                    {
                        revinfos.Add(Info(folder, fileName, false, Util.GetString(typeof(TFSProvider), "Failed to delete {0}", fileName)));
                    }
                }
            }
            else if (changes.Length == 1)
            {
                // folder deleted
                revinfos.Add(Info(folder, null, true, Util.GetString(typeof(TFSProvider), "Deleted folder {0}", folder)));
            }
            else
            {
                revinfos.Add(Info(folder, null, false, Util.GetString(typeof(TFSProvider), "Failed to delete folder {0}", folder)));
            }
            // Commit does nothing in this provider.
            Commit(null, null);
            return revinfos;
        }

    	/// <summary>
    	/// Pends adds, edits and deletes separately, reading back each group's pending changes,
    	/// then checks all three groups in with one AddChanged call, so they share one changeset
    	/// and one work-item link. Results list added, then modified, then deleted files. All three
    	/// lists must be non-null, since Count is read on each.
    	/// </summary>
    	public List<IRevisionInfo> SubmitChanges(string folder, List<string> addedFiles, List<string> modifiedFiles, List<string> deletedFiles, IActionOptions options)
    	{
    		CheckWorkspace();
        	var result = new List<IRevisionInfo>();

			//pend the changes
            var addedPendingChanges = new Microsoft.TeamFoundation.VersionControl.Client.PendingChange[] { };
            // Empty groups keep an empty array, so the concatenation and lookups below need no
            // null checks.
            if (addedFiles.Count > 0)
            {
                workspace.PendAdd(addedFiles.ToArray(), false);
                addedPendingChanges = workspace.GetPendingChanges(addedFiles.ToArray(), RecursionType.None, true);
            }

            var modifiedPendingChanges = new Microsoft.TeamFoundation.VersionControl.Client.PendingChange[] { };
            if (modifiedFiles.Count > 0)
            {
                workspace.PendEdit(modifiedFiles.ToArray(), RecursionType.None);
                modifiedPendingChanges = workspace.GetPendingChanges(modifiedFiles.ToArray(), RecursionType.None, true);
            }

            var deletedPendingChanges = new Microsoft.TeamFoundation.VersionControl.Client.PendingChange[] { };
            if (deletedFiles.Count > 0)
            {
                workspace.PendDelete(deletedFiles.ToArray(), RecursionType.None, Microsoft.TeamFoundation.VersionControl.Client.LockLevel.None, true);
                deletedPendingChanges = workspace.GetPendingChanges(deletedFiles.ToArray());
            }
		
			var pendingChanges = new List<Microsoft.TeamFoundation.VersionControl.Client.PendingChange>();
			pendingChanges.AddRange(addedPendingChanges);
			pendingChanges.AddRange(modifiedPendingChanges);
			pendingChanges.AddRange(deletedPendingChanges);

			AddChanged(options, pendingChanges.ToArray());
			
			foreach (string fileName in addedFiles)
    		{
    			// Matching compares upper-case invariant forms. A change with a null LocalItem
    			// compares as an empty string, so it does not match a non-empty path.
    			var upperFile = fileName.ToUpperInvariant();
				var change = addedPendingChanges.FirstOrDefault((c => (c.LocalItem ?? "").ToUpperInvariant() == upperFile));
                
    			if (change != null)
                {
                    RevisionInfo rev = InfoSuccess(change);
                    rev.Status = StatusType.CheckedIn;
    				result.Add(rev);
                }
                else
                {
    				result.Add(Info(folder, fileName, false, Util.GetString(typeof(TFSProvider), "Failed to add {0}", fileName)));
                }
    		}


			foreach (string fileName in modifiedFiles)
			{
				var upperFile = fileName.ToUpperInvariant();
				var change = modifiedPendingChanges.FirstOrDefault((c => (c.LocalItem ?? "").ToUpperInvariant() == upperFile));
                RevisionInfo rev;
				if (change == null)
				{
                    rev = Info(folder, fileName, false, Util.GetString(typeof(TFSProvider), "Failed to check in of \"{0}\", no pending changes", fileName));
                }
                else
                {
                    rev = InfoSuccess(change);
				}
				if (rev.Status == StatusType.Normal && rev.Success)
				{
					rev.Status = StatusType.CheckedIn;
				}
				result.Add(rev);
			}

			foreach (var fileName in deletedFiles)
			{
				var upperFile = fileName.ToUpperInvariant();
				// A deleted file counts as done when a pending delete for it was read back before
				// the check-in.
				var deleted = deletedPendingChanges.Any((c => (c.LocalItem ?? "").ToUpperInvariant() == upperFile));

				if (deleted)
				{
					result.Add(Info(folder, fileName, true, Util.GetString(typeof(TFSProvider), "Deleted file {0}", fileName)));
				}
				else
				{
					result.Add(Info(folder, fileName, false, Util.GetString(typeof(TFSProvider), "Failed to delete {0}", fileName)));
				}
			}
						
			Commit(null, null);
    		return result;
    	}


		#region GetHistory
		/// <summary>
		/// A files list holding exactly one null entry means folder history: the folder's recursive
		/// history, one entry per changeset with no file name. Otherwise each file gets its own
		/// entries. A count of -1 means no limit and becomes int.MaxValue.
		/// </summary>
		public List<IRevisionInfo> GetHistory(string folder, List<string> files, int count)
		{
			CheckWorkspace();
			var revinfos = new List<IRevisionInfo>();
			if(files.Count == 1 && files[0] == null)
			{
				// folder view
				var results = versionControl.QueryHistory(folder, Microsoft.TeamFoundation.VersionControl.Client.VersionSpec.Latest, 0, Microsoft.TeamFoundation.VersionControl.Client.RecursionType.Full, null, null, null, (count == -1) ? int.MaxValue : count, true, false);
				// The history is enumerated as plain objects, so each is tested as a Changeset and
				// anything else is skipped.
				foreach (object change in results)
				{
					var changeSet = change as Microsoft.TeamFoundation.VersionControl.Client.Changeset;
					if (changeSet != null)
					{
						var info = Info(folder, null, true, changeSet.Comment);
						info.Locker = changeSet.Committer;
						info.Revision = changeSet.ChangesetId.ToString();
						info.TimeStamp = changeSet.CreationDate;
						info.Folder = folder;
						info.Name = null;
						revinfos.Add(info);
					}
				}
			}
			else
			{
				foreach (var file in files)
				{
					// A file with no server mapping, or whose server path FileExists reports as
					// missing, gets one DoesNotExist entry instead of history.
					var serverFile = workspace.TryGetServerItemForLocalItem(file);
                    if (serverFile != null && FileExists(serverFile))
					{
                        // History is queried by the local path, while existence was checked by the
                        // server path.
                        var results = versionControl.QueryHistory(file, Microsoft.TeamFoundation.VersionControl.Client.VersionSpec.Latest, 0, Microsoft.TeamFoundation.VersionControl.Client.RecursionType.None, null, null, null, (count == -1) ? int.MaxValue : count, true, false);
						RevisionInfo first = null;
						foreach (object change in results)
						{
							var changeSet = change as Microsoft.TeamFoundation.VersionControl.Client.Changeset;
							if (changeSet != null)
							{
								var info = Info(folder, file, true, changeSet.Comment);
								info.Locker = changeSet.Committer;
								info.Revision = changeSet.ChangesetId.ToString();
								info.TimeStamp = changeSet.CreationDate;
								info.Folder = folder;
								info.Name = file;
								revinfos.Add(info);
								// first is the first changeset returned; only it receives the
								// pending-change state below.
								if (first == null)
								{
									first = info;
								}
							}
						}
						// Checked-out state comes from the first pending set's owner: the current
						// user gives CheckedOut, anyone else CheckedOutByOther, and both set
						// Locked. With no pending sets the file is CheckedIn.
						if (first != null && first.Status == StatusType.Normal)
						{
                            // checked out information isn't in history so grab it
                            Microsoft.TeamFoundation.VersionControl.Client.PendingSet[] pendSets = workspace.QueryPendingSets(new[] { file }, RecursionType.None, null, null, false);
                            if (pendSets.Length > 0)
                            {
                                first.Locker = pendSets[0].OwnerName;
                                if (first.Locker == versionControl.AuthenticatedUser)
                                {
                                    first.Status = StatusType.CheckedOut;
                                }
                                else
                                {
                                    first.Status = StatusType.CheckedOutByOther;
                                }
                                first.Locked = true;
                            }
                            else
                            {
                                first.Status = StatusType.CheckedIn;
                            }
						}
					}
					else
					{
						// A missing file is reported under its own name.
						var info = Info(folder, file, true, null);
						info.Status = StatusType.DoesNotExist;
						revinfos.Add(info);
					}
				}
			}
			return revinfos;
		}
		#endregion

		#region version control
		/// <summary>
		/// Joins with exactly one '/' between the parts: "$/A/" with "/b" gives "$/A/b", "$/A" with
		/// "b" gives "$/A/b", and "$/A/" with "b" gives "$/A/b". A null or empty part returns the
		/// other unchanged, and settings is not read.
		/// </summary>
		public string CombineFolderPaths(
			string root,
			string append,
			IProviderSetting settings)
		{
			if (string.IsNullOrEmpty(root) && string.IsNullOrEmpty(append))
			{
				return root;
			}
			if (string.IsNullOrEmpty(root) && !string.IsNullOrEmpty(append))
			{
				return append;
			}
			if (!string.IsNullOrEmpty(root) && string.IsNullOrEmpty(append))
			{
				return root;
			}
			if (root.EndsWith("/") && append.StartsWith("/"))
			{
				return root.Substring(0, root.Length - 1) + append;
			}
			if (root.EndsWith("/") || append.StartsWith("/"))
			{
				return root + append;
			}
			return root + "/" + append;
		}


        /// <summary>
        /// Creates and checks in a server folder. Without a working folder mapping, a folder
        /// directly under the root, whose last '/' is at index 1 such as "$/P", is refused as a
        /// team project. A deeper folder prompts for a local directory, maps the team project
        /// folder to it, and reads the mapping back.
        /// </summary>
        public IRevisionInfo NewFolder(string folder, IProviderSetting providerSetting)
        {
            CheckWorkspace();
            Microsoft.TeamFoundation.VersionControl.Client.WorkingFolder wf = workspace.TryGetWorkingFolderForServerItem(folder);
            if (wf == null && folder.LastIndexOf('/') == 1)
            {
                //then this is a team project - create new folder;
                return Info(folder, null, false, Util.GetString(typeof(TFSProvider), "Unable to create version control folder \"{0}\".  If you are trying to create a new Team Project please contact your Team Foundation Server administrator.", folder));
            }
            if (wf == null)
            {
                // The team project is the text between "$/" and the next '/': for "$/P/src", idx
                // is 3, teamProject is "P", and the mapping below is made for "$/P".
                int idx = folder.IndexOf('/', 2);
                string teamProject = (idx != -1) ? folder.Substring(2, idx - 2) : (folder.Length > 2 ? folder.Substring(2) : folder);
                var fbd = new FolderBrowserDialog();
                try
                {
                    fbd.ShowNewFolderButton = true;
                    fbd.Description = Util.GetString(typeof(TFSProvider), "Please select the working folder for the project \"{0}\" (ServerItem: {1})", teamProject, folder);
                    // Cancel aborts with an exception; the finally block disposes the dialog on
                    // every path.
                    if (fbd.ShowDialog() == DialogResult.Cancel)
                    {
                        throw new VersionControlException(
                            Util.GetString(typeof (TFSProvider), "Working folder for \"{0}\" is not set", teamProject));
                    }
                    // should transform to root of tfs server
                    SetVCFolderWorkingFolder((idx != -1) ? folder.Substring(0, idx) : folder, fbd.SelectedPath, providerSetting);
                    wf = workspace.TryGetWorkingFolderForServerItem(folder);
                    if (wf == null)
                    {
                        throw new VersionControlException(
                            Util.GetString(
                                typeof(TFSProvider), "Unable to set working folder for \"{0}\"",
                                teamProject));
                    }
                }
                finally
                {
                    if (fbd != null)
                    {
                        fbd.Dispose();
                    }
                }
            }
            // The local directory is created when missing, so the add has a folder on disk to
            // pend.
            if (!Directory.Exists(wf.LocalItem))
            {
                Directory.CreateDirectory(wf.LocalItem);
            }
            // Exactly one change means the folder was pended, and then every pending change under
            // it is checked in with a fixed comment. Any other count is reported as the folder
            // possibly already existing.
            int changed = workspace.PendAdd(folder);
            if (changed == 1)
            {
                int changeSetId = 0;
                Microsoft.TeamFoundation.VersionControl.Client.PendingChange[] pendingChanges = workspace.GetPendingChanges(folder, Microsoft.TeamFoundation.VersionControl.Client.RecursionType.Full);
                if (pendingChanges.Length > 0)
                {
                    changeSetId = workspace.CheckIn(pendingChanges, Util.GetString(typeof(TFSProvider), "Added folder {0}", folder));
                }
                else
                {
                    return Info(folder, null, false, Util.GetString(typeof(TFSProvider), "Failed to add folder \"{0}\" no pending changes", folder));
                }
                return Info(folder, null, true, Util.GetString(typeof(TFSProvider), "Added folder \"{0}\", change set \"{1}\"", folder, changeSetId));
            }
            return Info(folder, null, false, Util.GetString(typeof(TFSProvider), "Failed to add folder \"{0}\", folder may already exist", folder));
        }

        /// <summary>
        /// The root "$/" is accepted without a server call. For another folder, an item that exists
        /// on the server and is mapped locally but missing on disk is fetched recursively with
        /// Overwrite before true is returned. A version-control exception from GetItem counts as
        /// not existing.
        /// </summary>
        public bool FolderExists(string folder)
        {
            CheckWorkspace();
            if (folder == "$/")
            {
                // default for a new server
                return true;
            }
            try
            {
                var item = versionControl.GetItem(folder);
                if (item != null)
                {
                    string local = workspace.TryGetLocalItemForServerItem(folder);
                    if (local != null)
                    {
                        if (!Directory.Exists(local))
                        {
                            workspace.Get(new[] { folder }, Microsoft.TeamFoundation.VersionControl.Client.VersionSpec.Latest, 
								Microsoft.TeamFoundation.VersionControl.Client.RecursionType.Full, Microsoft.TeamFoundation.VersionControl.Client.GetOptions.Overwrite);

                        }
                        return true;
                    }
                }
                return item != null;
            }
            catch (Microsoft.TeamFoundation.VersionControl.Client.VersionControlException)
            {
                return false;
            }
        }

        /// <summary>
        /// Answers from the cache when it can; otherwise GetItem decides, and the answer is cached
        /// under the path until ClearCache. The cache ignores case, and the lock covers only the
        /// dictionary, so two threads may query the server for the same path and both store the
        /// same answer.
        /// </summary>
        public bool FileExists(string vcfile)
        {
            CheckWorkspace();
            lock (existingFiles)
            {
                bool exists;
                if (existingFiles.TryGetValue(vcfile, out exists))
                {
                    return exists;
                }
            }
            try
            {
                // Only whether this throws matters; the returned item is not used.
                versionControl.GetItem(vcfile);
            }
            catch (Microsoft.TeamFoundation.VersionControl.Client.VersionControlException)
            {
                lock (existingFiles)
                {
                    existingFiles[vcfile] = false;
                }
                return false;
            }
            lock (existingFiles)
            {
                existingFiles[vcfile] = true;
            }
            return true;
        }


        /// <summary>
        /// Clears the cache (i.e. queries the version control system for latest version), 
        /// optional <param name="folder"/> and <param name="files"/> specification pin point the
        /// items to retrieve, if not specified then everything is retrieved
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="files"></param>
        public void ClearCache(string folder, List<string> files)
        {
            // The folder and files arguments are not read. The workspace is updated with its own
            // name, comment and mappings, and the whole existence cache is emptied. Without a
            // workspace nothing happens, and the cache is kept.
            if (workspace != null)
            {
                workspace.Update(workspace.Name, workspace.Comment, workspace.Folders);
                lock (existingFiles)
                {
                    existingFiles.Clear();
                }
            }
        }

        /// <summary>
        /// A null files list fetches the latest version of folder one level deep. Otherwise each
        /// file is fetched without recursion from a server path built from folder and its bare
        /// name. Both use Overwrite and need an earlier Login.
        /// </summary>
        public void UpdateFiles(string folder, List<string> files)
        {
            if (files == null)
            {
                workspace.Get(new[] {folder}, Microsoft.TeamFoundation.VersionControl.Client.VersionSpec.Latest, Microsoft.TeamFoundation.VersionControl.Client.RecursionType.OneLevel, Microsoft.TeamFoundation.VersionControl.Client.GetOptions.Overwrite);
                return;
            }
            string[] paths = new string[files.Count];
            int count = 0;
            foreach (string file in files)
            {
                // For folder "$/P/src" and file "C:\w\a.cs" the path is "$/P/src/a.cs".
                paths[count] = CombineFolderPaths(folder, Path.GetFileName(file), activeSettings);
                count++;
            }
            workspace.Get(paths, Microsoft.TeamFoundation.VersionControl.Client.VersionSpec.Latest, Microsoft.TeamFoundation.VersionControl.Client.RecursionType.None, Microsoft.TeamFoundation.VersionControl.Client.GetOptions.Overwrite);                
        }

        #endregion
        #region commit and comparision

        /// <summary>
        /// Does nothing; CheckIn, Add, UndoCheckOut, Delete and SubmitChanges still call it.
        /// </summary>
        public void Commit(string folder, List<string> files)
        {
        }

        /// <summary>
        /// Always reports the file as different and returns false.
        /// </summary>
        public bool GetIsDifferent(string folder, string filename, IRevisionInfo revision, string localFile, out bool isDifferent)
        {
            isDifferent = true;
            return false;
        }
        #endregion

        #region properties

        /// <summary>
        /// Returns false without contacting the server.
        /// </summary>
        public bool ChangeComment(string folder, string fileName, IRevisionInfo info, string newComment)
        {
            return false;
        }

        /// <summary>
        /// this allows providers to use thier own custom check dialogs
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="localpath"></param>
        /// <param name="comment"></param>
        /// <param name="hideDialog"></param>
        /// <returns></returns>
        public IActionOptions CheckOutPrompt(string caption, string localpath, string comment, bool hideDialog, bool requireComment)
        {
            // With hideDialog the given comment is wrapped directly, so requireComment is not
            // checked.
            if (hideDialog)
            {
                return new ActionOptions(comment);
            }
            return CheckOutDialog.ShowDialog(caption, localpath, comment, requireComment, null);
        }

        /// <summary>
        /// this allows providers to use thier own custom commit dialogs
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="items"></param>
        /// <returns></returns>
        public IActionOptions CommitPrompt(string caption, ICollection<ICommitItemInfo> items)
        {
            // Passes this provider to the dialog along with the items.
            return CheckInDialog.ShowDialog(caption, items, this);
        }

		public IActionOptions GetLatestPrompt(string caption, ICollection<ICommitItemInfo> items)
		{
			return Controls.GetLatestDialog.ShowDialog(caption, items);
		}
        #endregion

        #region IVersionControlProvider Members


		/// <summary>
		/// Always true, so the properties setup is offered for this provider.
		/// </summary>
		public bool HasProperties
		{
			get
			{
				return true;
			}
		}

        #endregion

        #region IVersionControlProvider Members

        /// <summary>
        /// Shows the properties dialog when forced or when no TFS properties exist. For the active
        /// settings the current connection is reused; otherwise a temporary one is created, and
        /// errors while creating it are ignored, so the dialog still opens with a null server. A
        /// cancel is swallowed.
        /// </summary>
        public void SetupProperties(System.Windows.Forms.Form parentForm, IProviderSetting settings, bool forceDialog, bool readOnlyCriticalProperties)
        {
            var properties = settings.CustomSettings as TFSProperties;
            if (forceDialog || properties == null)
            {
                // check if the settings are the active settings
                Microsoft.TeamFoundation.Client.TeamFoundationServer server=null;
                try
                {
                    if (settings == activeSettings)
                    {
                        server = this.tfsServer;
                    }
                    try
                    {
                        if (server == null)
                        {
                            // reset server connection and try again
                            server = CreateServer(settings);
                        }
                    }
                    catch
                    {
                        // eat exceptions here
                    }

                    PropertiesDialog.ShowDialog(settings, server, readOnlyCriticalProperties);
                }
                catch (OperationCanceledException)
                {
                    // eat
                }
                finally
                {
                    // Only a temporary connection is disposed; the provider's own connection stays
                    // open.
                    if (server != null && server != this.tfsServer)
                    {
                        server.Dispose();
                    }
                }
            }
        }

    	public void ValidateServer(IProviderSetting settings)
        {
           // A null settings object passes without any check.
           if (settings == null)
			{
				return;
			}
			try
			{
				// A full connect and authenticate is attempted and the connection disposed at
				// once. CreateServer may rewrite settings.Server into URI form as a side effect.
				using (var server = CreateServer(settings))
				{
					return;
				}
			}
			catch (Exception ex)
			{
                // Any failure is wrapped with the server name and the original exception as its
                // cause.
                throw new VersionControlException(Util.GetString(typeof(TFSProvider), "Unable to validate server {0}", settings.Server), ex);
			}
        }


        /// <summary>
        /// Reads extended details for all non-deleted files under folder, recursively. A file at
        /// its latest version gets CheckedIn, and one that is not gets Latest. Name is the local
        /// path, taken from LocalItem or mapped from the source server path.
        /// </summary>
        public IList<IRevisionInfo> GetStatus(string folder)
        {
            var folders = new List<Microsoft.TeamFoundation.VersionControl.Client.ItemSpec>();
            folders.Add(new Microsoft.TeamFoundation.VersionControl.Client.ItemSpec(folder, Microsoft.TeamFoundation.VersionControl.Client.RecursionType.Full));
            var extendedItems =
                workspace.GetExtendedItems(
                    folders.ToArray(),
                    Microsoft.TeamFoundation.VersionControl.Client.DeletedState.NonDeleted,
                    Microsoft.TeamFoundation.VersionControl.Client.ItemType.File);
            // 100 is only the starting capacity; the list grows as needed.
            var ret = new List<IRevisionInfo>(100);
            foreach(var array in extendedItems)
            {
                foreach(var item in array)
                {
                    var r = new Quest.VersionControl.Common.RevisionInfo();
                    r.Success = true;
                    if (item.IsLatest)
                    {
                        r.Status = Quest.VersionControl.Common.StatusType.CheckedIn;
                    }
                    else
                    {
                        r.Status = Quest.VersionControl.Common.StatusType.Latest;
                    }
                    // Folder is the server path up to the last '/': "$/P/src/a.cs" gives
                    // "$/P/src".
                    r.Folder = item.TargetServerItem.Substring(0, item.TargetServerItem.LastIndexOf('/'));
                    if (item.LocalItem != null)
                    {
                        r.Name = item.LocalItem;
                    }
                    else
                    {
                        r.Name = workspace.GetLocalItemForServerItem(item.SourceServerItem);
                    }
                    // Revision is the version held in the workspace, not the latest on the server.
                    r.Revision = item.VersionLocal.ToString();
                    ret.Add(r);
                }               
            }
            return ret;
        }

        public void UpdateFolder(string folder, string revision)
        {
            // The revision argument is not read; the folder is always brought to the latest
            // version, recursively, with Overwrite.
            workspace.Get(new[] { folder }, Microsoft.TeamFoundation.VersionControl.Client.VersionSpec.Latest, Microsoft.TeamFoundation.VersionControl.Client.RecursionType.Full, Microsoft.TeamFoundation.VersionControl.Client.GetOptions.Overwrite);
        }

        /// <summary>
        /// Returns null when pathDir has no server mapping or no changeset is returned. revision
        /// must parse as an integer, otherwise Int32.Parse throws.
        /// </summary>
        public IList<IRevisionInfo> GetRevisionItems(string pathDir, string revision)
        {
            string folder = workspace.TryGetServerItemForLocalItem(pathDir);
            if (folder == null)
            {
                return null;
            }
            var changeset = versionControl.GetChangeset(Int32.Parse(revision), true, false);
            if (changeset == null)
            {
                return null;
            }
            List<IRevisionInfo> ret = new List<IRevisionInfo>();
            foreach (Microsoft.TeamFoundation.VersionControl.Client.Change change in changeset.Changes)
            {
                // Each change becomes an entry named by its server path, with the changeset
                // comment as message and no folder.
                var info = Info(null, change.Item.ServerItem, true, changeset.Comment);
                // Add is tested before Delete and Delete before Edit, so combined flags take the
                // first match; other change types keep the default status.
                if ((change.ChangeType & Microsoft.TeamFoundation.VersionControl.Client.ChangeType.Add) == Microsoft.TeamFoundation.VersionControl.Client.ChangeType.Add)
                {
                    info.Status = StatusType.Added;
                }
                else if ((change.ChangeType & Microsoft.TeamFoundation.VersionControl.Client.ChangeType.Delete) == Microsoft.TeamFoundation.VersionControl.Client.ChangeType.Delete)
                {
                    info.Status = StatusType.Deleted;
                }
                else if ((change.ChangeType & Microsoft.TeamFoundation.VersionControl.Client.ChangeType.Edit) == Microsoft.TeamFoundation.VersionControl.Client.ChangeType.Edit)
                {
                    info.Status = StatusType.Edited;
                }
                ret.Add(info);
            }
            return ret;
        }
        #endregion

		#region IVersionControlProvider Members


    	/// <summary>
    	/// Valid means the root folder maps to an existing local directory equal, ignoring case, to
    	/// settings.WorkingDirectory. Any other exception, including one raised because workspace
    	/// is null, is wrapped in VersionControlException; that type itself passes through
    	/// unchanged.
    	/// </summary>
    	public void ValidateWorkingDirectory(IProviderSetting settings)
    	{
            try
            {
                string workingFolder = workspace.GetLocalItemForServerItem(settings.RootFolder);
                if (workingFolder == null || !Directory.Exists(workingFolder) || string.Compare(workingFolder, settings.WorkingDirectory, true, CultureInfo.InvariantCulture) != 0)
                {
                    throw new VersionControlException(Util.GetString(typeof(TFSProvider), "Working directory is not valid"));
                }
            }
            catch (Exception ex)
            {
                if (!(ex is VersionControlException))
                {
                    throw new VersionControlException(ex.Message, ex);
                }
                throw;
            }
    	}

    	/// <summary>
    	/// The mapping goes through SetVCFolderWorkingFolder, so CheckWorkspace runs first. GetAll
    	/// then downloads every file under the root, even those the workspace already holds.
    	/// </summary>
    	public void InitializeWorkingDirectory(IProviderSetting settings)
        {
            // map to working directory
            SetVCFolderWorkingFolder(settings.RootFolder, settings.WorkingDirectory, settings);
            // get all files
            workspace.Get(new[] { settings.RootFolder }, Microsoft.TeamFoundation.VersionControl.Client.VersionSpec.Latest, Microsoft.TeamFoundation.VersionControl.Client.RecursionType.Full, Microsoft.TeamFoundation.VersionControl.Client.GetOptions.GetAll);
        }

		#endregion



        #region IVersionControlProvider Members



        public bool HasSubtypes
        {
            // Always false, so no subtype ids are offered.
            get { return false; }
        }

        public List<string> GetSubtypeIds(bool allowInternet)
        {
            // Returns null, matching HasSubtypes being false.
            return null;
        }

        public string GetSubtypeDisplayName(string subtypeId)
        {
            // Returns the id itself as the display name.
            return subtypeId;
        }

        public XmlDocument GetDisplayData()
        {
            // Returns null; this provider supplies no display data.
            return null;
        }

        #endregion
        #endregion
    }
}
