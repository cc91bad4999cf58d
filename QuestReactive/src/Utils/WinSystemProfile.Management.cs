/*
 * Splits a select query into its property list and class name, has PowerShellHelper run
 * Get-CimInstance with them, and merges every returned object's properties into one string
 * dictionary.
 */
using System;
using System.Collections.Generic;

namespace Quest.Reactive.Utils
{
    public partial class WinSystemProfile
    {
        /// <summary>
        /// Runs "select &lt;properties&gt; from &lt;Class&gt;" through Get-CimInstance and flattens the
        /// returned objects into "prefix.Property" keys, or "prefix_n.Property" (n from 1) when
        /// numbered is true.
        /// </summary>
        private static Dictionary<string, string> GetManagementObjectsList(string wqlQuery, string prefix, bool numbered = false)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            // The query must start with select and hold " from " with a space on each side;
            // without it IndexOf gives -1 and the Substring length below goes negative, which
            // throws.
            int fromIndex = wqlQuery.IndexOf(" from ", StringComparison.OrdinalIgnoreCase);
            // All spaces are removed, so "select Name, Version from Win32_Processor" gives the
            // list "Name,Version" and the class "Win32_Processor"; a property name with a space in
            // it cannot be asked for.
            string selectList = wqlQuery.Substring("select".Length, fromIndex - "select".Length).Replace(" ", "");
            string className = wqlQuery.Substring(fromIndex + " from ".Length).Trim();

            int index = 1;
            foreach (Dictionary<string, string> item in PowerShellHelper.RunGetCimInstance(className, selectList))
            {
                string itemPrefix = numbered ? prefix + "_" + index.ToString() : prefix;
                foreach (KeyValuePair<string, string> property in item)
                {
                    // When numbered is false, each object writes the same keys, so a later object
                    // overwrites an earlier one and only the last object's value of each property
                    // survives; numbered keeps them apart as "cpu_1.Name", "cpu_2.Name".
                    result[itemPrefix + "." + property.Key] = property.Value;
                }
                index++;
            }
            return result;
        }
    }
}
