/*
 * Writes one driven setup block with the fixed ID 0, a center frequency and fixed convergence
 * limits, then nests a Sweeps block holding the sweeps that CreateFrequencySweeps returns. The
 * S-parameter sweep and the field sweep both span the full start-to-end range. They differ in
 * point count, sweep type and whether fields are saved. Sweep IDs follow the list order.
 */
using Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock;
using Melmedex.Artemis.Proxy.Dalbero.Export.Utility;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.Electromagnetic;
using Melmedex.Artemis.Simulation.Contracts.Data.Util;
using System;
using System.Collections.Generic;

namespace Melmedex.Artemis.Proxy.Dalbero.Export
{
    public class SolverSettingsToHfss : IDesktopDataModelElement
    {
        private ElectromagneticSolverSettings _solverSettings;

        public SolverSettingsToHfss(ElectromagneticSolverSettings solverSettings)
        {
            _solverSettings = solverSettings;
        }

        public bool GetDesktopDataModelBlock(DesktopBlock block)
        {
            var setup = new DesktopBlock("Setup1");
            setup.Add("ID", 0);
            setup.Add("SetupType", "HfssDriven");
            setup.Add("SolveType", "Single");
            var frequencyStart = this._solverSettings.StartFrequency;
            var frequencyEnd = this._solverSettings.EndFrequency;
            // This is the midpoint of the range in the start's unit, the same calculation
            // RegionExporter uses for OpFreq; for example, 2 GHz and 4 GHz give 3 GHz.
            var frequency = new ValueAndUnit { Value = (frequencyStart.Value + frequencyEnd.ConvertToUnit(frequencyStart.Unit).Value) / 2, Unit = frequencyStart.Unit };
            setup.Add("Frequency", HfssExportUtilities.ConvertFrequencyUnit(frequency));
            setup.Add("MaxDeltaS", 0.01);
            setup.Add("MaximumPasses", 20);

            // SWEEPS INFORMATION
            var sweeps = new DesktopBlock("Sweeps");
            int sweepId = 0;
            foreach (var sweepDefinition in CreateFrequencySweeps(this._solverSettings))
            {
                var sweep = new DesktopBlock(sweepDefinition.SweepName);
                // The post-increment hands out IDs from zero in list order, so SParamSweep gets 0
                // and FieldSweep gets 1.
                sweep.Add("ID", sweepId++);
                sweep.Add("IsEnabled", true);
                // The enum name is written as text, for example "LinearCount".
                sweep.Add("RangeType", sweepDefinition.RangeType.ToString());
                sweep.Add("RangeStart", HfssExportUtilities.ConvertFrequencyUnit(sweepDefinition.RangeStart));
                sweep.Add("RangeEnd", HfssExportUtilities.ConvertFrequencyUnit(sweepDefinition.RangeEnd));
                sweep.Add("RangeCount", sweepDefinition.RangeCount);
                sweep.Add("Type", sweepDefinition.SweepType);
                sweep.Add("SaveFields", sweepDefinition.SaveFields);
                sweep.Add("SaveRadFields", sweepDefinition.SaveRadFields);
                sweeps.Add(sweep);
            }
            setup.Add(sweeps);
            block.Add(setup);

            return true;
        }

        /// <summary>
        /// These range kinds have their names written verbatim into each sweep's RangeType entry.
        /// </summary>
        private enum RangeType
        {
            LinearCount,
            LinearStep,
        }

        /// <summary>
        /// A plain value carrier that holds one sweep's settings between CreateFrequencySweeps and
        /// the loop that turns it into a block.
        /// </summary>
        private struct Sweep
        {
            public ValueAndUnit RangeStart;
            public ValueAndUnit RangeEnd;
            public RangeType RangeType;
            public int RangeCount;
            public string SweepType;
            public bool SaveFields;
            public bool SaveRadFields;
            public string SweepName;
        }

        /// <summary>
        /// Returns exactly two sweeps, the S-parameter sweep first and the field sweep second;
        /// swapping their order swaps their IDs.
        /// </summary>
        private IEnumerable<Sweep> CreateFrequencySweeps(ElectromagneticSolverSettings solverSettings)
        {
            var sweeps = new List<Sweep>();
            // An interpolating sweep over the whole range, using SParameterFrequencyPoints points
            // and saving no fields.
            var sParameterSweep = new Sweep()
            {
                RangeStart = solverSettings.StartFrequency,
                RangeEnd = solverSettings.EndFrequency,
                RangeCount = solverSettings.SParameterFrequencyPoints,
                RangeType = RangeType.LinearCount,
                SweepType = "Interpolating",
                SaveFields = false,
                SaveRadFields = false,
                SweepName = "SParamSweep",
            };
            sweeps.Add(sParameterSweep);
            // A discrete sweep over the same range using FarFieldFrequencyPoints; it is the only
            // sweep that sets SaveFields.
            var fieldsSweep = new Sweep()
            {
                RangeStart = solverSettings.StartFrequency,
                RangeEnd = solverSettings.EndFrequency,
                RangeCount = solverSettings.FarFieldFrequencyPoints,
                RangeType = RangeType.LinearCount,
                SweepType = "Discrete",
                SaveFields = true,
                SaveRadFields = false,
                SweepName = "FieldSweep",
            };
            sweeps.Add(fieldsSweep);
            return sweeps;
        }
    }
}
