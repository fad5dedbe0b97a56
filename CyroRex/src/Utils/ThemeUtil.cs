/*
 * Picks a dark or light theme once per app session and publishes its colors into the application's
 * resource dictionary. The first GetCurrentTheme call reads the saved "theme" preference, caches
 * the result in static fields, and writes one Color for every EFColors member, keyed by that
 * member's name; later calls return the cached theme. GetImage calls GetCurrentTheme itself, but
 * GetEFColor only reads the keys, so it needs that first call to have run. ChangeTheme only saves
 * a preference, so this session's colors, images and reported theme stay as they are until the
 * static fields start fresh.
 */
using CyroRex.Components;
using CyroRex.Interfaces;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;
using Xamarin.Forms;

namespace CyroRex.Utils
{
    public class ThemeUtil
    {

        public enum Themes
        {
            Dark,
            Light
        }
        /// <summary>
        /// Set on the first GetCurrentTheme call and never cleared here, so every later call skips
        /// the preference read and resource writes.
        /// </summary>
        private static bool HasThemeBeenSetForSession = false;
        /// <summary>
        /// Holds the enum default, Dark, until the first GetCurrentTheme call assigns it.
        /// </summary>
        private static Themes SessionInitialTheme;
        public static Themes GetCurrentTheme()
        {
            // On the first call this is Dark, the enum default, which stays the result unless the
            // preference says "light".
            Themes CurrentTheme = SessionInitialTheme;
            if (!HasThemeBeenSetForSession)
            {
                // Raised before the preference read, so even if that read or a resource write
                // throws, later calls skip this block and return SessionInitialTheme as it then
                // stands.
                HasThemeBeenSetForSession = true;
                JToken preferredTheme = BrameNexUserPrefs.Instance.GetNamedUserPreference("theme");
                // Comparison is case-insensitive and anything else, including null, "Dark" or
                // "day", falls back to Dark. For example, the "Light" saved by ChangeTheme
                // lowercases to "light" and selects Light.
                if (preferredTheme != null && preferredTheme.ToString().ToLower().Equals("light"))
                {
                    CurrentTheme = Themes.Light;
                }
                SessionInitialTheme = CurrentTheme;
                // Needs Application.Current to exist on this first call; keys are EFColors member
                // names, the same strings GetEFColor looks up.
                ResourceDictionary resources = Application.Current.Resources;
                switch (CurrentTheme)
                {
                    case Themes.Dark:
                        // Both branches assign all 30 EFColors members, so after this block every
                        // GetEFColor key is present.
                        resources[EFColors.LabelTextColor.ToString()] = Color.White;
                        resources[EFColors.InverseLabelTextColor.ToString()] = Color.Black;
                        resources[EFColors.NonLabelTextColor.ToString()] = Color.Black;
                        resources[EFColors.ListItemSubLabelTextColor.ToString()] = Color.Silver;
                        resources[EFColors.ButtonBackgroundColor.ToString()] = Color.Silver;
                        resources[EFColors.NonTransparentBackgroundColor.ToString()] = Color.White;
                        resources[EFColors.OutlineColor.ToString()] = Color.White;
                        resources[EFColors.ToolOutlineColor.ToString()] = Color.Gray;
                        resources[EFColors.MainBackgroundColor.ToString()] = Color.FromHex("#1A1A1A");
                        resources[EFColors.InverseBackgroundColor.ToString()] = Color.White;
                        resources[EFColors.InverseDateTimeBackgroundColor.ToString()] = Color.White;
                        

                        resources[EFColors.ActiveTabColor.ToString()] = Color.FromHex("#1A1A1A");
                        resources[EFColors.InActiveTabColor.ToString()] = Color.FromHex("#C2C2C2");

                        resources[EFColors.WorkOrderStatusCompletedColor.ToString()] = Color.LimeGreen;
                        resources[EFColors.WorkOrderStatusNotCompletedColor.ToString()] = Color.FromHex("#b29e07");
                        resources[EFColors.DownloadStatusDownloading.ToString()] = Color.Blue;
                        resources[EFColors.DownloadStatusWaitingForInternet.ToString()] = Color.Green;
                        resources[EFColors.DownloadStatusDeleting.ToString()] = Color.Red;
                        resources[EFColors.DownloadStatusPendingInstallation.ToString()] = Color.Yellow;
                        resources[EFColors.DownloadStatusInstalled.ToString()] = Color.Aqua;
                        resources[EFColors.DownloadStatusNotDownloaded.ToString()] = Color.Gray;
                        resources[EFColors.IsRequired.ToString()] = Color.Red;
                        resources[EFColors.IsNotRequired.ToString()] = Color.White;
                        resources[EFColors.IsSelectedBackground.ToString()] = Color.LimeGreen;
                        resources[EFColors.DisabledBackground.ToString()] = Color.White;
                        resources[EFColors.DisabledLabelText.ToString()] = Color.DarkGray;
                        resources[EFColors.WorkFlowItemText.ToString()] = Color.FromHex("#1A1A1A");
                        resources[EFColors.WorkFlowItemSelectedText.ToString()] = Color.FromHex("#C2C2C2");
                        resources[EFColors.ListViewSelectedItemHighlightColor.ToString()] = Color.FromHex("#5DBCD2");
                        resources[EFColors.OverLayTextColor.ToString()] = Color.Black;
                        // Both keys were already set above in this branch; the indexer overwrites,
                        // so Yellow and White are the dark values in effect.
                        resources[EFColors.WorkOrderStatusNotCompletedColor.ToString()] = Color.Yellow;
                        resources[EFColors.ListItemSubLabelTextColor.ToString()] = Color.White;
                        break;
                    case Themes.Light:
                        resources[EFColors.LabelTextColor.ToString()] = Color.Black;
                        resources[EFColors.InverseLabelTextColor.ToString()] = Color.White;
                        resources[EFColors.NonLabelTextColor.ToString()] = Color.Black;
                        resources[EFColors.ListItemSubLabelTextColor.ToString()] = Color.Black;
                        resources[EFColors.ButtonBackgroundColor.ToString()] = Color.Silver;
                        resources[EFColors.NonTransparentBackgroundColor.ToString()] = Color.LightGray;
                        resources[EFColors.OutlineColor.ToString()] = Color.Black;
                        resources[EFColors.ToolOutlineColor.ToString()] = Color.Black;
                        resources[EFColors.MainBackgroundColor.ToString()] = Color.White;
                        resources[EFColors.InverseBackgroundColor.ToString()] = Color.Black;
                        resources[EFColors.InverseDateTimeBackgroundColor.ToString()] = Color.FromHex("#C2C2C2");

                        resources[EFColors.ActiveTabColor.ToString()] = Color.FromHex("#d3d3d3");
                        resources[EFColors.InActiveTabColor.ToString()] = Color.DarkGray;

                        resources[EFColors.WorkOrderStatusCompletedColor.ToString()] = Color.Green;
                        resources[EFColors.WorkOrderStatusNotCompletedColor.ToString()] = Color.Black;
                        resources[EFColors.DownloadStatusDownloading.ToString()] = Color.Blue;
                        resources[EFColors.DownloadStatusWaitingForInternet.ToString()] = Color.LightGreen;
                        resources[EFColors.DownloadStatusDeleting.ToString()] = Color.Red;
                        resources[EFColors.DownloadStatusPendingInstallation.ToString()] = Color.FromHex("#b29e07");
                        resources[EFColors.DownloadStatusInstalled.ToString()] = Color.Blue;
                        resources[EFColors.DownloadStatusNotDownloaded.ToString()] = Color.Black;
                        resources[EFColors.IsRequired.ToString()] = Color.Red;
                        resources[EFColors.IsNotRequired.ToString()] = Color.Black;
                        resources[EFColors.IsSelectedBackground.ToString()] = Color.LightGreen;
                        resources[EFColors.DisabledBackground.ToString()] = Color.White;
                        resources[EFColors.DisabledLabelText.ToString()] = Color.DarkGray;
                        resources[EFColors.WorkFlowItemText.ToString()] = Color.White;
                        resources[EFColors.WorkFlowItemSelectedText.ToString()] = Color.Black;
                        resources[EFColors.ListViewSelectedItemHighlightColor.ToString()] = Color.FromHex("#5DBCD2");
                        resources[EFColors.OverLayTextColor.ToString()] = Color.Black;
                        break;
                    default:
                        break;
                }
            }
            return CurrentTheme;
        }

