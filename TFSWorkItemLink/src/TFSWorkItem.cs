using System;
using System.Collections;
using System.IO;
using System.Reflection;

namespace TFSWorkItemLink
{
    /// <summary>
    /// This class provides the ability to link Team Foundation Work Items with Team Foundation Changesets
    /// It can also be used to add a checkin comment to a Team Foundation Change Set of Files
    /// It can be used anywhere the .NET runtime is installed because it captures the installed Team Explorer / Visual Studio version dynamically
    /// </summary>
    public class TFSWorkItem
    {

        #region DynamicLibraryLoading

        //used to specify the full library and version of assemblies to be loaded
        private static String Culture = ", Culture=neutral";
        private static String PublicKeyToken = ", PublicKeyToken=b03f5f7f11d50a3a";
        /// <summary>
        /// {0} is filled with the assembly version by String.Format in loadAssembly. The *Full
        /// names below keep it unformatted.
        /// </summary>
        private static String Version = ", Version={0}";
        //complete assembly name for different TFS libraries including version that will be read from the GAC

        /// <summary>
        /// Name of Team Foundation Common Assembly
        /// </summary>
        private static String TeamFoundationCommonLib = "Microsoft.TeamFoundation.Common";
        /// <summary>
        /// Complete assembly name format for Team Foundation Common
        /// </summary>
        private static String TeamFoundationCommonLibFull = TeamFoundationCommonLib + Version + Culture + PublicKeyToken;

        /// <summary>
        /// Name of Team Foundation Client Assembly
        /// </summary>
        private static String TeamFoundationClientLib = "Microsoft.TeamFoundation.Client";
        /// <summary>
        /// Complete assembly name format for Team Foundation Client
        /// </summary>
        private static String TeamFoundationClientLibFull = TeamFoundationClientLib + Version + Culture + PublicKeyToken;

        /// <summary>
        /// Name of Team Foundation Version Control Client Assembly
        /// </summary>
        private static String TeamFoundationVersionControlLib = "Microsoft.TeamFoundation.VersionControl.Client";
        /// <summary>
        /// Complete assembly name format for Team Foundation Version Control Client
        /// </summary>
        private static String TeamFoundationVersionControlLibFull = TeamFoundationVersionControlLib + Version + Culture + PublicKeyToken;
        /// <summary>
        /// Name of Team Foundation Work Item Tracking Client Assembly
        /// </summary>
        private static String TeamFoundationWorkItemTrackingClientLib = "Microsoft.TeamFoundation.WorkItemTracking.Client";
        /// <summary>
        /// Complete assembly name format for Team Foundation Work Item Tracking Client
        /// </summary>
        private static String TeamFoundationWorkItemTrackingClientLibFull = TeamFoundationWorkItemTrackingClientLib + Version + Culture + PublicKeyToken;

        /// <summary>
        /// Set once InitializeURI has succeeded, before the other methods are used in TFSWorkItem
        /// </summary>
        private bool urlInitialized;
        private Uri tfsConnectionURI;
        private String connectionURI;
        /// <summary>
        /// These are held as object because their types are known only at run time; they are used
        /// through dynamic or reflection.
        /// </summary>
        private object tfs;
        private object workItemStore;
        private object versionControlServer;
        /// <summary>
        /// This holds the latest failure text. Some paths append with " : " rather than replace it,
        /// so it can hold several messages.
        /// </summary>
        private String lastError;

        /// <summary>
        /// Get Team Explorer / Visual Studio DLL's from GAC
        /// </summary>
        /// <param name="assemblyName">The code name of the assembly</param>
        /// <returns>The latest installed version</returns>
        private String getDefaultVersion(String assemblyName)
        {
            try
            {
                String strAssName, assVersion;

                // Any failure, including an exception from the cache lookup, yields an empty
                // string, which callers treat as not installed.
                if (GACUtil.AssemblyCache.IsAssemblyInGAC(assemblyName, out strAssName, out assVersion))
                {
                    return assVersion;
                }
                else
                {
                    return "";
                }
            }
            catch
            {
                return "";
            }
        }

