/*
 * Tests the Dalbero mapping helpers. MakeInterpolated turns a constant value or a DictionaryTable
 * into one value per requested frequency in the requested units. MaterialWriter.MakeFrequencies
 * builds frequency sample points, and SimulationEntityMap saves an id-to-name map and reloads it
 * under another project. ToNoPrefix strips an SI prefix from a value.
 */
using System;
using System.IO;
using System.Linq;
using Melmedex.Artemis.Proxy.Dalbero.Mapping;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Tables;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Xunit;
using static DalberoHost.SmallModel;

namespace Melmedex.Artemis.Proxy.Dalbero.Tests
{
    public class MappingTests
    {
        private static readonly Unit Hertz = new SIUnit { Type = SIUnitType.Hertz };
        private static readonly Unit Scalar = new SIUnit { Type = SIUnitType.Dimensionless };

        [Fact]
        public void MakeInterpolatedFillsAValueAndInterpolatesATableInTheRequestedUnits()
        {
            Assert.Equal(new[] { 4.4, 4.4 }, Value(4.4, SIUnitType.Dimensionless).MakeInterpolated(new[] { 1e9, 2e9 }, Hertz, Scalar));
            // 2 kS requested in S gives 2000, and one frequency gives one value.
            Assert.Equal(new[] { 2e3 }, Value(2, SIUnitType.Siemens, SIUnitPrefix.k).MakeInterpolated(new[] { 1e9 }, Hertz, new SIUnit { Type = SIUnitType.Siemens }));

            // The keys are in GHz and inserted out of order, so the interpolation must sort them
            // and convert Hz requests to GHz.
            var table = new DictionaryTable
            {
                Entries = { [2] = 2, [1] = 4 },
                KeyUnit = new SIUnit { Type = SIUnitType.Hertz, Prefix = SIUnitPrefix.G },
                ValueUnit = Scalar,
            };
            // The result is linear between keys: 1e9 Hz hits key 1 → 4, 1.5e9 is halfway to key 2
            // → 3, and 1.75e9 is three quarters of the way → 4 − 0.75·2 = 2.5.
            Assert.Equal(new[] { 4, 3, 2.5 }, table.MakeInterpolated(new[] { 1e9, 1.5e9, 1.75e9 }, Hertz, Scalar), new ToleranceComparer());
        }

        [Fact]
        public void MakeFrequenciesGivesTheCentreForOnePointAndEvenStepsForSeveral()
        {
            Assert.Equal(new[] { 1.5e9 }, MaterialWriter.MakeFrequencies(1e9, 2e9, 1));
            // One point gives the centre (1e9 + 2e9) / 2, and five points step by (2e9 − 1e9) / 4
            // = 0.25e9, both ends included.
            Assert.Equal(new[] { 1e9, 1.25e9, 1.5e9, 1.75e9, 2e9 }, MaterialWriter.MakeFrequencies(1e9, 2e9, 5));
        }

        [Fact]
        public void EntityMapLoadsUnderANewProjectName()
        {
            var file = Path.GetTempFileName();
            var port = Guid.NewGuid();
            var map = new SimulationEntityMap();
            map.Set(port, "projects/abc123/simulation/ports/p1");
            map.Save(file);

            var loaded = new SimulationEntityMap();
            // Loading swaps the saved "projects/abc123" prefix for the given project name and
            // keeps the rest of each path.
            loaded.Load(file, "projects/def456");
            File.Delete(file);

            Assert.Equal("projects/def456/simulation/ports/p1", loaded.Get(port));
        }

        [Fact]
        public void ToNoPrefixAppliesThePrefixAndRefusesCompoundUnits()
        {
            Assert.Equal(2.5e9, 2.5.ToNoPrefix(new SIUnit { Type = SIUnitType.Hertz, Prefix = SIUnitPrefix.G }));
            // Twelve decimal places allow for 2 · 10⁻³ not being exact in floating point.
            Assert.Equal(2e-3, 2.0.ToNoPrefix(new SIUnit { Type = SIUnitType.Meter, Prefix = SIUnitPrefix.m }), 12);
            Assert.Throws<InvalidOperationException>(() => 1.0.ToNoPrefix(new SICompoundUnit()));
        }
    }
}
