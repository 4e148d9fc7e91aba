// Stand-in for a Team Foundation Server, written for this project: the server state that the
// stand-in TFS client talks to, kept in this process and made from servers.xml beside this assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation
{
    /// <summary>Server and local path helpers. Both compare without regard to case.</summary>
    internal static class PathUtil
    {
        public static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public static bool IsServerPath(string path) => path.StartsWith("$");

        public static string NormServer(string path)
        {
            path = path.Replace('\\', '/').TrimEnd('/');
            return path.Length <= 1 ? "$/" : path;
        }

        public static string NormLocal(string path)
        {
            string full = Path.GetFullPath(path), trimmed = full.TrimEnd('/', '\\');
            return trimmed.Length == 0 || trimmed.EndsWith(":") ? full : trimmed;
        }

        public static string Parent(string serverPath) =>
            serverPath == "$/" ? null : serverPath.LastIndexOf('/') <= 1 ? "$/" : serverPath.Substring(0, serverPath.LastIndexOf('/'));

        public static string Join(string serverPath, string relative) =>
            relative.Length == 0 ? serverPath : serverPath.TrimEnd('/') + "/" + relative;

        /// <summary>Whether a server path is the root itself or, as the recursion says, below it.</summary>
        public static bool Under(string path, string root, RecursionType recursion) =>
            Eq(path, root) ||
            (recursion == RecursionType.OneLevel && Eq(Parent(path), root)) ||
            (recursion == RecursionType.Full && path.StartsWith(root.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase));

        /// <summary>The '/'-separated part of a local path below a local folder, or null when it is not below it.</summary>
        public static string LocalRelative(string path, string folder)
        {
            string p = path.Replace('\\', '/'), f = folder.Replace('\\', '/').TrimEnd('/');
            return Eq(p, f) ? "" : p.StartsWith(f + "/", StringComparison.OrdinalIgnoreCase) ? p.Substring(f.Length + 1) : null;
        }

        public static string LocalJoin(string folder, string relative)
        {
            char sep = folder.IndexOf('\\') >= 0 && folder.IndexOf('/') < 0 ? '\\' : Path.DirectorySeparatorChar;
            return relative.Length == 0 ? folder : folder.TrimEnd('/', '\\') + sep + relative.Replace('/', sep);
        }
    }

    /// <summary>A workspace as the server holds it: mappings, the versions it has got, its pending changes and conflicts.</summary>
    internal class WorkspaceState
    {
        public ServerState Server;
        public string Name, Owner, Computer, Comment = "";
        public List<WorkingFolder> Folders = new List<WorkingFolder>();
        public Dictionary<string, int> Have = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public List<PendingChange> Pending = new List<PendingChange>();
        public List<Conflict> Conflicts = new List<Conflict>();

        public bool IsLocal => PathUtil.Eq(Computer, Environment.MachineName);

        /// <summary>A server or local path as a server path in the server's case; null when a local path is unmapped.</summary>
        public string ToServer(string path)
        {
            if (path == null || PathUtil.IsServerPath(path))
            {
                return path == null ? null : Server.Canon(PathUtil.NormServer(path));
            }
            string local = PathUtil.NormLocal(path);
            WorkingFolder best = Folders.Where(f => PathUtil.LocalRelative(local, f.LocalItem) != null).OrderBy(f => f.LocalItem.Length).LastOrDefault();
            return best == null ? null : Server.Canon(PathUtil.Join(best.ServerItem, PathUtil.LocalRelative(local, best.LocalItem)));
        }

        /// <summary>The local path of a server path: the mapped folder as mapped plus the item's own case; null when unmapped.</summary>
        public string ToLocal(string serverPath)
        {
            string server = serverPath == null ? null : Server.Canon(PathUtil.NormServer(serverPath));
            WorkingFolder best = Folders.Where(f => server != null && PathUtil.Under(server, f.ServerItem, RecursionType.Full)).OrderBy(f => f.ServerItem.Length).LastOrDefault();
            return best == null ? null : PathUtil.LocalJoin(best.LocalItem, server.Substring(best.ServerItem.Length).TrimStart('/'));
        }
    }

    /// <summary>One server: its users, item revisions, changesets, workspaces and work items.</summary>
    internal class ServerState
    {
        static readonly Dictionary<string, ServerState> registry = new Dictionary<string, ServerState>(StringComparer.OrdinalIgnoreCase);

        public WebServiceLevel Level;
        public Dictionary<string, string> Users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // every revision of every item, oldest first; a deletion is a revision too
        public Dictionary<string, List<Item>> Items = new Dictionary<string, List<Item>>(StringComparer.OrdinalIgnoreCase);
        public List<Changeset> Changesets = new List<Changeset>();
        public List<WorkspaceState> Workspaces = new List<WorkspaceState>();
        public Project[] Projects;
        public RegisteredLinkType[] LinkTypes;
        public List<WorkItemRecord> WorkItems = new List<WorkItemRecord>();

        /// <summary>The state of the server at this URL, made from servers.xml on first use; null when none is listed.</summary>
        public static ServerState Connect(string url)
        {
            string key = url.TrimEnd('/');
            lock (registry)
            {
                ServerState state;
                if (!registry.TryGetValue(key, out state))
                {
                    string file = Path.Combine(Path.GetDirectoryName(typeof(ServerState).Assembly.Location), "servers.xml");
                    XElement x = XDocument.Load(file).Root.Elements("server")
                        .FirstOrDefault(e => PathUtil.Eq(((string)e.Attribute("url")).TrimEnd('/'), key));
                    if (x == null)
                    {
                        return null;
                    }
                    state = new ServerState(x);
                    registry[key] = state;
                }
                return state;
            }
        }

        ServerState(XElement x)
        {
            Level = (WebServiceLevel)Enum.Parse(typeof(WebServiceLevel), (string)x.Attribute("level"));
            foreach (XElement u in x.Elements("user"))
            {
                Users[(string)u.Attribute("name")] = (string)u.Attribute("password");
            }
            // changeset 1 makes the root and a folder for each team project
            var changes = new List<Change>();
            foreach (string path in new[] { "$/" }.Concat(x.Elements("project").Select(p => "$/" + (string)p.Attribute("name"))))
            {
                var item = new Item(path, ItemType.Folder, 1, false, null);
                Items[path] = new List<Item> { item };
                changes.Add(new Change { Item = item, ChangeType = ChangeType.Add });
            }
            Changesets.Add(new Changeset { ChangesetId = 1, Committer = Users.Keys.FirstOrDefault(), Comment = "Team projects created", CreationDate = DateTime.Now, Changes = changes.ToArray() });
            foreach (XElement w in x.Elements("workspace"))
            {
                var ws = new WorkspaceState { Server = this, Name = (string)w.Attribute("name"), Owner = (string)w.Attribute("owner"), Computer = (string)w.Attribute("computer") };
                ws.Folders.AddRange(w.Elements("mapping").Select(m => new WorkingFolder((string)m.Attribute("server"), (string)m.Attribute("local"))));
                Workspaces.Add(ws);
            }
            // work item tracking
            Projects = x.Elements("project").Select(p => new Project(
                (string)p.Attribute("name"),
                p.Elements("query").Select(q => new StoredQuery((string)q.Attribute("name"), new Guid((string)q.Attribute("guid")), q.Value.Trim())).ToArray())).ToArray();
            LinkTypes = x.Elements("linkType").Select(l => new RegisteredLinkType((string)l.Attribute("name"))).ToArray();
            var types = x.Elements("workItemType").Select(t => new WorkItemType(
                (string)t.Attribute("name"),
                t.Elements("transition").Select(r => new[] { (string)r.Attribute("from"), (string)r.Attribute("action"), (string)r.Attribute("to") }).ToList())).ToList();
            foreach (XElement i in x.Elements("workItem"))
            {
                WorkItems.Add(new WorkItemRecord
                {
                    Id = (int)i.Attribute("id"),
                    Project = (string)i.Attribute("project"),
                    Type = types.First(t => t.Name == (string)i.Attribute("type")),
                    Title = (string)i.Attribute("title"),
                    State = (string)i.Attribute("state")
                });
            }
        }

        /// <summary>The item's revision at a version (a changeset id), deleted or not; null when it didn't exist yet.</summary>
        public Item At(string path, int version)
        {
            List<Item> revisions;
            return Items.TryGetValue(path, out revisions) ? revisions.LastOrDefault(i => i.ChangesetId <= version) : null;
        }

        /// <summary>The item at a version when it exists (not deleted) then.</summary>
        public Item Live(string path, int version = int.MaxValue)
        {
            Item item = At(path, version);
            return item == null || item.Deleted ? null : item;
        }

        public void AddRevision(Item item)
        {
            List<Item> revisions;
            if (!Items.TryGetValue(item.ServerItem, out revisions))
            {
                Items[item.ServerItem] = revisions = new List<Item>();
            }
            revisions.Add(item);
        }

        /// <summary>Every path the server has ever held at or below root, parents before children.</summary>
        public List<string> Paths(string root, RecursionType recursion) => Items.Keys.Where(p => PathUtil.Under(p, root, recursion)).OrderBy(p => p.Length).ToList();

        /// <summary>A server path with the server's case for the part that the server has held.</summary>
        public string Canon(string path)
        {
            string rest = "";
            for (string p = path; p != null; p = PathUtil.Parent(p))
            {
                List<Item> revisions;
                if (Items.TryGetValue(p, out revisions))
                {
                    return PathUtil.Join(revisions[revisions.Count - 1].ServerItem, rest);
                }
                string name = p.Substring(p.LastIndexOf('/') + 1);
                rest = rest.Length == 0 ? name : name + "/" + rest;
            }
            return path;
        }

        /// <summary>A path through the workspaces on this computer (the user's own first), or as a server path.</summary>
        public string ToServer(string path, string user)
        {
            if (PathUtil.IsServerPath(path))
            {
                return Canon(PathUtil.NormServer(path));
            }
            return Workspaces.Where(w => w.IsLocal).OrderBy(w => PathUtil.Eq(w.Owner, user) ? 0 : 1)
                .Select(w => w.ToServer(path)).FirstOrDefault(s => s != null);
        }
    }
}
