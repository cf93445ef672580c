// Stand-in Dalbero server: the results of a "solve", computed from what the module sent. The S-parameters come from
// a plain circuit model (each port's reference impedance in series with a resonator tuned to the band's centre,
// all ports meeting at one load); the far field is an array of short dipoles at the ports' positions, excited as
// the ports are, so that a port reconfiguration changes it.
using System;
using System.Collections.Generic;
using System.Linq;
using Grpc.Core;
using MathNet.Numerics.LinearAlgebra;
using Melmedex.Api.Fdtd.V0;
using Complex = System.Numerics.Complex;

namespace Dalbero.Server
{
    internal static class Results
    {
        private const double SpeedOfLight = 299792458;
        private const double FreeSpaceImpedance = 376.730313668;
        private const int ThetaPoints = 37;

        /// <summary>Writes the port frequencies and, for each pair of ports, the S-parameter series.</summary>
        public static void Solve(ProjectFile project)
        {
            var solver = project.Solver;
            var frequencies = Frequencies(solver.Bandwidth?.StartFrequency ?? 0, solver.Bandwidth?.EndFrequency ?? 0, solver.NumberFrequencyPoints);
            Put(project, "simulation/ports/freq", frequencies);

            var ports = project.Ports.OrderBy(p => p.Key).ToList();
            var s = frequencies.Select(f => SMatrix(project, f)).ToList();
            for (var a = 0; a < ports.Count; a++)
            {
                for (var b = 0; b < ports.Count; b++)
                {
                    var values = s.Select(m => m[b, a]).ToList();
                    var prefix = $"simulation/ports/s/{IdOf(ports[a].Key)}/{IdOf(ports[b].Key)}";
                    Put(project, $"{prefix}/real", values.Select(v => v.Real));
                    Put(project, $"{prefix}/imag", values.Select(v => v.Imaginary));
                    Put(project, $"{prefix}/mag", values.Select(v => v.Magnitude));
                    Put(project, $"{prefix}/mag_db", values.Select(v => 20 * Math.Log10(v.Magnitude)));
                    Put(project, $"{prefix}/phase", values.Select(v => v.Phase));
                    Put(project, $"{prefix}/conj_phase", values.Select(v => Complex.Conjugate(v).Phase));
                }
            }
        }

        /// <summary>Projects a far-field analysis of a solved project: its frequencies and polar angles.</summary>
        public static void ProjectFarfield(ProjectFile project, FdtdAnalysis analysis)
        {
            if (analysis.Farfield is null || !project.Doubles.ContainsKey("simulation/ports/freq"))
            {
                throw new RpcException(new Status(StatusCode.FailedPrecondition, $"'{analysis.Name}' is no far-field analysis of a solved project."));
            }

            var bandwidth = analysis.Farfield.Bandwidth;
            Put(project, $"{analysis.Name}/freq", Frequencies(bandwidth.StartFrequency, bandwidth.EndFrequency, analysis.Farfield.NumberFrequencyPoints));
            Put(project, $"{analysis.Name}/theta", Enumerable.Range(0, ThetaPoints).Select(i => Math.PI * i / (ThetaPoints - 1)));
        }

        /// <summary>
        /// Gives "analysis/&lt;id&gt;/&lt;normal&gt;/&lt;quantity&gt;[/&lt;polarization&gt;/&lt;modifier&gt;]" of a projected
        /// analysis, frequency-major with theta inner, for the ports' present excitations; null for any other key.
        /// </summary>
        public static DoubleMatrixChunk Farfield(ProjectFile project, string key)
        {
            var parts = key.Split('/');
            var analysis = string.Join('/', parts.Take(2));
            if ((parts.Length != 4 && parts.Length != 6) || !project.Doubles.TryGetValue($"{analysis}/theta", out var thetas))
            {
                return null;
            }

            var axis = Array.IndexOf(new[] { "x_normal", "y_normal", "z_normal" }, parts[2]);
            var polarization = parts.ElementAtOrDefault(4);
            var decibel = parts.ElementAtOrDefault(5) == "db";
            var excited = project.Ports.Where(p => !p.Value.Passive).Select(p => (Excitation: Excitation(p.Value), Position: Position(project, p.Key, axis))).ToList();
            var frequencies = project.Doubles[$"{analysis}/freq"].Data;
            if (axis < 0 || excited.Count == 0)
            {
                return null;
            }

            var values = new List<double>();
            foreach (var f in frequencies)
            {
                var k = 2 * Math.PI * f / SpeedOfLight;
                var pattern = thetas.Data.Select(theta =>
                {
                    var field = excited.Aggregate(Complex.Zero, (sum, p) => sum + p.Excitation * Complex.FromPolarCoordinates(1, k * p.Position * Math.Cos(theta)));
                    var power = field.Magnitude * field.Magnitude;
                    return (Theta: power * Math.Pow(Math.Sin(theta), 2), Phi: power * Math.Pow(Math.Cos(theta), 2) / 4);
                }).ToList();
                var radiated = Integrate(thetas.Data, pattern.Select((u, i) => (u.Theta + u.Phi) * Math.Sin(thetas.Data[i])).ToList());
                var reflected = Reflected(project, f);

                foreach (var u in pattern)
                {
                    var total = u.Theta + u.Phi;
                    var chosen = polarization switch { "theta" => u.Theta, "phi" => u.Phi, _ => total };
                    var directivity = radiated > 0 ? 2 * chosen / radiated : 0;
                    var value = parts[3] switch
                    {
                        "directivity" or "gain" => directivity,
                        "realized_gain" => directivity * (1 - reflected),
                        "axial_ratio" => Math.Sqrt(Math.Max(u.Theta, u.Phi) / Math.Max(Math.Min(u.Theta, u.Phi), 1e-12 * total + double.Epsilon)),
                        "r_e" => Math.Sqrt(reflected),
                        "point_watt_flux" => total / (2 * FreeSpaceImpedance),
                        _ => double.NaN,
                    };
                    values.Add(decibel ? 10 * Math.Log10(value) : value);
                }
            }

            return values.Any(double.IsNaN) ? null : Matrix(values, frequencies.Count, thetas.Data.Count);
        }

