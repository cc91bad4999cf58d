// What a COM client of TFSWorkItemLink does: create TFSWorkItemLink32, connect to a collection,
// list work items, check in pending changes with work items and notes, link a work item to a
// changeset, and read the GAC versions. The Team Foundation assemblies and server are the
// stand-ins of stubs/TeamFoundation (README: MONO_GAC_PREFIX and TFS_STANDIN_DATA).
using System;
using TFSWorkItemLink;

internal static class Program
{
    private static int Main(string[] args)
    {
        string uri = args.Length > 0 ? args[0] : "http://tfs.example:8080/tfs/DefaultCollection";
        var link = new TFSWorkItemLink32();
        const string client = "Microsoft.TeamFoundation.Client";

        Console.WriteLine("DefaultVersion: " + link.DefaultVersion(client));
        Console.Write("InstalledVersions: " + link.InstalledVersions(client));
        Console.WriteLine("WorkItemFields: " + string.Join(", ", link.WorkItemFields()));
        Console.WriteLine("InitializeURI: " + link.InitializeURI(uri));
        Console.WriteLine("URLInitialized: " + link.URLInitialized() + ", ConnectionURI: " + link.ConnectionURI());
        if (!link.URLInitialized())
        {
            Console.WriteLine("LastError: " + link.LastError());
            return 1;
        }

        Console.WriteLine("GetWorkItems(Sales, all users): " + link.GetWorkItems("Sales", true));
        Console.WriteLine("GetWorkItems(*, mine): " + link.GetWorkItems("*", false));
        Console.WriteLine("GetWorkItems(filter): " + link.GetWorkItems("System.WorkItemType='Task'"));
        Console.WriteLine("GetWorkItems(project, folder, query): \"" + link.GetWorkItems("Sales", "", "My Queries") + "\"");

        int changeset = link.CheckInRevisionWithWorkItems("\"$/Sales/Scripts\"", "dev-ws", "", "Fix login", "101", "Code Reviewer=ann,Performance=ok", "");
        Console.WriteLine("CheckInRevisionWithWorkItems: " + changeset + " " + link.LastError());
        Console.WriteLine("LinkWorkItemToChangeset(102, " + changeset + "): " + link.LinkWorkItemToChangeset(102, changeset, false, ""));
        Console.WriteLine("LinkWorkItemToChangeset(102, " + changeset + ") again: " + link.LinkWorkItemToChangeset(102, changeset, false, ""));
        Console.WriteLine("LastError: " + link.LastError());
        Console.WriteLine("NewWorkItem: " + link.NewWorkItem() + ", UnLinkWorkItemFromChangeset: " + link.UnLinkWorkItemFromChangeset(102, changeset));
        return 0;
    }
}
