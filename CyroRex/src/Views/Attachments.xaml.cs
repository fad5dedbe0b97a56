using Esri.ArcGISRuntime.Data;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CyroRex.ViewModels;
using CyroRex.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DLToolkit.Forms.Controls;
using Syncfusion.SfDataGrid.XForms;
using CyroRex.Interfaces;
using CyroRex.Models;

namespace CyroRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Attachments : EFWindowControl, IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Attachments"/> class.
        /// </summary>
        /// <param name="geodatabaseFeatureTable">The geodatabase feature table.</param>
        /// <param name="geodatabaseFeature">The geodatabase feature.</param>
        /// <param name="uncommittedAttachments">The uncommitted attachments.</param>
        /// <param name="deletedAttachments">The deleted attachments.</param>
        /// <param name="commitAttachments">The commit attachments.</param>
        /// <param name="maxNumberOfAttachments">The maximum number of attachments.</param>
        /// <param name="canEditAttachments">if set to <c>true</c> [can edit attachments].</param>
        /// <param name="hyperlinkAttachments">The hyperlink attachments.</param>
        /// <param name="isReadOnly">If the attachments are read-only.</param>
        public Attachments(GeodatabaseFeatureTable geodatabaseFeatureTable, 
                           Feature geodatabaseFeature, 
                           List<EFAttachment> uncommittedAttachments = null, 
                           List<Attachment> deletedAttachments = null, 
                           bool commitAttachments = true, 
                           int maxNumberOfAttachments = 0, 
                           bool canEditAttachments = false, 
                           List<HyperlinkAttachments> hyperlinkAttachments = null,
                           bool isReadOnly = false)
            : base(string.Empty)
        {
            InitializeComponent();

            DisplayInfo displayInfo = DeviceDisplay.MainDisplayInfo;
            DisplayOrientation orientation = displayInfo.Orientation;

            //Set the dimensions of the window
            this.WindowHeight = ApplicationManager.screenHeight * 0.7;
            // The width uses DeviceDisplay pixels rather than ApplicationManager sizes. In
            // portrait it is 45% of the display width, in landscape 30%, so a 1200-pixel-wide
            // display gives 540 or 360.
            if (orientation == DisplayOrientation.Portrait)
            {
                this.WindowWidth = displayInfo.Width * 0.45;
            }
            else
            {
                this.WindowWidth = displayInfo.Width * 0.3;
            }

            AttachmentsViewModel viewModel = new AttachmentsViewModel(
                geodatabaseFeatureTable,
                geodatabaseFeature,
                uncommittedAttachments,
                deletedAttachments,
                commitAttachments,
                maxNumberOfAttachments,
                canEditAttachments,
                hyperlinkAttachments,
                isReadOnly);

            this.BindingContext = viewModel;

            this.evEFWindowClosed += Attachments_evEFWindowClosed;

            // The completion source is created last, after the view model and the close handler
            // are set up.
            tcs = new TaskCompletionSource<bool>();
        }

        /// <summary>
        /// Handles the evEFWindowClosed event of the Attachments control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void Attachments_evEFWindowClosed(object sender, EventArgs e)
        {
            // Completion is guarded because OnDisappearing may already have completed and cleared
            // the source. Here the window's own close reports true.
            if (tcs != null)
            {
                tcs.SetResult(true);
                tcs = null;
            }
        }

        /// <summary>
        /// Raised when the Window disappears.
        /// </summary>
        protected override void OnDisappearing()
        {
            // Code that opens the camera or photo viewer sets PhotoOrCameraOpened, so that this
            // disappearance is not treated as the user closing the window.
            if(tcs != null)
            {
                AttachmentsViewModel vm = this.BindingContext as AttachmentsViewModel;
                // This throws if BindingContext is not an AttachmentsViewModel, for example after
                // Dispose has set it to null.
                if(!vm.PhotoOrCameraOpened)
                {
                    // If the camera and the photo viewer are not open then the user
                    // has closed the window with the "Close" [X] button.
                    if (Application.Current.MainPage.Navigation.ModalStack.FirstOrDefault(ms => ms.GetType().Name == "Attachments") != null)
                    {
                        // The window is popped only when a modal whose type is named Attachments
                        // is still on the stack, which stops a second pop when the window has
                        // already left it.
                        Application.Current.MainPage.Navigation.PopModalAsync();
                    }

                    tcs.SetResult(true);
                    tcs = null;
                }
                else
                {
                    // The camera is open and the photo viewer is open. Closing the window
                    // while either of these windows is open is performed by code not the
                    // user and is a false notification.
                    vm.PhotoOrCameraOpened = false;
                }
            }

            base.OnDisappearing();
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="Attachments"/> class.
        /// </summary>
        ~Attachments()
        {
            // The finalizer passes false, so it releases no managed objects and touches neither
            // the view model nor the event handler.
            Dispose(false);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Release all managed/unmanaged objects
        /// </summary>
        /// <param name="disposing">Indicates if disposing</param>
        public void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing == true)
                {
                    // The close handler is unhooked first, so a close raised during or after
                    // disposal cannot complete a cleared source.
                    this.evEFWindowClosed -= Attachments_evEFWindowClosed;

                    if (tcs != null)
                    {
                        tcs = null;
                    }

                    // The view model is disposed and then detached, so no binding stays on a
                    // disposed object.
                    if (this.BindingContext != null)
                    {
                        if (AttachmentsWindow != null)
                        {
                            AttachmentsWindow = null;
                        }

                        (this.BindingContext as IDisposable).Dispose();
                        this.BindingContext = null;
                    }
                }

                // Setting the flag makes repeated Dispose calls do nothing.
                _isDisposed = true;
            }
        }

        private bool _isDisposed = false;
        /// <summary>
        /// Gets the task to obtain for the page closed.
        /// </summary>
        /// <value>
        /// The page closed task.
        /// </value>
        public Task<bool> PageClosedTask
        {
            // Throws once the source has been cleared by completion or by Dispose.
            get { return tcs.Task; }
        }

        /// <summary>
        /// Gets or sets the task completion source.
        /// </summary>
        /// <value>
        /// The TCS.
        /// </value>
        private TaskCompletionSource<bool> tcs { get; set; }
    }
}
