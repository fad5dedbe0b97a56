using CyroRex.Utils;
using FFImageLoading.Transformations;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Components
{
    /// <summary>
    /// Image control that is inverted in dark theme
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EFImage
    {
        /// <summary>
        /// Identifies the IgnoreThemeChange bindable property.
        /// </summary>
        public static readonly BindableProperty IgnoreThemeChangeProperty =
            BindableProperty.Create("IgnoreThemeChange", typeof(bool), typeof(ContentView), false, BindingMode.TwoWay, null, HandleIgnoreThemeChangePropertyChanged);

        /// <summary>
        /// Identifies the Source bindable property.
        /// </summary>
        public static readonly BindableProperty ImageSourceProperty =
            BindableProperty.Create("Source", typeof(ImageSource), typeof(ContentView), null, BindingMode.TwoWay, null, HandleImageSourcePropertyChanged);

        /// <summary>
        /// Creates instance.
        /// </summary>
        public EFImage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets/sets the IgnoreThemeChange property.
        /// If set to true, this image will not invert in dark mode.
        /// </summary>
        public bool IgnoreThemeChange
        {
            get { return (bool)GetValue(IgnoreThemeChangeProperty); }

            set
            {
                if (value != IgnoreThemeChange)
                {
                    SetValue(IgnoreThemeChangeProperty, value);
                }
            }
        }

        /// <summary>
        /// Runs after the value is stored. The setter call here sees an equal value and does
        /// nothing, so there is no recursion.
        /// </summary>
        private static void HandleIgnoreThemeChangePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            EFImage image = (EFImage)bindable;

            if (image != null)
            {
                image.IgnoreThemeChange = (bool)newValue;
                SetImageTransforms(image);
            }
        }

        /// <summary>
        /// Gets/sets the Source property.
        /// </summary>
        public ImageSource Source
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }

            set
            {
                // Skips SetValue when the value is unchanged, which avoids a reload with the same
                // source.
                if (value != Source)
                {
                    SetValue(ImageSourceProperty, value);
                }
            }
        }

        /// <summary>
        /// Listens to changes in the source value.
        /// </summary>
        /// <param name="bindable">Bindable object.</param>
        /// <param name="oldValue">Old source value.</param>
        /// <param name="newValue">New source value.</param>
        private static void HandleImageSourcePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            EFImage image = (EFImage)bindable;

            if (image != null)
            {
                // The source is pushed to the inner CachedImage, and the transforms are
                // re-evaluated for the current theme.
                image.ImageToChange.Source = (ImageSource)newValue;
                SetImageTransforms(image);
            }
        }

        /// <summary>
        /// Holds at most one invert transform. ReloadImage runs only when the set actually changes,
        /// which avoids redundant decodes.
        /// </summary>
        private static void SetImageTransforms(EFImage eFImage)
        {
            // Any theme other than Light gets the inversion, unless IgnoreThemeChange is set.
            if (ThemeUtil.GetCurrentTheme().Equals(ThemeUtil.Themes.Light) || eFImage.IgnoreThemeChange)
            {
                if (eFImage.ImageToChange.Transformations.Count > 0)
                {
                    eFImage.ImageToChange.Transformations.Clear();
                    eFImage.ImageToChange.ReloadImage();
                }
            }
            else
            {
                if (eFImage.ImageToChange.Transformations.Count == 0)
                {
                    eFImage.ImageToChange.Transformations.Add(new ColorSpaceTransformation(FFImageLoading.Transformations.FFColorMatrix.InvertColorMatrix));
                    eFImage.ImageToChange.ReloadImage();
                }
            }
        }
    }
}
