/*
 * macOS implementation of the system profile. It runs system_profiler with XML output and turns
 * the property-list data into flat dictionaries with dotted keys. Each query passes the XML and an
 * XPath to the shared parser, which gives one key/value dictionary per matched plist dict node.
 * The public methods then copy chosen entries under numbered keys starting at 1. A missing plist
 * key makes the indexers throw KeyNotFoundException, and unsupported profiles throw
 * NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Quest.Reactive.Utils
{
    public class MacSystemProfile : SystemProfile
    {
        /// <summary>
        /// Walks the children of each matched dict in plist order, where a key element names the
        /// value element that follows it. The text of a key is held until the next non-key sibling,
        /// which becomes its value, and then the pending key is cleared. A value with no preceding
        /// key is skipped, and a repeated key makes Dictionary.Add throw. A nested container
        /// contributes its concatenated InnerText.
        /// </summary>
        private List<Dictionary<string, string>> ParseSystemInfo(string xml, string xpath)
        {
            List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();
            XmlDocument doc = new XmlDocument();
            // Clearing XmlResolver keeps LoadXml from resolving external DTDs or entities
            // referenced in the command output.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            XmlNodeList nodes = doc.SelectNodes(xpath);
            foreach (XmlNode node in nodes)
            {
                Dictionary<string, string> dict = new Dictionary<string, string>();
                string key = null;
                XmlNodeList children = node.ChildNodes;
                foreach (XmlNode child in children)
                {
                    if (child.Name == "key")
                    {
                        key = child.InnerText;
                    }
                    else if (!string.IsNullOrEmpty(key))
                    {
                        dict.Add(key, child.InnerText);
                        key = null;
                    }
                }
                result.Add(dict);
            }
            return result;
        }

        public override Dictionary<string, string> GetProcessorProfile()
        {
            string cpuInfo = SystemUtils.RunExternFile("system_profiler", "SPHardwareDataType -xml -detaillevel mini");
            List<Dictionary<string, string>> allProcessors = ParseSystemInfo(cpuInfo, "/plist/array/dict/array/dict");
            Dictionary<string, string> result = new Dictionary<string, string>();
            int index = 1;
            // Each dict under the hardware item becomes one numbered processor block. All five
            // source keys must be present, or the indexer throws.
            foreach (Dictionary<string, string> item in allProcessors)
            {
                result["Processor_" + index.ToString() + ".Name"] = item["cpu_type"];
                result["Processor_" + index.ToString() + ".NumberOfCores"] = item["number_processors"];
                result["Processor_" + index.ToString() + ".MaxClockSpeed"] = item["current_processor_speed"];
                result["Processor_" + index.ToString() + ".L2_cache_core"] = item["l2_cache_core"];
                result["Processor_" + index.ToString() + ".L3_cache"] = item["l3_cache"];
                index++;
            }
            return result;
        }

        public override Dictionary<string, string> GetMemoryProfile()
        {
            string memInfo = SystemUtils.RunExternFile("system_profiler", "SPMemoryDataType -xml -detaillevel mini");
            List<Dictionary<string, string>> memObj = ParseSystemInfo(memInfo, "/plist/array/dict/array/dict/array/dict");
            Dictionary<string, string> result = new Dictionary<string, string>();
            int index = 1;
            foreach (Dictionary<string, string> item in memObj)
            {
                string totalSize = item["dimm_size"];
                result["PhysicalMemory_" + index.ToString() + ".Speed"] = item["dimm_speed"];
                // A DIMM size such as "8 GB" becomes 8 × 1024³ = 8589934592 bytes. Any text the
                // converter rejects is stored unchanged, so one odd entry does not fail the whole
                // profile.
                try
                {
                    long totalPhysicalMemorySize = Utils.ConvertReadableSizeToBytes(totalSize);
                    result["PhysicalMemory_" + index.ToString() + ".Capacity"] = totalPhysicalMemorySize.ToString();
                }
                catch
                {
                    result["PhysicalMemory_" + index.ToString() + ".Capacity"] = totalSize;
                }

                index++;
            }
            return result;
        }

        public override Dictionary<string, string> GetOSProfile()
        {
            string systemInfo = SystemUtils.RunExternFile("system_profiler", "SPSoftwareDataType -xml -detaillevel mini");
            List<Dictionary<string, string>> items = ParseSystemInfo(systemInfo, "/plist/array/dict/array/dict");
            Dictionary<string, string> result = new Dictionary<string, string>();
            // If several software items match, each one overwrites the two keys, so the last item
            // wins.
            foreach (Dictionary<string, string> item in items)
            {
                result["OS.VersionCaption"] = item["os_version"];
                result["OS.KernelVersion"] = item["kernel_version"];
            }
            return result;
        }

        public override Dictionary<string, string> GetVideoAdapterProfile()
        {
            throw new NotImplementedException();
        }

        public override string GetPerformanceCounterValue(string counterName)
        {
            throw new NotImplementedException();
        }

		public override Dictionary<string, string> GetSoundProfile()
		{
            throw new NotImplementedException();
		}

        public override Dictionary<string, string> GetTerminalServiceProfile()
        {
            throw new NotImplementedException();
        }
    }
}
