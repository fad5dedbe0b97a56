// Stand-in for ArcGIS Runtime's symbology: symbols keep their properties and renderers pick the
// symbol of an element by its attributes; a swatch is an image of the symbol's size, blank, since
// nothing is drawn on this host.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.UI;

namespace Esri.ArcGISRuntime.Symbology
{
    public enum SimpleMarkerSymbolStyle
    {
        Circle,
        Diamond
    }

    public enum SimpleLineSymbolStyle
    {
        Solid,
        Dash
    }

    public enum SimpleLineSymbolMarkerStyle
    {
        None
    }

    public enum SimpleFillSymbolStyle
    {
        Solid
    }

    public enum FontWeight
    {
        Normal
    }

    public abstract class Symbol
    {
        /// <summary>The swatch's size in device-independent pixels.</summary>
        internal virtual int SwatchSize => 20;

        public Task<RuntimeImage> CreateSwatchAsync(double screenDpi = 96)
        {
            int pixels = (int)Math.Ceiling(SwatchSize * screenDpi / 96);
            return Task.FromResult(new RuntimeImage(RuntimeImage.BlankPng(pixels, pixels)));
        }
    }

    public class SimpleMarkerSymbol : Symbol
    {
        public SimpleMarkerSymbol()
        {
        }

        public SimpleMarkerSymbol(SimpleMarkerSymbolStyle style, Color color, double size)
        {
            Style = style;
            Color = color;
            Size = size;
        }

        public SimpleMarkerSymbolStyle Style { get; set; }

        public Color Color { get; set; } = Color.LightGray;

        public double Size { get; set; } = 8;

        internal override int SwatchSize => Math.Max(1, (int)Math.Ceiling(Size));
    }

    public class PictureMarkerSymbol : Symbol
    {
        PictureMarkerSymbol(RuntimeImage image)
        {
            Width = image.Width;
            Height = image.Height;
        }

        public double Width { get; set; }

        public double Height { get; set; }

        public double OffsetY { get; set; }

        internal override int SwatchSize => Math.Max(1, (int)Math.Ceiling(Math.Max(Width, Height)));

        /// <summary>A symbol of the image the stream holds.</summary>
        public static async Task<PictureMarkerSymbol> CreateAsync(Stream stream)
        {
            using (var buffer = new MemoryStream())
            {
                await stream.CopyToAsync(buffer).ConfigureAwait(false);
                return new PictureMarkerSymbol(new RuntimeImage(buffer.ToArray()));
            }
        }
    }

    public abstract class LineSymbol : Symbol
    {
        public Color Color { get; set; } = Color.LightGray;

        public double Width { get; set; } = 1;
    }

    public class SimpleLineSymbol : LineSymbol
    {
        public SimpleLineSymbol()
        {
        }

        public SimpleLineSymbol(SimpleLineSymbolStyle style, Color color, double width)
        {
            Style = style;
            Color = color;
            Width = width;
        }

        public SimpleLineSymbolStyle Style { get; set; }

        public SimpleLineSymbolMarkerStyle MarkerStyle { get; set; }
    }

    public class SimpleFillSymbol : Symbol
    {
        public SimpleFillSymbolStyle Style { get; set; }

        public Color Color { get; set; } = Color.LightGray;

        public LineSymbol Outline { get; set; }
    }

    public class TextSymbol : Symbol
    {
        public string Text { get; set; }

        public Color Color { get; set; } = Color.Black;

        public double Size { get; set; } = 8;

        public string FontFamily { get; set; }

        public FontWeight FontWeight { get; set; }

        internal override int SwatchSize => Math.Max(1, (int)Math.Ceiling(Size));
    }

    public abstract class Renderer
    {
        /// <summary>The symbol an element is drawn with.</summary>
        public abstract Symbol GetSymbol(GeoElement geoElement, bool overrideSymbol = false);
    }

    public class SimpleRenderer : Renderer
    {
        readonly Symbol symbol;

        public SimpleRenderer(Symbol symbol)
        {
            this.symbol = symbol;
        }

        public override Symbol GetSymbol(GeoElement geoElement, bool overrideSymbol = false) => symbol;
    }

    public class UniqueValue
    {
        public UniqueValue(string description, string label, Symbol symbol, object value)
        {
            Description = description;
            Label = label;
            Symbol = symbol;
            Values.Add(value);
        }

        public string Description { get; set; }

        public string Label { get; set; }

        public Symbol Symbol { get; set; }

        /// <summary>The values of the renderer's fields, in their order, that an element has to have.</summary>
        public IList<object> Values { get; } = new List<object>();
    }

    public class UniqueValueRenderer : Renderer
    {
        public IList<string> FieldNames { get; } = new List<string>();

        public IList<UniqueValue> UniqueValues { get; } = new List<UniqueValue>();

        /// <summary>
        /// The symbol of the first unique value whose values equal the element's values of the
        /// renderer's fields (field names are matched without regard to case, values as text); none
        /// when no value matches.
        /// </summary>
        public override Symbol GetSymbol(GeoElement geoElement, bool overrideSymbol = false)
        {
            var values = FieldNames.Select(f => Text(AttributeValue(geoElement, f))).ToList();
            var match = UniqueValues.FirstOrDefault(u => u.Values.Count == values.Count && u.Values.Select(Text).SequenceEqual(values));
            return match?.Symbol;
        }

        static object AttributeValue(GeoElement geoElement, string fieldName)
        {
            if (geoElement?.Attributes == null)
                return null;
            if (geoElement.Attributes.TryGetValue(fieldName, out var value))
                return value;
            return geoElement.Attributes.FirstOrDefault(a => string.Equals(a.Key, fieldName, StringComparison.OrdinalIgnoreCase)).Value;
        }

        static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
