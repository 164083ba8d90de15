// Stand-in for the Windows host: local user groups and the service manager.
// These machines have neither, so membership and service state are kept as plain files in one
// folder (S7SIM_HOST_DIR, else a folder under the user's local application data):
//   groups/<group name>    one member per line; the group exists when its file exists
//   services/<name>        "Running" or "Stopped"; the service is installed when its file exists
// TIA Portal's installer (creating the group) and Siemens' setup (installing a service) are not
// rebuilt: a try creates those files by hand, as README.md shows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace zenrelin.S7Simulator
{
    internal static class WindowsHost
    {
        internal static string Folder(string kind)
        {
            string root = Environment.GetEnvironmentVariable("S7SIM_HOST_DIR");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "S7Simulator.host");
            return Path.Combine(root, kind);
        }

        internal static bool GroupExists(string group)
        {
            return File.Exists(Path.Combine(Folder("groups"), group));
        }

        internal static bool IsGroupMember(string group, string user)
        {
            return GroupExists(group) && File.ReadAllLines(Path.Combine(Folder("groups"), group))
                .Any(l => string.Equals(l.Trim(), user, StringComparison.OrdinalIgnoreCase));
        }

        internal static void AddGroupMember(string group, string user)
        {
            if (!GroupExists(group)) throw new InvalidOperationException("group not found: " + group);
            if (!IsGroupMember(group, user)) File.AppendAllText(Path.Combine(Folder("groups"), group), user + Environment.NewLine);
        }

        /// <summary>Returns "Running", "Stopped", or null when the service is not installed.</summary>
        internal static string ServiceStatus(string service)
        {
            string f = Path.Combine(Folder("services"), service);
            return File.Exists(f) ? File.ReadAllText(f).Trim() : null;
        }

        internal static void SetServiceStatus(string service, bool running)
        {
            if (ServiceStatus(service) == null) throw new InvalidOperationException("service not installed: " + service);
            File.WriteAllText(Path.Combine(Folder("services"), service), running ? "Running" : "Stopped");
        }
    }
}
