/*
 * Windows implementation of the system profile. Most data comes from WQL queries on Win32_
 * classes, passed to GetManagementObjectsList with a key prefix such as "Processor" or "OS".
 * Performance counters go through PowerShellHelper, and installed .NET Framework versions are read
 * from the registry. Each profile is returned as a flat string dictionary.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;

namespace Quest.Reactive.Utils
{
    public partial class WinSystemProfile : SystemProfile
    {
        public override Dictionary<string, string> GetProcessorProfile()
        {
            return GetManagementObjectsList("select Name,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed,Manufacturer,ProcessorId from Win32_Processor", "Processor");
        }

        public override Dictionary<string, string> GetOSProfile()
        {
            return GetManagementObjectsList("select ServicePackMajorVersion,Version,Caption,OSArchitecture from Win32_OperatingSystem", "OS");
        }

        public override Dictionary<string, string> GetMemoryProfile()
        {
            // Total visible memory and module speed are queried separately under the same
            // PhysicalMemory prefix and then merged. Union drops pairs identical in both key and
            // value, and ToDictionary throws ArgumentException if one key arrives with two
            // different values.
            Dictionary<string, string> resultOs = GetManagementObjectsList(
                                   "select TotalVisibleMemorySize FROM Win32_OperatingSystem",
                                   "PhysicalMemory");
            Dictionary<string, string> resultMem = GetManagementObjectsList(
                                   "select Speed from Win32_PhysicalMemory",
                                   "PhysicalMemory");
            return resultOs.Union(resultMem).ToDictionary(k => k.Key, v => v.Value);
        }

        public override Dictionary<string, string> GetVideoAdapterProfile()
        {
            return GetManagementObjectsList("select Name,AdapterRAM,CurrentRefreshRate,CurrentVerticalResolution,CurrentHorizontalResolution,CurrentBitsPerPixel from Win32_VideoController", "VideoController", true);
        }

        public override Dictionary<string, string> GetTerminalServiceProfile()
        {
            return new Dictionary<string, string>
            {
                { "TerminalServices.ConnectionsAllowed", GetManagementObjectsList(
                                        "select * from Win32_ServerFeature",
                                        "TerminalServices", true)
                                    .Where(item => item.Key.Equals("ID"))
                                    .Where(id => uint.Parse(id.Value)== 14)
                                    .Any().ToString()
                }
            };
        }

		public override Dictionary<string, string> GetSoundProfile()
		{
			return GetManagementObjectsList("select Name, Manufacturer from Win32_SoundDevice", "Sound", true);
		}

        public override Dictionary<string, string> GetDotNetProfile()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            string[] subK64;
            string[] subK32;
            // The 64-bit view is opened at the NDP setup key and the 32-bit view at the
            // Wow6432Node .NETFramework key. Each using pair disposes both keys once the subkey
            // names are copied out.
            using (var baseKey64 = Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var ndpKey = baseKey64.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP"))
                subK64 = ndpKey.GetSubKeyNames();
            using (var baseKey32 = Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var netKey = baseKey32.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\.NETFramework"))
                subK32 = netKey.GetSubKeyNames();

            List<string> dotNetList = new List<string>();
            List<string> dotNetListWow64 = new List<string>();
            foreach (string sSubKey in subK32)
            {
                // Only subkeys starting with V or v count, and that first letter is stripped, so
                // "v4.0" is stored as "4.0".
                if (sSubKey[0] == 'V' || sSubKey[0] == 'v')
                {
                    string sVersion = sSubKey.Remove(0, 1);
                    dotNetListWow64.Add(sVersion);
                }
            }
            foreach (string version in subK64)
            {
                if (version[0] == 'V' || version[0] == 'v')
                {
                    string newVersion = version.Remove(0, 1);
                    dotNetList.Add(newVersion);
                }
            }

            // Each non-empty list is written as a count plus 1-based entries: two versions give
            // Count 2, Version_1 and Version_2. An empty list adds no keys.
            if (dotNetList.Count > 0)
            {
                int index = 1;
                result["DotNet.32bit.Version.Count"] = dotNetList.Count.ToString();
                foreach (string item in dotNetList)
                {
                    result["DotNet.32bit.Version_" + index.ToString()] = item;
                    index++;
                }
            }

            if (dotNetListWow64.Count > 0)
            {
                int index = 1;
                result["DotNet.64bit.Version.Count"] = dotNetListWow64.Count.ToString();
                foreach (string item in dotNetListWow64)
                {
                    result["DotNet.64bit.Version_" + index.ToString()] = item;
                    index++;
                }
            }
            return result;
        }

        public override string GetPerformanceCounterValue(string counterName)
        {
            return PowerShellHelper.GetPerformanceCount(counterName);
        }
    }
}
