/*
 * Builds the file and folder paths the telemetry code uses, from three roots. The first is the
 * executing assembly's folder, used for the configuration, test-user, dev and log-enable files.
 * The second is a Quest Software/Reactive.Telemetry folder under local application data, used for
 * the machine-ID, serialization and lock files. The third is the temp folder, used for the log
 * file. Only path strings are built here: no method creates a folder or file.
 */
using System;
using System.IO;
using System.Reflection;

namespace Quest.Reactive.Utils
{
    public static class PathUtils
    {
        // current working folder
        public static string GetCurrentWorkingFolder()
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            string path = currentAssembly.Location;
            // Location can be empty or name no file on disk. Then File.Exists is false, and every
            // path built on this folder lands in the local app-data folder instead.
            if (File.Exists(path))
            {
                return Path.GetDirectoryName(path);
            }
            else
            {
                return GetLocalApplicationDataFolderOfReactive();
            }
        }

        private static readonly string C_ReactiveAppDataFolder = "Quest Software/Reactive.Telemetry";

        public static string GetLocalApplicationDataFolderOfReactive()
        {
            // The relative part uses a forward slash; Path.Combine keeps it as written, and
            // Windows accepts either separator.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), C_ReactiveAppDataFolder);
        }

        public static string GetSerializationDataFolder()
        {
            return Path.Combine(PathUtils.GetLocalApplicationDataFolderOfReactive(), "Serialization");
        }

        public static string GetDataFolderinLocalAppData()
        {
            return Path.Combine(PathUtils.GetLocalApplicationDataFolderOfReactive(), "Data");
        }

        /// <summary>
        /// Unlike most file names here, this one has no full-path getter, so the caller must join
        /// it to a folder.
        /// </summary>
        public static readonly string C_SerializeDataFileName = "serializedTransmitQueue.json";

        // Machine ID file name
        private static readonly string C_MachineIDFileName = "machineid.dat";
        // get machine ID file
        public static string GetMachineIDFileFullPath()
        {
            return System.IO.Path.Combine(PathUtils.GetDataFolderinLocalAppData(), C_MachineIDFileName);
        }

        // test user ID file
        private static readonly string C_TestUserIDFileName = "QuestSEReactive.txt";
        public static string GetTestUserIdFileFullPath()
        {
            return Path.Combine(GetCurrentWorkingFolder(), C_TestUserIDFileName);
        }

        // Configuration file name
        private static readonly string C_ConfigurationFileName = "QuestReactive.json";
        public static string GetConfigurationFullPath()
        {
            return Path.Combine(GetCurrentWorkingFolder(), C_ConfigurationFileName);
        }

        // Dev debugabled file name
        private static readonly string C_DevFileName = "reactive.devtest.enable";
        // get dev debug enabled file name
        public static string GetEnableDevDebugFullPath()
        {
            return Path.Combine(GetCurrentWorkingFolder(), C_DevFileName);
        }

        // log file name
        private static readonly string C_LogFileName = "Quest.Reactive.Telemetry.v2.log";
        // debug enabled file name
        private static readonly string C_EnableLogFileName = "Quest.Reactive.Telemetry.Log.v2.Debug.Enabled";

        // get enable log file name
        public static string GetEnableLogFullPath()
        {
            return Path.Combine(GetCurrentWorkingFolder(), PathUtils.C_EnableLogFileName);
        }

        // get log file name
        public static string GetLogFileFullPath()
        {
            // The log goes in the per-user temp folder, while its enable flag file is looked up
            // beside the assembly.
            return Path.Combine(Path.GetTempPath(), PathUtils.C_LogFileName);
        }

        public static readonly string C_LockFileName = "QuestReactive.lock";

        public static string GetLockFileFullPath()
        {
            return Path.Combine(GetLocalApplicationDataFolderOfReactive(), C_LockFileName);
        }
    }
}
