/*
 * Drives a COM part manager and exporter to write the current geometry to disk. It also produces
 * the block that tells the data model which geometry file to use. WriteSat gets the part manager
 * from the geometry view, sets export preferences, configures the exporter for the chosen format
 * and exports one assembly. WritePmdb saves the part manager's own file instead. Export only
 * records the file name given to the constructor and does not check that WriteSat ran.
 */
using System.Linq;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock;
using Melmedex.Artemis.Proxy.Dalbero.Export.Interop;
using Melmedex.JIDL.Runtime.InteropServices;
using Melmedex.JIDL.Runtime.InteropServices.Generation.Base;
using DSPartMgr = Melmedex.JIDL.Common.Interop.DSPartMgr;
using JidlInterop = Melmedex.JIDL.Common.Interop;
using System.Collections.Generic;
using System;

namespace Melmedex.Artemis.Proxy.Dalbero.Export
{
    internal class GeometryExporter: IHfssExporter
    {
        /// <summary>
        /// Selects how WriteSat configures the exporter. The first two values share acisVersion as
        /// the exporter version; the last two share a separate branch.
        /// </summary>
        public enum eExportType
        {
            AcisText,
            AcisEbom,
            ParasolidText,
            ParasolidBinary
        }

        private IGeometryView _geometryView;
        private string _satFileName;

        public GeometryExporter(IGeometryView geometryView, string satFileName)
        {
            _geometryView = geometryView;
            _satFileName = satFileName;
        }

        /// <summary>
        /// Needs the same part-manager pointer as WriteSat and throws InvalidOperationException
        /// when the geometry view cannot supply it.
        /// </summary>
        public void WritePmdb(string filename)
        {
            if (!_geometryView.TryGetPartManagerPointer(out var partPtr))
            {
                throw new InvalidOperationException("HFSS requires a pmdb from PM to be exported");
            }

            var partMgr = AnsCommonInterop.GetComObject<DSPartMgr.IPmPartMgr>(partPtr);
            partMgr.SaveToFile(filename, 0, (JidlInterop.DSPartMgrTypes.eEntityState)1);
        }

        /// <summary>
        /// Precondition: the geometry view must expose a part manager holding at least one
        /// assembly, otherwise InvalidOperationException is thrown before anything is written.
        /// </summary>
        public void WriteSat(string filename, uint acisVersion, eExportType exportFormat, double outputUnit, int exportStructure)
        {
            if (!_geometryView.TryGetPartManagerPointer(out var partPtr))
            {
                throw new InvalidOperationException("Could not get PartManager");
            }

            var partMgr = AnsCommonInterop.GetComObject<DSPartMgr.IPmPartMgr>(partPtr);
            if (partMgr.Assemblies.Count == 0)
            {
                throw new InvalidOperationException("Need at least 1 assembly to be exported");
            }

            // These preferences are set on the part manager before the exporter is created, so
            // they are in place when ExportAssembly reads from it.
            partMgr.SetPref((DSPartMgr.ePrefType)0, Variant.Create(1));
            partMgr.SetPref((DSPartMgr.ePrefType)6, Variant.Create(""));
            partMgr.SetPref((DSPartMgr.ePrefType)8, Variant.Create(""));
            partMgr.SetPref((DSPartMgr.ePrefType)15, Variant.Create(""));
            partMgr.SetPref((DSPartMgr.ePrefType)22, Variant.Create(true));

            JidlInterop.PMExporter.IBrExport exporter = AnsCommonInterop.CreateComObject<JidlInterop.PMExporter.PMEXPORTERLib.BrExport>();

            // Healing, auto-healing and cleaning start off for every format; only the two last
            // enum values turn cleaning back on.
            exporter.Healing = 0;
            exporter.AutoHealing = 0;
            exporter.Cleaning = 0;
            exporter.ExportName = filename;

            switch (exportFormat)
            {
                case eExportType.AcisText:
                    exporter.Version = acisVersion;
                    break;
                case eExportType.AcisEbom:
                    exporter.Version = acisVersion;
                    // For AcisEbom the caller's outputUnit is discarded and 1.0 is passed to
                    // ExportAssembly.
                    outputUnit = 1.0;
                    break;
                case eExportType.ParasolidText:
                case eExportType.ParasolidBinary:
                    // These formats ignore acisVersion and set Version to 0 instead.
                    exporter.Version = 0;
                    exporter.Frustrum = 0;
                    exporter.Cleaning = 1;
                    exporter.ExportStructure = exportStructure;

                    // FileFormat is set only for the binary variant; the text variant keeps
                    // whatever the exporter already holds.
                    if (exportFormat == eExportType.ParasolidBinary)
                    {
                        exporter.FileFormat = (JidlInterop.exportTypes.eXpFileFormat)1;
                    }
                    break;
            }

            try
            {
                // Only single assembly export supported.
                exporter.ExportAssembly((IUnknown)partMgr.Assemblies[1],
                    (JidlInterop.exportTypes.eXpExpOut)4,
                    outputUnit);
            }
            catch (Exception e)
            {
                // Writes the full exception text to the trace listeners, then rethrows with the
                // original stack so callers still see the failure.
                System.Diagnostics.Trace.WriteLine("ERROR: Export Exception: \n" + e.ToString());
                throw;
            }
        }

        /// <summary>
        /// The block holds only the file name passed in, without a directory.
        /// </summary>
        public IEnumerable<Block> Export()
        {
            DesktopBlock geometryBlock = new DesktopBlock("MelmedexGeometryFileData");
            geometryBlock.Add("GeometryFilePath", _satFileName);
            return new List<Block> { geometryBlock };
        }
    }
}
