/*
 * Shows an image editor in a window sized to the full screen and reports where the edited image
 * was written. The editor's own save is cancelled and the stream is written either to the
 * destination path or, if none was given, over the source file. Closing the window completes
 * PageClosedTask with the saved path.
 */
using CyroRex.Components;
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CyroRex.ViewModels;
using Syncfusion.SfImageEditor.XForms;

namespace CyroRex.Views
{
	public partial class ImageEditor : EFWindowControl
	{
		/// <summary>
		/// Stays null until a write succeeds, so callers awaiting PageClosedTask get null when
		/// nothing was saved.
		/// </summary>
		public string savedLocation;
		public string SourceImagePath;
		public string DestinationImagePath;

		public Task<string> PageClosedTask { get { return tcs.Task; } }
		
		private TaskCompletionSource<string> tcs { get; set; }
		

		/// <summary>
		/// destinationImagePath is optional; when it is null, saving replaces the source file.
		/// </summary>
		public ImageEditor(System.Uri  sourceImagePath, System.Uri destinationImagePath = null) : base()
		{
			InitializeComponent();

			this.WindowHeight = ApplicationManager.screenHeight * 1.0;
			this.WindowWidth = ApplicationManager.screenWidth * 1.0;

			SourceImagePath = sourceImagePath.LocalPath;
			DestinationImagePath = destinationImagePath != null ? destinationImagePath.LocalPath : null;			

			var viewModel = new ImageEditorViewModel(sourceImagePath);
			BindingContext = viewModel;

			imageeditor.SetToolbarItemVisibility("Kaushan script, boogaloo, handlee, opacity, effects, Gaegu, Pinyon Script", false);
			imageeditor.ImageSaved += new Syncfusion.SfImageEditor.XForms.ImageSavedEventHandler(editor_ImageSaved);
			imageeditor.ImageSaving += new Syncfusion.SfImageEditor.XForms.ImageSavingEventHandler(Imageeditor_ImageSaving);
			imageeditor.SetToolbarItemVisibility("opacity,effects", false);
			
			tcs = new TaskCompletionSource<string>();
			this.evEFWindowClosed += Attachments_evEFWindowClosed;
		}

		private void editor_ImageSaved(object sender, ImageSavedEventArgs args)
		{

		}

		private void Imageeditor_ImageSaving(object sender, ImageSavingEventArgs args)
		{
			// Cancelling stops the editor's built-in save, so the file writes below are the only
			// place the image is stored.
			args.Cancel = true;
			var stream = args.Stream;
			var mstream = new MemoryStream();
			stream.CopyTo(mstream);
			
			using(mstream)
			{		
				try
				{
					if (DestinationImagePath != null)
					{
						// savedLocation is set only after the write has completed.
						FileStream fs = new FileStream(DestinationImagePath, FileMode.Create, FileAccess.ReadWrite);
						mstream.WriteTo(fs);
						fs.Close();
						savedLocation = DestinationImagePath;
					}
					else
					{
						// Without a destination, the edited image is written to a temporary file
						// which then replaces the source file.
						string tempPath = SourceImagePath + ".tmp";
						FileStream fs = new FileStream(tempPath, FileMode.Create, FileAccess.ReadWrite);
						mstream.WriteTo(fs);
						fs.Close();
						// The source is deleted first because File.Move throws if the target path
						// already exists.
						File.Delete(SourceImagePath);
						File.Move(tempPath, SourceImagePath);
						savedLocation = SourceImagePath;
					}
					
					Components.EFMessenger.infoMsg("Image has been updated");
				}
				catch
				{
					Components.EFMessenger.infoMsg("Image could not be saved");
				}

      }
			
		}

		private void Attachments_evEFWindowClosed(object sender, EventArgs e)
		{
			// SetResult throws on a task that is already completed, so this relies on the closed
			// event being raised once.
			tcs.SetResult(savedLocation);
		}
	}
}
