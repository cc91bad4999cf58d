/*
 * Tests TFSWorkItemLink32 under Mono against Team Foundation assemblies from the GAC, with server
 * data kept in a JSON file named by ServerState.DataVariable. Each test copies the example's
 * server.json to a new temporary file, so it starts from the same work items, changesets and
 * workspace. It can then read back what the library wrote through ServerState.Load. Parallel runs
 * are disabled for the assembly because the data path and MONO_GAC_PREFIX are process-wide
 * environment variables.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.TeamFoundation.StandIn;
using TFSWorkItemLink;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TFSWorkItemLink.Tests
{
    /// <summary>
    /// The library through TFSWorkItemLink32, as a COM client calls it, under Mono with the stand-in
    /// Team Foundation assemblies in the GAC and a copy of the example's server data.
    /// </summary>
    public class TFSWorkItemLinkTests
    {
        private const string Uri = "http://tfs.example:8080/tfs/DefaultCollection";
        private const string Client = "Microsoft.TeamFoundation.Client";

        public TFSWorkItemLinkTests()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries to the folder holding AlvaVio.sln, where the
            // examples folder is found.
            while (!File.Exists(Path.Combine(root, "AlvaVio.sln")))
            {
                root = Path.GetDirectoryName(root);
            }
            string data = Path.Combine(Path.GetTempPath(), "tfs-" + Guid.NewGuid().ToString("N") + ".json");
            File.Copy(Path.Combine(root, "examples", "TFSWorkItemLink.Example", "server.json"), data);
            // xUnit makes a new instance per test, so each test gets its own copy and its changes
            // are not seen by the next.
            Environment.SetEnvironmentVariable(ServerState.DataVariable, data);
        }

        private static TFSWorkItemLink32 Connected()
        {
            var link = new TFSWorkItemLink32();
            // InitializeURI answers 1 on success; asserting it here means each test that uses the
            // helper starts connected.
            Assert.Equal(1, link.InitializeURI(Uri));
            return link;
        }

        [Fact]
        public void VersionsComeFromTheGac()
        {
            var link = new TFSWorkItemLink32();
            // For an assembly not in the GAC, both calls answer an empty string instead of
            // throwing.
            Assert.Equal("11.0.0.0", link.DefaultVersion(Client));
            Assert.Equal("Name: Microsoft.TeamFoundation.Client, Version: 11.0.0.0, Processor: MSIL\r\n", link.InstalledVersions(Client));
            Assert.Equal("", link.DefaultVersion("No.Such.Assembly"));
            Assert.Equal("", link.InstalledVersions("No.Such.Assembly"));
        }

        [Fact]
        public void InitializeUriConnectsOrReportsWhyNot()
        {
            TFSWorkItemLink32 link = Connected();
            Assert.True(link.URLInitialized());
            Assert.Equal(Uri, link.ConnectionURI());

            var malformed = new TFSWorkItemLink32();
            Assert.Equal(-1, malformed.InitializeURI("not a uri"));
            Assert.False(malformed.URLInitialized());
            Assert.Contains("Invalid URI", malformed.LastError());

            string prefix = Environment.GetEnvironmentVariable("MONO_GAC_PREFIX");
            // Clearing MONO_GAC_PREFIX hides the assemblies, so initialization answers -1 with the
            // not-found message; finally restores the prefix for later tests.
            Environment.SetEnvironmentVariable("MONO_GAC_PREFIX", null);
            try
            {
                var notInstalled = new TFSWorkItemLink32();
                Assert.Equal(-1, notInstalled.InitializeURI(Uri));
                Assert.Contains("Team Explorer or Visual Studio (2011 or 2012) version not found.", notInstalled.LastError());
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_GAC_PREFIX", prefix);
            }
        }

        [Fact]
        public void GetWorkItemsListsOpenWorkItemsInItsThreeForms()
        {
            TFSWorkItemLink32 link = Connected();
            string login = "\"101\tLogin fails\tSales\tBug\tActive\tCONTOSO\\dev\"";
            string export = "\"102\tAdd export\tSales\tTask\tNew\tCONTOSO\\ann\"";
            string build = "\"201\tNightly build\tOps\tTask\tActive\tCONTOSO\\dev\"";
            // With false, item 102 drops out of the Sales list; "*" and "" both span every
            // project. With a field query, "Task" gives 102 and 201, and adding AssignedTo=@me
            // leaves only 201.
            Assert.Equal(login + "," + export, link.GetWorkItems("Sales", true));
            Assert.Equal(login, link.GetWorkItems("Sales", false));
            Assert.Equal(login + "," + build, link.GetWorkItems("*", false));
            Assert.Equal(login + "," + export + "," + build, link.GetWorkItems("", true));
            Assert.Equal(export + "," + build, link.GetWorkItems("System.WorkItemType='Task'"));
            Assert.Equal(build, link.GetWorkItems("System.WorkItemType='Task',System.AssignedTo=@me"));
            // Naming a query folder as the third argument gives an empty list with this data.
            Assert.Equal("", link.GetWorkItems("Sales", "", "My Queries"));

            // An operator the query parser can't read makes the call return a fixed error text
            // instead of a list, with the detail left in LastError.
            Assert.Equal("Error retrieving work item list", link.GetWorkItems("System.Priority > 2"));
            Assert.Contains("could not be read near >", link.LastError());
        }

        [Fact]
        public void CheckInAssociatesWorkItemsWithTheNewChangeset()
        {
            TFSWorkItemLink32 link = Connected();
            // The call answers the new changeset number, 8 here. Pending changes under
            // $/Sales/Scripts are checked in, A=1,B=2 becomes two notes, and both work items link
            // to changeset 8, leaving only $/Ops/build.cmd pending.
            Assert.Equal(8, link.CheckInRevisionWithWorkItems("\"$/Sales/Scripts\"", "dev-ws", "", "Fix login", "101,102", "A=1,B=2", ""));
            ServerState state = ServerState.Load();
            ChangesetData changeset = state.Changesets.Single(c => c.Id == 8);
            Assert.Equal(new[] { "$/Sales/Scripts/orders.sql", "$/Sales/Scripts/customers.sql" }, changeset.Files);
            Assert.Equal("CONTOSO\\dev", changeset.Owner);
            Assert.Equal(new[] { "A=1", "B=2" }, changeset.Notes.Select(n => n.Name + "=" + n.Value));
            Assert.Equal(new[] { 101, 102 }, changeset.WorkItems);
            Assert.Contains(ServerState.ChangesetUri(8), state.WorkItems.Single(w => w.Id == 101).Links);
            Assert.Equal(new[] { "$/Ops/build.cmd" }, state.Workspaces.Single().PendingChanges);

            // With no work items and no notes, one default note is added and the changeset links
            // no work item.
            Assert.Equal(9, link.CheckInRevisionWithWorkItems("$/Ops/build.cmd", "dev-ws", "CONTOSO\\dev", "Build", "", "", ""));
            ChangesetData withoutWorkItems = ServerState.Load().Changesets.Single(c => c.Id == 9);
            Assert.Equal("Note=Checked in from Toad", withoutWorkItems.Notes.Select(n => n.Name + "=" + n.Value).Single());
            Assert.Empty(withoutWorkItems.WorkItems);

            // 0 means nothing was checked in: the file has no pending change left, and an unknown
            // workspace has none either; LastError gives the reason.
            Assert.Equal(0, link.CheckInRevisionWithWorkItems("$/Ops/build.cmd", "dev-ws", "", "Nothing left", "201", "", ""));
            Assert.Equal(0, link.CheckInRevisionWithWorkItems("$/Ops/build.cmd", "no-such-workspace", "", "Nowhere", "201", "", ""));
            Assert.Equal("There are no pending changes to check in", link.LastError());
        }

        [Fact]
        public void LinkWorkItemToChangesetLinksOnceAndReportsWhatIsMissing()
        {
            TFSWorkItemLink32 link = Connected();
            // The first link answers 1 and adds one link and one history line. Linking again
            // answers the work item id with an error, and an unknown work item or changeset
            // answers -1.
            Assert.Equal(1, link.LinkWorkItemToChangeset(102, 7, false, ""));
            WorkItemData workItem = ServerState.Load().WorkItems.Single(w => w.Id == 102);
            Assert.Equal(new[] { ServerState.ChangesetUri(7) }, workItem.Links);
            Assert.Equal(new[] { "Automatically associated with changeset 7" }, workItem.History);

            Assert.Equal(102, link.LinkWorkItemToChangeset(102, 7, false, ""));
            Assert.Equal("Changeset 7 is already associated with WorkItem 102", link.LastError());
            Assert.Equal(-1, link.LinkWorkItemToChangeset(999, 7, false, ""));
            Assert.Equal("WorkItem 999 does not exist.", link.LastError());
            Assert.Equal(-1, link.LinkWorkItemToChangeset(102, 999, false, ""));
            Assert.Equal("ChangeSet 999 does not exist.", link.LastError());
        }

        [Fact]
        public void PlaceholdersAnswerMinusOneAndTheSixFieldsAreNamed()
        {
            var link = new TFSWorkItemLink32();
            // Both calls answer -1 even on an instance that never connected. WorkItemFields names
            // the six tab-separated columns of each GetWorkItems entry, in order.
            Assert.Equal(-1, link.NewWorkItem());
            Assert.Equal(-1, link.UnLinkWorkItemFromChangeset(101, 7));
            Assert.Equal(new[] { "ID", "Title", "TeamProject", "WorkItemType", "State", "AssignedTo" }, link.WorkItemFields());
        }
    }
}
