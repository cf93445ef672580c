/*
 * Tests the HFSS export. The full SaveSolveInputFileOperation writes an .aedt project text and a
 * .sat geometry file beside it. Unit tests check the parts that export uses: DesktopBlock text
 * formatting, unit and frequency spellings, MaterialExporter datasets and thermal modifiers, and
 * HfssDtoIdManager numbering. Several tests switch CurrentCulture to de-DE, which writes 1.5 as
 * "1,5", so the dotted numbers expected in the text show that numbers are written
 * culture-invariantly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Melmedex.Artemis.Data.Contracts.State.Operations;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
using Melmedex.Artemis.Proxy.Dalbero.Export;
using Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock;
using Melmedex.Artemis.Proxy.Dalbero.Export.Utility;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Tables;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Materials.Properties.Definition;
using Xunit;
using static DalberoHost.SmallModel;

namespace Melmedex.Artemis.Proxy.Dalbero.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// The two sheet conductivities make the exporter choose different sheet boundaries: 5.8e7
        /// gives a PerfE boundary and 1e5 gives a Layered one.
        /// </summary>
        [Theory]
        [InlineData(5.8e7, "PerfE")]
        [InlineData(1e5, "Layered")]
        public async Task ExportWritesTheHfssFileAndItsGeometry(double sheetConductivity, string sheetBoundary)
        {
            using var test = new TestHost();
            var model = test.Model(sheetConductivity);
            // The port magnitude is set to 1.5 so that the source entry checked at the end shows
            // '1.5V'.
            model.Port.Magnitude.Value = 1.5;
            // A unique temp name keeps runs apart, and the .sat file is found by changing this
            // path's extension.
            var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.aedt");
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");

            await TestHost.Run<SaveSolverInputFileOperationOutput>(test.Host.Execute(new SaveSolveInputFileOperation { Path = path }, test.SolveContext(model)));

            var text = File.ReadAllText(path);
            var geometry = File.ReadAllLines(Path.ChangeExtension(path, ".sat"));
            File.Delete(path);
            File.Delete(Path.ChangeExtension(path, ".sat"));
            // The project points to its geometry by file name alone, relative to the .aedt file.
            Assert.Contains($"GeometryFilePath='{Path.GetFileNameWithoutExtension(path)}.sat'", text);
            // After its first line the .sat file holds one "body <id>" line per body, in the order
            // box, sheet, port sheet.
            Assert.Equal(new[] { model.Box, model.Sheet, model.PortSheet }.Select(b => $"body {b.Reference.Id}"), geometry.Skip(1));
            // 1.25GHz is the centre (0.5 + 2) / 2 GHz of the sweep that EvaluateTests reads back.
            Assert.Matches(@"\$begin 'DrivenOptions'(.|\n)*OpFreq='1\.25GHz'", text);
            Assert.Contains("$begin 'DatasetDefinitions'", text);
            // The trailing \s keeps conductivity=0 from matching a longer number such as 0.5.
            Assert.Matches(@"\$begin 'Material1'\s*permeability=1\s*permittivity=4.4\s*conductivity=0\s", text);
            // The box body is the one assigned to Material1.
            Assert.Matches($@"\$begin 'OneMaterial'\s*Name='Material1'\s*PartCSID=\d+\s*IDs\({model.Box.Reference.Id}\)", text);
            // The terminal, port reference and circuit port all carry the 50 ohm port impedance.
            Assert.Matches(@"\$begin 'Terminal\d+'(.|\n)*TerminalResistance='50ohm'", text);
            Assert.Matches(@"\$begin 'PortReference\d+'(.|\n)*BoundType='Port Reference'", text);
            Assert.Matches(@"\$begin 'CircuitPort\d+'(.|\n)*Impedance='50ohm'", text);
            Assert.Matches($@"\$begin '{sheetBoundary}\d+'(.|\n)*{model.Sheet.Reference.Id}", text);
            // The S-parameter sweep must come before the field sweep inside Setup1, with 50 and 12
            // points.
            Assert.Matches(@"\$begin 'Setup1'(.|\n)*\$begin 'SParamSweep'(.|\n)*RangeCount=50(.|\n)*\$begin 'FieldSweep'(.|\n)*RangeCount=12", text);
            // The single source is the first (Index=0) and is driven at the magnitude set above
            // with a 0° phase.
            Assert.Matches(@"SourceEntry\(ID=\d+, Index=0, Terminal=False, Terminated=False, Magnitude='1\.5V', Phase='0deg'\)", text);
        }

        [Fact]
        public async Task ExportFailsWhenTheGeometryHasNoPartManagerOrCannotBeWritten()
        {
            using var test = new TestHost();
            var model = test.Model();
            var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.aedt");
            // A directory at the .sat path makes the geometry write fail with
            // UnauthorizedAccessException, and the check after it requires that no .aedt file is
            // left behind.
            Directory.CreateDirectory(Path.ChangeExtension(path, ".sat"));
            // The local function builds a fresh SolveContext each time, so the second case sees
            // the nulled PartManager.
            Task Export() => TestHost.Run<SaveSolverInputFileOperationOutput>(test.Host.Execute(new SaveSolveInputFileOperation { Path = path }, test.SolveContext(model)));

            await Assert.ThrowsAsync<UnauthorizedAccessException>(Export);
            Directory.Delete(Path.ChangeExtension(path, ".sat"));
            Assert.False(File.Exists(path));

            model.Geometry.PartManager = null;
            // Without a part manager the export throws InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(Export);
        }

        [Fact]
        public void BlocksNestQuoteAndWriteInvariantNumbersListsAndDictionaries()
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The expected text shows the block rules. Strings go in single quotes with ' and
                // \ escaped by a backslash, and cdata strings are written raw. Numbers are
                // invariant and booleans lowercase, and each nesting level adds a tab. Object
                // lists use "," with quoted strings, while dictionaries use ", " with unquoted
                // values. AddList wraps its blocks in a named block and skips nulls, and the text
                // ends with a newline.
                var inner = new DesktopBlock("Inner");
                inner.Add("Count", 3);
                var block = new DesktopBlock("Outer");
                block.Add("Text", @"it's a\path");
                block.Add("Raw", "$begin_cdata$x$end_cdata$");
                block.Add("Number", 1.5);
                block.Add("Flag", true);
                block.Add(inner);
                block.AddObjectList("Ids", new object[] { 1, 2.5, "a" });
                block.AddDictionary("Entry", new Dictionary<string, object> { ["A"] = 2.5, ["B"] = "x" });
                block.AddList("Blocks", new List<DesktopBlock> { new("Listed"), null });

                Assert.Equal(string.Join(Environment.NewLine,
                    "$begin 'Outer'", @"	Text='it\'s a\\path'", "	Raw=$begin_cdata$x$end_cdata$", "	Number=1.5", "	Flag=true",
                    "	$begin 'Inner'", "		Count=3", "	$end 'Inner'", "	Ids(1,2.5,'a')", "	Entry(A=2.5, B=x)",
                    "	$begin 'Blocks'", "		$begin 'Listed'", "		$end 'Listed'", "	$end 'Blocks'", "$end 'Outer'", ""), block.ToString());
                // A block added as a plain object value is refused; nested blocks go through
                // Add(block).
                Assert.Throws<InvalidOperationException>(() => block.Add("Sub", (object)inner));
            }
            finally
            {
                // The caller's culture is restored even when an assertion fails, so other tests
                // keep their culture.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void UnitsAndFrequenciesGetHfssSpellings()
        {
            // GetHfssUnitString takes a ref string, here starting empty; only its return value is
            // checked.
            string Spell(Unit unit)
            {
                var text = string.Empty;
                return HfssUnitStringManager.GetHfssUnitString(unit, ref text);
            }

            // The prefix letter goes straight before the lower-case unit name.
            Assert.Equal("kohm", Spell(new SIUnit { Type = SIUnitType.Resistance, Prefix = SIUnitPrefix.k }));
            Assert.Equal("mm^2", Spell(new SIUnit { Type = SIUnitType.Length, Prefix = SIUnitPrefix.m, Power = 2 }));
            // Each unit of a compound gets a leading space and its power after ^, so V·m⁻¹ becomes
            // " V m^-1", leading space included.
            Assert.Equal(" V m^-1", Spell(new SICompoundUnit { Units = new[] { new SIUnit { Type = SIUnitType.V }, new SIUnit { Type = SIUnitType.M, Power = -1 } } }));
            Assert.Equal("2GHz", HfssExportUtilities.ConvertFrequencyUnit(Value(2e9, SIUnitType.Hertz)));
            // 100 kHz is written in plain Hz, while 2e9 Hz is shortened to GHz.
            Assert.Equal("100000Hz", HfssExportUtilities.ConvertFrequencyUnit(Value(100e3, SIUnitType.Hertz)));
            // A value already in GHz keeps its number and gains the unit suffix.
            Assert.Equal("2.4GHz", HfssExportUtilities.ConvertFrequencyUnit(Value(2.4, SIUnitType.Hertz, SIUnitPrefix.G)));
        }

        [Fact]
        public void FrequencyTablesBecomeDatasetsAndTemperatureTablesThermalModifiers()
        {
            using var test = new TestHost();
            var model = test.Model();
            var permittivity = model.Dielectric.SolidProperties.OfType<MaterialElectricalPermittivity>().Single();
            // The permittivity table is keyed by temperature, so it becomes a thermal modifier.
            // The permeability table below is keyed by frequency, so it becomes a dataset read
            // with pwl(...,Freq).
            permittivity.ElectricalPermittivity = new DictionaryTable { Entries = { [300] = 4, [400] = 5 }, KeyUnit = new SIUnit { Type = SIUnitType.Temperature } };
            var permeability = model.Dielectric.SolidProperties.OfType<MaterialElectricalPermeability>().Single();
            permeability.ElectricalPermeability = new DictionaryTable { Entries = { [300] = 2, [350] = 3 }, KeyUnit = new SIUnit { Type = SIUnitType.Frequency } };

            var text = string.Concat(new MaterialExporter(model.Simulation, model.Geometry, new HfssDtoIdManager()).Export().Select(b => b.ToString()));

            // The permeability dataset is exported first as $ds0 and keeps its keys and values as
            // given (300 → 2).
            Assert.Matches(@"\$begin '\$ds0'\s*ID=0\s*\$begin 'Coordinates'\s*\$begin 'Coordinate'\s*X=300\s*Y=2\s", text);
            Assert.Contains("permeability='pwl($ds0,Freq)'", text);
            // The temperature dataset is written in Celsius and scaled to the 300 K entry: 300 K −
            // 273.15 = 26.85 with 4/4 = 1, and 400 K gives 126.85 with 5/4 = 1.25.
            Assert.Matches(@"\$begin '\$ds1'\s*ID=1\s*\$begin 'Coordinates'\s*\$begin 'Coordinate'\s*X=26.85\d*\s*Y=1\s*\$end 'Coordinate'\s*\$begin 'Coordinate'\s*X=126.85\d*\s*Y=1.25\s", text);
            // The base permittivity is the 300 K value 4, and the modifier multiplies it.
            Assert.Contains("permittivity=4", text);
            Assert.Matches(@"\$begin 'one_thermal_modifier'\s*'Property:'='permittivity'\s*'Index:'=0\s*prop_modifier='thermal_modifier'\s*use_free_form=true\s*free_form_value='pwl\(\$ds1,Temp\)'", text);
        }

        [Fact]
        public void IdManagerGivesEachObjectOneIdOfItsOwn()
        {
            var ids = new HfssDtoIdManager();
            var (a, b) = (Guid.NewGuid(), Guid.NewGuid());

            // Ids start at 1 and repeat for a key already seen, and Guid and int keys share one
            // counter: a→1, b→2, a→1, 7→3, 7→3, 8→4.
            Assert.Equal(new[] { 1, 2, 1, 3, 3, 4 }, new[] { ids.GetHfssId(a), ids.GetHfssId(b), ids.GetHfssId(a), ids.GetHfssId(7), ids.GetHfssId(7), ids.GetHfssId(8) });
        }
    }
}
