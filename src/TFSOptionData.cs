/*
 * Read-only bundle of a check-in's work item choice: the work item, the action text, the displayed
 * next state and the link type, which the check-in dialog attaches as option data.
 */
using System;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Quest.VersionControl.TFS.V11
{
    class TFSOptionData
    {
        public readonly WorkItem WorkItem;
        public readonly string Action;
        public readonly string NextState;
        public readonly RegisteredLinkType LinkType;

        public TFSOptionData(WorkItem workItem, string action, string nextState, RegisteredLinkType linkType)
        {
            this.WorkItem = workItem;
            this.Action = action;
            this.NextState = nextState;
            this.LinkType = linkType;
        }
    }
}
