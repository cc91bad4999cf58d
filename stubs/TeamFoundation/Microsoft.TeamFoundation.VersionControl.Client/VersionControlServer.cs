// Stand-in for the Team Foundation client assembly Microsoft.TeamFoundation.VersionControl.Client
// (not available here): the version control service, workspaces with their pending changes, check-in
// with notes and work items, and changesets, over the stand-in server of Microsoft.TeamFoundation.Common.
using System;
using System.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.StandIn;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public enum RecursionType
    {
        None,
        OneLevel,
        Full
    }

    public enum WorkItemCheckinAction
    {
        None,
        Resolve,
        Associate
    }

    public class VersionControlServer
    {
        public VersionControlServer(TfsTeamProjectCollection teamProjectCollection)
        {
            TeamProjectCollection = teamProjectCollection;
        }

        public TfsTeamProjectCollection TeamProjectCollection { get; }

        public string AuthorizedUser => ServerState.Load().AuthorizedUser;

        /// <summary>The workspace of that name and owner, or null when there is none.</summary>
        public Workspace GetWorkspace(string workspaceName, string workspaceOwner)
        {
            // A missing workspace gives null in this stub, while the real client throws
            // WorkspaceNotFoundException.
            WorkspaceData data = Workspace.Find(ServerState.Load(), workspaceName, workspaceOwner);
            return data == null ? null : new Workspace(data.Name, data.Owner);
        }

        public Changeset GetChangeset(int changesetId) => GetChangeset(changesetId, false, false);

        /// <summary>The changeset, or null when no changeset has that id.</summary>
        public Changeset GetChangeset(int changesetId, bool includeChanges, bool includeDownloadInfo)
        {
            // Both flags are ignored here. The real client loads the changes when includeChanges
            // is true, and this Changeset carries no changes at all.
            ChangesetData data = ServerState.Load().Changesets.FirstOrDefault(c => c.Id == changesetId);
            return data == null ? null : new Changeset(data);
        }
    }

    public class Workspace
    {
        internal Workspace(string name, string ownerName)
        {
            Name = name;
            OwnerName = ownerName;
        }

        public string Name { get; }

        public string OwnerName { get; }

        /// <summary>The pending changes of the given items; with Full recursion also those beneath a folder item.</summary>
        public PendingChange[] GetPendingChanges(string[] items, RecursionType recursion, bool includeDownloadInfo)
        {
            string[] paths = items.Select(i => i.Trim().Trim('"').TrimEnd('/', '\\')).Where(i => i.Length > 0).ToArray();
            // Only Full reaches items beneath a path, so OneLevel acts like None here, unlike the
            // real client. Paths are matched as plain server strings, with no mapping from local
            // paths.
            return Data(ServerState.Load()).PendingChanges
                .Where(change => paths.Any(path => string.Equals(change, path, StringComparison.OrdinalIgnoreCase)
                    || (recursion == RecursionType.Full && (change.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase) || change.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)))))
                .Select(change => new PendingChange(change))
                .ToArray();
        }

        /// <summary>
        /// Checks the changes in as a new changeset, associates the work items with it and clears
        /// those pending changes; answers the new changeset's number.
        /// </summary>
        public int CheckIn(PendingChange[] changes, string author, string comment, CheckinNote checkinNote, WorkItemCheckinInfo[] workItemChanges, PolicyOverrideInfo policyOverride)
        {
            if (changes == null || changes.Length == 0)
            {
                throw new InvalidOperationException("TF10139: No pending changes to check in.");
            }
            ServerState state = ServerState.Load();
            WorkspaceData workspace = Data(state);
            var changeset = new ChangesetData
            {
                Id = state.Changesets.Select(c => c.Id).DefaultIfEmpty(0).Max() + 1,
                Owner = author,
                Comment = comment,
                Files = changes.Select(c => c.ServerItem).ToList(),
                Notes = (checkinNote?.Values ?? new CheckinNoteFieldValue[0]).Where(v => v != null)
                    .Select(v => new NoteData { Name = v.Name, Value = v.Value }).ToList()
            };
            // Resolve acts like Associate: the work item gets a link and a history line but no
            // change of state, which the real client would make. policyOverride is never read,
            // because no check-in policies run here.
            foreach (WorkItemCheckinInfo info in (workItemChanges ?? new WorkItemCheckinInfo[0]).Where(i => i != null && i.CheckinAction != WorkItemCheckinAction.None))
            {
                WorkItemData workItem = state.WorkItems.First(w => w.Id == info.WorkItem.Id);
                workItem.Links.Add(ServerState.ChangesetUri(changeset.Id));
                workItem.History.Add("Associated with changeset " + changeset.Id);
                changeset.WorkItems.Add(workItem.Id);
            }
            workspace.PendingChanges.RemoveAll(p => changeset.Files.Contains(p, StringComparer.OrdinalIgnoreCase));
            state.Changesets.Add(changeset);
            state.Save();
            return changeset.Id;
        }

        private WorkspaceData Data(ServerState state) => Find(state, Name, OwnerName);

        internal static WorkspaceData Find(ServerState state, string name, string owner) =>
            state.Workspaces.FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase) && string.Equals(w.Owner, owner, StringComparison.OrdinalIgnoreCase));
    }

    public class PendingChange
    {
        internal PendingChange(string serverItem) => ServerItem = serverItem;

        public string ServerItem { get; }
    }

    public class CheckinNoteFieldValue
    {
        public CheckinNoteFieldValue(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }

    public class CheckinNote
    {
        public CheckinNote(CheckinNoteFieldValue[] values) => Values = values;

        public CheckinNoteFieldValue[] Values { get; }
    }

    public class WorkItemCheckinInfo
    {
        public WorkItemCheckinInfo(WorkItem workItem, WorkItemCheckinAction checkinAction)
        {
            WorkItem = workItem;
            CheckinAction = checkinAction;
        }

        public WorkItem WorkItem { get; }

        public WorkItemCheckinAction CheckinAction { get; }
    }

    public class PolicyOverrideInfo
    {
        public PolicyOverrideInfo(string comment) => Comment = comment;

        public string Comment { get; }
    }

    public class Changeset
    {
        private readonly ChangesetData m_data;

        internal Changeset(ChangesetData data) => m_data = data;

        public int ChangesetId => m_data.Id;

        public string Comment => m_data.Comment;

        public string Owner => m_data.Owner;

        public Uri ArtifactUri => new Uri(ServerState.ChangesetUri(m_data.Id));
    }
}
