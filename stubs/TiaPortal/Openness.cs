// Stand-in for TIA Portal and its Openness API (Siemens.Engineering.dll), a host program these
// machines lack. It holds only the members S7Simulator's TiaOpenness calls, under their real names.
// TIA Portal "runs" while the environment variable S7SIM_TIA_PROJECT names a project folder
// (DemoProject/ beside this file is one, with two PLCs): each subfolder is a PLC whose TagTables/
// and Blocks/ hold its tag tables and blocks as TIA's XML export files (subfolders are groups).
// Export copies the file, as TIA Portal writes it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Siemens.Engineering
{
    [Flags]
    public enum ExportOptions { None = 0, WithDefaults = 1, WithReadOnly = 2 }

    public sealed class TiaPortal : IDisposable
    {
        public IList<Project> Projects { get; } = new List<Project>();

        public static IList<TiaPortalProcess> GetProcesses()
        {
            string dir = Environment.GetEnvironmentVariable("S7SIM_TIA_PROJECT");
            var list = new List<TiaPortalProcess>();
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) list.Add(new TiaPortalProcess(dir));
            return list;
        }

        public void Dispose() { }
    }

    public sealed class TiaPortalProcess
    {
        private readonly string _dir;
        internal TiaPortalProcess(string dir) { _dir = dir; }

        public TiaPortal Attach()
        {
            var portal = new TiaPortal();
            portal.Projects.Add(new Project(_dir));
            return portal;
        }
    }

    public sealed class Project
    {
        internal Project(string dir)
        {
            Name = Path.GetFileName(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar));
            Devices = Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal).Select(d => new HW.Device(d)).ToList();
        }

        public string Name { get; }
        public IList<HW.Device> Devices { get; }
    }
}

namespace Siemens.Engineering.HW
{
    public sealed class Device
    {
        internal Device(string dir)
        {
            Name = Path.GetFileName(dir);
            DeviceItems = new List<DeviceItem> { new DeviceItem(new DeviceItem(dir)) };
        }

        public string Name { get; }
        public IList<DeviceItem> DeviceItems { get; }
    }

    /// <summary>A rack holding the CPU, or the CPU itself, whose software container holds the PLC program.</summary>
    public sealed class DeviceItem
    {
        private readonly string _plc;

        internal DeviceItem(DeviceItem cpu) { Name = "Rack_0"; DeviceItems = new List<DeviceItem> { cpu }; }
        internal DeviceItem(string plc) { _plc = plc; Name = Path.GetFileName(plc); DeviceItems = new List<DeviceItem>(); }

        public string Name { get; }
        public IList<DeviceItem> DeviceItems { get; }

        public T GetService<T>() where T : class
        {
            return _plc != null && typeof(T) == typeof(Features.SoftwareContainer) ? new Features.SoftwareContainer(new SW.PlcSoftware(_plc)) as T : null;
        }
    }
}

namespace Siemens.Engineering.HW.Features
{
    public sealed class SoftwareContainer
    {
        internal SoftwareContainer(SW.PlcSoftware software) { Software = software; }
        public SW.PlcSoftware Software { get; }
    }
}

namespace Siemens.Engineering.SW
{
    public sealed class PlcSoftware
    {
        internal PlcSoftware(string dir)
        {
            Name = Path.GetFileName(dir);
            BlockGroup = new Blocks.PlcBlockGroup(Path.Combine(dir, "Blocks"));
            TagTableGroup = new Tags.PlcTagTableGroup(Path.Combine(dir, "TagTables"));
        }

        public string Name { get; }
        public Blocks.PlcBlockGroup BlockGroup { get; }
        public Tags.PlcTagTableGroup TagTableGroup { get; }
    }

    /// <summary>A block or tag table: one XML export file of the project.</summary>
    public abstract class ExportFile
    {
        private readonly string _file;
        protected ExportFile(string file) { _file = file; Name = Path.GetFileNameWithoutExtension(file); }

        public string Name { get; }

        public void Export(FileInfo path, ExportOptions options)
        {
            if (path.Exists) throw new IOException("The file " + path.FullName + " already exists.");
            File.Copy(_file, path.FullName);
        }

        internal static IEnumerable<string> Files(string dir) { return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.xml").OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>(); }
        internal static IEnumerable<string> Folders(string dir) { return Directory.Exists(dir) ? Directory.GetDirectories(dir).OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>(); }
    }
}

namespace Siemens.Engineering.SW.Blocks
{
    public sealed class PlcBlock : ExportFile { internal PlcBlock(string file) : base(file) { } }

    public sealed class PlcBlockGroup
    {
        internal PlcBlockGroup(string dir)
        {
            Blocks = ExportFile.Files(dir).Select(f => new PlcBlock(f)).ToList();
            Groups = ExportFile.Folders(dir).Select(d => new PlcBlockGroup(d)).ToList();
        }

        public IList<PlcBlock> Blocks { get; }
        public IList<PlcBlockGroup> Groups { get; }
    }
}

namespace Siemens.Engineering.SW.Tags
{
    public sealed class PlcTagTable : ExportFile { internal PlcTagTable(string file) : base(file) { } }

    public sealed class PlcTagTableGroup
    {
        internal PlcTagTableGroup(string dir)
        {
            TagTables = ExportFile.Files(dir).Select(f => new PlcTagTable(f)).ToList();
            Groups = ExportFile.Folders(dir).Select(d => new PlcTagTableGroup(d)).ToList();
        }

        public IList<PlcTagTable> TagTables { get; }
        public IList<PlcTagTableGroup> Groups { get; }
    }
}
