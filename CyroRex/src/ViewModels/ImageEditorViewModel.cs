/*
 * Turns a URI given at construction into a file-based image source for a bound image editor view,
 * and exposes both as change-notifying properties. ImageSource is built from ImagePath only in the
 * constructor, so setting ImagePath later does not rebuild the image. Every tool and event
 * override is empty, so switching map tools never touches this model.
 */
using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Events;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using Syncfusion.SfDataGrid.XForms;
using System;
using Esri.ArcGISRuntime.Mapping;
using Syncfusion.SfImageEditor.XForms;
using Xamarin.Essentials;
using Xamarin.Forms;
using FFImageLoading.Forms;
using Point = Xamarin.Forms.Point;
using Math = System.Math;
using static CyroRex.Components.EFEnums;

namespace CyroRex.ViewModels
{
    public class ImageEditorViewModel : ViewModelBase
    {
        #region constructors
        /// <summary>
        /// Constructor failures are shown and logged, not thrown, so the object can exist with a
        /// null ImageSource.
        /// </summary>
        public ImageEditorViewModel(Uri imagePath): base("")
        {

            try
            {
                WireCommands();

                // Assigned before ImageSource is built, so when reading LocalPath throws,
                // ImagePath keeps the given URI while ImageSource stays null.
                ImagePath = imagePath;

                // A null imagePath lands in the catch. LocalPath assumes a file URI.
                ImageSource = Xamarin.Forms.ImageSource.FromFile(ImagePath.LocalPath);
            }
            catch(Exception e)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(e, "");
            }
        }

        #endregion

        #region attributes
        private Uri _imagePath;
        public Uri ImagePath
        {
            get { return _imagePath; }
            set
            {
                // Raises change notification only on a real change, so repeated sets do not
                // re-render the bound view.
                if (_imagePath != value)
                {
                    _imagePath = value;
                    // The string passed here must match the property name exactly, or bound views
                    // will not refresh.
                    OnPropertyChanged("ImagePath");
                }
            }
        }

        private ImageSource _imageSource;
        public ImageSource ImageSource
        {
            get { return _imageSource; }
            set
            {
                if (_imageSource != value)
                {
                    _imageSource = value;
                    OnPropertyChanged("ImageSource");
                }
            }
        }
        #endregion

        #region methods

        /// <summary>
        /// Empty, so this first constructor call has no effect and cannot reach the catch block.
        /// </summary>
        private void WireCommands()
        {
        }

        public override void EFEventManager_evConfigLoaded(object sender, EventArgs e)
        {
        }

        public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
        {
        }
        public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
        {

        }

        public override void SetTool()
        {

        }

        /// <summary>
        /// Empty like SetTool, so deactivating the tool releases nothing; ImagePath and ImageSource
        /// keep whatever values they hold.
        /// </summary>
        public override void UnsetTool()
        {

        }

        #endregion
    }
}
