// Stand-in for Android.Widget, Android.Text, Android.Util and Android.Content.Res: widgets keep
// their text, sizes and settings and draw nothing.
using Android.Content;
using Android.Graphics;
using Android.Views;

namespace Android.Widget
{
    public enum Orientation
    {
        Horizontal = 0,
        Vertical = 1
    }

    public enum LayoutRules
    {
        RightOf = 1,
        AlignParentLeft = 9,
        CenterVertical = 15
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }

        public Orientation Orientation { get; set; }

        public GravityFlags Gravity { get; private set; }

        public void SetGravity(GravityFlags gravity)
        {
            Gravity = gravity;
        }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public GravityFlags Gravity { get; set; }

            public float Weight { get; set; }
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context)
        {
        }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            readonly System.Collections.Generic.Dictionary<LayoutRules, int> rules = new System.Collections.Generic.Dictionary<LayoutRules, int>();

            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public void AddRule(LayoutRules verb)
            {
                rules[verb] = -1;
            }

            public void AddRule(LayoutRules verb, int subject)
            {
                rules[verb] = subject;
            }
        }
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; }

        public Android.Text.TextUtils.TruncateAt Ellipsize { get; set; }

        public float TextSize { get; private set; }

        public Color CurrentTextColor { get; private set; }

        public bool IsSingleLine { get; private set; }

        public int MaxLines { get; private set; } = int.MaxValue;

        public int MaxWidth { get; private set; } = int.MaxValue;

        public bool IsTextSelectable { get; private set; }

        public bool HorizontallyScrolling { get; private set; }

        /// <summary>Lines the text takes: one when single-line, else its own lines up to the maximum.</summary>
        public int LineCount => IsSingleLine || string.IsNullOrEmpty(Text) ? 1 : System.Math.Min(MaxLines, Text.Split('\n').Length);

        public void SetTextSize(Android.Util.ComplexUnitType unit, float size)
        {
            TextSize = Android.Util.TypedValue.ApplyDimension(unit, size, Android.Util.DisplayMetrics.Screen);
        }

        public void SetTextColor(Color color)
        {
            CurrentTextColor = color;
        }

        public void SetTextIsSelectable(bool selectable)
        {
            IsTextSelectable = selectable;
        }

        public void SetSingleLine()
        {
            SetSingleLine(true);
        }

        public void SetSingleLine(bool singleLine)
        {
            // Only the flag is kept in this stub, unlike Android, where making a view single-line
            // also sets it to one line and turns on horizontal scrolling, so MaxLines and
            // HorizontallyScrolling keep their own values here.
            IsSingleLine = singleLine;
        }

        public void SetHorizontallyScrolling(bool whether)
        {
            HorizontallyScrolling = whether;
        }

        public void SetMaxLines(int maxLines)
        {
            MaxLines = maxLines;
        }

        public void SetMaxWidth(int maxPixels)
        {
            MaxWidth = maxPixels;
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        public enum ScaleType
        {
            CenterCrop,
            CenterInside
        }

        public Bitmap ImageBitmap { get; private set; }

        public bool AdjustViewBounds { get; private set; }

        public ScaleType ImageScaleType { get; private set; }

        public int MaxWidth { get; private set; } = int.MaxValue;

        public int MaxHeight { get; private set; } = int.MaxValue;

        public void SetImageBitmap(Bitmap bm)
        {
            ImageBitmap = bm;
        }

        public void SetAdjustViewBounds(bool adjustViewBounds)
        {
            AdjustViewBounds = adjustViewBounds;
        }

        public void SetScaleType(ScaleType scaleType)
        {
            ImageScaleType = scaleType;
        }

        public void SetMaxWidth(int maxWidth)
        {
            MaxWidth = maxWidth;
        }

        public void SetMaxHeight(int maxHeight)
        {
            MaxHeight = maxHeight;
        }
    }
}

namespace Android.Text
{
    public static class TextUtils
    {
        public enum TruncateAt
        {
            None,
            End
        }
    }
}

namespace Android.Util
{
    public interface IAttributeSet : Android.Runtime.IJavaObject
    {
    }

    public enum ComplexUnitType
    {
        Px = 0,
        Dip = 1,
        Sp = 2
    }

    public static class TypedValue
    {
        public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics)
        {
            // Sp is scaled by Density in this stub, unlike Android, which scales it by
            // ScaledDensity and so takes the user's font scale into account.
            return unit == ComplexUnitType.Px ? value : value * metrics.Density;
        }
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        /// <summary>The plain screen this host plays: 1080 by 1920 pixels at density 2.</summary>
        internal static readonly DisplayMetrics Screen = new DisplayMetrics { Density = 2f, WidthPixels = 1080, HeightPixels = 1920 };

        public float Density { get; set; }

        public int WidthPixels { get; set; }

        public int HeightPixels { get; set; }
    }

    public static class Log
    {
        public static int Error(string tag, string msg)
        {
            System.Console.Error.WriteLine("E/" + tag + ": " + msg);
            // Always returns 0 in this stub, unlike Android's Log.e, which returns the number of
            // bytes written.
            return 0;
        }
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        public static Resources System { get; } = new Resources();

        /// <summary>
        /// Always the fixed Screen metrics in this stub, unlike Android, where they describe the
        /// device's display.
        /// </summary>
        public Android.Util.DisplayMetrics DisplayMetrics => Android.Util.DisplayMetrics.Screen;
    }
}
