// Stand-in for the TFS version-control client, written for this project: the members the plug-in
// calls, doing the work against the in-process server of Server.cs and on real local files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public enum RecursionType { None, OneLevel, Full }
    public enum ItemType { Any, Folder, File }
    public enum DeletedState { NonDeleted, Deleted, Any }
    /// <summary>
    /// Only None is defined in this stub; the TFS client's LockLevel also has values that place a
    /// check-in or check-out lock.
    /// </summary>
    public enum LockLevel { None }
    public enum Resolution { None, AcceptMerge, AcceptYours }
    public enum WebServiceLevel { PreTfs2010, Tfs2010, Tfs2012 }
    [Flags] public enum GetOptions { None = 0, Overwrite = 1, GetAll = 2 }
    [Flags] public enum ChangeType { None = 0, Add = 1, Edit = 2, Delete = 4 }

    public class VersionControlException : Exception
    {
        public VersionControlException(string message) : base(message) { }
    }

    public class ItemNotMappedException : VersionControlException
    {
        public ItemNotMappedException(string message) : base(message) { }
    }

    public class WorkingFolderInUseException : VersionControlException
    {
        public WorkingFolderInUseException(string message) : base(message) { }
    }

    public class WorkspaceNotFoundException : VersionControlException
    {
        public WorkspaceNotFoundException(string message) : base(message) { }
    }

    public class CheckinException : VersionControlException
    {
        public CheckinException(string message, Conflict[] conflicts) : base(message) => Conflicts = conflicts;

        public Conflict[] Conflicts { get; }
    }

    /// <summary>The latest version ("T") or a changeset ("C5").</summary>
    public class VersionSpec
    {
        internal readonly int ChangesetId; // 0 for latest

        VersionSpec(int changesetId) => ChangesetId = changesetId;

        public static VersionSpec Latest { get; } = new VersionSpec(0);

        public string DisplayString => ChangesetId == 0 ? "T" : "C" + ChangesetId;

        /// <summary>The highest changeset id this version takes in.</summary>
        internal int Limit => ChangesetId == 0 ? int.MaxValue : ChangesetId;

        /// <summary>
        /// This stub parses only T and changeset numbers, with or without a leading C, and ignores
        /// user. The TFS client also accepts date, label and workspace version specs, and it uses
        /// user to resolve a workspace spec.
        /// </summary>
        public static VersionSpec ParseSingleSpec(string versionSpec, string user)
        {
            string text = versionSpec.Trim();
            if (text.Equals("T", StringComparison.OrdinalIgnoreCase))
            {
                return Latest;
            }
            if (text.StartsWith("C", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(1);
            }
            int id;
            if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0)
            {
                return new VersionSpec(id);
            }
            throw new VersionControlException("The version '" + versionSpec + "' is not a valid version.");
        }
    }

    public class ItemSpec
    {
        public ItemSpec(string item, RecursionType recursionType)
        {
            Item = item;
            RecursionType = recursionType;
        }

        public string Item { get; }
        public RecursionType RecursionType { get; }
    }

    public class GetRequest
    {
        public GetRequest(string item, RecursionType recursionType, VersionSpec versionSpec)
        {
            ItemSpec = new ItemSpec(item, recursionType);
            VersionSpec = versionSpec;
        }

        public ItemSpec ItemSpec { get; }
        public VersionSpec VersionSpec { get; }
    }

    public class WorkingFolder
    {
        public WorkingFolder(string serverItem, string localItem)
        {
            ServerItem = serverItem;
            LocalItem = localItem;
        }

        public string ServerItem { get; }
        public string LocalItem { get; }
    }

    /// <summary>One revision of an item on the server, as made by one changeset.</summary>
    public class Item
    {
        internal readonly bool Deleted;
        internal readonly byte[] Content;

        internal Item(string serverItem, ItemType itemType, int changesetId, bool deleted, byte[] content)
        {
            ServerItem = serverItem;
            ItemType = itemType;
            ChangesetId = changesetId;
            Deleted = deleted;
            Content = content;
        }

        public string ServerItem { get; }
        public ItemType ItemType { get; }
        public int ChangesetId { get; }

        public void DownloadFile(string localFileName)
        {
            if (Deleted || ItemType != ItemType.File)
            {
                throw new VersionControlException(ServerItem + " has no file content at changeset " + ChangesetId + ".");
            }
            WriteFile(localFileName, Content, false);
        }

        internal static void WriteFile(string path, byte[] content, bool readOnly)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (File.Exists(path))
            {
                new FileInfo(path).IsReadOnly = false;
            }
            File.WriteAllBytes(path, content);
            new FileInfo(path).IsReadOnly = readOnly;
        }
    }

    public class ItemSet
    {
        public Item[] Items { get; internal set; }
    }

    public class ExtendedItem
    {
        public string SourceServerItem { get; internal set; }
        public string TargetServerItem { get; internal set; }
        public string LocalItem { get; internal set; }
        public int VersionLocal { get; internal set; }
        public bool IsLatest { get; internal set; }
    }

    public class Change
    {
        public Item Item { get; internal set; }
        public ChangeType ChangeType { get; internal set; }
    }

    public class Changeset
    {
        public int ChangesetId { get; internal set; }
        public string Committer { get; internal set; }
        public string Comment { get; internal set; }
        public DateTime CreationDate { get; internal set; }
        public Change[] Changes { get; internal set; }
    }

    public class PendingChange
    {
        internal ItemType ItemType;
        public string ServerItem { get; internal set; }
        public string LocalItem { get; internal set; }
        public ChangeType ChangeType { get; internal set; }
        /// <summary>The version the change was pended against; 0 for an add.</summary>
        public int Version { get; internal set; }
        public DateTime CreationDate { get; internal set; }

        /// <summary>The local folder that holds the item.</summary>
        public string LocalOrServerFolder => LocalItem == null ? PathUtil.Parent(ServerItem) : Path.GetDirectoryName(LocalItem);
    }

    public class PendingSet
    {
        public string OwnerName { get; internal set; }
        public PendingChange[] PendingChanges { get; internal set; }
    }

    /// <summary>An edit pended against a version older than the server's latest.</summary>
    public class Conflict
    {
        internal string ServerItem;
        public Resolution Resolution { get; set; }
        public bool IsForced { get; set; }
    }

    public class Failure
    {
        public string Message { get; internal set; }
    }

    public class GetStatus
    {
        internal Failure[] Failures;
        public int NumFailures => Failures.Length;
        public Failure[] GetFailures() => Failures;
    }

    public delegate void GettingEventHandler(object sender, GettingEventArgs e);
    public delegate void PendingChangeEventHandler(object sender, PendingChangeEventArgs e);
    public delegate void ExceptionEventHandler(object sender, ExceptionEventArgs e);
    public delegate void ConflictEventHandler(object sender, ConflictEventArgs e);

    public class GettingEventArgs : EventArgs
    {
    }

    public class PendingChangeEventArgs : EventArgs
    {
    }

    public class ExceptionEventArgs : EventArgs
    {
        public Workspace Workspace { get; internal set; }
        public Failure Failure { get; internal set; }
        public Exception Exception { get; internal set; }
    }

    public class ConflictEventArgs : EventArgs
    {
    }

    /// <summary>The version-control service of one connection: its user, the server's workspaces, items and history.</summary>
    public class VersionControlServer
    {
        internal readonly ServerState State;

        internal VersionControlServer(ServerState state, string authenticatedUser)
        {
            State = state;
            AuthenticatedUser = authenticatedUser;
        }

        public string AuthenticatedUser { get; }

        public WebServiceLevel WebServiceLevel => State.Level;

        /// <summary>
        /// Only NonFatalError is raised in this stub. Getting, NewPendingChange and Conflict never
        /// fire, whereas the TFS client raises Getting as a get processes items and
        /// NewPendingChange as changes are pended.
        /// </summary>
        public event GettingEventHandler Getting;
        public event PendingChangeEventHandler NewPendingChange;
        public event ExceptionEventHandler NonFatalError;
        public event ConflictEventHandler Conflict;

        internal void OnNonFatalError(Workspace workspace, string message) => NonFatalError?.Invoke(this, new ExceptionEventArgs { Workspace = workspace, Failure = new Failure { Message = message } });

        public Workspace GetWorkspace(string workspaceName, string workspaceOwner)
        {
            lock (State)
            {
                WorkspaceState ws = State.Workspaces.FirstOrDefault(w => PathUtil.Eq(w.Name, workspaceName) && PathUtil.Eq(w.Owner, workspaceOwner));
                if (ws == null)
                {
                    throw new WorkspaceNotFoundException("The workspace " + workspaceName + ";" + workspaceOwner + " does not exist.");
                }
                return new Workspace(this, ws);
            }
        }

        public Workspace CreateWorkspace(string name, string owner)
        {
            lock (State)
            {
                if (State.Workspaces.Any(w => PathUtil.Eq(w.Name, name) && PathUtil.Eq(w.Owner, owner)))
                {
                    throw new VersionControlException("The workspace " + name + ";" + owner + " already exists.");
                }
                var ws = new WorkspaceState { Server = State, Name = name, Owner = owner, Computer = Environment.MachineName };
                State.Workspaces.Add(ws);
                return new Workspace(this, ws);
            }
        }

        /// <summary>Workspaces by name, owner and computer; null matches any.</summary>
        public Workspace[] QueryWorkspaces(string workspaceName, string workspaceOwner, string computer)
        {
            lock (State)
            {
                return State.Workspaces
                    .Where(w => (workspaceName == null || PathUtil.Eq(w.Name, workspaceName)) &&
                                (workspaceOwner == null || PathUtil.Eq(w.Owner, workspaceOwner)) &&
                                (computer == null || PathUtil.Eq(w.Computer, computer)))
                    .Select(w => new Workspace(this, w)).ToArray();
            }
        }

        public Item GetItem(string path)
        {
            lock (State)
            {
                string server = State.ToServer(path, AuthenticatedUser);
                Item item = server == null ? null : State.Live(server);
                if (item == null)
                {
                    throw new VersionControlException("There is no item " + path + " on the server.");
                }
                return item;
            }
        }

        public ItemSet GetItems(string path, RecursionType recursion)
        {
            lock (State)
            {
                string server = State.ToServer(path, AuthenticatedUser);
                if (server == null)
                {
                    return new ItemSet { Items = new Item[0] };
                }
                Item[] items = State.Paths(server, recursion).Select(p => State.Live(p)).Where(i => i != null)
                    .OrderBy(i => i.ServerItem, StringComparer.OrdinalIgnoreCase).ToArray();
                return new ItemSet { Items = items };
            }
        }

        /// <summary>
        /// The changesets that touch the item (with Full, or anything below it), newest first, each
        /// holding only those changes; a Changeset[] as IEnumerable.
        /// </summary>
        public IEnumerable QueryHistory(string path, VersionSpec version, int deletionId, RecursionType recursion, string user,
            VersionSpec versionFrom, VersionSpec versionTo, int maxCount, bool includeChanges, bool slotMode)
        {
            lock (State)
            {
                string server = State.ToServer(path, AuthenticatedUser);
                if (server == null)
                {
                    throw new ItemNotMappedException("There is no working folder mapping for " + path + ".");
                }
                // This stub ignores user, versionFrom, version, deletionId and slotMode, and
                // applies only versionTo and maxCount. The TFS client also limits history to the
                // named user's changesets and to those from versionFrom onward.
                int to = versionTo == null ? int.MaxValue : versionTo.Limit;
                var result = new List<Changeset>();
                for (int i = State.Changesets.Count - 1; i >= 0 && result.Count < maxCount; i--)
                {
                    Changeset c = State.Changesets[i];
                    Change[] changes = c.Changes.Where(x => PathUtil.Under(x.Item.ServerItem, server, recursion)).ToArray();
                    if (changes.Length > 0 && c.ChangesetId <= to)
                    {
                        result.Add(new Changeset { ChangesetId = c.ChangesetId, Committer = c.Committer, Comment = c.Comment, CreationDate = c.CreationDate, Changes = includeChanges ? changes : new Change[0] });
                    }
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// This stub ignores includeChanges and returns the stored changeset with all its changes.
        /// In the TFS client, a false includeChanges returns the changeset without its changes.
        /// </summary>
        public Changeset GetChangeset(int changesetId, bool includeChanges, bool includeDownloadInfo)
        {
            lock (State)
            {
                if (changesetId < 1 || changesetId > State.Changesets.Count)
                {
                    throw new VersionControlException("The changeset " + changesetId + " does not exist.");
                }
                return State.Changesets[changesetId - 1];
            }
        }
    }

    /// <summary>A client's handle on a workspace that the server holds.</summary>
    public class Workspace
    {
        readonly VersionControlServer vcs;
        readonly WorkspaceState ws;

        internal Workspace(VersionControlServer vcs, WorkspaceState ws)
        {
            this.vcs = vcs;
            this.ws = ws;
        }

        ServerState S => ws.Server;
        public string Name => ws.Name;
        public string OwnerName => ws.Owner;
        public string Computer => ws.Computer;
        public string Comment => ws.Comment;
        public bool IsLocal => ws.IsLocal;

        public WorkingFolder[] Folders
        {
            get { lock (S) return ws.Folders.ToArray(); }
        }

        /// <summary>
        /// The body is empty in this stub. In the TFS client, this call reloads the workspace's
        /// mappings from the server.
        /// </summary>
        public void RefreshMappings()
        {
            // the mappings are read from the server on each use
        }

        public void Update(string newName, string newComment, WorkingFolder[] newMappings)
        {
            lock (S)
            {
                if (S.Workspaces.Any(w => w != ws && PathUtil.Eq(w.Name, newName) && PathUtil.Eq(w.Owner, ws.Owner)))
                {
                    throw new VersionControlException("The workspace " + newName + ";" + ws.Owner + " already exists.");
                }
                var folders = newMappings.Select(f => new WorkingFolder(S.Canon(PathUtil.NormServer(f.ServerItem)), PathUtil.NormLocal(f.LocalItem))).ToList();
                folders.ForEach(f => CheckFolderFree(f.LocalItem));
                ws.Name = newName;
                ws.Comment = newComment;
                ws.Folders = folders;
            }
        }

        /// <summary>Maps a server folder to a local folder; only another workspace on this computer mapping that same local folder is refused.</summary>
        public void Map(string teamProject, string localPath)
        {
            lock (S)
            {
                string server = S.Canon(PathUtil.NormServer(teamProject)), local = PathUtil.NormLocal(localPath);
                CheckFolderFree(local);
                ws.Folders.RemoveAll(f => PathUtil.Eq(f.ServerItem, server) || PathUtil.LocalRelative(local, f.LocalItem) == "");
                ws.Folders.Add(new WorkingFolder(server, local));
            }
        }

        void CheckFolderFree(string local)
        {
            WorkspaceState other = S.Workspaces.FirstOrDefault(w => w != ws && w.IsLocal && w.Folders.Any(f => PathUtil.LocalRelative(local, f.LocalItem) == ""));
            if (other != null)
            {
                throw new WorkingFolderInUseException("The working folder " + local + " is already in use by the workspace " + other.Name + ";" + other.Owner + " on computer " + other.Computer + ".");
            }
        }

        public string TryGetServerItemForLocalItem(string localItem)
        {
            lock (S) return ws.ToServer(localItem);
        }

        public string TryGetLocalItemForServerItem(string serverItem)
        {
            lock (S) return ws.ToLocal(ws.ToServer(serverItem));
        }

        public string GetServerItemForLocalItem(string localItem) => TryGetServerItemForLocalItem(localItem) ?? throw new ItemNotMappedException(NotMapped(localItem));

        public string GetLocalItemForServerItem(string serverItem) => TryGetLocalItemForServerItem(serverItem) ?? throw new ItemNotMappedException(NotMapped(serverItem));

        public WorkingFolder TryGetWorkingFolderForServerItem(string serverItem)
        {
            lock (S)
            {
                string server = ws.ToServer(serverItem), local = ws.ToLocal(server);
                return local == null ? null : new WorkingFolder(server, local);
            }
        }

        string NotMapped(string path) => "There is no working folder mapping for " + path + " in workspace " + Name + ".";

        PendingChange FindPending(string serverItem) => ws.Pending.FirstOrDefault(c => PathUtil.Eq(c.ServerItem, serverItem));

        List<string> Roots(string[] items) => items.Select(ws.ToServer).Where(s => s != null).ToList();

        static PendingChange[] ChangesOn(WorkspaceState w, List<string> roots, RecursionType recursion) =>
            w.Pending.Where(c => roots.Any(r => PathUtil.Under(c.ServerItem, r, recursion))).ToArray();

        static void SetReadOnly(string path, bool readOnly)
        {
            if (File.Exists(path))
            {
                new FileInfo(path).IsReadOnly = readOnly;
            }
        }

        /// <summary>Pends on each path; pendOne returns null when done, else why not, which is warned about and not counted.</summary>
        int PendEach(IEnumerable<string> paths, Func<string, string> pendOne)
        {
            lock (S)
            {
                int count = 0;
                foreach (string path in paths)
                {
                    string failure = pendOne(path);
                    if (failure == null)
                    {
                        count++;
                    }
                    else
                    {
                        vcs.OnNonFatalError(this, failure);
                    }
                }
                return count;
            }
        }

        void Pend(string server, string local, ChangeType changeType, int version, ItemType itemType)
        {
            ws.Pending.Add(new PendingChange { ServerItem = server, LocalItem = local, ChangeType = changeType, Version = version, ItemType = itemType, CreationDate = DateTime.Now });
        }

        /// <summary>Pends edits on files this workspace has got (an item already pending counts) and makes them writable.</summary>
        public int PendEdit(string[] paths, RecursionType recursion) => PendEach(paths, path =>
        {
            // This stub ignores recursion and pends only the named path. The TFS client, given a
            // folder with Full recursion, also pends edits on the files below it.
            string server = ws.ToServer(path), local = ws.ToLocal(server);
            Item item = server == null ? null : S.Live(server);
            int have;
            if (local == null) return NotMapped(path);
            if (FindPending(server) != null) return null;
            if (item == null || item.ItemType != ItemType.File) return "The file " + path + " is not under version control.";
            if (!ws.Have.TryGetValue(server, out have)) return "The item " + server + " has not been got into workspace " + Name + "; get it first.";
            SetReadOnly(local, false);
            Pend(server, local, ChangeType.Edit, have, ItemType.File);
            return null;
        });

        public int PendAdd(string path) => PendAdd(new[] { path }, false);

        /// <summary>Pends adds of local files or folders (or a folder named by its server path) that the server doesn't hold.</summary>
        public int PendAdd(string[] filePaths, bool recursive)
        {
            // This stub ignores recursive, so a folder is pended alone. The TFS client, with
            // recursive set, also pends adds for the folder's contents.
            return PendEach(filePaths, path =>
            {
                string server = ws.ToServer(path), local = ws.ToLocal(server);
                bool folder = Directory.Exists(local) || (PathUtil.IsServerPath(path) && !File.Exists(local));
                if (local == null) return NotMapped(path);
                if (S.Live(server) != null || FindPending(server) != null) return "The item " + server + " already exists or already has a pending change.";
                if (!folder && !File.Exists(local)) return "The file " + local + " cannot be found.";
                Pend(server, local, folder ? ChangeType.Add : ChangeType.Add | ChangeType.Edit, 0, folder ? ItemType.Folder : ItemType.File);
                return null;
            });
        }

        /// <summary>Pends deletes; a folder's delete is one change (its check-in deletes all below). updateDisk removes the local copy.</summary>
        public int PendDelete(string[] paths, RecursionType recursion, LockLevel lockLevel, bool updateDisk) => PendEach(paths, path =>
        {
            // This stub ignores recursion and lockLevel, and no lock is ever placed; the TFS
            // client applies the requested lock level to the pended delete.
            string server = ws.ToServer(path), local = ws.ToLocal(server);
            Item item = server == null ? null : S.Live(server);
            int have;
            if (local == null) return NotMapped(path);
            if (FindPending(server)?.ChangeType == ChangeType.Delete) return null;
            if (item == null) return "The item " + path + " is not under version control.";
            ws.Have.TryGetValue(server, out have);
            // the delete takes the place of any change pended on the item or below it
            ws.Pending.RemoveAll(c => PathUtil.Under(c.ServerItem, server, RecursionType.Full));
            if (updateDisk && Directory.Exists(local))
            {
                Array.ForEach(Directory.GetFiles(local, "*", SearchOption.AllDirectories), f => SetReadOnly(f, false));
                Directory.Delete(local, true);
            }
            else if (updateDisk)
            {
                SetReadOnly(local, false);
                File.Delete(local);
            }
            Pend(server, local, ChangeType.Delete, have, item.ItemType);
            return null;
        });

        public PendingChange[] GetPendingChanges(string path) => GetPendingChanges(new[] { path }, RecursionType.None, false);

        public PendingChange[] GetPendingChanges(string path, RecursionType recursion) => GetPendingChanges(new[] { path }, recursion, false);

        public PendingChange[] GetPendingChanges(string[] items) => GetPendingChanges(items, RecursionType.None, false);

        public PendingChange[] GetPendingChanges(string[] items, RecursionType recursion) => GetPendingChanges(items, recursion, false);

        /// <summary>This workspace's pending changes on the items (and, as the recursion says, below them).</summary>
        public PendingChange[] GetPendingChanges(string[] items, RecursionType recursion, bool includeDownloadInfo)
        {
            lock (S) return ChangesOn(ws, Roots(items), recursion);
        }

        /// <summary>The pending changes on these items in every workspace on the server (any computer).</summary>
        public PendingSet[] QueryPendingSets(string[] items, RecursionType recursion, string queryWorkspaceName, string queryUserName, bool includeDownloadInfo)
        {
            // This stub ignores queryWorkspaceName and queryUserName and returns every workspace's
            // changes. The TFS client narrows the result to the named workspace and user when they
            // are given.
            lock (S)
            {
                List<string> roots = Roots(items);
                return S.Workspaces
                    .Select(w => new PendingSet { OwnerName = w.Owner, PendingChanges = ChangesOn(w, roots, recursion) })
                    .Where(s => s.PendingChanges.Length > 0).ToArray();
            }
        }

        /// <summary>
        /// Checks the changes in as one changeset and returns its id. Edits pended against an older
        /// version than the latest are conflicts: nothing is committed and the workspace keeps them.
        /// </summary>
        public int CheckIn(PendingChange[] changes, string comment)
        {
            lock (S)
            {
                List<PendingChange> mine = ws.Pending.Where(c => changes.Any(x => PathUtil.Eq(x.ServerItem, c.ServerItem))).ToList();
                if (mine.Count == 0)
                {
                    throw new CheckinException("There are no pending changes to check in.", new Conflict[0]);
                }
                var conflicts = new List<Conflict>();
                foreach (PendingChange c in mine)
                {
                    Item latest = S.Live(c.ServerItem);
                    bool add = (c.ChangeType & ChangeType.Add) != 0, edit = (c.ChangeType & ChangeType.Edit) != 0;
                    if (add ? latest != null : latest == null)
                    {
                        throw new CheckinException("The item " + c.ServerItem + (add ? " already exists." : " no longer exists."), new Conflict[0]);
                    }
                    if (edit && !add && latest.ChangesetId > c.Version)
                    {
                        conflicts.Add(new Conflict { ServerItem = c.ServerItem });
                    }
                    else if (edit && !File.Exists(c.LocalItem))
                    {
                        throw new CheckinException("The file " + c.LocalItem + " cannot be found.", new Conflict[0]);
                    }
                }
                if (conflicts.Count > 0)
                {
                    ws.Conflicts.RemoveAll(x => conflicts.Any(n => PathUtil.Eq(n.ServerItem, x.ServerItem)));
                    ws.Conflicts.AddRange(conflicts);
                    string message = "The check-in has conflicts: " + string.Join(", ", conflicts.Select(x => x.ServerItem)) + " changed on the server since they were got.";
                    throw new CheckinException(message, conflicts.ToArray());
                }

                int id = S.Changesets.Count + 1;
                var done = new List<Change>();
                foreach (PendingChange c in mine.OrderBy(c => c.ServerItem.Length))
                {
                    if (c.ChangeType == ChangeType.Delete)
                    {
                        foreach (Item item in S.Paths(c.ServerItem, RecursionType.Full).Select(p => S.Live(p)).Where(i => i != null).ToList())
                        {
                            Commit(new Item(item.ServerItem, item.ItemType, id, true, null), ChangeType.Delete, done);
                        }
                        continue;
                    }
                    // an add also makes its missing parent folders
                    var missing = new List<string>();
                    for (string p = PathUtil.Parent(c.ServerItem); c.ChangeType != ChangeType.Edit && S.Live(p) == null; p = PathUtil.Parent(p))
                    {
                        missing.Insert(0, p);
                    }
                    missing.ForEach(p => Commit(new Item(p, ItemType.Folder, id, false, null), ChangeType.Add, done));
                    byte[] content = c.ItemType == ItemType.File ? File.ReadAllBytes(c.LocalItem) : null;
                    Commit(new Item(c.ServerItem, c.ItemType, id, false, content), c.ChangeType, done);
                }
                ws.Pending.RemoveAll(mine.Contains);
                ws.Conflicts.RemoveAll(x => mine.Any(c => PathUtil.Eq(c.ServerItem, x.ServerItem)));
                S.Changesets.Add(new Changeset { ChangesetId = id, Committer = ws.Owner, Comment = comment, CreationDate = DateTime.Now, Changes = done.ToArray() });
                return id;
            }
        }

        /// <summary>Stores one revision and records it in this workspace: got (read-only) or, for a delete, gone.</summary>
        void Commit(Item item, ChangeType changeType, List<Change> done)
        {
            S.AddRevision(item);
            done.Add(new Change { Item = item, ChangeType = changeType });
            string local = ws.ToLocal(item.ServerItem);
            if (item.Deleted)
            {
                ws.Have.Remove(item.ServerItem);
            }
            else if (local != null)
            {
                ws.Have[item.ServerItem] = item.ChangesetId;
                SetReadOnly(local, true);
            }
        }

        public Conflict[] QueryConflicts(string[] pathFilters, bool recursive)
        {
            // This stub ignores recursive, so only conflicts on exactly the filtered items are
            // returned. The TFS client, with recursive set, also returns conflicts on items below
            // those paths.
            lock (S)
            {
                List<string> roots = Roots(pathFilters);
                return ws.Conflicts.Where(x => roots.Any(r => PathUtil.Eq(x.ServerItem, r))).ToArray();
            }
        }

        /// <summary>
        /// AcceptMerge merges the local file with the latest version by lines (see Merge); where both changed
        /// the same lines differently and the resolution isn't forced, the conflict stays and the file is left
        /// alone. AcceptYours keeps the local content. The pending change moves onto the latest version.
        /// </summary>
        public void ResolveConflict(Conflict conflict)
        {
            lock (S)
            {
                PendingChange pending = FindPending(conflict.ServerItem);
                Item latest = S.Live(conflict.ServerItem);
                if (conflict.Resolution == Resolution.None || !ws.Conflicts.Any(x => PathUtil.Eq(x.ServerItem, conflict.ServerItem)))
                {
                    return;
                }
                if (pending != null && latest != null && conflict.Resolution == Resolution.AcceptMerge)
                {
                    string merged = Merge(Lines(Encoding.UTF8.GetString(S.At(pending.ServerItem, pending.Version).Content)),
                        Lines(Encoding.UTF8.GetString(latest.Content)), Lines(Encoding.UTF8.GetString(File.ReadAllBytes(pending.LocalItem))), conflict.IsForced);
                    if (merged == null)
                    {
                        return;
                    }
                    File.WriteAllText(pending.LocalItem, merged);
                }
                ws.Conflicts.RemoveAll(x => PathUtil.Eq(x.ServerItem, conflict.ServerItem));
                if (pending != null && latest != null)
                {
                    pending.Version = ws.Have[latest.ServerItem] = latest.ChangesetId;
                }
            }
        }

        /// <summary>The text's lines, each with its line end.</summary>
        static string[] Lines(string text) => Regex.Split(text, "(?<=\n)").Where(l => l.Length > 0).ToArray();

        /// <summary>
        /// A three-way merge: between the lines that both sides kept from the base, a stretch that only one
        /// side changed takes that side's lines; one that both changed differently takes yours when forced,
        /// else there is no merge (null).
        /// </summary>
        static string Merge(string[] baseLines, string[] theirs, string[] yours, bool forced)
        {
            int[] inTheirs = Match(baseLines, theirs), inYours = Match(baseLines, yours);
            var merged = new StringBuilder();
            for (int i = 0, t = 0, y = 0; i <= baseLines.Length; )
            {
                int j = i;
                while (j < baseLines.Length && (inTheirs[j] < 0 || inYours[j] < 0))
                {
                    j++;
                }
                int tEnd = j < baseLines.Length ? inTheirs[j] : theirs.Length, yEnd = j < baseLines.Length ? inYours[j] : yours.Length;
                string was = string.Concat(baseLines.Skip(i).Take(j - i)), their = string.Concat(theirs.Skip(t).Take(tEnd - t)), your = string.Concat(yours.Skip(y).Take(yEnd - y));
                if (their != was && your != was && your != their && !forced)
                {
                    return null;
                }
                merged.Append(their == was || your != was ? your : their);
                if (j < baseLines.Length)
                {
                    merged.Append(baseLines[j]);
                }
                i = j + 1;
                t = tEnd + 1;
                y = yEnd + 1;
            }
            return merged.ToString();
        }

        /// <summary>For each line of a, the line of b that a longest common subsequence pairs it with, else -1.</summary>
        static int[] Match(string[] a, string[] b)
        {
            var lcs = new int[a.Length + 1, b.Length + 1];
            for (int i = a.Length - 1; i >= 0; i--)
            {
                for (int j = b.Length - 1; j >= 0; j--)
                {
                    lcs[i, j] = a[i] == b[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
                }
            }
            int[] match = Enumerable.Repeat(-1, a.Length).ToArray();
            for (int i = 0, j = 0; i < a.Length && j < b.Length; )
            {
                if (a[i] == b[j])
                {
                    match[i++] = j++;
                }
                else if (lcs[i + 1, j] >= lcs[i, j + 1])
                {
                    i++;
                }
                else
                {
                    j++;
                }
            }
            return match;
        }

        /// <summary>Undoes pending changes: an edit's or a delete's items come back at the workspace's versions, read-only.</summary>
        public int Undo(PendingChange[] changes)
        {
            lock (S)
            {
                int count = 0;
                foreach (PendingChange pending in changes.Select(c => FindPending(c.ServerItem)).Where(c => c != null).ToList())
                {
                    ws.Pending.Remove(pending);
                    ws.Conflicts.RemoveAll(x => PathUtil.Eq(x.ServerItem, pending.ServerItem));
                    count++;
                    if ((pending.ChangeType & ChangeType.Add) != 0)
                    {
                        continue;
                    }
                    foreach (string p in S.Paths(pending.ServerItem, RecursionType.Full))
                    {
                        int have;
                        string local = ws.ToLocal(p);
                        Item item = ws.Have.TryGetValue(p, out have) ? S.At(p, have) : null;
                        if (item != null && item.ItemType == ItemType.Folder)
                        {
                            Directory.CreateDirectory(local);
                        }
                        else if (item != null)
                        {
                            Item.WriteFile(local, item.Content, true);
                        }
                    }
                }
                return count;
            }
        }

        public GetStatus Get() => Get(Folders.Select(f => new GetRequest(f.ServerItem, RecursionType.Full, VersionSpec.Latest)), GetOptions.None);

        public GetStatus Get(GetRequest request, GetOptions options) => Get(new[] { request }, options);

        public GetStatus Get(string[] items, VersionSpec version, RecursionType recursion, GetOptions options) =>
            Get(items.Select(i => new GetRequest(i, recursion, version)), options);

        /// <summary>
        /// Brings the workspace's copies to the requested versions: files written read-only, folders
        /// made, items gone at that version removed. Items already at that version (unless GetAll) and
        /// items with pending changes are left alone.
        /// </summary>
        GetStatus Get(IEnumerable<GetRequest> requests, GetOptions options)
        {
            lock (S)
            {
                var failures = new List<Failure>();
                foreach (GetRequest request in requests)
                {
                    string path = request.ItemSpec.Item, root = ws.ToServer(path);
                    int version = request.VersionSpec.Limit;
                    if (ws.ToLocal(root) == null)
                    {
                        failures.Add(new Failure { Message = NotMapped(path) });
                        continue;
                    }
                    if (S.Live(root, version) == null && !ws.Have.ContainsKey(root))
                    {
                        failures.Add(new Failure { Message = "No item matches " + path + " at version " + request.VersionSpec.DisplayString + "." });
                        continue;
                    }
                    // parents first when writing, children first when removing
                    List<string> paths = S.Paths(root, request.ItemSpec.RecursionType);
                    foreach (string p in paths.Where(p => S.Live(p, version) != null).Concat(paths.Where(p => S.Live(p, version) == null).Reverse()))
                    {
                        Item item = S.Live(p, version);
                        string local = ws.ToLocal(p);
                        int have;
                        bool got = ws.Have.TryGetValue(p, out have);
                        // skip items with pending changes, items gone that the workspace hasn't got, and items it has at that version
                        if (ws.Pending.Any(c => PathUtil.Under(p, c.ServerItem, c.ChangeType == ChangeType.Delete ? RecursionType.Full : RecursionType.None)) ||
                            (item == null ? !got : got && have == item.ChangesetId && (options & GetOptions.GetAll) == 0))
                        {
                            continue;
                        }
                        if (item == null)
                        {
                            if (File.Exists(local))
                            {
                                SetReadOnly(local, false);
                                File.Delete(local);
                            }
                            else if (Directory.Exists(local) && !Directory.EnumerateFileSystemEntries(local).Any())
                            {
                                Directory.Delete(local);
                            }
                            ws.Have.Remove(p);
                        }
                        else if (item.ItemType == ItemType.Folder)
                        {
                            Directory.CreateDirectory(local);
                        }
                        else if (File.Exists(local) && !new FileInfo(local).IsReadOnly && (options & GetOptions.Overwrite) == 0)
                        {
                            failures.Add(new Failure { Message = "A writable file " + local + " exists and is not checked out." });
                            continue;
                        }
                        else
                        {
                            Item.WriteFile(local, item.Content, true);
                        }
                        if (item != null)
                        {
                            ws.Have[p] = item.ChangesetId;
                        }
                    }
                }
                return new GetStatus { Failures = failures.ToArray() };
            }
        }

        /// <summary>For each spec, the server's items that match, with what this workspace has of them.</summary>
        public ExtendedItem[][] GetExtendedItems(ItemSpec[] itemSpecs, DeletedState deletedState, ItemType itemType)
        {
            lock (S)
            {
                return itemSpecs.Select(spec =>
                {
                    string root = ws.ToServer(spec.Item);
                    IEnumerable<Item> items = root == null ? new Item[0] : S.Paths(root, spec.RecursionType).Select(p => S.At(p, int.MaxValue));
                    return items.Where(i => (deletedState == DeletedState.Any || i.Deleted == (deletedState == DeletedState.Deleted)) && (itemType == ItemType.Any || i.ItemType == itemType))
                        .OrderBy(i => i.ServerItem, StringComparer.OrdinalIgnoreCase).Select(i =>
                        {
                            int have;
                            ws.Have.TryGetValue(i.ServerItem, out have);
                            return new ExtendedItem { SourceServerItem = i.ServerItem, TargetServerItem = i.ServerItem, LocalItem = have == 0 ? null : ws.ToLocal(i.ServerItem), VersionLocal = have, IsLatest = have == i.ChangesetId };
                        }).ToArray();
                }).ToArray();
            }
        }
    }
}
