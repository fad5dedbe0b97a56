/*
 * XAML markup extension that turns its Source text, set as element content, into an image through
 * ThemeUtil.GetImage; a null Source yields null.
 */
using CyroRex.Utils;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex
{
    [ContentProperty(nameof(Source))]
    public class ImageResourceExtension : IMarkupExtension
    {
        public string Source { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Source == null)
            {
                return null;
            }

            return ThemeUtil.GetImage(Source);
        }
    }
}
