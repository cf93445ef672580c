/*
 * Extension method that maps the simulation's SolutionFidelity onto the FDTD solver's fidelity
 * level.
 */
using static Melmedex.Api.Fdtd.V0.FdtdSolver.Types;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;

namespace Melmedex.Artemis.Proxy.Dalbero.Util
{
    public static class DalberoConversionUtil
    {
        public static FidelityPreset.Types.FidelityLevel ToDalbero(this SolutionFidelity solutionFidelity)
        {
            switch (solutionFidelity)
            {
                // The two fastest settings both map to Coarse, so the solver cannot tell
                // FastestCoarse from FastCoarse.
                case SolutionFidelity.FastestCoarse:
                    return FidelityPreset.Types.FidelityLevel.Coarse;
                case SolutionFidelity.FastCoarse:
                    return FidelityPreset.Types.FidelityLevel.Coarse;
                case SolutionFidelity.Moderate:
                    return FidelityPreset.Types.FidelityLevel.Medium;
                case SolutionFidelity.FineAccurate:
                    return FidelityPreset.Types.FidelityLevel.Fine;
                // MostAccurate is the only setting that reaches VeryFine.
                case SolutionFidelity.MostAccurate:
                    return FidelityPreset.Types.FidelityLevel.VeryFine;
                case SolutionFidelity.Custom:
                    return FidelityPreset.Types.FidelityLevel.Custom;
                // Any value not listed, including an undefined value cast to the enum, falls back
                // to Unspecified rather than throwing.
                default:
                    return FidelityPreset.Types.FidelityLevel.Unspecified;
            }
        }
    }
}
