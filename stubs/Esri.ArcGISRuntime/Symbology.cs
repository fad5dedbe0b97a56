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

        /// <summary>A symbol from its ArcGIS REST JSON (esriSMS, esriSLS, esriSFS, esriTS, esriPMS).</summary>
        public static Symbol FromJson(string json)
        {
            using (var document = System.Text.Json.JsonDocument.Parse(json))
                return FromJson(document.RootElement);
        }

        internal static Symbol FromJson(System.Text.Json.JsonElement json)
        {
            string Text(string name) => json.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString() : null;
            double Number(string name, double otherwise) => json.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.Number ? value.GetDouble() : otherwise;
            Color ColorOf(Color otherwise)
            {
                if (!json.TryGetProperty("color", out var rgba) || rgba.ValueKind != System.Text.Json.JsonValueKind.Array)
                    return otherwise;
                var c = rgba.EnumerateArray().Select(v => v.GetInt32()).ToList();
                return Color.FromArgb(c.Count > 3 ? c[3] : 255, c[0], c[1], c[2]);
            }
            // This stub reads no other symbol types, such as esriPFS picture fills or CIM symbols,
            // and throws for them, while ArcGIS Runtime reads them. It also ignores marker
            // outlines, angles and offsets, which ArcGIS Runtime applies.
            switch (Text("type"))
            {
                case "esriSMS":
                    return new SimpleMarkerSymbol(Text("style") == "esriSMSDiamond" ? SimpleMarkerSymbolStyle.Diamond : SimpleMarkerSymbolStyle.Circle, ColorOf(Color.LightGray), Number("size", 8));
                case "esriSLS":
                    return new SimpleLineSymbol(Text("style") == "esriSLSDash" ? SimpleLineSymbolStyle.Dash : SimpleLineSymbolStyle.Solid, ColorOf(Color.LightGray), Number("width", 1));
                case "esriSFS":
                    return new SimpleFillSymbol { Color = ColorOf(Color.LightGray), Outline = json.TryGetProperty("outline", out var outline) ? FromJson(outline) as LineSymbol : null };
                case "esriTS":
                    var font = json.TryGetProperty("font", out var f) ? f : default;
                    return new TextSymbol
                    {
                        Text = Text("text"),
                        Color = ColorOf(Color.Black),
                        Size = font.ValueKind == System.Text.Json.JsonValueKind.Object && font.TryGetProperty("size", out var size) ? size.GetDouble() : 8,
                        FontFamily = font.ValueKind == System.Text.Json.JsonValueKind.Object && font.TryGetProperty("family", out var family) ? family.GetString() : null
                    };
                case "esriPMS":
                    // This stub reads only the embedded imageData, so a picture marker given only
                    // by url fails here, while ArcGIS Runtime loads the image from the url.
                    return new PictureMarkerSymbol(new RuntimeImage(Convert.FromBase64String(Text("imageData")))) { Width = Number("width", 0), Height = Number("height", 0) };
                default:
                    throw new ArgumentException("Unknown symbol type " + Text("type") + ".");
            }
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
        internal PictureMarkerSymbol(RuntimeImage image)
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

        /// <summary>A renderer from its ArcGIS REST JSON: "simple", or "uniqueValue" on up to three fields.</summary>
        public static Renderer FromJson(string json)
        {
            using (var document = System.Text.Json.JsonDocument.Parse(json))
            {
                var root = document.RootElement;
                string Text(System.Text.Json.JsonElement element, string name) => element.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString() : null;
                // This stub throws for other renderer types, such as classBreaks, while ArcGIS
                // Runtime reads them. It also drops the defaultSymbol of a unique value renderer.
                switch (Text(root, "type"))
                {
                    case "simple":
                        return new SimpleRenderer(Symbol.FromJson(root.GetProperty("symbol")));
                    case "uniqueValue":
                        var renderer = new UniqueValueRenderer();
                        foreach (var field in new[] { "field1", "field2", "field3" }.Select(f => Text(root, f)).Where(f => !string.IsNullOrEmpty(f)))
                            renderer.FieldNames.Add(field);
                        string delimiter = Text(root, "fieldDelimiter") ?? ",";
                        foreach (var info in root.GetProperty("uniqueValueInfos").EnumerateArray())
                        {
                            var value = info.GetProperty("value");
                            string text = value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString() : value.GetRawText();
                            var values = renderer.FieldNames.Count > 1 ? text.Split(delimiter) : new[] { text };
                            var uniqueValue = new UniqueValue(Text(info, "description"), Text(info, "label"), Symbol.FromJson(info.GetProperty("symbol")), values[0]);
                            foreach (var other in values.Skip(1))
                                uniqueValue.Values.Add(other);
                            renderer.UniqueValues.Add(uniqueValue);
                        }
                        return renderer;
                    default:
                        throw new ArgumentException("Unknown renderer type " + Text(root, "type") + ".");
                }
            }
        }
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
            // This stub has no default symbol, so an element that matches no value gets none.
            // ArcGIS Runtime's unique value renderer falls back to its DefaultSymbol instead.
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
