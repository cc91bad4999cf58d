/*
 * Abstract base for per-platform system profiles. Subclasses supply processor, OS, memory, video,
 * terminal-service, sound and performance-counter data. This class gathers disk, network, locale
 * and installed .NET runtime data through cross-platform APIs. Get picks the subclass for the
 * running OS. Each profile method returns a flat string dictionary with dotted keys, using
 * numbered prefixes such as LogicalDisks_1 for repeated items.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;
using System.IO;
using System.Net.NetworkInformation;

namespace Quest.Reactive.Utils
{
    public abstract class SystemProfile
    {
        public abstract Dictionary<string, string> GetProcessorProfile();
        public abstract Dictionary<string, string> GetOSProfile();
        public abstract Dictionary<string, string> GetMemoryProfile();
        public abstract Dictionary<string, string> GetVideoAdapterProfile();
        public abstract Dictionary<string, string> GetTerminalServiceProfile();
        public abstract Dictionary<string, string> GetSoundProfile();
        public abstract string GetPerformanceCounterValue(string counterName);

        /// <summary>
        /// Platforms are tested in the order Windows, Linux, macOS, and the first match wins. On
        /// any other OS the result is null, so callers must check it.
        /// </summary>
        public static SystemProfile Get()
        {
            SystemProfile sp = null;
            if (SystemUtils.IsWindows())
            {
                sp = new WinSystemProfile();
            }
            else if (SystemUtils.IsLinux())
            {
                sp = new LinuxSystemProfile();
            }
            else if (SystemUtils.IsMacOSX())
            {
                sp = new MacSystemProfile();
            }
            return sp;
        }

        public Dictionary<string, string> GetDiskProfile()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            DriveInfo[] dList = DriveInfo.GetDrives();
            int index = 1;
            int cnt = 0;
            foreach (DriveInfo di in dList)
            {
                // Drives that are not ready, such as an optical drive with no media, are skipped,
                // so index advances only for listed drives and the count equals the last index
                // used. For example, one ready drive among three gives LogicalDisks_1.* and a
                // count of 1.
                if (di.IsReady)
                {
                    result["LogicalDisks_" + index.ToString() + ".Name"] = di.Name;
                    result["LogicalDisks_" + index.ToString() + ".TotalSize"] = di.TotalSize.ToString();
                    result["LogicalDisks_" + index.ToString() + ".TotalFreeSapce"] = di.TotalFreeSpace.ToString();
                    result["LogicalDisks_" + index.ToString() + ".AvailableFreeSpace"] = di.AvailableFreeSpace.ToString();
                    result["LogicalDisks_" + index.ToString() + ".FileSystem"] = di.DriveFormat;
                    index++;
                    cnt++;
                }
            }

            result["LogicalDisks.LogicalDiskCount"] = cnt.ToString();
            return result;
        }

        public Dictionary<string, string> GetNetworkAdapterProfile()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            NetworkInterface[] nicArr = NetworkInterface.GetAllNetworkInterfaces();
            // The count covers every interface returned, whether up, down or virtual, even before
            // any details are read. Speed is the value the interface reports, in bits per second.
            result["NetworkAdapters.NetworkAdapterCount"] = nicArr.Length.ToString();
            int index = 1;

            foreach (NetworkInterface netInf in nicArr)
            {
                result["NetworkAdapters_" + index.ToString() + ".Description"] = netInf.Description;
                result["NetworkAdapters_" + index.ToString() + ".NetworkInterfaceType"] = netInf.NetworkInterfaceType.ToString();
                result["NetworkAdapters_" + index.ToString() + ".Speed"] = netInf.Speed.ToString();

                index++;
            }
            return result;

        }

        public Dictionary<string, string> GetLocaleProfile()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            // Values come from the calling thread's current culture, so a thread whose culture was
            // changed reports that culture. DecimalPlaces and DecimalSeperator use the currency
            // settings, and NegativeSymbol holds the integer CurrencyNegativePattern index.
            CultureInfo ci = Thread.CurrentThread.CurrentCulture;
            result["Locale.CurrentLocale"] = ci.Name;
            result["Locale.AMDesignator"] = ci.DateTimeFormat.AMDesignator;
            result["Locale.PMDesignator"] = ci.DateTimeFormat.PMDesignator;
            result["Locale.DateSeperator"] = ci.DateTimeFormat.DateSeparator;
            result["Locale.TimeSeperator"] = ci.DateTimeFormat.TimeSeparator;
            result["Locale.LongDateFormat"] = ci.DateTimeFormat.LongDatePattern;
            result["Locale.LongTimeFormat"] = ci.DateTimeFormat.LongTimePattern;
            result["Locale.ShortDateFormat"] = ci.DateTimeFormat.ShortDatePattern;
            result["Locale.ShortTimeFormat"] = ci.DateTimeFormat.ShortTimePattern;
            result["Locale.YearMonthDatFormat"] = ci.DateTimeFormat.YearMonthPattern;
            result["Locale.DecimalPlaces"] = ci.NumberFormat.CurrencyDecimalDigits.ToString();
            result["Locale.DecimalSeperator"] = ci.NumberFormat.CurrencyDecimalSeparator;
            result["Locale.ThousandsSeperator"] = ci.NumberFormat.NumberGroupSeparator;
            result["Locale.NegativeSymbol"] = ci.NumberFormat.CurrencyNegativePattern.ToString();

            return result;
        }

        public virtual Dictionary<string, string> GetDotNetProfile()
        {
            // RunExternFile drops line breaks, so all runtime lines arrive joined, and splitting
            // at the closing bracket of each install path restores one entry per runtime. A piece
            // like "Name 1.2.3 [/opt/dotnet/shared/Name" splits on spaces into name, version and
            // path text, and pieces with fewer than three words are skipped. If dotnet cannot be
            // started, the exception propagates. Windows overrides this method with a registry
            // lookup.
            string dotNetList = SystemUtils.RunExternFile( "dotnet", "--list-runtimes");
            string[] dotNetLines = dotNetList.Split(new char[] { ']' }, System.StringSplitOptions.RemoveEmptyEntries);

            Dictionary<string, string> result = new Dictionary<string, string>();
            int index = 1;
            foreach (string line in dotNetLines)
            {
                string[] parts = line.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 3)
                {
                    result["DotNet.Runtime_" + index.ToString() + ".Name"] = parts[0];
                    result["DotNet.Runtime_" + index.ToString() + ".Version"] = parts[1];
                    index++;
                }
            }
            return result;
        }
    }
}
