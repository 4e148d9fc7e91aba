// Stand-in for the TFS client (connection, artifact links), written for this project. It signs in
// to the in-process server of Server.cs.
using System;
using System.Linq;
using System.Net;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Microsoft.TeamFoundation
{
    public class TeamFoundationServiceUnavailableException : Exception
    {
        public TeamFoundationServiceUnavailableException(string message) : base(message) { }
    }

    public class ArtifactId
    {
        public string Tool { get; set; }
        public string ArtifactType { get; set; }
        public string ToolSpecificId { get; set; }
    }

    public static class LinkingUtilities
    {
        public static string EncodeUri(ArtifactId artifactId) => "vstfs:///" + artifactId.Tool + "/" + artifactId.ArtifactType + "/" + artifactId.ToolSpecificId;
    }
}

namespace Microsoft.TeamFoundation.Client
{
    /// <summary>A connection to one server as one user.</summary>
    public class TeamFoundationServer : IDisposable
    {
        readonly ICredentials credentials;
        ServerState state;
        string user;
        VersionControlServer versionControl;

        public TeamFoundationServer(string url, ICredentials credentials)
        {
            Name = url;
            this.credentials = credentials;
        }

        public string Name { get; }

        /// <summary>
        /// Signs in: a NetworkCredential's Domain\UserName (or UserName alone) and password must match a
        /// listed user; default credentials (no user name) sign in as the process's own user.
        /// </summary>
        public void Authenticate()
        {
            ServerState s = ServerState.Connect(Name);
            if (s == null)
            {
                throw new TeamFoundationServiceUnavailableException("Unable to connect to " + Name + ": the server is not available.");
            }
            var credential = credentials as NetworkCredential;
            if (credential == null || string.IsNullOrEmpty(credential.UserName))
            {
                user = Environment.UserName;
            }
            else
            {
                string given = string.IsNullOrEmpty(credential.Domain) ? credential.UserName : credential.Domain + "\\" + credential.UserName;
                user = s.Users.Keys.FirstOrDefault(u => s.Users[u] == credential.Password &&
                    (PathUtil.Eq(u, given) || (string.IsNullOrEmpty(credential.Domain) && PathUtil.Eq(u.Substring(u.IndexOf('\\') + 1), given))));
                if (user == null)
                {
                    throw new UnauthorizedAccessException("The user name or password of " + given + " was refused by " + Name + ".");
                }
            }
            state = s;
        }

        internal ServerState State
        {
            get
            {
                if (state == null)
                {
                    Authenticate();
                }
                return state;
            }
        }

        public object GetService(Type serviceType)
        {
            if (serviceType != typeof(VersionControlServer))
            {
                return null;
            }
            if (versionControl == null)
            {
                versionControl = new VersionControlServer(State, user);
            }
            return versionControl;
        }

        public void Dispose()
        {
            // nothing to release: the server lives in this process
        }
    }
}