        //these are the reference locations to the classes that are to be instantiated dynamically in the library
        Type WorkItemCheckinInfoType;
        Type CheckInNoteType;
        Type CheckInNoteFieldValueType;
        Type PendingChangesType;
        Type WorkspaceType;
        Type recurseType;
        Type wiAssociateType;
        Type PolicyOverrideType;


        /// <summary>
        /// These stay null until loadTFSAssemblies runs, and every member that reflects over them
        /// relies on InitializeURI having succeeded.
        /// </summary>
        Assembly teamFoundationCommonAssembly;
        Assembly teamFoundationClientAssembly;
        Assembly teamFoundationVersionControlAssembly;
        Assembly teamFoundationWorkItemTrackingAssembly;

        /// <summary>
        /// Dynamically loads the client assemblies used to instantiate the TFSWorkItem class object tfsw
        /// </summary>
        /// <returns>False if failed to load assemblies</returns>
        private bool loadTFSAssemblies()
        {
            bool success;
            lastError = "";
            teamFoundationClientAssembly = loadAssembly(TeamFoundationClientLib, "");
            teamFoundationCommonAssembly = loadAssembly(TeamFoundationCommonLib, "");
            teamFoundationVersionControlAssembly = loadAssembly(TeamFoundationVersionControlLib, "");
            teamFoundationWorkItemTrackingAssembly = loadAssembly(TeamFoundationWorkItemTrackingClientLib, "");

            // All four assemblies must load. Types are resolved only after that.
            success = (teamFoundationClientAssembly != null && teamFoundationCommonAssembly != null &&
                teamFoundationVersionControlAssembly != null && teamFoundationWorkItemTrackingAssembly != null);

            // Assembly.GetType returns null when a name is absent, so any of these type fields can
            // be null even after a successful load.
            if (success)
            {
                //we dynamically load this classes
                WorkItemCheckinInfoType = teamFoundationVersionControlAssembly.GetType("Microsoft.TeamFoundation.VersionControl.Client.WorkItemCheckinInfo");
                CheckInNoteType = teamFoundationVersionControlAssembly.GetType("Microsoft.TeamFoundation.VersionControl.Client.CheckinNote");
                CheckInNoteFieldValueType = teamFoundationVersionControlAssembly.GetType("Microsoft.TeamFoundation.VersionControl.Client.CheckinNoteFieldValue");
                PendingChangesType = teamFoundationVersionControlAssembly.GetType("Microsoft.TeamFoundation.VersionControl.Client.PendingChange");
                WorkspaceType = teamFoundationVersionControlAssembly.GetType("Microsoft.TeamFoundation.VersionControl.Client.Workspace");
                recurseType = teamFoundationVersionControlAssembly.GetType("Microsoft.TeamFoundation.VersionControl.Client.RecursionType");
                wiAssociateType = teamFoundationVersionControlAssembly.GetType("Microsoft.TeamFoundation.VersionControl.Client.WorkItemCheckinAction");
                PolicyOverrideType = teamFoundationVersionControlAssembly.GetType("Microsoft.TeamFoundation.VersionControl.Client.PolicyOverrideInfo");
                return success;
            }
            else
            {
                lastError = "Failed to load TFS Assemblies : " + lastError;
                return success;
            }
        }