        /// <summary>
        /// Returns true only when a preference is written; false means the requested theme already
        /// matches this session's theme or the name is not recognized. The comparison is always
        /// against the theme loaded at session start, not the last saved preference.
        /// </summary>
        public static bool ChangeTheme(string newTheme = null)
        {
            Themes CurrentTheme = GetCurrentTheme();
            Themes themeToSet = CurrentTheme;
            if (string.IsNullOrEmpty(newTheme))
            {
                // A null or empty argument toggles relative to the session theme: a Dark session
                // saves Light, a Light session saves Dark, and repeated calls save the same value.
                themeToSet = (CurrentTheme != Themes.Dark ? Themes.Dark : Themes.Light);
            }
            else
            {
                // Names are matched case-insensitively and "day"/"night" are aliases, so "DAY" in
                // a Dark session saves "Light".
                if (newTheme.ToLower() == "light" || newTheme.ToLower() == "day")
                {
                    if (CurrentTheme == Themes.Light)
                    {
                        return false;
                    }
                    themeToSet = Themes.Light;
                }
                else if (newTheme.ToLower() == "dark" || newTheme.ToLower() == "night")
                {
                    if (CurrentTheme == Themes.Dark)
                    {
                        return false;
                    }
                    themeToSet = Themes.Dark;
                }
                else
                {
                    // Unrecognized names save nothing.
                    return false;
                }
            }
            // Saves the enum name, "Light" or "Dark", which GetCurrentTheme's lowercase check
            // reads back. Resources and SessionInitialTheme are left unchanged.
            BrameNexUserPrefs.Instance.SetNamedUserPreference("theme", themeToSet.ToString());
            return true;
        }

