using System;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Quest.VersionControl.TFS.V11
{
    /// <summary>
    /// Tells whether the server's version control service is one this client can work with:
    /// Team Foundation Server 2010 or later.
    /// </summary>
    class TFSVersionChecker
    {
        public bool CheckCompatibility(TeamFoundationServer server)
        {
            VersionControlServer versionControl = (VersionControlServer)server.GetService(typeof(VersionControlServer));
            return versionControl.WebServiceLevel >= WebServiceLevel.Tfs2010;
        }
    }
}
