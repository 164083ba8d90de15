/*
 * Locates the TIA Portal Openness API through the registry, loads it at run time and drives it
 * only through reflection, so nothing from the API is referenced at compile time. ApiCandidates
 * yields API folders newest first; a caller checks one with HasBaseAssembly, passes it to Attach
 * for a portal handle, then uses ListPlcs on that handle and Export on a chosen PLC before
 * disposing the handle. All API access goes through the Get, Items and Call helpers, which look
 * members up by name on each object's runtime type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// Finds TIA Portal's Openness API where TIA Portal registers it:
    /// HKLM\SOFTWARE\Siemens\Automation\Openness\&lt;version&gt;\PublicAPI\&lt;assembly version&gt;,
    /// whose value Siemens.Engineering is the path of the API's base assembly.
    /// The API is loaded from there at run time and called through reflection.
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
                    // Version subkeys whose names are not plain decimal numbers are skipped.
                    if (!decimal.TryParse(ver, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v)) continue;
                    // Keeps only the first decimal digit: "15.1" gives 1500 + 1 = 1501, "16" gives
                    // 1600, and "15.15" also gives 1501 because 0.15 * 10 = 1.5 is truncated to 1.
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
                                // Only the first assembly-version subkey with a non-empty
                                // Siemens.Engineering value is used, so each TIA version yields at
                                // most one folder, the one holding the registered DLL.
                                break;
                            }
                        }
                    }
                }
            }
            // Descending by key, so index 0 is the newest version; entries with equal keys have no
            // guaranteed order.
            list.Sort((a, b) => b.Key.CompareTo(a.Key));
            return list;
        }

        internal static bool HasBaseAssembly(string folder)
        {
            return !string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, BaseAssembly));
        }

        /// <summary>载入 folder 里的 Openness API，连到第一个正在运行的 TIA Portal；没有在运行的则为 null。用完要 Dispose。</summary>
        internal static IDisposable Attach(string folder)
        {
            Assembly api = Assembly.LoadFrom(Path.Combine(folder, BaseAssembly));
            // The true argument makes a missing TiaPortal type throw; the static GetProcesses
            // result is read as a non-generic IList, so no API type is needed here.
            var processes = (IList)api.GetType("Siemens.Engineering.TiaPortal", true).GetMethod("GetProcesses", Type.EmptyTypes).Invoke(null, null);
            // Only the first running process is attached; the handle is cast to IDisposable so
            // callers can release it with using.
            return processes.Count == 0 ? null : (IDisposable)Call(processes[0], "Attach");
        }

        /// <summary>TIA Portal 已打开项目里的全部 PLC：设备项中带 PlcSoftware 的那些。</summary>
        internal static List<PlcUnit> ListPlcs(IDisposable portal)
        {
            var list = new List<PlcUnit>();
            // Resolved from the portal's own assembly because it is the type argument for the
            // generic GetService call below.
            Type container = portal.GetType().Assembly.GetType("Siemens.Engineering.HW.Features.SoftwareContainer", true);
            foreach (object project in Items(portal, "Projects"))
                foreach (object device in Items(project, "Devices"))
                    AddPlcs(device, container, (string)Get(project, "Name"), list);
            return list;
        }

        private static void AddPlcs(object owner, Type container, string project, List<PlcUnit> list)
        {
            foreach (object item in Items(owner, "DeviceItems"))
            {
                // Calls GetService<SoftwareContainer>() on the item; null means the item carries
                // no software.
                object sc = item.GetType().GetMethod("GetService").MakeGenericMethod(container).Invoke(item, null);
                object sw = sc == null ? null : Get(sc, "Software");
                // Software is recognised by its type's simple name; an item with PlcSoftware is
                // recorded and not searched further, any other item is searched recursively
                // through its own DeviceItems.
                if (sw != null && sw.GetType().Name == "PlcSoftware") list.Add(new PlcUnit { Name = (string)Get(sw, "Name"), ProjectName = project, Software = sw });
                else AddPlcs(item, container, project, list);
            }
        }

        /// <summary>
        /// 把 PLC 的变量表与程序块（含数据块）导出为 TIA 的 XML 文件：folder/TagTables、folder/Blocks（各组的文件放在一起）。
        /// 返回导不出的项的说明。
        /// </summary>
        internal static List<string> Export(PlcUnit plc, string folder, Action<string> log)
        {
            var failed = new List<string>();
            object options = Enum.ToObject(plc.Software.GetType().Assembly.GetType("Siemens.Engineering.ExportOptions", true), 1); // WithDefaults
            // A failure in one item is recorded in failed and the export goes on with the rest.
            ExportGroup(Get(plc.Software, "TagTableGroup"), "TagTables", Path.Combine(folder, "TagTables"), options, log, failed);
            ExportGroup(Get(plc.Software, "BlockGroup"), "Blocks", Path.Combine(folder, "Blocks"), options, log, failed);
            return failed;
        }

        /// <summary>
        /// items names the collection property of exportable objects (TagTables or Blocks);
        /// subgroups are walked depth-first into the same folder, so their files land side by side.
        /// </summary>
        private static void ExportGroup(object group, string items, string folder, object options, Action<string> log, List<string> failed)
        {
            Directory.CreateDirectory(folder);
            foreach (object o in Items(group, items))
            {
                string name = (string)Get(o, "Name");
                try
                {
                    // Call selects the Export overload by the runtime types FileInfo and the
                    // options enum.
                    Call(o, "Export", new FileInfo(Path.Combine(folder, name + ".xml")), options);
                    log("已导出 " + name);
                }
                catch (TargetInvocationException ex) { failed.Add("无法导出 " + name + "：" + ex.InnerException.Message); }
            }
            foreach (object g in Items(group, "Groups")) ExportGroup(g, items, folder, options, log, failed);
        }

        private static object Get(object o, string property)
        {
            return o.GetType().GetProperty(property).GetValue(o, null);
        }

        private static IEnumerable Items(object o, string property)
        {
            return (IEnumerable)Get(o, property);
        }

        private static object Call(object o, string method, params object[] args)
        {
            // The method is matched by name and the runtime types of args, so each argument must
            // be non-null.
            return o.GetType().GetMethod(method, Array.ConvertAll(args, a => a.GetType())).Invoke(o, args);
        }
    }
}