        private Assembly loadAssembly(String assemblyName, String version)
        {
            // qualname keeps the {0} placeholder. It is what appears in error text, while the
            // formatted name is what gets loaded.
            String qualname = assemblyName + TFSWorkItem.Version + Culture + PublicKeyToken;
            String assemblyFullName = "";
            Assembly assembly;

            if (assemblyName.Length > 0)
            {
                try
                {
                    if (version.Length > 0)
                    {

                        // The calls in this class pass an empty version, so this branch is used
                        // only if a caller supplies one.
                        assemblyFullName = String.Format(qualname, version);
                    }
                    else
                    {
                        // If the GAC lookup finds nothing, the name is formatted with an empty
                        // version. Any resulting load failure is caught below and recorded instead
                        // of thrown.
                        assemblyFullName = String.Format(qualname, getDefaultVersion(assemblyName));
                    }
                    assembly = Assembly.Load(assemblyFullName);

                }
                catch (Exception ex)
                {
                    // Failures across the four loads accumulate, joined by " : ", so lastError
                    // names every assembly that failed.
                    if (lastError.Length > 0)
                    {
                        lastError = lastError + " : ";
                    }
                    lastError = lastError + "Error loading assembly: " + qualname + " : " + ex.Message;
                    assembly = null;
                }
            }
            else
            {
                // An empty name replaces lastError rather than appending to it.
                lastError = "Assembly name not set";
                return null;
            }
            return assembly;
        }

        //verify if the correct version of Team Explorer / Visual Studio are installed
        private bool ValidateInstall()
        {
            try
            {
                String teamFoundationClientVersion = getDefaultVersion(TeamFoundationClientLib);
                String teamFoundationCommonVersion = getDefaultVersion(TeamFoundationCommonLib);
                String teamFoundationVCVersion = getDefaultVersion(TeamFoundationVersionControlLib);
                String teamFoundationWITVersion = getDefaultVersion(TeamFoundationWorkItemTrackingClientLib);
                // Each lookup returns "" on failure, so all four must be present in the GAC.
                if (teamFoundationClientVersion != "" && teamFoundationCommonVersion != "" && teamFoundationVCVersion != "" && teamFoundationWITVersion != "")
                {

                    return true;
                }
                else
                {
                    if (lastError.Length > 0)
                    {
                        lastError += " : ";
                    }
                    lastError += "Team Explorer or Visual Studio (2011 or 2012) version not found. Check the Visual Studio installation. : ";
                    return false;
                }
            }
            catch
            {
                if (lastError.Length > 0)
                {
                    lastError += " : ";
                }
                lastError += "Team Explorer or Visual Studio (2011 or 2012) version not found. Check the Visual Studio installation. : ";
                return false;
            }
        }

        private dynamic InstanceOfTfsTeamProjectCollection()
        {
            try
            {
                // If a precondition is missing, this returns the current tfs value, possibly null,
                // without setting an error.
                if (teamFoundationClientAssembly != null && tfsConnectionURI != null)
                {
                    Type TeamProjectType = teamFoundationClientAssembly.GetType("Microsoft.TeamFoundation.Client.TfsTeamProjectCollection");
                    // The Uri argument selects the constructor that takes the collection URI.
                    tfs = Activator.CreateInstance(TeamProjectType, tfsConnectionURI);
                }
                return tfs;
            }
            catch (Exception e)
            {
                lastError = "Failed to create Team Project Collection instance. : " + e.Message;
                return null;
            }
        }

        private dynamic InstanceOfWorkItemStore()
        {
            try
            {
                if (teamFoundationWorkItemTrackingAssembly != null && tfs != null)
                {
                    Type WorkItemStoreType = teamFoundationWorkItemTrackingAssembly.GetType("Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItemStore");
                    // The store is built from the URI string, not from the tfs object; tfs only
                    // has to be non-null for this to run.
                    workItemStore = Activator.CreateInstance(WorkItemStoreType, tfsConnectionURI.AbsoluteUri);
                }
                return workItemStore;
            }
            catch (Exception e)
            {
                lastError = "Failed to create Work Item Store instance. : " + e.Message;
                return null;
            }
        }

