using System;

using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Results.Electromagnetics;

namespace Melmedex.Artemis.Proxy.Dalbero.Mapping
{
    /// <summary>
    /// A utility class that provides enum-to-enum mappings.
    /// </summary>
    public static class EnumMapping
    {
        /// <summary>
        /// Convert the Artemis normal axis enum to a Dalbero one.
        /// </summary>
        /// <param name="axis">The Artemis normal axis enum value.</param>
        /// <returns>Dalbero normal axis.</returns>
        public static string ToDalbero(this NormalAxis axis) => axis switch
        {
            NormalAxis.X => "x_normal",
            NormalAxis.Y => "y_normal",
            NormalAxis.Z => "z_normal",
            _ => throw new InvalidOperationException()
        };

        /// <summary>
        /// Convert the Artemis attribute enum to a Dalbero one.
        /// </summary>
        /// <param name="quantity">The Artemis attribute enum value.</param>
        /// <returns>Dalbero attribute.</returns>
        public static string ToDalbero(this AttributeQuantity quantity) => quantity switch
        {
            AttributeQuantity.AxialRatio => "axial_ratio",
            AttributeQuantity.Directivity => "directivity",
            AttributeQuantity.Gain => "gain",
            AttributeQuantity.ReflectionCoefficient => "r_e",
            AttributeQuantity.RealizedGain => "realized_gain",
            AttributeQuantity.PointWattFlux => "point_watt_flux",
            _ => throw new InvalidOperationException()
        };

        /// <summary>
        /// Convert the Artemis polarization enum to a Dalbero one.
        /// </summary>
        /// <param name="polarization">The Artemis polarization enum value.</param>
        /// <returns>Dalbero polarization.</returns>
        public static string ToDalbero(this AttributePolarization polarization) => polarization != AttributePolarization.None ? polarization.ToString().ToLowerInvariant() : throw new ArgumentException();

        /// <summary>
        /// Convert the Artemis modifier enum to a Dalbero one.
        /// </summary>
        /// <param name="modifier">The Artemis modifier enum value.</param>
        /// <returns>Dalbero modifier.</returns>
        public static string ToDalbero(this AttributeModifier modifier) => modifier != AttributeModifier.None ? modifier.ToString().ToLowerInvariant() : throw new ArgumentException();

        /// <summary>
        /// Convert an Artemis nearfield attribute enum to a Dalbero one.
        /// </summary>
        /// <param name="quantity">The Artemis nearfield attribute enum value.</param>
        /// <returns>Dalbero nearfield attribute.</returns>
        public static string ToDalbero(this NearfieldAttributeQuantity quantity) => quantity switch
        {
            NearfieldAttributeQuantity.E => "E",
            NearfieldAttributeQuantity.H => "H",
            _ => throw new InvalidOperationException()
        };
    }
}
