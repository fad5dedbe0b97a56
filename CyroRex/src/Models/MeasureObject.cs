/*
 * Describes one measurement unit for a measure tool: its kind, labels, conversion factor and
 * spatial reference code.
 */
using CyroRex.Components;
using static CyroRex.Components.EFEnums;
using CyroRex.Utils;
using System;
using System.Xml.Serialization;

namespace CyroRex.Models
{
    public class MeasureObject
    {
        public MeasureTools MeasureType { get; set; }
        public String Abbreviation { get; set; }
        public String Description { get; set; }
        public double ConversionFactor { get; set; }

        public int SpatialReferenceCode { get; set; }

    }
}