        private dynamic InstanceOfVersionControlServer()
        {
            bool found = false;
            try
            {
                if (teamFoundationVersionControlAssembly != null && tfs != null)
                {
                    Type VersionControlServerType = teamFoundationVersionControlAssembly.GetType("Microsoft.TeamFoundation.VersionControl.Client.VersionControlServer");
                    Type TeamProjectServerType = teamFoundationClientAssembly.GetType("Microsoft.TeamFoundation.Client.TfsTeamProjectCollection");
                    MethodInfo mi = null;
                    // This takes the first public method named GetService that has a parameter
                    // whose type's short name is "Type". A parameterless GetService is skipped
                    // because its inner loop has nothing to match.
                    foreach (MethodInfo met in TeamProjectServerType.GetMethods())
                    {
                        if (met.Name == "GetService")
                        {
                            foreach (ParameterInfo par in met.GetParameters())
                            {
                                if (par.ParameterType.Name == "Type")
                                {
                                    found = true;
                                    mi = met;
                                    break;
                                }
                            }
                        }
                        if (found)
                        {
                            break;
                        }
                    }
                    // If no such method is found, versionControlServer keeps its previous value
                    // (null on a first call), and InitializeURI then reports failure.
                    if (found)
                    {
                        Object[] parms = { VersionControlServerType };
                        versionControlServer = mi.Invoke(tfs, parms);
                    }
                }
                return versionControlServer;
            }
            catch (Exception e)
            {
                lastError = "Failed to create Version Control Server instance. : " + e.Message;
                return null;
            }
        }



        #endregion




        /// <summary>
        /// The constructor does not connect; InitializeURI must succeed before the other members
        /// can be used.
        /// </summary>
        public TFSWorkItem()
        {
            connectionURI = "";
            urlInitialized = false;
        }

