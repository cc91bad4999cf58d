/*
 * Plain holder for license attributes, with 13 properties whose names line up with the keys in
 * QuestKeyLicenseEventDictionaryKeys.
 */
using System;

namespace Quest.Reactive
{
    public class QuestKeyLicenseProperties
    {
        public string Version { get; set; }
        /// <summary>
        /// A DateTime, unlike the other settings, which are strings, flags or counts.
        /// </summary>
        public DateTime Expiry { get; set; }
        public bool DatedTrial { get; set; }
        public bool TrialLimitOverride { get; set; }
        public bool SysDateTrial { get; set; }
        public bool Term { get; set; }
        public bool Enterprise { get; set; }
        public int TrialLimit { get; set; }
        public bool Freeware { get; set; }
        public bool Site { get; set; }
        public int SysDateTrialLength { get; set; }
        public int Magnitude { get; set; }
        public string UOM { get; set; }
    }
}
