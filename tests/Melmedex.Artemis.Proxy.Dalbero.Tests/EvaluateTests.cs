/*
 * Tests the Dalbero evaluate-results operation end to end. Each test builds the small model
 * through TestHost, solves it, then runs EvaluateResultsOperation on the solve's output directory
 * with a post workspace that lists result definitions, and checks the summary data returned for
 * each definition. Solved supplies the model and its solve context, and Evaluate feeds both to the
 * host. Result then picks one definition's output by ObjectId, and Values flattens chart or
 * chart-set data into y values so that two runs can be compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DalberoHost;
using Melmedex.Artemis.Data.Contracts.Objects.Results.Definitions;
using Melmedex.Artemis.Data.Contracts.State.Operations;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
using Melmedex.Artemis.Post.Module.Contracts.Contexts;
using Melmedex.Artemis.Proxy.Module.Contracts.Contexts;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Results.Electromagnetics;
using Melmedex.Artemis.Simulation.Contracts.Data.Queries.Data.Results;
using Xunit;

namespace Melmedex.Artemis.Proxy.Dalbero.Tests
{
    public class EvaluateTests
    {
        [Fact]
        public async Task EvaluateGivesSParametersAndFarfieldPlotsThatFollowTheExcitation()
        {
            // The host is disposed when the test ends, after both evaluations have used it.
            using var test = new TestHost();
            var (model, solve) = await Solved(test);
            // Using the same port as active and passive asks for the reflection of the model's
            // only port.
            var sParameter = new SParamResult { ActivePortId = model.Port.ObjectId, PassivePortId = model.Port.ObjectId };
            var directivity = new Farfield2dPlot { Normal = NormalAxis.Z, Quantity = AttributeQuantity.Directivity, Polarization = AttributePolarization.Theta, Modifier = AttributeModifier.Linear };
            var flux = new Farfield2dPlot { Normal = NormalAxis.Z, Quantity = AttributeQuantity.PointWattFlux, Polarization = AttributePolarization.Total, Modifier = AttributeModifier.Linear };

            var output = await Evaluate(test, model, solve, sParameter, directivity, flux);

            var series = Assert.IsType<ChartResultsSummaryData>(Result(output, sParameter)).DataSeries;
            // The six series come back in this fixed order, and the loop below reads them by index
            // 0 to 5.
            Assert.Equal(new[] { "real", "imag", "mag", "mag_db", "phase", "conj_phase" }, series.Select(s => s.Variable));
            var points = series.Select(s => s.DataPoints.ToList()).ToList();
            Assert.All(points, p => Assert.Equal(50, p.Count));
            // The 50 points run from 500 MHz to 2 GHz, the same count that ExportTests finds as
            // RangeCount=50 in the exported SParamSweep.
            Assert.Equal((500e6, 2e9), (points[0][0].XValue, points[0][49].XValue));
            var comparer = new ToleranceComparer();
            for (var i = 0; i < 50; i++)
            {
                // Magnitude, dB and phase must all derive from the real and imaginary parts; for
                // example re 0.6 and im 0.8 give mag 1, mag_db 0 and phase Atan2(0.8, 0.6) ≈ 0.927
                // rad, and then conj_phase must be −0.927.
                var (re, im) = (points[0][i].YValue, points[1][i].YValue);
                var magnitude = Math.Sqrt(re * re + im * im);
                Assert.Equal((magnitude, 20 * Math.Log10(magnitude), Math.Atan2(im, re)), (points[2][i].YValue, points[3][i].YValue, points[4][i].YValue), comparer);
                Assert.Equal(-points[4][i].YValue, points[5][i].YValue, comparer);
            }

            // A far-field 2D plot comes back as a chart set with one frame per field frequency: 12
            // frames from 500 MHz to 2 GHz, matching the exported FieldSweep RangeCount=12.
            var frames = Assert.IsType<ChartSetResultsSummaryData>(Result(output, directivity)).DataSeries;
            Assert.Equal(12, frames.Count);
            Assert.Equal((500e6, 2e9), (frames[0].Key.Value, frames[11].Key.Value));
            Assert.All(frames, f => Assert.Equal(37, f.Data.DataPoints.Count()));
            // 37 points from 0 to π form 36 steps of π/36, which is 5 degrees per sample.
            Assert.Equal((0, Math.PI), (frames[0].Data.DataPoints.First().XValue, frames[0].Data.DataPoints.Last().XValue));
            // The variable name joins Quantity, Normal, Polarization and Modifier with dots.
            Assert.Equal("Directivity.Z.Theta.Linear", frames[0].Data.Variable);

            // A PortReconfiguration goes in the same list as the result definitions and drives the
            // port at 2 V with a 90° phase.
            var reconfigured = await Evaluate(test, model, solve, flux,
                new PortReconfiguration { Port = model.Port.ObjectId, Magnitude = SmallModel.Value(2, SIUnitType.V), Phase = SmallModel.Value(90, SIUnitType.Degree) });
            var before = Values(Result(output, flux));
            // Point flux is a power quantity, so each sample must be four times its first value,
            // the square of a doubled drive amplitude; the phase shift of the only port must not
            // change it.
            Assert.Equal(before.Select(v => 4 * v), Values(Result(reconfigured, flux)), comparer);
            // Without a positive sample the 4× check would also pass on all-zero data, since 4 · 0
            // = 0.
            Assert.Contains(before, v => v > 0);
        }

        [Fact]
        public async Task AReopenedSolveGivesTheSameResults()
        {
            using var test = new TestHost();
            var (model, solve) = await Solved(test);
            var results = new ResultDefinitionDto[]
            {
                new SParamResult { ActivePortId = model.Port.ObjectId, PassivePortId = model.Port.ObjectId },
                new Farfield2dPlot { Normal = NormalAxis.X, Quantity = AttributeQuantity.RealizedGain, Polarization = AttributePolarization.Phi, Modifier = AttributeModifier.Db },
            };
            var before = await Evaluate(test, model, solve, results);

            // Reopen is followed by a second evaluation with the same solve context and output
            // directory; the flattened values are compared exactly, with no tolerance comparer.
            test.Reopen();
            var after = await Evaluate(test, model, solve, results);

            Assert.All(results, r => Assert.Equal(Values(Result(before, r)), Values(Result(after, r))));
        }

        [Fact]
        public async Task AResultThatFailsIsLoggedAndAnUnknownPortFailsTheEvaluation()
        {
            using var test = new TestHost();
            var (model, solve) = await Solved(test);
            // A far-field plot with Polarization.None is expected to fail on its own: it is left
            // out of the outputs and logged, while the S-parameter in the same run still succeeds.
            var noPolarization = new Farfield2dPlot { Normal = NormalAxis.Z, Quantity = AttributeQuantity.Gain, Polarization = AttributePolarization.None, Modifier = AttributeModifier.Linear };
            var sParameter = new SParamResult { ActivePortId = model.Port.ObjectId, PassivePortId = model.Port.ObjectId };

            var output = await Evaluate(test, model, solve, noPolarization, sParameter);

            Assert.Equal(new[] { sParameter.ObjectId }, output.EvaluationOutputs.Select(o => o.ResultId));
            // The log line must begin with "Error: " and name the result's type and ObjectId.
            Assert.Contains(test.Host.Log, l => l.StartsWith("Error: ") && l.Contains($"Farfield2dPlot {noPolarization.ObjectId}"));
            var unknown = new PortReconfiguration { Port = Guid.NewGuid(), Magnitude = SmallModel.Value(1, SIUnitType.V), Phase = SmallModel.Value(0, SIUnitType.Degree) };
            // A reconfiguration that names a port the simulation lacks fails the whole evaluation
            // instead of one result.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Evaluate(test, model, solve, unknown, sParameter));
        }

        /// <summary>
        /// The returned solve context matters beyond the solve, because its OutputDirectory is the
        /// physics directory that Evaluate reads.
        /// </summary>
        private static async Task<(SmallModel Model, SolveContext Solve)> Solved(TestHost test)
        {
            var model = test.Model();
            var context = test.SolveContext(model);
            await test.Solve(context);
            return (model, context);
        }

        /// <summary>
        /// Each call builds a fresh PostWorkspaceView from the given definitions, so a run sees
        /// only what is passed to it.
        /// </summary>
        private static Task<EvaluateResultsOperationOutput> Evaluate(TestHost test, SmallModel model, SolveContext solve, params ResultDefinitionDto[] results) =>
            TestHost.Run<EvaluateResultsOperationOutput>(test.Host.Execute(new EvaluateResultsOperation(), new EvaluateResultsContext
            {
                Logger = test.Host.Logger,
                Simulation = model.Simulation,
                PostWorkspace = new PostWorkspaceView(results),
                PhysicsDirectory = solve.OutputDirectory,
            }));

        /// <summary>
        /// Single throws when a definition has no output or more than one, so each lookup also
        /// asserts exactly one output per definition.
        /// </summary>
        private static ResultsSummaryData Result(EvaluateResultsOperationOutput output, ResultDefinitionDto result) =>
            output.EvaluationOutputs.Single(o => o.ResultId == result.ObjectId).SummaryData;

        /// <summary>
        /// Y values are taken in series order and then point order, and ToList fixes them once for
        /// comparison; any other summary type throws ArgumentException.
        /// </summary>
        private static IEnumerable<double> Values(ResultsSummaryData data) => data switch
        {
            ChartResultsSummaryData chart => chart.DataSeries.SelectMany(s => s.DataPoints.Select(p => p.YValue)).ToList(),
            ChartSetResultsSummaryData set => set.DataSeries.SelectMany(f => f.Data.DataPoints.Select(p => p.YValue)).ToList(),
            _ => throw new ArgumentException(),
        };
    }
}