        public bool URLInitialized()
        {
            return urlInitialized;
        }
        /// <summary>
        /// Checks in the pending changes of the given files and associates the given work items with the new changeset
        /// </summary>
        /// <param name="FileNames">string of comma delimited quoted file paths</param>
        /// <param name="WorkSpaceName">The local workspace name that must have applied edits</param>
        /// <param name="UserName">The domain username of the user, leave empty string for TFS server to determine this</param>
        /// <param name="Comment">Checkin Comment</param>
        /// <param name="WorkItemIDs">Work Item ID's to link</param>
        /// <param name="CheckinNote">CheckinNote in format "FieldName=FieldValue,..."</param>
        /// <param name="PolicyOverrideInfo">Not used</param>
        /// <returns>The changeset number, 0 if nothing was checked in, -1 if the checkin failed</returns>
        public int CheckInRevisionWithWorkItems(String FileNames, String WorkSpaceName, String UserName, String Comment, String WorkItemIDs, String CheckinNote, String PolicyOverrideInfo)
        {
            int revision = 0;
            int i = 0;
            //AuthorizedIdentity string domainname\someone
            String un = UserName;
            if (tfs != null && versionControlServer != null)
            {
                dynamic vcs2 = versionControlServer;
                if (string.IsNullOrWhiteSpace(un))
                {
                    // A blank user name is replaced by the identity the server authenticated.
                    un = vcs2.AuthorizedUser;
                }
                object workspace = vcs2.GetWorkspace(WorkSpaceName, un);
                object checkinNote = null;
                dynamic dynamicWorkspace = workspace;
                if (dynamicWorkspace != null)
                {
                    //get File array
                    String[] fn = FileNames.Split(',');

                    // Full recursion means a folder path also takes in the pending changes beneath
                    // it.
                    dynamic desiredC = recurseType;
                    dynamic desiredCV = System.Enum.Parse(desiredC, "Full");

                    dynamic wiA = wiAssociateType;
                    dynamic wiAV = System.Enum.Parse(wiA, "Associate");


                    dynamic pc = dynamicWorkspace.GetPendingChanges(fn, desiredCV, false);

                    // When no pending changes match, nothing is checked in and revision stays 0.
                    if (pc != null && pc.Length > 0)
                    {
                        // An empty note is replaced by a default single-field note.
                        if (string.IsNullOrEmpty(CheckinNote))
                        {
                            CheckinNote = "Note=Checked in from Toad";
                        }
                        String[] dp = CheckinNote.Split(',');
                        // One slot is made per comma-separated pair, so "A=1,B=2" gives two slots.
                        i = Math.Max(1, dp.Length);
                        //create checkin notes array
                        Array checkinNoteArray = Array.CreateInstance(CheckInNoteFieldValueType, i);
                        if (dp.Length > 0)
                        {
                            i = 0;
                            foreach (String p in dp)
                            {
                                // Quotes are stripped first. An entry without exactly one '='
                                // leaves its slot null but still advances i, so "A=1,bad,B=2"
                                // fills slots [A, null, B], and "A=x=y" is skipped.
                                String[] qp = p.Replace("\"", "").Split('=');
                                if (qp.Length == 2)
                                {
                                    Object[] args = { qp[0], qp[1] };
                                    object checkinNoteObj = Activator.CreateInstance(CheckInNoteFieldValueType, args);
                                    checkinNoteArray.SetValue(checkinNoteObj, i);
                                }
                                i++;
                            }
                            // The note is built from the whole array, including any null slots
                            // left by malformed entries.
                            checkinNote = Activator.CreateInstance(CheckInNoteType, checkinNoteArray);
                        }

                        //parse work item ID's and linked description
                        int[] witems = Array.ConvertAll(WorkItemIDs.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries), int.Parse);
                        i = Math.Max(1, witems.Length);
                        //create work item checkin info array
                        Array WorkItemInfoArray = Array.CreateInstance(WorkItemCheckinInfoType, i);
                        dynamic wiso = workItemStore;
                        i = 0;
                        foreach (int wi in witems)
                        {
                            var wiobj = wiso.GetWorkItem(wi);

                            // i advances only for work items that were found, so found items sit
                            // at the front and any slots left over stay null. For example, IDs
                            // "5,6" with 6 not found give [info for 5, null].
                            if (wiobj != null)
                            {
                                object workItemObj = Activator.CreateInstance(WorkItemCheckinInfoType, wiobj, wiAV);
                                WorkItemInfoArray.SetValue(workItemObj, i);
                                i++;
                            }
                        }


                        // This one-element array is built only so its runtime type, an array of
                        // PendingChange, can select the CheckIn overload below; the array itself
                        // is never passed.
                        dynamic pca = Array.CreateInstance(PendingChangesType, 1);

                        // The overload must match exactly: a PendingChange array, author, comment,
                        // CheckinNote, a WorkItemCheckinInfo array, and PolicyOverrideInfo. If
                        // there is no match, mi is null and revision stays 0.
                        MethodInfo mi = WorkspaceType.GetMethod("CheckIn", new Type[] { pca.GetType(), typeof(String), typeof(String), CheckInNoteType, WorkItemInfoArray.GetType(), PolicyOverrideType });
                        if (mi != null)
                        {
                            // The policy override argument is always null, and the
                            // PolicyOverrideInfo parameter is ignored. un is passed as the author.
                            Object[] parms = { pc, un, Comment, checkinNote, WorkItemInfoArray, null };

                            // MethodInfo.Invoke wraps anything thrown by CheckIn in a
                            // TargetInvocationException, so the server's reason is on the inner
                            // exception.
                            try
                            { revision = (int)mi.Invoke(workspace, parms); }
                            catch (Exception e)
                            { lastError = "Error checking in changeset with workitems in TFSWorkitemLink.dll : " + (e.InnerException ?? e).Message; return -1; }
                        }
                        else
                        {
                            lastError = "Error getting Checkin method for Workspace in TFSWorkitemLink.dll";
                        }
                    }
                }
                else
                {
                    // Reached only when no workspace matches the name and owner; this also returns
                    // 0.
                    lastError = "There are no pending changes to check in";
                    return 0;
                }
            }

