/*
 * Linux implementation of the system profile. It reads /proc text files and runs uname and cat,
 * then returns the facts as flat dictionaries with dotted keys. Both /proc parsers split the file
 * into lines and split each line at colons. They keep only lines that give exactly two non-empty
 * parts, so an entry with an empty value or with extra colons in its value is ignored. Profiles
 * this class does not support throw NotImplementedException, so callers must be ready for that.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Quest.Reactive.Utils
{
    public class LinuxSystemProfile : SystemProfile
    {
        public override Dictionary<string, string> GetMemoryProfile()
        {
            string content = null;
            // The whole file is read and the reader disposed before any parsing starts.
            using (StreamReader sr = new StreamReader("/proc/meminfo"))
            {
                content = sr.ReadToEnd();
            }
            Dictionary<string, string> result = new Dictionary<string, string>();
            string[] lines = content.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string[] parts = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    string key = parts[0].Trim();
                    string value = parts[1].Trim();
                    // Only the MemTotal line is used. Its value is uppercased by the converter to
                    // KB, so 8116552 kB becomes 8116552 × 1024 = 8311349248 bytes.
                    if (key == "MemTotal")
                    {
                        //MemTotal:        8116552 kB
                        long totalPhysicalMemory = Utils.ConvertReadableSizeToBytes(value);
                        result["PhysicalMemory.Capacity"] = totalPhysicalMemory.ToString();
                    }
                }
            }
            return result;
        }

        public override Dictionary<string, string> GetOSProfile()
        {
            // RunExternFile drops line breaks, so each value is the command's output as one line.
            // If a program cannot be started, the exception leaves this method.
            string uName = SystemUtils.RunExternFile("/usr/bin/uname", "-r");
            string uName2 = SystemUtils.RunExternFile("/usr/bin/uname", "-p");
            string systemRel = SystemUtils.RunExternFile("/usr/bin/cat", "/etc/system-release");
            return new Dictionary<string, string>
            {
                ["OS.KernelVersion"] = uName,
                ["OS.VersionCaption"] = systemRel,
                ["OS.Architecture"] = uName2
            };
        }

        public override Dictionary<string, string> GetProcessorProfile()
        {
            string content = null;
            using (StreamReader sr = new StreamReader("/proc/cpuinfo"))
            {
                content = sr.ReadToEnd();
            }
            Dictionary<string, string> result = new Dictionary<string, string>();
            string[] lines = content.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int index = 0;
            foreach (string line in lines)
            {
                string[] parts = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    string key = parts[0].Trim();
                    string value = parts[1].Trim();
                    // A processor line starts a new block: "processor : 0" sets index 1, so every
                    // following name, cores, speed and vendor line is keyed Processor_1 until the
                    // next processor line. Keys seen before any processor line go under
                    // Processor_0. int.Parse throws on a non-numeric processor number.
                    if (key == "processor")
                    {
                        index = int.Parse(value) + 1;
                    }
                    else if (key == "model name")
                    {
                        result["Processor_" + index.ToString() + ".Name"] = value;
                    }
                    else if (key == "cpu cores")
                    {
                        result["Processor_" + index.ToString() + ".NumberOfCores"] = value;
                    }
                    else if (key == "cpu MHz")
                    {
                        result["Processor_" + index.ToString() + ".MaxClockSpeed"] = value;
                    }
                    else if (key == "vendor_id")
                    {
                        result["Processor_" + index.ToString() + ".Manufacturer"] = value;
                    }
                }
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