        private static double[] Frequencies(double start, double end, int count) =>
            count == 1 ? new[] { (start + end) / 2 } : Enumerable.Range(0, count).Select(i => start + i * (end - start) / (count - 1)).ToArray();

        /// <summary>S = (z - I)(z + I)^-1 for z, the impedance matrix normalised by the ports' reference impedances.</summary>
        private static Matrix<Complex> SMatrix(ProjectFile project, double frequency)
        {
            var ports = project.Ports.OrderBy(p => p.Key).Select(p => Impedance(p.Value)).ToList();
            var centre = (project.Solver.Bandwidth.StartFrequency + project.Solver.Bandwidth.EndFrequency) / 2;
            var load = ports.Average();
            var z = Matrix<Complex>.Build.Dense(ports.Count, ports.Count, (i, j) =>
                (load + (i == j ? new Complex(0, ports[i] * (frequency / centre - centre / frequency)) : 0)) / Math.Sqrt(ports[i] * ports[j]));
            var identity = Matrix<Complex>.Build.DenseIdentity(ports.Count);
            return (z - identity) * (z + identity).Inverse();
        }

        /// <summary>The fraction of the excited ports' power that the structure reflects back into the ports.</summary>
        private static double Reflected(ProjectFile project, double frequency)
        {
            var s = SMatrix(project, frequency);
            var ports = project.Ports.OrderBy(p => p.Key).Select(p => p.Value).ToList();
            double incident = 0, reflected = 0;
            for (var a = 0; a < ports.Count; a++)
            {
                if (!ports[a].Passive)
                {
                    var power = Math.Pow(Excitation(ports[a]).Magnitude, 2);
                    incident += power;
                    reflected += power * Enumerable.Range(0, ports.Count).Sum(b => Math.Pow(s[b, a].Magnitude, 2));
                }
            }

            return incident > 0 ? reflected / incident : 0;
        }

        private static double Impedance(FdtdPort port)
        {
            var r = (port.AsCircuitPort?.CircuitOptions ?? port.AsModePort?.CircuitOptions)?.R ?? 0;
            return r > 0 ? r : 50;
        }

        private static Complex Excitation(FdtdPort port) =>
            port.AsCircuitPortExcitation is { } c ? Complex.FromPolarCoordinates(c.Magnitude, c.Radians)
            : port.AsModePortExcitation is { } m ? Complex.FromPolarCoordinates(m.Magnitude, m.Radians)
            : Complex.Zero;

        /// <summary>The mean coordinate of a port's vertices along an axis.</summary>
        private static double Position(ProjectFile project, string port, int axis) =>
            project.Doubles.TryGetValue($"{port}/vertices", out var vertices) && vertices.Data.Count >= 3 && axis >= 0
                ? vertices.Data.Where((_, i) => i % 3 == axis).Average()
                : 0;

        private static double Integrate(IList<double> x, IList<double> y) =>
            Enumerable.Range(1, x.Count - 1).Sum(i => (x[i] - x[i - 1]) * (y[i] + y[i - 1]) / 2);

        private static string IdOf(string key) => key[(key.LastIndexOf('/') + 1)..];

        private static void Put(ProjectFile project, string key, IEnumerable<double> values)
        {
            var data = values.ToList();
            project.Doubles[key] = Matrix(data, 1, data.Count);
        }

        private static DoubleMatrixChunk Matrix(IReadOnlyCollection<double> values, int rows, int columns) =>
            new() { Dimlist = { rows, columns }, Length = values.Count, Data = { values } };
    }
}