            // Returns the changeset number, or -1 only when CheckIn throws. It returns 0 when not
            // initialized, when the CheckIn overload is missing, or when nothing is pending; in
            // the not-initialized and nothing-pending cases lastError is left unchanged.
            return revision;
        }
        /// <summary>
        /// Returns a comma seperated list of open work items, each quoted with tab seperated fields
        /// </summary>
        /// <param name="Filter">Comma seperated list of additional query conditions</param>
        public String GetWorkItems(String Filter)
        {
            String s = "";
            String filter = "Select System.ID, System.Title, System.TeamProject, System.AssignedTo, System.WorkItemType from WorkItem where not (System.State = 'Closed')";

            if (String.IsNullOrWhiteSpace(Filter) == false)
            {
                // Each comma-separated part is appended verbatim as an AND condition, so a comma
                // inside a condition splits it. For example,
                // "System.State='Active',System.AssignedTo=@me" adds " and System.State='Active'
                // and System.AssignedTo=@me".
                String[] p = Filter.Split(',');
                foreach (String filt in p)
                {
                    filter += " and " + filt;
                }
            }

            filter += " Order by System.ID";

            // This relies on InitializeURI having loaded the assemblies and the store. These calls
            // and the Query invoke sit outside the try, so their failures reach the caller.
            Type WorkItemStoreType = teamFoundationWorkItemTrackingAssembly.GetType("Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItemStore");
            Type CoreFields = teamFoundationWorkItemTrackingAssembly.GetType("Microsoft.TeamFoundation.WorkItemTracking.Client.CoreField");
            MethodInfo Mi = WorkItemStoreType.GetMethod("Query", new Type[] { typeof(String) });
            Object[] parms = { filter };
            IEnumerable wiso_q = (IEnumerable)Mi.Invoke(workItemStore, parms);



            dynamic cofld = CoreFields;
            dynamic cofldID = Enum.Parse(cofld, "Id");
            dynamic cofldTitle = Enum.Parse(cofld, "Title");
            dynamic cofldTeamProject = Enum.Parse(cofld, "TeamProject");
            dynamic cofldWorkItemType = Enum.Parse(cofld, "WorkItemType");
            dynamic cofldState = Enum.Parse(cofld, "State");
            dynamic cofldAssignedTo = Enum.Parse(cofld, "AssignedTo");
            try
            {
                foreach (var w in wiso_q)
                {
                    if (s.Length > 0) { s += ","; }
                    dynamic o = w;

                    // Fields are written as Id, Title, TeamProject, WorkItemType, State,
                    // AssignedTo, which is not the SELECT order. Tabs or quotes inside a title are
                    // not escaped. An example entry is "12<tab>Login
                    // fails<tab>Proj<tab>Bug<tab>Active<tab>Some User".
                    s += "\"" + o.Fields[cofldID].Value + "\t"
                                + o.Fields[cofldTitle].Value + "\t"
                                + o.Fields[cofldTeamProject].Value + "\t"
                                + o.Fields[cofldWorkItemType].Value + "\t"
                                + o.Fields[cofldState].Value + "\t"
                                + o.Fields[cofldAssignedTo].Value + "\"";
                }
            }
            catch (Exception e)
            {
                // On failure the return is this fixed message rather than a list, and any entries
                // built so far are dropped.
                s = "Error retrieving work item list";
                lastError = s + " : " + e.Message;
                return s;
            }
            return s;
        }
        /// <summary>
        /// Returns a comma seperated string of work items 
        /// </summary>
        /// <param name="TeamProject">The parent project for the work items, leave blank or * for all</param>
        /// <param name="AllUsers">False to return only the work items assigned to the current user</param>
        public String GetWorkItems(String TeamProject, bool AllUsers)
        {
            String qParams = "";
            // A null TeamProject throws here; an empty string or "*" means all projects.
            if (TeamProject.Length > 0 && TeamProject != "*")
            {
                // Single quotes are doubled for the query literal, so Bob's becomes 'Bob''s'.
                qParams = "(System.TeamProject='" + TeamProject.Replace("'", "''") + "')";
            }

            if (AllUsers == false)
            {
                // Both conditions are joined with " and " and contain no comma, so the other
                // overload appends them as one condition.
                if (qParams.Length > 0) { qParams += " and "; }
                qParams += "(System.AssignedTo=@me)";
            }
            return GetWorkItems(qParams);
        }

