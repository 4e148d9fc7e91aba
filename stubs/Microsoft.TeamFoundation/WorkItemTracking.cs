// Stand-in for the TFS work item tracking client, written for this project: projects, stored
// queries, a small WIQL reader and work items kept by the in-process server of Server.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public class RegisteredLinkType
    {
        internal RegisteredLinkType(string name) => Name = name;

        public string Name { get; }
    }

    public class StoredQuery
    {
        internal StoredQuery(string name, Guid queryGuid, string queryText)
        {
            Name = name;
            QueryGuid = queryGuid;
            QueryText = queryText;
        }

        public string Name { get; }
        public Guid QueryGuid { get; }
        public string QueryText { get; }
    }

    public class Project
    {
        internal Project(string name, StoredQuery[] storedQueries)
        {
            Name = name;
            StoredQueries = storedQueries;
        }

        public string Name { get; }
        public StoredQuery[] StoredQueries { get; }
    }

    public class WorkItemType
    {
        // each transition: from state, action, to state
        internal readonly List<string[]> Transitions;

        internal WorkItemType(string name, List<string[]> transitions)
        {
            Name = name;
            Transitions = transitions;
        }

        public string Name { get; }
    }

    /// <summary>A work item as the server stores it.</summary>
    internal class WorkItemRecord
    {
        public int Id;
        public string Project, Title, State;
        public WorkItemType Type;
        public List<ExternalLink> Links = new List<ExternalLink>();
    }

    /// <summary>A link to an artifact such as a changeset; equal to another of the same link type and URI.</summary>
    public class ExternalLink
    {
        public ExternalLink(RegisteredLinkType registeredLinkType, string artifactUri)
        {
            ArtifactLinkType = registeredLinkType;
            LinkedArtifactUri = artifactUri;
        }

        internal RegisteredLinkType ArtifactLinkType { get; }
        internal string LinkedArtifactUri { get; }
        public string Comment { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as ExternalLink;
            return other != null && PathUtil.Eq(other.ArtifactLinkType.Name, ArtifactLinkType.Name) && PathUtil.Eq(other.LinkedArtifactUri, LinkedArtifactUri);
        }

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(LinkedArtifactUri);
    }

    public class LinkCollection : IEnumerable<ExternalLink>
    {
        internal readonly List<ExternalLink> List = new List<ExternalLink>();

        public int Add(ExternalLink link)
        {
            List.Add(link);
            return List.Count - 1;
        }

        public bool Contains(ExternalLink link) => List.Contains(link);

        public IEnumerator<ExternalLink> GetEnumerator() => List.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class WorkItemCollection : IEnumerable<WorkItem>
    {
        readonly List<WorkItem> items;

        internal WorkItemCollection(List<WorkItem> items) => this.items = items;

        public IEnumerator<WorkItem> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A client's copy of a stored work item: State and Links change here until Save or Reset.</summary>
    public class WorkItem
    {
        readonly ServerState server;
        readonly WorkItemRecord record;

        internal WorkItem(ServerState server, WorkItemRecord record)
        {
            this.server = server;
            this.record = record;
            Links = new LinkCollection();
            Reset();
        }

        public int Id => record.Id;

        public string Title => record.Title;

        public WorkItemType Type => record.Type;

        public string State { get; set; }
        public LinkCollection Links { get; }

        public bool IsDirty
        {
            get
            {
                lock (server) return State != record.State || !Links.SequenceEqual(record.Links);
            }
        }

        public void Open()
        {
            // a work item here can be edited without opening it
        }

        /// <summary>Stores the state and links; a state no transition leads to from the stored state is refused.</summary>
        public void Save()
        {
            lock (server)
            {
                if (State != record.State && !Type.Transitions.Any(t => PathUtil.Eq(t[0], record.State) && PathUtil.Eq(t[2], State)))
                {
                    throw new InvalidOperationException("Work item " + Id + " can't be saved: no transition of " + Type.Name +
                        " leads from state '" + record.State + "' to '" + State + "'.");
                }
                record.State = State;
                record.Links = Links.List.ToList();
            }
        }

        public void Reset()
        {
            lock (server)
            {
                State = record.State;
                Links.List.Clear();
                Links.List.AddRange(record.Links);
            }
        }

        /// <summary>The state the type's transition with this action leads to from the current state, or null.</summary>
        public string GetNextState(string action)
        {
            string[] transition = Type.Transitions.FirstOrDefault(t => PathUtil.Eq(t[0], State) && PathUtil.Eq(t[1], action));
            return transition == null ? null : transition[2];
        }
    }

    public class WorkItemStore
    {
        // SELECT [f], … FROM WorkItems [WHERE [f] =|<> 'text' or number AND …] [ORDER BY [f] [ASC|DESC], …]; in 'text' '' is one quote
        const string Field = @"\[[^\]]+\]", Order = Field + @"(?:\s+(?:ASC|DESC))?";
        const string Condition = @"\[(?<field>[^\]]+)\]\s*(?<op><>|=)\s*(?:'(?<value>(?:[^']|'')*)'|(?<value>\d+))";
        static readonly Regex Wiql = new Regex(
            @"^\s*SELECT\s+" + Field + @"(?:\s*,\s*" + Field + @")*\s+FROM\s+WorkItems" +
            @"(?:\s+WHERE\s+" + Condition + @"(?:\s+AND\s+" + Condition + @")*)?" +
            @"(?:\s+ORDER\s+BY\s+" + Order + @"(?:\s*,\s*" + Order + @")*)?\s*$", RegexOptions.IgnoreCase);
        static readonly Dictionary<string, Func<WorkItemRecord, string>> Fields = new Dictionary<string, Func<WorkItemRecord, string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "System.TeamProject", r => r.Project },
            { "System.State", r => r.State },
            { "System.WorkItemType", r => r.Type.Name },
            { "System.Title", r => r.Title },
            { "System.Id", r => r.Id.ToString() },
        };

        readonly ServerState server;

        public WorkItemStore(TeamFoundationServer teamFoundationServer)
        {
            TeamFoundationServer = teamFoundationServer;
            server = teamFoundationServer.State;
        }

        public TeamFoundationServer TeamFoundationServer { get; }

        public Project[] Projects => server.Projects;

        public RegisteredLinkType[] RegisteredLinkTypes => server.LinkTypes;

        /// <summary>Runs a query (conditions joined by AND on the fields above); results in id order. Text it can't read throws.</summary>
        public WorkItemCollection Query(string wiql)
        {
            Match m = Wiql.Match(wiql);
            if (!m.Success)
            {
                throw new ArgumentException("The query can't be read: " + wiql);
            }
            var conditions = new List<Func<WorkItemRecord, bool>>();
            for (int i = 0; i < m.Groups["field"].Captures.Count; i++)
            {
                Func<WorkItemRecord, string> field;
                if (!Fields.TryGetValue(m.Groups["field"].Captures[i].Value, out field))
                {
                    throw new ArgumentException("The query names an unknown field [" + m.Groups["field"].Captures[i].Value + "]: " + wiql);
                }
                bool equal = m.Groups["op"].Captures[i].Value == "=";
                string value = m.Groups["value"].Captures[i].Value.Replace("''", "'");
                conditions.Add(r => PathUtil.Eq(field(r), value) == equal);
            }
            lock (server)
            {
                return new WorkItemCollection(server.WorkItems.Where(r => conditions.All(c => c(r))).OrderBy(r => r.Id)
                    .Select(r => new WorkItem(server, r)).ToList());
            }
        }
    }
}
