using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// Finds TIA Portal's Openness API where TIA Portal registers it:
    /// HKLM\SOFTWARE\Siemens\Automation\Openness\&lt;version&gt;\PublicAPI\&lt;assembly version&gt;,
    /// whose value Siemens.Engineering is the path of the API's base assembly.
    /// </summary>
    internal static class TiaOpenness
    {
        internal const string RegistryPath = @"SOFTWARE\Siemens\Automation\Openness";
        internal const string BaseAssembly = "Siemens.Engineering.dll";

        /// <summary>Key = major*100+minor of the TIA version, value = the API's folder; newest first.</summary>
        internal static List<KeyValuePair<int, string>> ApiCandidates()
        {
            var list = new List<KeyValuePair<int, string>>();
            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(RegistryPath))
            {
                if (root == null) return list;
                foreach (string ver in root.GetSubKeyNames())
                {
                    if (!decimal.TryParse(ver, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v)) continue;
                    int key = (int)decimal.Truncate(v) * 100 + (int)((v - decimal.Truncate(v)) * 10);
                    using (RegistryKey api = root.OpenSubKey(ver + @"\PublicAPI"))
                    {
                        if (api == null) continue;
                        foreach (string asmVer in api.GetSubKeyNames())
                        {
                            using (RegistryKey k = api.OpenSubKey(asmVer))
                            {
                                string dll = k == null ? null : k.GetValue("Siemens.Engineering") as string;
                                if (string.IsNullOrEmpty(dll)) continue;
                                list.Add(new KeyValuePair<int, string>(key, Path.GetDirectoryName(dll)));
                                break;
                            }
                        }
                    }
                }
            }
            list.Sort((a, b) => b.Key.CompareTo(a.Key));
            return list;
        }

        internal static bool HasBaseAssembly(string folder)
        {
            return !string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, BaseAssembly));
        }
    }
}