        /// <summary>
        /// Placeholder for running a stored query, always returns an empty string
        /// </summary>
        /// <param name="TeamProject">Pipe seperated list of parent projects</param>
        /// <param name="Folder">no longer used</param>
        /// <param name="QueryName">no longer used</param>
        public String GetWorkItems(String TeamProject, String Folder, String QueryName)
        {
            String s = "";
            dynamic queryDef = null;
            String[] TeamProjects = TeamProject.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);



            foreach (String project in TeamProjects)
            {
                if (queryDef != null && Folder.Equals(""))
                {
                    Folder = "Team Queries";
                }
            }

            return s;
        }

        /// <summary>
        /// Primarily for troubleshooting, returns the internal Last Error value
        /// </summary>
        public String LastError()
        {
            return lastError;
        }
        /// <summary>
        /// Returns the initialized URL Connection 
        /// </summary>
        public String ConnectionURI()
        {
            return connectionURI;
        }
        /// <summary>
        /// Initializes the TFSWorkItem Class object tfsw from a specified URL
        /// </summary>
        /// <param name="URI">URI including full path to collection, does not include the target project</param>
        /// <returns>1 on success, -1 on failure</returns>
        public int InitializeURI(String URI)
        {
            lastError = "";
            bool success = false;
            //These assemblies are loaded from the GAC and do not require fully qualified paths in the .config file or redistribution with your application

            try
            {
                // Validation runs first so that a missing install gives the install message.
                // Loading happens only when all four assemblies are found in the GAC.
                if (ValidateInstall()) { success = loadTFSAssemblies(); }
                if (success)
                {
                    // A malformed URI throws here and is caught below with its message kept.
                    tfsConnectionURI = new Uri(URI);
                    // The order matters: the store and the version control server both require tfs
                    // to be non-null, and the server is obtained through tfs.GetService.
                    tfs = InstanceOfTfsTeamProjectCollection();
                    workItemStore = InstanceOfWorkItemStore();
                    versionControlServer = InstanceOfVersionControlServer();
                    success = (tfsConnectionURI != null && tfs != null && workItemStore != null && versionControlServer != null);
                }
            }
            catch (Exception e)
            {
                lastError = e.Message;
                success = false;
            }
            // connectionURI and urlInitialized are set only on this path.
            if (success)
            {
                connectionURI = URI;
                urlInitialized = true;

                return 1;
            }
            else
            {
                if (lastError.Length > 0)
                {
                    lastError += " : ";
                }
                lastError = lastError + "Failed to initialize Team Foundation Server URL in TFSWorkItemLink.dll";
                return -1;
            }
        }
        /// <summary>
        /// Returns the default version of a code named assembly
        /// </summary>
        /// <param name="AName">Code name of assembly like Microsoft.TeamFoundation.Client</param>
        public String DefaultVersion(String AName)
        {
            return getDefaultVersion(AName);
        }
        /// <summary>
        /// Returns a list of all GAC installed versions of an assembly, assembly name MUST be specified
        /// </summary>
        /// <param name="AName">code name of assembly like Microsoft.TeamFoundation.Client</param>
        public String InstalledVersions(String AName)
        {
            String s = "";
            // One line ending in CRLF is written per installed version.
            foreach (AssemblyName Assembly in GACUtil.AssemblyCache.GetInstalledVersions(AName))
            {
                s += String.Format("Name: {0}, Version: {1}, Processor: {2}\r\n", Assembly.Name, Assembly.Version.ToString(), Assembly.ProcessorArchitecture);

            }
            return s;
        }
        /// <summary>
        /// Placeholder for Creating New Work Item in a Team Project, caller must return -1 if no module implemented
        /// </summary>
        public int NewWorkItem()
        {
            return -1;
        }

        /// <summary>
        /// Links a Specific Work Item to a Specific Team Change Set
        /// </summary>
        /// <param name="WorkItemID">ID of Work Item to be Associated</param>
        /// <param name="ChangeSetID">ID of Checkin Changeset to associate with</param>
        /// <param name="Resolve">Not used</param>
        /// <param name="Comment">Not used</param>
        /// <returns>1 when linked, the work item id when already linked, -1 on error</returns>
        public int LinkWorkItemToChangeset(int WorkItemID, int ChangeSetID, bool Resolve, String Comment)
        {
            try
            {
                dynamic wiso = workItemStore;

                // Before InitializeURI the store is null, and the dynamic call throws into the
                // catch below, returning -1.
                var wi = wiso.GetWorkItem(WorkItemID);


                if (wi != null)
                {
                    dynamic vcs = versionControlServer;
                    var cs = vcs.GetChangeset(ChangeSetID, true, true);
                    if (cs != null)
                    {
                        Type ArtifactLinkID = teamFoundationCommonAssembly.GetType("Microsoft.TeamFoundation.ArtifactLinkIds");
                        FieldInfo finfo = ArtifactLinkID.GetField("Changeset");

                        // The link type is looked up by its registered display name. A failed
                        // lookup ends in the catch below with -1.
                        var linkType = wiso.RegisteredLinkTypes["Fixed in Changeset"];
                        Type ExtLink = teamFoundationWorkItemTrackingAssembly.GetType("Microsoft.TeamFoundation.WorkItemTracking.Client.ExternalLink");
                        // The external link points at the changeset's artifact URI, so the work
                        // item refers to the changeset on the server.
                        object[] parms = { linkType, cs.ArtifactUri.AbsoluteUri };
                        Object workItemLink = Activator.CreateInstance(ExtLink, parms);
                        if (workItemLink != null)
                        {
                            dynamic wiloc = wiso.RegisteredLinkTypes["Fixed in Changeset"];

                            vcs.GetChangeset(ChangeSetID);

                            // An existing identical link returns WorkItemID instead of 1. If
                            // WorkItemID is itself 1, the caller cannot tell "already linked" from
                            // "newly linked".
                            if (!wi.Links.Contains((dynamic)workItemLink))
                            {
                                wi.Links.Add((dynamic)workItemLink);
                                // History is set before Save so that the link and the note are
                                // stored in the same save.
                                wi.History = "Automatically associated with changeset " + ChangeSetID.ToString();
                                wi.Save();
                                return 1;
                            }
                            else
                            {
                                lastError = "Changeset " + ChangeSetID.ToString() + " is already associated with WorkItem " + WorkItemID.ToString();
                                return WorkItemID;
                            }
                        }
                        else
                        {
                            lastError = "Failed to add work item link for changeset";
                            return -1;
                        }


                    }
                    else
                    {
                        lastError = "ChangeSet " + ChangeSetID.ToString() + " does not exist.";
                        return -1;
                    }
                }
                else
                {
                    lastError = "WorkItem " + WorkItemID.ToString() + " does not exist.";
                    return -1;
                }
            }
            catch (Exception e)
            {
                lastError = String.Format("Error linking Work Item Id: {0} to Changeset Id: {1} in TFSWorkitemLink.dll : {2}", WorkItemID, ChangeSetID, e.Message);
                return -1;
            }
        }

        /// <summary>
        /// Placeholder for Unlinking a Team Work Item and Team Change Set, returns -1 if not implemented
        /// </summary>
        public int UnLinkWorkItemFromChangeset(int WorkItemID, int ChangeSetID)
        {
            return -1;
        }
    }
}
