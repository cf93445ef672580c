// Stand-in for the platform's CAD system (its part manager and exporter, reached through JIDL interop types).
// The real one is a CAD kernel that writes ACIS; this one lists the exported bodies in a plain text file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.JIDL.Common.Interop.DSPartMgrTypes;
using Melmedex.JIDL.Common.Interop.exportTypes;
using Melmedex.JIDL.Runtime.InteropServices;
using Melmedex.JIDL.Runtime.InteropServices.Generation.Base;

namespace Melmedex.JIDL.Runtime.InteropServices.Generation.Base
{
    public interface IUnknown
    {
    }
}

namespace Melmedex.JIDL.Runtime.InteropServices
{
    public sealed record Variant(object Value)
    {
        public static Variant Create(object value) => new(value);
    }
}

namespace Melmedex.JIDL.Common.Interop.DSPartMgrTypes
{
    public enum eEntityState
    {
    }
}

namespace Melmedex.JIDL.Common.Interop.exportTypes
{
    public enum eXpFileFormat
    {
    }

    public enum eXpExpOut
    {
    }
}

namespace Melmedex.JIDL.Common.Interop.DSPartMgr
{
    public enum ePrefType
    {
    }

    public interface IPmAssembly : IUnknown
    {
        IReadOnlyList<ulong> BodyIds { get; }
    }

    /// <summary>The part manager's assemblies, numbered from 1.</summary>
    public interface IPmAssemblies
    {
        int Count { get; }

        object this[int number] { get; }
    }

    public interface IPmPartMgr
    {
        IPmAssemblies Assemblies { get; }

        void SetPref(ePrefType preference, Variant value);

        void SaveToFile(string fileName, int options, eEntityState state);
    }

    /// <summary>A part manager with one assembly that holds the bodies that the given function lists.</summary>
    public class PmPartMgr : IPmPartMgr, IPmAssemblies
    {
        private readonly Func<IReadOnlyList<ulong>> _bodyIds;

        public PmPartMgr(Func<IReadOnlyList<ulong>> bodyIds) => _bodyIds = bodyIds;

        public Dictionary<ePrefType, Variant> Preferences { get; } = new();

        public IPmAssemblies Assemblies => this;

        int IPmAssemblies.Count => 1;

        object IPmAssemblies.this[int number] => number == 1 ? new Assembly(_bodyIds()) : throw new ArgumentOutOfRangeException(nameof(number));

        public void SetPref(ePrefType preference, Variant value) => Preferences[preference] = value;

        public void SaveToFile(string fileName, int options, eEntityState state) =>
            File.WriteAllLines(fileName, _bodyIds().Select(id => $"body {id}"));

        private record Assembly(IReadOnlyList<ulong> BodyIds) : IPmAssembly;
    }
}

namespace Melmedex.JIDL.Common.Interop.PMExporter
{
    public interface IBrExport
    {
        int Healing { get; set; }
        int AutoHealing { get; set; }
        int Cleaning { get; set; }
        string ExportName { get; set; }
        uint Version { get; set; }
        int Frustrum { get; set; }
        int ExportStructure { get; set; }
        eXpFileFormat FileFormat { get; set; }

        void ExportAssembly(IUnknown assembly, eXpExpOut output, double unit);
    }
}

namespace Melmedex.JIDL.Common.Interop.PMExporter.PMEXPORTERLib
{
    using Melmedex.JIDL.Common.Interop.DSPartMgr;

    /// <summary>Writes a plain text file at <see cref="ExportName"/> that lists the exported assembly's bodies.</summary>
    public class BrExport : IBrExport
    {
        public int Healing { get; set; }
        public int AutoHealing { get; set; }
        public int Cleaning { get; set; }
        public string ExportName { get; set; }
        public uint Version { get; set; }
        public int Frustrum { get; set; }
        public int ExportStructure { get; set; }
        public eXpFileFormat FileFormat { get; set; }

        public void ExportAssembly(IUnknown assembly, eXpExpOut output, double unit) =>
            File.WriteAllLines(ExportName, new[] { $"stand-in export, version {Version}, unit {unit}" }
                .Concat(((IPmAssembly)assembly).BodyIds.Select(id => $"body {id}")));
    }
}
