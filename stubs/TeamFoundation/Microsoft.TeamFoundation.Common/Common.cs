// Stand-in for the Team Foundation client assembly Microsoft.TeamFoundation.Common (not available
// here), with the member TFSWorkItem uses, and the stand-in's Team Foundation server: a plain
// server state (the authorized user, work items, workspaces with their pending changes and
// changesets) read from the JSON file named by TFS_STANDIN_DATA and written back on changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Microsoft.TeamFoundation
{
    public static class ArtifactLinkIds
    {
        public const string Changeset = "Changeset";
    }
}

namespace Microsoft.TeamFoundation.StandIn
{
    [DataContract]
    public class ServerState
    {
        public const string DataVariable = "TFS_STANDIN_DATA";

        [DataMember(Name = "authorizedUser")] public string AuthorizedUser { get; set; }
        [DataMember(Name = "workItems")] public List<WorkItemData> WorkItems { get; set; } = new List<WorkItemData>();
        [DataMember(Name = "workspaces")] public List<WorkspaceData> Workspaces { get; set; } = new List<WorkspaceData>();
        [DataMember(Name = "changesets")] public List<ChangesetData> Changesets { get; set; } = new List<ChangesetData>();

        private static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(DataVariable);
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    throw new InvalidOperationException("TF31002: Unable to connect to this Team Foundation Server (no server data file in " + DataVariable + ").");
                }
                return path;
            }
        }

        public static ServerState Load()
        {
            using (FileStream stream = File.OpenRead(FilePath))
            {
                return (ServerState)new DataContractJsonSerializer(typeof(ServerState)).ReadObject(stream);
            }
        }

        public void Save()
        {
            using (FileStream stream = File.Create(FilePath))
            {
                new DataContractJsonSerializer(typeof(ServerState)).WriteObject(stream, this);
            }
        }

        public static string ChangesetUri(int changesetId) => "vstfs:///VersionControl/Changeset/" + changesetId;
    }

    [DataContract]
    public class WorkItemData
    {
        [DataMember(Name = "id")] public int Id { get; set; }
        [DataMember(Name = "title")] public string Title { get; set; }
        [DataMember(Name = "teamProject")] public string TeamProject { get; set; }
        [DataMember(Name = "workItemType")] public string WorkItemType { get; set; }
        [DataMember(Name = "state")] public string State { get; set; }
        [DataMember(Name = "assignedTo")] public string AssignedTo { get; set; }
        /// <summary>Artifact URIs of the changesets linked as "Fixed in Changeset".</summary>
        [DataMember(Name = "links")] public List<string> Links { get; set; } = new List<string>();
        [DataMember(Name = "history")] public List<string> History { get; set; } = new List<string>();
    }

    [DataContract]
    public class WorkspaceData
    {
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "owner")] public string Owner { get; set; }
        [DataMember(Name = "pendingChanges")] public List<string> PendingChanges { get; set; } = new List<string>();
    }

    [DataContract]
    public class ChangesetData
    {
        [DataMember(Name = "id")] public int Id { get; set; }
        [DataMember(Name = "owner")] public string Owner { get; set; }
        [DataMember(Name = "comment")] public string Comment { get; set; }
        [DataMember(Name = "files")] public List<string> Files { get; set; } = new List<string>();
        [DataMember(Name = "workItems")] public List<int> WorkItems { get; set; } = new List<int>();
        [DataMember(Name = "notes")] public List<NoteData> Notes { get; set; } = new List<NoteData>();
    }

    [DataContract]
    public class NoteData
    {
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "value")] public string Value { get; set; }
    }
}
