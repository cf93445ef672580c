/*
 * Supplies the default settings for a static electromagnetic simulation. These are a
 * program-controlled global fidelity setting, modeling options that include midside nodes, and
 * electromagnetic solver settings. The method is an iterator, so each setting is built only when
 * the caller enumerates it, and each enumeration builds new objects.
 */
using Melmedex.Artemis.Contracts.Data.Settings;
using Melmedex.Artemis.Proxy.Module.Contracts.Handlers.Initialization;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.Electromagnetic;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;
using System.Collections.Generic;

namespace Melmedex.Artemis.Proxy.Dalbero.Handlers.Initialization
{

    internal class StaticSettingsInitializationHandler : SettingInitializationHandler<ElectromagneticSimulationOptions.Static>
    {
        /// <summary>
        /// options is never read, so every Static options value gets the same defaults.
        /// </summary>
        public override IEnumerable<ArtemisSettingDto> GenerateDefaultSettings(ElectromagneticSimulationOptions.Static options)
        {
            // Mesh sizing is left to program control, with no explicit size values.
            yield return new AimGlobalFidelitySettingDto()
            {
                SizeFunctionMethod = new AimGlobalFidelitySettingDto.SizeFunction.ProgramControlled()
            };

            yield return new GlobalModelingOptions
            {
                MidsideNodes = MidsideNodeSettings.IncludeMidsideNodes
            };

            // Values carry only an SI unit type. The sweep spans 500e6 to 2e9, and the extent runs
            // from -0.150 to 0.150 on each axis, a cube of side 0.3 centred on the origin.
            // MaximumSimulationTime and ElectromagneticConvergenceTarget are bare doubles with no
            // unit attached.
            yield return new ElectromagneticSolverSettings
            {
                StartFrequency = new ValueAndUnit
                {
                    Value = 500e6,
                    Unit = new SIUnit
                    {
                        Type = SIUnitType.Frequency
                    }
                },
                EndFrequency = new ValueAndUnit
                {
                    Value = 2e9,
                    Unit = new SIUnit
                    {
                        Type = SIUnitType.Frequency
                    }
                },
                Extent = new BoundingBox()
                {
                    MinX = -0.150, MinY = -0.150, MinZ = -0.150,
                    MaxX = 0.150, MaxY = 0.150, MaxZ = 0.150,
                    Unit = new SIUnit
                    {
                        Type = SIUnitType.Length
                    }
                },
                NearFieldFrequencyPoints = 50,
                FarFieldFrequencyPoints = 12,
                SParameterFrequencyPoints = 50,
                MinimumFeatureSize = new ValueAndUnit
                {
                    Value = 0.001,
                    Unit = new SIUnit
                    {
                        Type = SIUnitType.Length
                    }
                },
                MaximumSimulationTime = 1e-9,
                ElectromagneticConvergenceTarget = 1e-4
            };
        }
    }
}
