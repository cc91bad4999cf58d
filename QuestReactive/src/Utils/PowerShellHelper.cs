/*
 * Runs PowerShell.exe commands that collect CIM/WMI instances, registry subkey names and
 * performance counter readings. Each command pipes its result through ConvertTo-XML and prints the
 * XML text. Every query goes through SystemUtils.RunExternFile and then the shared ParseOutput,
 * which turns the XML into a list of name/value dictionaries. Names that reach the command line
 * are first either checked against whitelist patterns or passed through EscapeSingleQuoted.
 * Exceptions from starting the process or parsing its output are swallowed, leaving an empty list
 * or string.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Quest.Reactive.Utils
{
    public static class PowerShellHelper
    {
        static readonly string C_PowerShell = "PowerShell.exe";

        /// <summary>
        /// Class names may hold only letters, digits and underscores. Property lists may also hold
        /// commas, asterisks and spaces, so no other character reaches the unquoted command text.
        /// </summary>
        static readonly Regex C_SafeName = new Regex(@"^[A-Za-z0-9_]+$");
        static readonly Regex C_SafePropertyList = new Regex(@"^[A-Za-z0-9_,\* ]+$");

        public static List<Dictionary<string, string>> RunGetCimInstance(string className, string selectList)
        {
            if (className == null || selectList == null || !C_SafeName.IsMatch(className) || !C_SafePropertyList.IsMatch(selectList))
            {
                return new List<Dictionary<string, string>>();
            }
            // Doubled braces are literal braces in string.Format, and the \n separates the
            // assignment from the statement that prints the XML. For example, className Win32_BIOS
            // with selectList "Name,Version" selects just those two properties.
            const string cPSFormat = "-Command \"& {{$xml = ConvertTo-XML -InputObject(Get-CimInstance -ClassName {0} | Select-Object -Property {1} ) \n $xml.InnerXML }}\"";
            string cmd = string.Format(cPSFormat, className, selectList);
            List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();
            try
            {
                result = ParseOutput(SystemUtils.RunExternFile(C_PowerShell, cmd));
            }
            catch (Exception)
            {
                // do nothing
            }
            return result;
        }

        public static List<Dictionary<string, string>> RunGetCimInstance( string className)
        {
            if (className == null || !C_SafeName.IsMatch(className))
            {
                return new List<Dictionary<string, string>>();
            }
            // Unlike the two-argument overload, this one uses Get-WmiObject and returns every
            // property of each instance.
            const string cPSFormat = "-Command \"& {{$xml = ConvertTo-XML -InputObject(Get-WmiObject -Class {0}) \n $xml.InnerXML }}\"";
            string cmd = string.Format(cPSFormat, className);
            List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();
            try
            {
                result = ParseOutput(SystemUtils.RunExternFile(C_PowerShell, cmd));
            }
            catch (Exception)
            {
                // do nothing
            }
            return result;
        }

        public static List<String> GetRegistrySubKeys(string key)
        {
            // Trailing asterisks and then backslashes are removed before "\*" is appended, so
            // "HKLM:\Software\*" and "HKLM:\Software\" both list the children of HKLM:\Software. A
            // null key throws here, outside the try.
            key = key.TrimEnd(new char[] { '*' });
            key = key.TrimEnd(new char[] { '\\' });
            const string cPSFormat = "-Command \"& {{$xml = ConvertTo-XML -InputObject(Get-Item -Path '{0}\\*' | Select-Object -Property Name)\n $xml.InnerXML }}\"";
            string cmd = string.Format(cPSFormat, EscapeSingleQuoted(key));
            List<string> result = new List<string>();
            try
            {
                List<Dictionary<string, string>> items = ParseOutput(SystemUtils.RunExternFile(C_PowerShell, cmd));
                foreach (Dictionary<string, string> it in items)
                {
                    // Each Name is a child's full registry path, so only the text after its last
                    // backslash is kept: HKEY_LOCAL_MACHINE\Software\Foo gives Foo.
                    string[] parts = it["Name"].Split(new char[] { '\\' });
                    int cnt = parts.Length;
                    if (cnt >= 1)
                    {
                        result.Add(parts[cnt - 1]);
                    }
                }
            }
            catch (Exception)
            {
                // do nothing
            }
            return result;
        }

        public static string GetPerformanceCount(string counterName)
        {
            // The counter path is split on backslashes, with empty pieces dropped.
            // "\Processor(_Total)\% Processor Time" gives two parts and uses the short format,
            // while three parts put an extra leading segment first. Fewer than two parts return an
            // empty string.
            string[] parts = counterName.Split("\\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                return string.Empty;
            }
            const string cPSFormatNormal = "-Command \"& {{$xml = ConvertTo-XML -InputObject(Get-Counter -Counter '\\{0}\\{1}\\{2}' )\n $xml.InnerXML }}\"";
            const string cPSFormatSimple = "-Command \"& {{$xml = ConvertTo-XML -InputObject(Get-Counter -Counter '\\{0}\\{1}')\n $xml.InnerXML }}\"";
            string cmd = string.Empty;
            if (parts.Length == 3)
            {
                cmd = string.Format(cPSFormatNormal, EscapeSingleQuoted(parts[0]), EscapeSingleQuoted(parts[1]), EscapeSingleQuoted(parts[2]));
            }
            else if (parts.Length == 2)
            {
                cmd = string.Format(cPSFormatSimple, EscapeSingleQuoted(parts[0]), EscapeSingleQuoted(parts[1]));

            }
            string result = "";
            try
            {
                List<Dictionary<string, string>> items = ParseOutput(SystemUtils.RunExternFile(C_PowerShell, cmd));
                foreach (Dictionary<string, string> it in items)
                {
                    // The first item whose Readings text has exactly one colon supplies the text
                    // after that colon, untrimmed. Without such an item, the result stays empty.
                    string[] counter = it["Readings"].Split(new char[] { ':' });
                    if (counter.Length == 2)
                    {
                        result = counter[1];
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // do nothing.
            }
            return result;
        }

        // makes a value safe inside a single-quoted PowerShell string within a double-quoted argument
        private static string EscapeSingleQuoted(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                // A double quote would end the double-quoted -Command argument, so it is dropped
                // rather than escaped: a"b becomes ab.
                if (c == '"')
                {
                    continue;
                }
                // PowerShell treats straight and typographic single quotes alike as quote
                // characters, and doubling one escapes it inside a single-quoted string: it's
                // becomes it''s.
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
                {
                    sb.Append(c);
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads ConvertTo-XML output, where each /Objects/Object with a Type attribute takes one
        /// of two forms. An array's Property children each become one dictionary, built from their
        /// own named Property children. A single object's named Property children form one
        /// dictionary. A repeated Name makes Add throw, and the public methods above catch that.
        /// </summary>
        private static List<Dictionary<string, string>> ParseOutput(string xml)
        {
            List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            XmlNodeList rootnodes = doc.SelectNodes("/Objects/Object[@Type]");
            foreach (XmlNode rootnode in rootnodes)
            {
                if (rootnode.Attributes["Type"].InnerText == "System.Object[]")
                {
                    XmlNodeList nodes = rootnode.SelectNodes("./Property");
                    foreach (XmlNode node in nodes)
                    {
                        Dictionary<string, string> item = new Dictionary<string, string>();
                        foreach (XmlNode child in node.ChildNodes)
                        {
                            item.Add(child.Attributes["Name"].InnerText, child.InnerText);
                        }
                        result.Add(item);
                    }
                }
                else
                {
                    XmlNodeList nodes = rootnode.SelectNodes("./Property");
                    Dictionary<string, string> item = new Dictionary<string, string>();
                    foreach (XmlNode node in nodes)
                    {
                        item.Add(node.Attributes["Name"].InnerText, node.InnerText);
                    }
                    result.Add(item);
                }
            }
            return result;
        }
    }
}
