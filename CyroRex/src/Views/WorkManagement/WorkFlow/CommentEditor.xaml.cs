/*
 * Shows a modal editor for one WorkComment, where the comment's TypeOfComment picks the input to
 * show: address, single-line string, multi-line text, double, integer or signature. The
 * constructor stores the comment's starting value in the m_Orig fields and wires the Save, Clear
 * and Cancel commands. It then starts SetUpCommentControl, which hides every input, waits, then
 * shows and focuses the matching one. Callers await PageClosedTask: SaveClick pops the page and
 * completes it with the edited comment, while CancelClick writes the starting value back, pops the
 * page and completes it with null. Text typed into entries and editors is checked by
 * Comment_TextChanged as it changes.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SignaturePad.Forms;
using CyroRex.ViewModels;
using CyroRex.Models;
using CyroRex.Components;
using CyroRex.Models.WorkManagement;
using CyroRex.Commanding;
using CyroRex.Utils;


namespace CyroRex.Views.WorkManagement.WorkFlow
{
    public partial class CommentEditor : CyroRex.Components.EFWindowControl
    {
        /// <summary>
        /// Backed by tcs, so read it while the page is open; both SaveClick and CancelClick set tcs
        /// to null once they complete the task.
        /// </summary>
        public Task<WorkComment> PageClosedTask
        {
            get { return tcs.Task; }
        }

        /// <summary>
        /// Created in the constructor and set to null when SaveClick or CancelClick completes it,
        /// which is how SaveClick tells that it has already run.
        /// </summary>
        private TaskCompletionSource<WorkComment> tcs { get; set; }

        /// <summary>
        /// Starting values captured by the constructor; only the field matching the comment type is
        /// set and the rest keep these defaults. SetUpCommentControl loads them into the comment
        /// and CancelClick restores them; m_OrigStringComment serves the String, Text and Signature
        /// types alike.
        /// </summary>
        int? m_OrigIntComment = null;
        double? m_OrigDoubleComment = null;
        string m_OrigStringComment = string.Empty;
        string m_OrigAddressComment = string.Empty;

        #region Properties
        /// <summary>
        /// Working copy of an address comment split into Street, City, State and ZipCode; SaveClick
        /// joins the four parts back into the comment's single string.
        /// </summary>
        private WorkAddressGeoCode _AddressComment;
        public WorkAddressGeoCode AddressComment
        {
            get
            {
                return _AddressComment;
            }
            set
            {
                _AddressComment = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// The comment passed to the constructor, edited in place rather than copied; its
        /// TypeOfComment selects the branch taken in every handler below.
        /// </summary>
        private WorkComment _currentComment;
        public WorkComment CurrentComment
        {
            get
            {
                return _currentComment;
            }
            set
            {
                _currentComment = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Each visibility flag raises a change notification when set; only EntryVisible starts
        /// true, and SetUpCommentControl assigns them all before showing the one input that matches
        /// the type.
        /// </summary>
        bool _entryVisible = true;
        public bool EntryVisible
        {
            set
            {
                _entryVisible = value;
                OnPropertyChanged();
            }
            get
            {
                return _entryVisible;
            }
        }

        bool _editorVisible;
        public bool EditorVisible
        {
            set
            {
                _editorVisible = value;
                OnPropertyChanged();
            }
            get
            {
                return _editorVisible;
            }
        }

        bool _doubleVisible;
        public bool DoubleVisible
        {
            set
            {
                _doubleVisible = value;
                OnPropertyChanged();
            }
            get
            {
                return _doubleVisible;
            }
        }

        bool _integerVisible;
        public bool IntegerVisible
        {
            set
            {
                _integerVisible = value;
                OnPropertyChanged();
            }
            get
            {
                return _integerVisible;
            }
        }

        bool _signatureVisible;
        public bool SignatureVisible
        {
            set
            {
                _signatureVisible = value;
                OnPropertyChanged();
            }
            get
            {
                return _signatureVisible;
            }
        }

        bool _signatureImageVisible;
        public bool SignatureImageVisible
        {
            set
            {
                _signatureImageVisible = value;
                OnPropertyChanged();
            }
            get
            {
                return _signatureImageVisible;
            }
        }

        /// <summary>
        /// False while a stored signature is on show, true for a blank pad or after ClearClick
        /// confirms a replacement.
        /// </summary>
        bool _signatureEnabled;
        public bool SignatureEnabled
        {
            set
            {
                _signatureEnabled = value;

                OnPropertyChanged();
            }
            get
            {
                return _signatureEnabled;
            }
        }

        bool _AddressVisible;
        public bool AddressVisible
        {
            set
            {
                _AddressVisible = value;
                OnPropertyChanged();
            }
            get
            {
                return _AddressVisible;
            }
        }
        #endregion

        /// <summary>
        /// The base is given an empty string. If anything here throws, the error is shown and
        /// logged, and the finally block still runs SetUpCommentControl. Because that method is
        /// async void, the constructor returns before its delayed part runs.
        /// </summary>
        public CommentEditor(WorkComment wc)
            : base("")
        {
            try
            {
                string signatureComment = string.Empty;
                if (wc.TypeOfComment == WorkComment.DataType.Signature && wc != null)
                {
                    // The signature text is read before InitializeComponent so the switch below
                    // can decide how the pad starts.
                    signatureComment = ((WorkCommentSignature)wc).Comment;
                }


                // Must come before any use of btnSave, signatureView or the other named controls,
                // which it creates.
                InitializeComponent();

                tcs = new TaskCompletionSource<WorkComment>();

                switch (wc.TypeOfComment)
                {
                    case WorkComment.DataType.Address:
                        m_OrigAddressComment = ((WorkCommentAddress)wc).Comment;
                        break;
                    case WorkComment.DataType.String:
                        m_OrigStringComment = ((WorkCommentString)wc).Comment;
                        break;
                    case WorkComment.DataType.Text:
                        m_OrigStringComment = ((WorkCommentText)wc).Comment;
                        break;
                    case WorkComment.DataType.Double:
                        m_OrigDoubleComment = ((WorkCommentDouble)wc).Comment;
                        break;
                    case WorkComment.DataType.Integer:
                        m_OrigIntComment = ((WorkCommentInteger)wc).Comment;
                        break;
                    case WorkComment.DataType.Signature:
                        m_OrigStringComment = signatureComment;
                        // A non-empty string means a signature was already captured, so the pad is
                        // made read-only and Save is hidden until ClearClick confirms a
                        // replacement.
                        if (m_OrigStringComment != null && m_OrigStringComment.Length > 0)
                        {
                            //signature that has already been captured
                            this.btnSave.IsVisible = false;
                            SignatureEnabled = false;
                            this.signatureView.IsEnabled = false;
                        }
                        else
                        {//blank signature
                            this.btnSave.IsVisible = true;
                            SignatureEnabled = true;
                            this.signatureView.IsEnabled = true;
                        }
                        break;
                }
                CurrentComment = wc;

                // Sizes the window to the full screen dimensions held by ApplicationManager.
                this.WindowHeight = ApplicationManager.screenHeight;
                this.WindowWidth = ApplicationManager.screenWidth;

                WireCommands();
            }
            catch (Exception ex)
            {
                CyroRex.Components.EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                SetUpCommentControl();
            }
        }

        /// <summary>
        /// Hides every input first, waits one second, then shows and focuses only the input for the
        /// comment type. This forced change means nothing is shown on first load, as the opening
        /// comment says. Each branch also writes the stored starting value back into
        /// CurrentComment, so the shown value is always the one held when the page opened.
        /// </summary>
        private async void SetUpCommentControl()
        {      //force a change to the comment UI so on first load there is no value showing
            try
            {
                EntryVisible = false;
                EditorVisible = false;
                DoubleVisible = false;
                IntegerVisible = false;
                SignatureVisible = false;
                SignatureImageVisible = false;
                await System.Threading.Tasks.Task.Delay(1000);
                switch (CurrentComment.TypeOfComment)
                {
                    case WorkComment.DataType.Address:
                        AddressVisible = true;
                        EditorVisible = false;
                        DoubleVisible = false;
                        IntegerVisible = false;
                        SignatureVisible = false;
                        SignatureImageVisible = false;
                        // An empty or whitespace address gives a blank WorkAddressGeoCode;
                        // otherwise the stored string is parsed as comma-separated, the same ", "
                        // layout that SaveClick writes.
                        this.AddressComment = String.IsNullOrWhiteSpace(m_OrigAddressComment) ? new WorkAddressGeoCode() : EFLocationStallion.updateAdressString(m_OrigAddressComment, EFLocationStallion.AddressFormatType.CommaSeparated);

                        // Removing each handler before adding it leaves exactly one subscription
                        // per field, even if this setup runs more than once.
                        this.addressCommentStreet.TextChanged -= this.Comment_TextChanged;
                        this.addressCommentCity.TextChanged -= this.Comment_TextChanged;
                        this.addressCommentState.TextChanged -= this.Comment_TextChanged;
                        this.addressCommentZip.TextChanged -= this.Comment_TextChanged;
                        this.addressCommentStreet.TextChanged += this.Comment_TextChanged;
                        this.addressCommentCity.TextChanged += this.Comment_TextChanged;
                        this.addressCommentState.TextChanged += this.Comment_TextChanged;
                        this.addressCommentZip.TextChanged += this.Comment_TextChanged;
                        this.commentEntry.Focus();
                        break;
                    case WorkComment.DataType.String:
                        EntryVisible = true;
                        EditorVisible = false;
                        DoubleVisible = false;
                        IntegerVisible = false;
                        SignatureVisible = false;
                        SignatureImageVisible = false;
                        AddressVisible = false;
                        ((CyroRex.Models.WorkManagement.WorkCommentString)(CurrentComment)).Comment = m_OrigStringComment;
                        this.commentEntry.TextChanged -= this.Comment_TextChanged;
                        this.commentEntry.TextChanged += this.Comment_TextChanged;
                        this.commentEntry.Focus();
                        break;
                    case WorkComment.DataType.Text:
                        EditorVisible = true;
                        EntryVisible = false;
                        DoubleVisible = false;
                        IntegerVisible = false;
                        SignatureVisible = false;
                        SignatureImageVisible = false;
                        AddressVisible = false;
                        ((WorkCommentText)CurrentComment).Comment = m_OrigStringComment;
                        this.commentEditor.TextChanged -= this.Comment_TextChanged;
                        this.commentEditor.TextChanged += this.Comment_TextChanged;
                        this.commentEditor.Focus();
                        break;
                    case WorkComment.DataType.Double:
                        DoubleVisible = true;
                        EntryVisible = false;
                        EditorVisible = false;
                        IntegerVisible = false;
                        SignatureVisible = false;
                        SignatureImageVisible = false;
                        AddressVisible = false;
                        ((WorkCommentDouble)CurrentComment).Comment = m_OrigDoubleComment;
                        ((WorkCommentDouble)CurrentComment).CommentString = m_OrigDoubleComment.ToString();
                        this.commentDouble.Focus();
                        break;
                    case WorkComment.DataType.Integer:
                        IntegerVisible = true;
                        EntryVisible = false;
                        EditorVisible = false;
                        DoubleVisible = false;
                        SignatureVisible = false;
                        SignatureImageVisible = false;
                        AddressVisible = false;
                        ((WorkCommentInteger)CurrentComment).Comment = m_OrigIntComment;
                        this.commentInteger.Focus();
                        break;
                    case WorkComment.DataType.Signature:
                        SignatureVisible = true;
                        SignatureImageVisible = false;
                        IntegerVisible = false;
                        EntryVisible = false;
                        EditorVisible = false;
                        DoubleVisible = false;
                        AddressVisible = false;
                        ((WorkCommentSignature)CurrentComment).Comment = m_OrigStringComment;

                        // For a stored signature the decoded image is shown over a disabled pad
                        // and Save is hidden; a blank signature leaves the pad enabled for
                        // drawing.
                        if (m_OrigStringComment != null && m_OrigStringComment.Length > 0)
                        {
                            SetSignatureBackgroundImage(m_OrigStringComment);
                            SignatureEnabled = false;
                            this.signatureView.IsEnabled = false;
                            this.btnSave.IsVisible = false;
                            SignatureImageVisible = true;
                        }
                        break;

                }
            }
            catch (Exception ex)
            {
                CyroRex.Components.EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Decodes the Base64 text into bytes and serves them to the image through a MemoryStream.
        /// Any failure, such as text that is not valid Base64, is ignored and the current image is
        /// kept.
        /// </summary>
        public void SetSignatureBackgroundImage(string imageString)
        {
            try
            {
                Byte[] bitmapData = System.Convert.FromBase64String(imageString);
                var streamBitmap = new MemoryStream(bitmapData);
                var img = ImageSource.FromStream(() => streamBitmap);
                this.signatureImage.Source = img;
            }
            catch (Exception)
            {
                //Do Nothing
            }

        }
        /// <summary>
        /// Turns the edited inputs into the comment's stored value, then closes the page and
        /// completes PageClosedTask. An address with all four parts filled is joined as "Street,
        /// City, State, ZipCode". An address with all four parts blank becomes null, and a partly
        /// filled one shows a warning and keeps the page open. A signature is captured from the
        /// pad, and a double is parsed from its text.
        /// </summary>
        public async void SaveClick(object parameter)
        {
            if(CurrentComment.TypeOfComment == WorkComment.DataType.Address && AddressComment != null)
            {
                //null any comment if empty fields
                if (string.IsNullOrWhiteSpace(AddressComment.Street)
                || string.IsNullOrWhiteSpace(AddressComment.City)
                || string.IsNullOrWhiteSpace(AddressComment.State)
                || string.IsNullOrWhiteSpace(AddressComment.ZipCode))
                {
                    // Reached when at least one part is blank; this negated all-blank test tells a
                    // partly filled address, which is rejected, from an empty one, which is stored
                    // as null.
                    if ( !(string.IsNullOrWhiteSpace(AddressComment.Street)
                    && string.IsNullOrWhiteSpace(AddressComment.City)
                    && string.IsNullOrWhiteSpace(AddressComment.State)
                    && string.IsNullOrWhiteSpace(AddressComment.ZipCode)))
                    {
                        EFMessenger.warningMsg("Please specify full address");
                        return;
                    }
                    ((WorkCommentAddress)CurrentComment).Comment = null;
                }
                else
                {
                    ((WorkCommentAddress)CurrentComment).Comment = AddressComment.Street + ", " + AddressComment.City + ", " + AddressComment.State + ", " + AddressComment.ZipCode;
                }
            }

            if(CurrentComment.TypeOfComment == WorkComment.DataType.Signature)
            {
                // Awaited so the comment holds the new image before the task completes.
                // SaveSignature catches its own errors, so saving goes on with whatever Comment
                // already held.
                await this.SaveSignature();
            }

            if (CurrentComment.TypeOfComment == WorkComment.DataType.Double)
            {
                // Empty text clears the value to null. Otherwise the text is parsed: "3.5" gives
                // 3.5, while text such as "abc" fails, shows a message, refocuses the field and
                // keeps the page open.
                if (string.IsNullOrEmpty(((WorkCommentDouble)CurrentComment).CommentString))
                {
                    ((WorkCommentDouble)CurrentComment).Comment = null;
                }
                else
                {
                    double value = 0.0;
                    // double.TryParse uses the current culture, so the accepted decimal separator
                    // follows the device settings.
                    var tryValue = double.TryParse(((WorkCommentDouble)CurrentComment).CommentString, out value);
                    if (tryValue)
                    {
                        ((WorkCommentDouble)CurrentComment).Comment = value;
                    }
                    else
                    {
                        await EFMessenger.infoMsg("Please enter a valid number.");
                        this.commentDouble.Focus();
                        return;
                    }
                }
            }
            // Handlers are removed before the page closes so the detached controls no longer call
            // Comment_TextChanged.
            this.commentEditor.TextChanged -= this.Comment_TextChanged;  //unhook events
            this.commentEntry.TextChanged -= this.Comment_TextChanged;
            this.addressCommentStreet.TextChanged -= this.Comment_TextChanged;
            this.addressCommentCity.TextChanged -= this.Comment_TextChanged;
            this.addressCommentState.TextChanged -= this.Comment_TextChanged;
            this.addressCommentZip.TextChanged -= this.Comment_TextChanged;
            // Null here means the task has already been completed, so a repeated Save does nothing
            // more.
            if (tcs == null)
            {
                return;
            }
            Application.Current.MainPage.Navigation.PopModalAsync();
            // The task completes exactly once, and the field is then cleared. A second Save on
            // the same page returns early above.
            tcs.SetResult(CurrentComment);
            tcs = null;
        }

        /// <summary>
        /// Reads the drawn signature as PNG, copies the stream into memory and stores it in the
        /// comment as Base64 text, the same form SetSignatureBackgroundImage decodes. Errors are
        /// shown and logged, and the comment is left unchanged.
        /// </summary>
        private async Task SaveSignature()
        {
            try
            {
                using (var imageStream = await this.signatureView.GetImageStreamAsync(SignatureImageFormat.Png, true))
                {
                    using (var memstream = new MemoryStream())
                    {
                        imageStream.CopyTo(memstream);
                        string imageString = System.Convert.ToBase64String(memstream.ToArray());
                        ((WorkCommentSignature)CurrentComment).Comment = imageString;
                    }
                }
            }
            catch (Exception ex)
            {
                CyroRex.Components.EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        /// <summary>
        /// Resets the current input: an address gets a blank WorkAddressGeoCode, strings become
        /// empty, and a double clears both its text and its value. Each reset is followed by a 250
        /// ms pause before the input is refocused. Nothing is saved here; the cleared value only
        /// takes effect when SaveClick runs.
        /// </summary>
        private async void ClearClick(object parameter)
        {
            switch (CurrentComment.TypeOfComment)
            {
                case WorkComment.DataType.Address:
                    AddressComment = new WorkAddressGeoCode();
                    await System.Threading.Tasks.Task.Delay(250);
                    this.commentEntry.Focus();
                    break;
                case WorkComment.DataType.String:
                    ((WorkCommentString)CurrentComment).Comment = string.Empty;
                    await System.Threading.Tasks.Task.Delay(250);
                    this.commentEntry.Focus();
                    break;
                case WorkComment.DataType.Text:
                    ((WorkCommentText)CurrentComment).Comment = string.Empty;
                    await System.Threading.Tasks.Task.Delay(250);
                    this.commentEditor.Focus();
                    break;
                case WorkComment.DataType.Double:
                    ((WorkCommentDouble)CurrentComment).CommentString = string.Empty;
                    ((WorkCommentDouble)CurrentComment).Comment = null;
                    await System.Threading.Tasks.Task.Delay(250);
                    this.commentDouble.Focus();
                    break;
                case WorkComment.DataType.Integer:
                    ((WorkCommentInteger)CurrentComment).Comment = null;
                    await System.Threading.Tasks.Task.Delay(250);
                    this.commentInteger.Focus();
                    break;
                case WorkComment.DataType.Signature:
                    // Only a stored signature is handled; with a blank pad this case changes
                    // nothing. The user must confirm before the signature is cleared and the pad
                    // made drawable again.
                    if (CurrentComment.TypeOfComment == WorkComment.DataType.Signature && m_OrigStringComment != null && m_OrigStringComment.Length > 0)
                    {
                        if (await EFMessenger.yesNoMsg("Are you sure you want to replace the signature? Note: Signature is not saved until the form is saved.", "Replace Signature"))
                        {
                            ((WorkCommentSignature)CurrentComment).Comment = string.Empty;
                            // Removes the stored image and strokes, then re-enables the pad, shows
                            // Save and hides the read-only image, undoing the locked state set in
                            // the constructor.
                            this.signatureView.BackgroundImage = null;
                            this.signatureView.Clear();
                            await System.Threading.Tasks.Task.Delay(250);
                            SignatureEnabled = true;
                            this.signatureView.IsEnabled = true;
                            this.btnSave.IsVisible = true;
                            SignatureImageVisible = false;
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// Writes the starting value back into the comment and completes PageClosedTask with null.
        /// A null or empty starting string comes back as an empty string, while double and integer
        /// values return as they were, nulls included. An address is restored from its original
        /// string, not from the AddressComment working copy.
        /// </summary>
        private void CancelClick(object parameter)
        {
            switch (CurrentComment.TypeOfComment)
            {
                case WorkComment.DataType.Address:
                    ((CyroRex.Models.WorkManagement.WorkCommentAddress)(CurrentComment)).Comment = (!string.IsNullOrEmpty(m_OrigAddressComment) ? m_OrigAddressComment : string.Empty);
                    break;
                case WorkComment.DataType.String:
                    ((CyroRex.Models.WorkManagement.WorkCommentString)(CurrentComment)).Comment = (!string.IsNullOrEmpty(m_OrigStringComment) ? m_OrigStringComment : string.Empty);
                    break;
                case WorkComment.DataType.Text:
                    ((CyroRex.Models.WorkManagement.WorkCommentText)(CurrentComment)).Comment = (!string.IsNullOrEmpty(m_OrigStringComment) ? m_OrigStringComment : string.Empty);
                    break;
                case WorkComment.DataType.Double:
                    ((CyroRex.Models.WorkManagement.WorkCommentDouble)(CurrentComment)).Comment = m_OrigDoubleComment;
                    break;
                case WorkComment.DataType.Integer:
                    ((CyroRex.Models.WorkManagement.WorkCommentInteger)(CurrentComment)).Comment = m_OrigIntComment;
                    break;
                case WorkComment.DataType.Signature:
                    ((CyroRex.Models.WorkManagement.WorkCommentSignature)(CurrentComment)).Comment = (!string.IsNullOrEmpty(m_OrigStringComment) ? m_OrigStringComment : string.Empty);
                    break;
            }
            this.commentEditor.TextChanged -= this.Comment_TextChanged;  //unhook events
            this.commentEntry.TextChanged -= this.Comment_TextChanged;
            this.addressCommentStreet.TextChanged -= this.Comment_TextChanged;
            this.addressCommentCity.TextChanged -= this.Comment_TextChanged;
            this.addressCommentState.TextChanged -= this.Comment_TextChanged;
            this.addressCommentZip.TextChanged -= this.Comment_TextChanged;
            // The page is popped before the task completes, the same order SaveClick uses.
            Xamarin.Forms.Application.Current.MainPage.Navigation.PopModalAsync();
            tcs.SetResult(null);
            tcs = null;
        }
        /// <summary>
        /// Binds each button to its handler through RelayCommand. Pressing Return in the
        /// single-line entry, the double field or the integer field runs Save; the multi-line
        /// editor gets no ReturnCommand.
        /// </summary>
        private void WireCommands()
        {
            btnSave.Command = new CyroRex.Commanding.RelayCommand((x) => SaveClick(x)) { IsEnabled = true };
            btnClear.Command = new CyroRex.Commanding.RelayCommand((x) => ClearClick(x)) { IsEnabled = true };
            btnCancel.Command = new CyroRex.Commanding.RelayCommand((x) => CancelClick(x)) { IsEnabled = true };
            //set commands for hitting return in text fields

            this.commentEntry.ReturnCommand = btnSave.Command;
            this.commentDouble.ReturnCommand = btnSave.Command;
            this.commentInteger.ReturnCommand = btnSave.Command;

        }
        /// <summary>
        /// Checks each text change against the allowed characters and puts back the previous text
        /// when any disallowed ones appear. The handler is removed first so that putting the old
        /// text back does not call it again, and the finally block adds it back on every path,
        /// including the early returns. Controls are matched by exact runtime type name, so only an
        /// Editor or an Entry is handled.
        /// </summary>
        private void Comment_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender.GetType().Name == "Editor")
            {
                ((Editor)sender).TextChanged -= Comment_TextChanged;  //unhook events 
            }
            else if (sender.GetType().Name == "Entry")
            {
                ((Entry)sender).TextChanged -= Comment_TextChanged;  //unhook events 
            }

            try
            {
                // A null new value is skipped; the finally block still re-adds the handler.
                if (e.NewTextValue == null)
                {
                    return;
                }

                string invalidChars = string.Empty;
                // Returns the characters in the new text that are not allowed, or an empty string
                // when all of it is allowed.
                invalidChars = ValidationUtil.ValidateCharactersAllowedText(e.OldTextValue, e.NewTextValue);

                if (!string.IsNullOrEmpty(invalidChars))
                {
                    // The message is not awaited, so the text reverts while the message is still
                    // on screen.
                    EFMessenger.infoMsg("There are invalid characters in the text entered: " + invalidChars);
                    if (sender.GetType().Name == "Editor")
                    {
                        ((Editor)sender).Text = e.OldTextValue;
                        return;
                    }
                    else if (sender.GetType().Name == "Entry")
                    {
                        ((Entry)sender).Text = e.OldTextValue;
                    }
                }
            }
            finally
            {
                if (sender.GetType().Name == "Editor")
                {
                    ((Editor)sender).TextChanged += Comment_TextChanged;//restore hook events
                }
                else if (sender.GetType().Name == "Entry")
                {
                    ((Entry)sender).TextChanged += Comment_TextChanged; //restore hook events
                }
            }
        }
    }
}
