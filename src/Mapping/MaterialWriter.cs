/*
 * Registers a simulation material with the Dalbero instance and, unless it counts as a perfect
 * conductor, uploads its electromagnetic properties as one matrix chunk. CreateMaterialAsync first
 * creates the material, then samples the solver bandwidth into evenly spaced frequencies with
 * MakeFrequencies. The FrequencyBasedValues overloads turn permittivity, permeability and
 * conductivity into one value per frequency. These are packed as six rows in a fixed order. The
 * chunk can only be written after the material exists, because its name is built from the created
 * material's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Api.Fdtd.V0;
using Melmedex.Artemis.Proxy.Dalbero.Instance;
using Melmedex.Artemis.Proxy.Dalbero.Util;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Materials;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Materials.Properties.Definition;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.Electromagnetic;
using Microsoft.Extensions.Logging;
using static Melmedex.Artemis.Proxy.Dalbero.Grpc.FdtdServiceClientExtensions;
using static Melmedex.Artemis.Proxy.Dalbero.Handlers.Operations.ExpressionExtensions;

namespace Melmedex.Artemis.Proxy.Dalbero.Mapping
{
    public class MaterialWriter
    {
        /// <summary>
        /// Returns the created material on both paths; writing the chunk is the only extra step for
        /// non-perfect conductors. The definition must hold at least one permittivity, one
        /// permeability and one conductivity property, or First throws InvalidOperationException.
        /// </summary>
        public async Task<Material> CreateMaterialAsync(IDalberoInstance instance,
                                                        FdtdSolver solver,
                                                        MaterialDefinition materialDef,
                                                        ElectromagneticSolverSettings settings,
                                                        ILogger logger)
        {
            var isPerfectConductor = MaterialUtils.ConductivityExceedsPecThreshold(materialDef, settings);
            // The name nests the material under the project, e.g. project name P and object id 42
            // give "P/materials/42".
            var dalberoMaterial = await instance.Client.CreateMaterialAsync(new CreateMaterialRequest
            {
                Name = $"{instance.Project.Name}/materials/{materialDef.ObjectId}",
                PerfectConductor = isPerfectConductor
            });

            // Perfect conductors get no property chunk: the PerfectConductor flag on the created
            // material is all that is sent for them.
            if (isPerfectConductor)
            {
                return dalberoMaterial;
            }

            // The chunk name is built from the name on the material returned by the server, with
            // "/electromagnetic" appended.
            var chunk = new DoubleMatrixChunk
            {
                Name = $"{dalberoMaterial.Name}/electromagnetic"
            };

            // Every property row is sampled at these same frequencies, so all six rows have the
            // same length as this array.
            var newFrequencies = MakeFrequencies(solver.Bandwidth.StartFrequency,
                                              solver.Bandwidth.EndFrequency,
                                              solver.NumberFrequencyPoints).ToArray();

            // One settings-wide value decides, for every material, whether the electric and
            // magnetic loss tangents are forced to zero.
            var perfectConductiveMaterialType = settings.PerfectConductiveMaterialType;
            var (permittivity, loss) = FrequencyBasedValues(materialDef.SolidProperties.OfType<MaterialElectricalPermittivity>().First(),
                                                            newFrequencies,
                                                            perfectConductiveMaterialType);

            var (permeability, magneticLoss) = FrequencyBasedValues(materialDef.SolidProperties.OfType<MaterialElectricalPermeability>().First(),
                                                                    newFrequencies,
                                                                    perfectConductiveMaterialType);

            var conductivity = FrequencyBasedValues(materialDef.SolidProperties.OfType<MaterialElectricalConductivity>().First(),
                                                    newFrequencies);

            // Row order in Data is fixed: frequencies, permittivity, electric loss, conductivity,
            // permeability, magnetic loss. Reordering these calls changes which quantity sits in
            // each row.
            chunk.Data.AddRange(newFrequencies);
            chunk.Data.AddRange(permittivity);
            chunk.Data.AddRange(loss);
            chunk.Data.AddRange(conductivity);
            chunk.Data.AddRange(permeability);
            chunk.Data.AddRange(magneticLoss);
            // Dimlist describes the flat Data as NumberFrequencyPoints columns by 6 rows, e.g. 100
            // points give 600 doubles and Length 600.
            chunk.Dimlist.Add(solver.NumberFrequencyPoints);    // x
            chunk.Dimlist.Add(6);                               // y
            chunk.Length = chunk.Data.Count;

            // The chunk is sent in one piece. If CalculateSize reports more than 4,000,000, it is
            // rejected before any write instead of being split.
            if (chunk.CalculateSize() > 4000000)
            {
                throw new NotSupportedException("Chunking not yet supported. Configure fewer frequency points.");
            }

            await instance.Client.WriteChunkAsync(chunk, logger);

            return dalberoMaterial;
        }

        /// <summary>
        /// Interpolates the permittivity onto the given frequencies and pairs it with a loss
        /// tangent that does not vary with frequency: the single value is copied into every slot.
        /// </summary>
        private static (double[] permittivity, double[] loss) FrequencyBasedValues(MaterialElectricalPermittivity permittivity,
                                                                            double[] frequencies,
                                                                            PerfectConductiveMaterialType perfectConductiveMaterialType)
        {
            var interpolatedPermittivity
                = MaterialUtils.MakeInterpolated(permittivity.ElectricalPermittivity, frequencies, UnitsUtil.Hertz, UnitsUtil.Dimensionless);

            // When the Electric flag is set, the loss is 0 whatever loss tangent the material
            // stores.
            var loss = perfectConductiveMaterialType.HasFlag(PerfectConductiveMaterialType.Electric)
                       ? 0
                       : permittivity.LossTangent.AssumeCorrectUnits();

            var interpolatedLoss = new double[frequencies.Length];
            Array.Fill(interpolatedLoss, loss);

            return (interpolatedPermittivity, interpolatedLoss);
        }

        private static (double[] permeability, double[] loss) FrequencyBasedValues(MaterialElectricalPermeability permeability,
                                                                            double[] frequencies,
                                                                            PerfectConductiveMaterialType perfectConductiveMaterialType)
        {
            var interpolatedPermeability
                = MaterialUtils.MakeInterpolated(permeability.ElectricalPermeability, frequencies, UnitsUtil.Hertz, UnitsUtil.Dimensionless);

            // Same pattern as the electric case, keyed on the Magnetic flag and the magnetic loss
            // tangent.
            var magneticLoss = perfectConductiveMaterialType.HasFlag(PerfectConductiveMaterialType.Magnetic)
                               ? 0
                               : permeability.MagneticLossTangent.AssumeCorrectUnits();

            var interpolatedLoss = new double[frequencies.Length];
            Array.Fill(interpolatedLoss, magneticLoss);

            return (interpolatedPermeability, interpolatedLoss);
        }

        /// <summary>
        /// Conductivity has no loss row and is interpolated in siemens per meter rather than as a
        /// dimensionless value.
        /// </summary>
        private static double[] FrequencyBasedValues(MaterialElectricalConductivity conductivity,
                                                     double[] frequencies)
        {
            return MaterialUtils.MakeInterpolated(conductivity.ElectricalConductivity, frequencies, UnitsUtil.Hertz, UnitsUtil.SiemensPerMeter);
        }

        /// <summary>
        /// Yields count evenly spaced frequencies from begin to end inclusive, e.g. begin 1, end 3,
        /// count 3 gives 1, 2, 3. The sequence is lazy, so the caller materializes it once with
        /// ToArray.
        /// </summary>
        internal static IEnumerable<double> MakeFrequencies(double begin, double end, int count)
        {
            // A single point cannot span the band, so the midpoint is used, e.g. 1 and 3 give 2.
            if (count == 1)
            {
                yield return 0.5 * (begin + end);
                yield break;
            }

            // With count 0 or less, the loop below runs zero times and nothing is yielded.
            var stepSize = (end - begin) / (count - 1);

            for (var i = 0; i < count; i++)
            {
                // Values come from repeated addition, so the last one can differ from end by
                // floating-point rounding.
                yield return begin;
                begin += stepSize;
            }
        }
    }
}
