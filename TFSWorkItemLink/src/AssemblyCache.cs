using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace GACUtil
{
    /// <summary>
    /// Looks assemblies up in the Global Assembly Cache folders: on Mono the gac folder beside the
    /// runtime's and &lt;prefix&gt;/lib/mono/gac for each MONO_GAC_PREFIX entry; on Windows the .NET
    /// Framework GAC folders under %WINDIR%\Microsoft.NET\assembly and %WINDIR%\assembly.
    /// </summary>
    public static class AssemblyCache
    {
        /// <summary>
        /// True when the GAC holds an assembly of that simple name; gives the newest one's full name
        /// and version.
        /// </summary>
        public static bool IsAssemblyInGAC(string assemblyName, out string fullName, out string version)
        {
            AssemblyName newest = GetInstalledVersions(assemblyName).OrderByDescending(a => a.Version).FirstOrDefault();
            fullName = newest?.FullName ?? "";
            version = newest?.Version.ToString() ?? "";
            return newest != null;
        }

        /// <summary>Every GAC installed version of the assembly of that simple name.</summary>
        public static List<AssemblyName> GetInstalledVersions(string assemblyName)
        {
            var found = new List<AssemblyName>();
            foreach (string root in GacRoots())
            {
                string folder = Path.Combine(root, assemblyName);
                if (!Directory.Exists(folder))
                {
                    continue;
                }
                foreach (string versionFolder in Directory.GetDirectories(folder))
                {
                    string file = Path.Combine(versionFolder, assemblyName + ".dll");
                    if (File.Exists(file))
                    {
                        found.Add(AssemblyName.GetAssemblyName(file));
                    }
                }
            }
            return found;
        }

        private static IEnumerable<string> GacRoots()
        {
            if (Type.GetType("Mono.Runtime") != null)
            {
                yield return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "..", "gac"));
                string prefixes = Environment.GetEnvironmentVariable("MONO_GAC_PREFIX") ?? "";
                foreach (string prefix in prefixes.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries))
                {
                    yield return Path.Combine(prefix, "lib", "mono", "gac");
                }
            }
            else
            {
                string windows = Environment.GetEnvironmentVariable("WINDIR") ?? "";
                foreach (string gac in new[] { "GAC_32", "GAC_64", "GAC_MSIL" })
                {
                    yield return Path.Combine(windows, "Microsoft.NET", "assembly", gac);
                }
                foreach (string gac in new[] { "GAC", "GAC_32", "GAC_64", "GAC_MSIL" })
                {
                    yield return Path.Combine(windows, "assembly", gac);
                }
            }
        }
    }
}
