/*
 * Runs a post-processing evaluation for electromagnetic simulations. It borrows a solver instance
 * for the workspace's physics directory and pushes excitation settings for every port to it. It
 * then reads S-parameter and 2D far-field data back as streamed double matrices and reshapes them
 * into chart summary data. The factory's Execute creates one EvaluateResultsOperation per request,
 * and its StartOperation drives the sequence: port reconfiguration first, then one evaluation per
 * result definition, each of which ends in GetDoubleMatricesAsync. A failing S-parameter or
 * far-field evaluation is logged and skipped, so the output holds only the results that succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Api.Fdtd.V0;
using Melmedex.Artemis.Data.Contracts.Objects.Results.Definitions;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Module.Contracts.Attributes.OperationScope;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Module.Contracts.Instances;
using Melmedex.Artemis.Post.Module.Contracts.Contexts;
using Melmedex.Artemis.Proxy.Dalbero.Instance;
using Melmedex.Artemis.Proxy.Dalbero.Mapping;
using Melmedex.Artemis.Proxy.Dalbero.Mapping.Ports;
using Melmedex.Artemis.Rules.Contracts;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Results;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Results.Electromagnetics;
using Melmedex.Artemis.Simulation.Contracts.Data.Queries.Data.Results;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.Electromagnetic;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ArtemisPostOperations = Melmedex.Artemis.Post.Module.Contracts.Handlers.Operations.ArtemisPostOperations;
using PostOperationHandlers = Melmedex.Artemis.Post.Module.Contracts.Handlers.Operations.PostOperationHandlers;

namespace Melmedex.Artemis.Proxy.Dalbero.Post {
    /// <summary>
    /// Evaluates results in the workspace.
    /// </summary>
    [RequirePhysics(typeof(ElectromagneticSimulationOptions))]
    public class EvaluateResultsOperationFactory : PostOperationHandlers.EvaluateResults {
        /// <summary>
        /// Dependencies held by the factory and handed unchanged to every operation it creates.
        /// </summary>
        private readonly IDalberoInstanceManager _instanceManager;
        private readonly DalberoOptions _options;

        /// <summary>
        /// Creates a new instance of <see cref="EvaluateResultsOperationFactory"/> using the specified
        /// <see cref="IDalberoInstanceManager"/> and a given set of evaluation <see cref="IValidatorRule{TContext}"/>.
        /// </summary>
        /// <param name="instanceManager">The <see cref="IDalberoInstanceManager"/> to be utilized.</param>
        /// <param name="options">Array of <see cref="IOptions{TOptions}"/> which targets a class of type <see cref="DalberoOptions"/>.</param>
        /// <param name="rules">Possible <see cref="IValidatorRule{TContext}"/> evaluation rules utilized by the proxy.</param>
        public EvaluateResultsOperationFactory(IDalberoInstanceManager instanceManager, IOptions<DalberoOptions> options,
            IEnumerable<IValidatorRule<PostRuleContext>> rules) : base(rules) {

            _instanceManager = instanceManager;
            // The options value is read once here, so every operation from this factory shares the
            // same DalberoOptions object.
            _options = options.Value;
        }

        /// <inheritdoc />
        public override ArtemisPostOperations.EvaluateResults Execute(Melmedex.Artemis.Data.Contracts.State.Operations.EvaluateResultsOperation operation, EvaluateResultsContext context) {
            // A new operation object is built per call, carrying the shared instance manager and
            // options alongside the operation's own state and context.
            return new EvaluateResultsOperation(operation, context, _instanceManager, _options);
        }

        /// <summary>
        /// Per-execution operation: the base class supplies Context, and StartOperation is its
        /// entry point.
        /// </summary>
        public class EvaluateResultsOperation : ArtemisPostOperations.EvaluateResults {
            private readonly IDalberoInstanceManager _instanceManager;
            private readonly DalberoOptions _options;

            public EvaluateResultsOperation(Melmedex.Artemis.Data.Contracts.State.Operations.EvaluateResultsOperation operation, EvaluateResultsContext context,
                IDalberoInstanceManager instanceManager, DalberoOptions options) : base(operation, context) {

                _instanceManager = instanceManager;
                _options = options;
            }

            /// <inheritdoc />
            public override async Task<EvaluateResultsOperationOutput> StartOperation(IOperationRuntime runtime) {
                // A deferred LINQ query. It is enumerated twice, once inside ReconfigurePortsAsync
                // and once by the loop below, and each enumeration reads the workspace definitions
                // again.
                var resultDefinitions = Context.PostWorkspace.Definitions.Select(kvp => kvp.Value.BaseDefinition);
                var output = new EvaluateResultsOperationOutput();

                // All port updates and data reads go through this one borrowed instance, which is
                // disposed when the block exits, including when an exception escapes.
                using (var borrowedInstance = _instanceManager.BorrowInstance(Context.PhysicsDirectory.Id)) {
                    // Runs before any result is read and is not inside a try/catch. An unknown
                    // port target or a failed update aborts the whole operation instead of being
                    // logged per result.
                    await ReconfigurePortsAsync(resultDefinitions, borrowedInstance);

                    foreach (var resultDef in resultDefinitions) {
                        switch (resultDef) {
                            // Each handled result type has its own try/catch, so one failed
                            // evaluation does not stop the remaining definitions.
                            case SParamResult sParam: {
                                try {
                                    var dataResult = await EvaluateSParamAsync(borrowedInstance.Instance, sParam);

                                    output.EvaluationOutputs.Add(new EvaluateResultsOperationOutput.StandardResultDefinitionOutput {
                                        ResultId = sParam.ObjectId,
                                        SummaryData = dataResult
                                    });
                                }
                                catch (Exception e) {
                                    Context.Logger.LogError(e, $"Something went wrong whilst evaluating {resultDef.GetType().Name} {sParam.ObjectId}.");
                                }

                                break;
                            }
                            case Farfield2dPlot plot: {
                                try {
                                    var dataResult = await EvaluateFarfieldPlotAsync(borrowedInstance.Instance, plot);

                                    output.EvaluationOutputs.Add(new EvaluateResultsOperationOutput.StandardResultDefinitionOutput {
                                        ResultId = plot.ObjectId,
                                        SummaryData = dataResult
                                    });
                                }
                                catch (Exception e) {
                                    Context.Logger.LogError(e, $"Something went wrong whilst evaluating {resultDef.GetType().Name} {plot.ObjectId}.");
                                }

                                break;
                            }

                            // These types are recognised but add no output here.
                            // PortReconfiguration entries were already consumed by
                            // ReconfigurePortsAsync.
                            case FarfieldAnalysisResult _:
                            case NearfieldAnalysisResult _:
                            case GridResult _:
                            case PortReconfiguration _:
                                break;

                            default:
                                // Unknown result types are only logged at debug level and are
                                // otherwise ignored.
                                Context.Logger.LogDebug($"Result not recognised: {resultDef.GetType().Name}, {resultDef.ObjectId}.");
                                break;
                        }
                    }

                }

                return output;
            }

            /// <summary>
            /// Collects the ports of the simulation's only physics region, where Single throws if
            /// there are zero or several regions. Each port is paired with a null reconfiguration,
            /// and ToDictionary throws on duplicate port ids. Each PortReconfiguration found among
            /// the result definitions is then attached to the port it targets. If two target the
            /// same port, the later one wins. Every port is then pushed to the instance, including
            /// ports without a reconfiguration.
            /// </summary>
            private async Task ReconfigurePortsAsync(IEnumerable<ResultDefinitionDto>? resultDefinitions, BorrowedInstance<IDalberoInstance> borrowedInstance) {
                var enabledPorts = Context.Simulation.PhysicsRegions.Values.Single().PhysicsConditions.Select(p => p.Value.BaseDefinition).OfType<Port>().ToDictionary(p => p.ObjectId, p => (p, (PortReconfiguration?)null));

                if(resultDefinitions != null)
                    foreach (var reconfigurePort in resultDefinitions.OfType<PortReconfiguration>()) {
                        // A reconfiguration naming a port that is not in the region stops the
                        // process with an InvalidOperationException.
                        if(!enabledPorts.TryGetValue(reconfigurePort.Port, out var tuple))
                            throw new InvalidOperationException($"Port {reconfigurePort.Port} targeted by reconfig {reconfigurePort.ObjectId} not found");
                        // The value tuple taken from the dictionary is a copy, so it must be
                        // written back on the next line for the change to stick.
                        tuple.Item2 = reconfigurePort;
                        enabledPorts[reconfigurePort.Port] = tuple;
                    }

                foreach (var (port, configuration) in enabledPorts.Values) {
                    await ReConfigurePortAsync(borrowedInstance.Instance, port, configuration);
                }
            }

            /// <summary>
            /// Read-modify-write on one solver port. The Artemis port id is mapped to the
            /// instance's port name and the current port is fetched. The mapper overload that takes
            /// a reconfiguration is used only when one is supplied, and the result is sent back as
            /// an update.
            /// </summary>
            private async Task ReConfigurePortAsync(IDalberoInstance instance, Port artemisPort, PortReconfiguration? reconfiguration) {
                var portUri = instance.EntityMap.Get(artemisPort.ObjectId);

                // retrieve existing configuration
                var dalberoPort = instance.Client.GetFdtdPort(new GetFdtdPortRequest {
                    Name = portUri
                });

                //map artemis and dalbero port
                var updated = reconfiguration != null ? PortExcitationDataMapper.Map(dalberoPort, artemisPort, reconfiguration) : PortExcitationDataMapper.Map(dalberoPort, artemisPort);

                // store back
                await instance.Client.UpdateFdtdPortAsync(updated);
            }

            /// <summary>
            /// Builds one chart frame per far-field frequency. The data values come back as one
            /// flat list laid out frequency by frequency, each block holding one value per polar
            /// angle.
            /// </summary>
            private async Task<ResultsSummaryData> EvaluateFarfieldPlotAsync(IDalberoInstance instance, Farfield2dPlot farfieldPlot) {
                var frequencies = await GetFarfieldPlotFrequenciesAsync(instance);
                var thetas = await GetFarfieldPolarAnglesAsync(instance);
                var result = await GetFarfieldPlotDataAsync(instance, farfieldPlot.Normal, farfieldPlot.Quantity, farfieldPlot.Polarization, farfieldPlot.Modifier);

                var entry = new ChartSetResultsSummaryData {
                    DataSeries = new List<ChartSetResultsSummaryData.ChartSetFrame>()
                };

                for (var i = 0; i < frequencies.Count; i++) {
                    // Frame i takes the block starting at i * thetas.Count. For example, with 2
                    // frequencies and 3 angles, frame 1 pairs the angles with result[3], result[4]
                    // and result[5]. Zip stops at the shorter sequence, and the sequence stays
                    // deferred rather than being copied into a list.
                    var dataPoints = thetas.Zip(result.Skip(i * thetas.Count).Take(thetas.Count), (th, d) => new ChartResultsDataSeries.DataPoint {
                        XValue = th,
                        YValue = d
                    });
                    // Each frame is keyed by its frequency. The series variable name joins the
                    // quantity, normal, polarization and modifier with dots.
                    entry.DataSeries.Add(new ChartSetResultsSummaryData.ChartSetFrame {
                        Key = new ValueAndUnit {
                            Value = frequencies[i],
                            Unit = new SIUnit {
                                Type = SIUnitType.Electromagnetics_Frequency
                            }
                        },
                        Data = new ChartResultsDataSeries {
                            Variable = $"{farfieldPlot.Quantity}.{farfieldPlot.Normal}.{farfieldPlot.Polarization}.{farfieldPlot.Modifier}",
                            DataPoints = dataPoints,
                            XUnit = new SIUnit {
                                Type = SIUnitType.Physical_Angle
                            },
                            YUnit = new SIUnit {
                                Type = SIUnitType.Scalar
                            }
                        }
                    });
                }

                return entry;
            }

            /// <summary>
            /// Produces one chart with six series, one per S-parameter representation, each plotted
            /// against the port frequencies.
            /// </summary>
            private async Task<ResultsSummaryData> EvaluateSParamAsync(IDalberoInstance instance, SParamResult sParam) {
                // get frequencies
                var frequencies = await GetSParamFrequenciesAsync(instance);

                _ = Context.Simulation.GetSetting<ElectromagneticSolverSettings>().Definition;

                // Counts ports across all physics regions, which differs from
                // ReconfigurePortsAsync, where exactly one region is required.
                var portCount = Context.Simulation.PhysicsRegions.Values.SelectMany(v => v.PhysicsConditions.Values).Select(e => e.BaseDefinition).OfType<Port>().ToList().Count;

                // single port?
                var targetPort = portCount switch {
                    0 => throw new InvalidOperationException(),
                    1 => instance.EntityMap.Get(sParam.PassivePortId),
                    _ => instance.EntityMap.Get(sParam.ActivePortId)
                };

                var passivePort = instance.EntityMap.Get(sParam.PassivePortId);

                var dataSerieses = new List<ChartResultsDataSeries>();
                var dataEntry = new ChartResultsSummaryData {
                    DataSeries = dataSerieses
                };

                // Each name becomes the last segment of the requested resource and also the series
                // variable. Every name costs a separate streaming call.
                var sParamTypes = new[] { "real", "imag", "mag", "mag_db", "phase", "conj_phase" };

                foreach (var sparamName in sParamTypes) {
                    var result = await GetSParamDataAsync(instance, targetPort, passivePort, sparamName);
                    // Frequencies and values are paired by index. Zip truncates to the shorter
                    // list if their lengths differ.
                    var dataPoints = frequencies.Zip(result, (f, d) => new ChartResultsDataSeries.DataPoint {
                        XValue = f,
                        YValue = d
                    }).ToList();

                    dataSerieses.Add(new ChartResultsDataSeries {
                        Variable = sparamName,
                        DataPoints = dataPoints,
                        XUnit = new SIUnit {
                            Type = SIUnitType.Electromagnetics_Frequency
                        },
                        YUnit = new SIUnit {
                            Type = SIUnitType.Scalar
                        }
                    });
                }

                return dataEntry;
            }

            private static async Task<IList<double>> GetSParamDataAsync(IDalberoInstance instance, string activeUri, string passiveUri, string sparamName) {
                // The resource path uses only the trailing segment of each mapped port name, so
                // the active and passive ports appear as bare ids.
                var resource = $"{instance.Project.Name}/simulation/ports/s/{GetDalberoId(activeUri)}/{GetDalberoId(passiveUri)}/{sparamName}";
                return await GetDoubleMatricesAsync(instance, resource);
            }

            private static async Task<IList<double>> GetFarfieldPlotDataAsync(IDalberoInstance instance, NormalAxis normal, AttributeQuantity quantity, AttributePolarization polarization, AttributeModifier modifier) {
                var normalString = normal.ToDalbero();
                var quantityString = quantity.ToDalbero();
                var polarizationString = polarization.ToDalbero();
                var modifierString = modifier.ToDalbero();

                var resource = $"{instance.ProjectFarfieldAnalysisName}/{normalString}/{quantityString}/{polarizationString}/{modifierString}";

                // For point watt flux, the path stops after the quantity and leaves out the
                // polarization and modifier segments.
                if (quantity.Equals(AttributeQuantity.PointWattFlux)) {
                    resource = $"{instance.ProjectFarfieldAnalysisName}/{normalString}/{quantityString}";

                }
                return await GetDoubleMatricesAsync(instance, resource);
            }

            private static async Task<IList<double>> GetSParamFrequenciesAsync(IDalberoInstance instance) {
                // get port frequency mapping
                var resource = $"{instance.Project.Name}/simulation/ports/freq";
                return await GetDoubleMatricesAsync(instance, resource);
            }

            private static async Task<IList<double>> GetFarfieldPlotFrequenciesAsync(IDalberoInstance instance) {
                // get port frequency mapping
                var resource = $"{instance.ProjectFarfieldAnalysisName}/freq";
                return await GetDoubleMatricesAsync(instance, resource);
            }

            private static async Task<IList<double>> GetFarfieldPolarAnglesAsync(IDalberoInstance instance) {
                var resource = $"{instance.ProjectFarfieldAnalysisName}/theta";
                return await GetDoubleMatricesAsync(instance, resource);
            }

            /// <summary>
            /// Opens a streaming call, sends one request naming the resource, and closes the
            /// request side so the server can finish. It then drains every response chunk. Single
            /// throws unless exactly one chunk arrived, and that chunk's Data is returned.
            /// </summary>
            private static async Task<IList<double>> GetDoubleMatricesAsync(IDalberoInstance instance, string resource) {
                // The call object is disposed when the method returns or throws.
                using var stream = instance.Client.GetDoubleMatrices();
                await stream.RequestStream.WriteAsync(new GetDoubleMatrixRequest { Name = resource });
                await stream.RequestStream.CompleteAsync();

                var chunks = new List<DoubleMatrixChunk>();

                // The default token means this read cannot be cancelled from here.
                while (await stream.ResponseStream.MoveNext(default)) {
                    chunks.Add(stream.ResponseStream.Current);
                }

                return chunks.Single().Data;
            }

            private static string GetDalberoId(string uri) {
                // Returns the text after the last '/'; for example, "a/b/port1" yields "port1". A
                // string without '/' gives LastIndexOf -1, so the whole string is returned.
                return uri.Substring(uri.LastIndexOf('/') + 1);
            }
        }
    }
}