        /// <summary>
        /// Each member's name is the key under which GetCurrentTheme stores its Color and
        /// GetEFColor reads it.
        /// </summary>
        public enum EFColors
        {
            LabelTextColor,
            InverseLabelTextColor,
            NonLabelTextColor,
            ListItemSubLabelTextColor,
            ButtonBackgroundColor,
            NonTransparentBackgroundColor,
            OutlineColor,
            ToolOutlineColor,
            MainBackgroundColor,
            InverseBackgroundColor,
            InverseDateTimeBackgroundColor,

            ActiveTabColor,
            InActiveTabColor,

            WorkOrderStatusCompletedColor,
            WorkOrderStatusNotCompletedColor,
            DownloadStatusDownloading,
            DownloadStatusWaitingForInternet,
            DownloadStatusDeleting,
            DownloadStatusPendingInstallation,
            DownloadStatusInstalled,
            DownloadStatusNotDownloaded,
            IsRequired,
            IsNotRequired,
            IsSelectedBackground,
            DisabledBackground,
            DisabledLabelText,
            WorkFlowItemSelectedText,
            WorkFlowItemText,

            ListViewSelectedItemHighlightColor,
            OverLayTextColor
        }

        public static Color GetEFColor(EFColors colorToGet)
        {
            // Black is returned when the lookup fails.
            Color colorToReturn = Color.Black;

            try
            {
                // Any exception from the lookup or the unboxing cast, such as a key not yet
                // written because GetCurrentTheme has not run, is reported through EFMessenger and
                // leaves Black as the result.
                colorToReturn = (Color)Application.Current.Resources[colorToGet.ToString()];
            }
            catch (Exception Ex)
            {
                EFMessenger.ShowAndLogExceptions(Ex, "Error getting the color for the theme.");
            }

            return colorToReturn;
        }

        /// <summary>
        /// The embedded resource name is built as "CyroRex.Images.Dark." or
        /// "CyroRex.Images.Light." plus imageName. For example, "logo.png" in dark mode gives
        /// "CyroRex.Images.Dark.logo.png".
        /// </summary>
        public static ImageSource GetImage(string imageName)
        {
            ImageSource imgSource = null;
            // Only Dark selects the Dark folder; Light uses the other folder. The resource is
            // loaded from the assembly containing ThemeUtil, so the images must be embedded there.
            if (GetCurrentTheme() == Themes.Dark)
            {
                imgSource = ImageSource.FromResource("CyroRex.Images.Dark." + imageName, typeof(ThemeUtil).GetTypeInfo().Assembly);
            }
            else
            {
                imgSource = ImageSource.FromResource("CyroRex.Images.Light." + imageName, typeof(ThemeUtil).GetTypeInfo().Assembly);
            }
            return imgSource;
        }
    }
}
