/*
 * Exposes work-item and check-in operations to COM clients through a fixed-GUID interface and a
 * class that implements it. The class creates one TFSWorkItem in its constructor and passes every
 * interface call to it. Arguments and return values go through unchanged. The one exception is
 * WorkItemFields, which answers from the class's own array. State that the forwarded calls keep is
 * held by that single instance, so all calls made through one TFSWorkItemLink32 object share it.
 */
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using System.Runtime.InteropServices;
using System;
using System.Reflection;

/// <summary>
/// This GUID is the interface identity COM clients bind to, and member order sets the COM slot
/// layout, so changing either alters the contract that registered clients expect.
/// </summary>
[Guid("43902877-A173-4BE5-A5B7-08469DDB32A9")]
[ComVisible(true)]
public interface ITFSWorkItemLink32
{
    bool URLInitialized();
    int CheckInRevisionWithWorkItems(string FileNames, string WorkSpaceName, string UserName, string Comment, string WorkItemIDs, string CheckinNote, string PolicyOverrideInfo);
    int InitializeURI(string URI);
    int LinkWorkItemToChangeset(int WorkItemID, int ChangeSetID, bool Resolve, string Comment);
    int NewWorkItem();
    int UnLinkWorkItemFromChangeset(int WorkItemID, int ChangeSetID);
    string ConnectionURI();
    /// <summary>
    /// COM interop cannot carry overloads under one name, so the second and third GetWorkItems are
    /// exported with decorated names such as GetWorkItems_2 and GetWorkItems_3, assigned in
    /// declaration order.
    /// </summary>
    string GetWorkItems(string TeamProject, bool AllUsers);
    string GetWorkItems(string QueryText);
    string GetWorkItems(string TeamProject, string Folder, string QueryName);
    string LastError();

    string[] WorkItemFields();
   
    string DefaultVersion(string AssemblyName);

    string InstalledVersions(string AssemblyName);

}

namespace TFSWorkItemLink
{
    /// <summary>
    /// This is the CLSID that COM clients use to create the class; MarshalByRefObject lets .NET
    /// callers in another application domain reach it through a proxy.
    /// </summary>
    [Guid("01554AB9-8BE1-404C-AED2-322013CEDEB0")]
    [ComVisible(true)]
    public class TFSWorkItemLink32 : System.MarshalByRefObject, ITFSWorkItemLink32
    {
        /// <summary>
        /// It is created once in the constructor and never replaced, so each call on this object
        /// reaches the same TFSWorkItem.
        /// </summary>
        TFSWorkItemLink.TFSWorkItem tfsWorkItem;
        public readonly string[] workItemFields = { "ID", "Title", "TeamProject", "WorkItemType", "State", "AssignedTo" };

        public TFSWorkItemLink32()
        {
            tfsWorkItem = new TFSWorkItem();
        }

        /// <summary>
        /// Returns the field's own array rather than a copy, so within .NET all callers share the
        /// same six-name instance.
        /// </summary>
        public string[] WorkItemFields()
        {
            return workItemFields;
        }

        public bool URLInitialized()
        {
           return tfsWorkItem.URLInitialized();
        }

        public int CheckInRevisionWithWorkItems(string FileNames, string WorkSpaceName, string UserName, string Comment, string WorkItemIDs, string CheckinNote, string PolicyOverrideInfo)
        {
            return tfsWorkItem.CheckInRevisionWithWorkItems(FileNames, WorkSpaceName, UserName, Comment, WorkItemIDs, CheckinNote, PolicyOverrideInfo);
        }

        public int LinkWorkItemToChangeset(int WorkItemID, int ChangeSetID, bool Resolve, string Comment)
        {
            return tfsWorkItem.LinkWorkItemToChangeset(WorkItemID, ChangeSetID, Resolve, Comment);
        }

        public string GetWorkItems(string TeamProject, bool AllUsers)
        {
            return tfsWorkItem.GetWorkItems(TeamProject, AllUsers);
        }

        public string GetWorkItems(string TeamProject, string Folder, string QueryName)
        {
            return tfsWorkItem.GetWorkItems(TeamProject, Folder, QueryName);
        }


        /// <summary>
        /// The parameter is named Filter here but QueryText in the interface; callers going through
        /// the interface see the interface's name.
        /// </summary>
        public string GetWorkItems(string Filter)
        {
            return tfsWorkItem.GetWorkItems(Filter);
        }

        public string LastError()
        {
            return tfsWorkItem.LastError();
        }

        public string ConnectionURI()
        {
            return tfsWorkItem.ConnectionURI();
        }


        public int InitializeURI(string URI)
        {
            return tfsWorkItem.InitializeURI(URI);
        }


        public string DefaultVersion(string AssemblyName)
        {
            return tfsWorkItem.DefaultVersion(AssemblyName);
        }


        public string InstalledVersions(string AssemblyName)
        {
            return tfsWorkItem.InstalledVersions(AssemblyName);
        }


        public int NewWorkItem()
        {
            return tfsWorkItem.NewWorkItem();
        }


        public int UnLinkWorkItemFromChangeset(int WorkItemID, int ChangeSetID)
        {
            return tfsWorkItem.UnLinkWorkItemFromChangeset(WorkItemID, ChangeSetID);
        }
    }

}
