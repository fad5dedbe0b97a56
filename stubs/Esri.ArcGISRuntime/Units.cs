// Stand-in for ArcGIS Runtime's units of measure and geodetic curve types: each unit knows its
// size in metres, square metres or radians.
using System;

namespace Esri.ArcGISRuntime.Geometry
{
    public sealed class LinearUnit
    {
        internal LinearUnit(double metersPerUnit)
        {
            MetersPerUnit = metersPerUnit;
        }

        internal double MetersPerUnit { get; }

        /// <summary>A length in metres in this unit; no unit means metres.</summary>
        internal static double FromMeters(double meters, LinearUnit unit) => meters / (unit?.MetersPerUnit ?? 1);

        internal static double ToMeters(double value, LinearUnit unit) => value * (unit?.MetersPerUnit ?? 1);
    }

    public static class LinearUnits
    {
        public static LinearUnit Millimeters { get; } = new LinearUnit(0.001);

        public static LinearUnit Centimeters { get; } = new LinearUnit(0.01);

        public static LinearUnit Meters { get; } = new LinearUnit(1);

        public static LinearUnit Kilometers { get; } = new LinearUnit(1000);

        public static LinearUnit Inches { get; } = new LinearUnit(0.0254);

        public static LinearUnit Feet { get; } = new LinearUnit(0.3048);

        public static LinearUnit Yards { get; } = new LinearUnit(0.9144);

        public static LinearUnit Miles { get; } = new LinearUnit(1609.344);

        public static LinearUnit NauticalMiles { get; } = new LinearUnit(1852);
    }

    public sealed class AreaUnit
    {
        internal AreaUnit(double squareMetersPerUnit)
        {
            SquareMetersPerUnit = squareMetersPerUnit;
        }

        internal double SquareMetersPerUnit { get; }

        /// <summary>An area in square metres in this unit; no unit means square metres.</summary>
        internal static double FromSquareMeters(double squareMeters, AreaUnit unit) => squareMeters / (unit?.SquareMetersPerUnit ?? 1);
    }

    public sealed class AngularUnit
    {
        internal AngularUnit(double radiansPerUnit)
        {
            RadiansPerUnit = radiansPerUnit;
        }

        internal double RadiansPerUnit { get; }

        /// <summary>An angle in degrees in this unit; no unit means degrees.</summary>
        internal static double FromDegrees(double degrees, AngularUnit unit) => unit == null ? degrees : degrees * Math.PI / 180 / unit.RadiansPerUnit;

        internal static double ToDegrees(double value, AngularUnit unit) => unit == null ? value : value * unit.RadiansPerUnit * 180 / Math.PI;
    }

    public static class AngularUnits
    {
        public static AngularUnit Degrees { get; } = new AngularUnit(Math.PI / 180);
    }

    /// <summary>
    /// The curve a geodetic measure follows between two points. A normal section departs from the
    /// geodesic by far less than a millimetre over the distances measured in the field, so both
    /// are measured along the geodesic.
    /// </summary>
    public enum GeodeticCurveType
    {
        Geodesic,
        Normal
    }
}
