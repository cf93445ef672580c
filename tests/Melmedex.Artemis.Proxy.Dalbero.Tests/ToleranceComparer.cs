/*
 * Lets xUnit compare doubles and triples of doubles within a tolerance instead of exactly, when
 * Assert.Equal is given this comparer.
 */
using System;
using System.Collections.Generic;

namespace Melmedex.Artemis.Proxy.Dalbero.Tests
{
    /// <summary>Compares numbers, and tuples of numbers, to nine significant digits.</summary>
    internal class ToleranceComparer : IEqualityComparer<double>, IEqualityComparer<(double, double, double)>
    {
        /// <summary>
        /// The tolerance is 1e-9 times the larger magnitude but never below 1e-9: 2e9 and 2e9+1
        /// count as equal, 0 and 1e-8 do not.
        /// </summary>
        public bool Equals(double x, double y) => Math.Abs(x - y) <= 1e-9 * Math.Max(1, Math.Max(Math.Abs(x), Math.Abs(y)));

        public bool Equals((double, double, double) x, (double, double, double) y) => Equals(x.Item1, y.Item1) && Equals(x.Item2, y.Item2) && Equals(x.Item3, y.Item3);

        /// <summary>
        /// A constant hash puts every value in one bucket, so hash-based lookups fall back to
        /// Equals.
        /// </summary>
        public int GetHashCode(double obj) => 0;

        public int GetHashCode((double, double, double) obj) => 0;
    }
}
