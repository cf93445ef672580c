/*
 * Extension methods that pull plain doubles out of numeric expressions. They accept constant
 * values and, when filling arrays, dictionary tables; any other expression type raises an
 * exception.
 */
using System;
using System.Linq;

namespace Melmedex.Artemis.Proxy.Dalbero.Handlers.Operations
{
    internal static class ExpressionExtensions
    {
        /// <summary>
        /// Returns the bare number and drops the unit without conversion; a non-constant expression
        /// throws InvalidDataException.
        /// </summary>
        public static double AssumeCorrectUnits(this Simulation.Contracts.Data.Core.Numeric.Expression expr)
        {
            return expr is Simulation.Contracts.Data.Core.Numeric.Values.ValueAndUnit vu ? vu.Value : throw new System.IO.InvalidDataException();
        }

        public static void FillTableValues(this Simulation.Contracts.Data.Core.Numeric.Expression expr, double[] arr)
        {
            // The caller sizes arr. Its length sets how many slots a constant fills and how many
            // entries a table must have.
            if (arr.Length == 0)
                throw new ArgumentException("Array should be pre-allocated.");
            switch (expr)
            {
                case Simulation.Contracts.Data.Core.Numeric.Values.ValueAndUnit vu:
                    Array.Fill(arr, vu.Value);
                    break;
                case Simulation.Contracts.Data.Core.Numeric.Tables.DictionaryTable table:
                    if (arr.Length != table.Entries.Count)
                        throw new ArgumentException("Material property array size does not match input table.");
                    // Entries are sorted by key and written in that order. For example, keys 300,
                    // 100 and 200 with values a, b and c fill arr as b, c, a.
                    foreach (var (value, index) in table.Entries.OrderBy(e => e.Key).Select((entry, index) => (entry.Value, index)))
                        arr[index] = value;
                    break;
                default:
                    throw new ArgumentException($"Unexpected expression type, {expr.GetType().Name}.");
            }
        }
    }
}
