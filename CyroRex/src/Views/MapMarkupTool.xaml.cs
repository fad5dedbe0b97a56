/*
 * Markup tool panel whose text fields, when focused on iOS, open a system prompt for editing
 * instead of being typed into in place. The three editor focus handlers differ only in the title
 * they pass to EditorPrompt, and the entry handler repeats the same steps for the length field.
 * DisplayEditPrompt hides the keyboard and shows the prompt prefilled with the current text, and
 * the caller writes back only a non-empty answer.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CyroRex.Components;
using CyroRex.Interfaces;
using System.Threading.Tasks;

namespace CyroRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapMarkupTool : Grid
	{
		public MapMarkupTool ()
		{
			InitializeComponent ();
		}

        #region EVENTS
        private async void Editor_Focused(object sender, FocusEventArgs e)
        {
            EditorPrompt(sender, "Comments");
        }
        private async void Editor_Results_Focused(object sender, FocusEventArgs e)
        {
            EditorPrompt(sender, "Results");
        }
        private async void Editor_Text_Focused(object sender, FocusEventArgs e)
        {
            EditorPrompt(sender, "Text");
        }
        private async void Entry_Focused(object sender, FocusEventArgs e)
        {
            // only fire for iOS
            if (Device.RuntimePlatform != Device.iOS ||
                !(sender is Entry entry))
                return;
            var frm = await DisplayEditPrompt("Length", entry.Text);
            // this only happens on iOS as Android does not use focused event
            if (frm != null && frm != string.Empty)
            {
                entry.Text = frm;
            }
        }
        private async void EditorPrompt(object sender, string title)
        {
            // only fire for iOS
            if (Device.RuntimePlatform != Device.iOS ||
                !(sender is Editor editor))
                return;
            var frm = await DisplayEditPrompt(title, editor.Text);
            // this only happens on iOS as Android does not use focused event
            if (frm != null && frm != string.Empty)
            {
                editor.Text = frm;
            }
        }
        private async Task<string> DisplayEditPrompt(string title, string txt)
        {
            // Dismisses the focused field's on-screen keyboard before the prompt opens.
            DependencyService.Get<IKeyboardHelper>().HideKeyboard();
            // The current text is passed as both the placeholder and the initial value, and -1
            // sets no length limit.
            var prmt = await Application.Current.MainPage.DisplayPromptAsync($"Edit {title}", string.Empty, "OK", "Cancel", txt, -1, Keyboard.Default, txt);
            if (prmt != null && prmt != string.Empty)
            {
                return prmt;
            }
            // Cancel yields null and a cleared prompt yields empty; both come back as an empty
            // string, so callers leave the field unchanged.
            return string.Empty;
        }
        #endregion
    }
}
