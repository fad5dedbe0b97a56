/*
 * Keeps the list of attachments shown for one geodatabase feature and runs the commands that add,
 * delete, view and mark up those attachments. The constructor stores the feature, its table and
 * two caller-owned lists, one of uncommitted attachments and one of deleted ones, then posts
 * LoadAttachments to the main thread to fill the observable Attachments collection. Each add path
 * (camera, photo picker, generic file picker, image markup) works in one of two ways: it writes
 * straight to the local geodatabase through _localGDBStallion and then updates the feature, or,
 * when commit is off, it gives the attachment a provisional id and records it in the shared
 * uncommitted list. Deletes also either go to the geodatabase or go into the deleted list. Tapping
 * an item sets SelectedAttachment, and its setter opens the item in the image editor or in the
 * platform file opener.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Data;
using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Utils;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions.Abstractions;
using AsyncAwaitBestPractices.MVVM;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace CyroRex.ViewModels
{

    /// <summary>
    /// IsBusy and OnPropertyChanged come from ViewModelBase. The five event and tool overrides at
    /// the end of the class have empty bodies.
    /// </summary>
    public class AttachmentsViewModel : ViewModelBase
    {
        private GeodatabaseFeatureTable _geodatabaseFeatureTable;
        private Feature _geodatabaseFeature;
        /// <summary>
        /// Supplied by the caller and changed in place, so the caller sees every pending add. When
        /// commit is off, the add paths append entries with provisional ids. LoadAttachments hides
        /// any geodatabase attachment whose id matches an entry here and shows the entry itself
        /// instead.
        /// </summary>
        private List<EFAttachment> _uncommittedAttachments;
        /// <summary>
        /// Holds geodatabase attachments marked for removal while commit is off. LoadAttachments
        /// skips any stored attachment whose id appears in this list.
        /// </summary>
        private List<Attachment> _deletedAttachments;
        /// <summary>
        /// A value of zero or less means there is no limit; see MaxNumberOfAttachmentsReached.
        /// </summary>
        private int _maxNumberOfAttachments;
        /// <summary>
        /// When true, CanExecuteSubmit disables all four async commands and DisplayAttachment never
        /// opens the markup editor.
        /// </summary>
        private bool _isReadOnly;
        private List<HyperlinkAttachments> _hyperlinkAttachments;
        private EFAttachment _selectedAttachment;
        private bool _genericAttachmentVisible;
        /// <summary>
        /// True sends every add, delete and markup to the local geodatabase at once. False keeps
        /// changes only in _uncommittedAttachments and _deletedAttachments.
        /// </summary>
        private bool _commitAttachments = true;
        private bool _canEditAttachments = true;
        /// <summary>
        /// Created once for the type from the dependency service. It logs errors from the picker
        /// and the iOS copy, and logs hyperlink files that are not found.
        /// </summary>
        private static INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog(@"C:\Users\jdoe.DEVBOX-01\source\repos\work\EpochField_Mobile\EFCloud\EFCloud.Shared\ViewModels\AttachmentsViewModel.cs");
        public AttachmentsViewModel(GeodatabaseFeatureTable geodatabaseFeatureTable, Feature geodatabaseFeature,
            List<EFAttachment> uncommittedAttachments, List<Attachment> deletedAttachments,
            bool commitAttachments, int MaxNumberOfAttachments,
            bool canEditAttachments, List<HyperlinkAttachments> hyperlinkAttachments, bool isReadOnly):base("")
        {
            // Failures are reported through EFMessenger instead of being thrown, so the object is
            // still created even if setup fails.
            try
            {
                // The commands are created before the fields are assigned. CanExecuteSubmit reads
                // _isReadOnly only when it is evaluated, so this order does not change the result.
                WireCommands();

                _genericAttachmentVisible = CyroRex.Components.ConfigManager.GeneralAppSettings.UseGenericAttachments;
                _geodatabaseFeatureTable = geodatabaseFeatureTable;
                _geodatabaseFeature = geodatabaseFeature;
                _uncommittedAttachments = uncommittedAttachments;
                _deletedAttachments = deletedAttachments;
                _commitAttachments = commitAttachments;
                _maxNumberOfAttachments = MaxNumberOfAttachments;
                _canEditAttachments = canEditAttachments;
                _hyperlinkAttachments = hyperlinkAttachments;
                _isReadOnly = isReadOnly;

                // A constructor cannot await, so loading is posted to the main thread. The
                // collection is still empty when the constructor returns, and its later Add calls
                // raise change notifications on the UI thread.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await LoadAttachments();
                });
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error constructing AttachmentsViewModel.");
            }
        }
        public bool GenericAttachmentVisible
        {
            get { return _genericAttachmentVisible; }
            set
            {
                if (_genericAttachmentVisible != value)
                {
                    _genericAttachmentVisible = value;
                    OnPropertyChanged(nameof(GenericAttachmentVisible));
                }
            }
        }
        public IAsyncCommand<object> AddGenericAttachmentCommand { get; private set; }

        public IAsyncCommand<object> AddImageAttachmentCommand { get; private set; }
        public IAsyncCommand<object> DeleteAttachmentCommand { get; private set; }

        public IAsyncCommand<object> LaunchCameraCommand { get; private set; }

        public RelayCommand ItemTappedCommand { get; private set; }

        private void WireCommands()
        {
            // The four async commands share CanExecuteSubmit. ItemTapped uses a RelayCommand that
            // is always enabled, so a read-only view can still open attachments.
            AddGenericAttachmentCommand = new AsyncCommand<object>(AddGenericAttachment, CanExecuteSubmit);
            AddImageAttachmentCommand = new AsyncCommand<object>(AddImageAttachment, CanExecuteSubmit);
            DeleteAttachmentCommand = new AsyncCommand<object>(DeleteAttachment, CanExecuteSubmit);
            LaunchCameraCommand = new AsyncCommand<object>(LaunchCamera, CanExecuteSubmit);
            this.ItemTappedCommand = new RelayCommand(this.ItemTapped) { IsEnabled = true };
        }

        /// <summary>
        /// Returns false when read-only; otherwise returns true only while the base class is not
        /// busy.
        /// </summary>
        private bool CanExecuteSubmit(object arg)
        {
            if (_isReadOnly) return false;

            return !IsBusy;
        }
        /// <summary>
        /// Set to true just before the camera or a viewer opens. Nothing in this class resets it,
        /// so other code reads it afterwards.
        /// </summary>
        public bool PhotoOrCameraOpened { get; set; }

        public EFAttachment SelectedAttachment
        {
            get => _selectedAttachment;
            set
            {
                if (_selectedAttachment != value)
                {
                    _selectedAttachment = value;
                    OnPropertyChanged(nameof(SelectedAttachment));
                }

                // Runs even when the value has not changed, so tapping the same item again opens
                // it again. DisplayAttachment is async void, so the setter returns before viewing
                // finishes.
                DisplayAttachment();
            }
        }

        /// <summary>
        /// DisplayAttachment tests an extension with string.Contains against this list. Contains is
        /// case-sensitive, which is why both letter cases are listed; ".jpg" and ".JPG" both match.
        /// </summary>
        private string _supportedImageTypes = ".jpg,.png,.jpeg,.JPG,.PNG,.JPEG";
        private EFLocalGDBStallion _localGDBStallion = new EFLocalGDBStallion();
        private ObservableCollection<EFAttachment> _attachments = new ObservableCollection<EFAttachment>();

        public ObservableCollection<EFAttachment> Attachments
        {
            get => _attachments;
            set
            {
                if (_attachments != value)
                {
                    _attachments = value;
                    OnPropertyChanged(nameof(Attachments));
                }
            }
        }

        /// <summary>
        /// Common method to load an populate attachment collection.
        /// </summary>
        public async Task LoadAttachments()
        {
            try
            {
                // A known table without attachment support stops loading with a toast and leaves
                // the collection as it was. A null table does not block loading.
                if ((_geodatabaseFeatureTable != null)&&(!_geodatabaseFeatureTable.HasAttachments))
                {
                    EFMessenger.toastMsg("Layer does not support attachments ...");
                    return;
                }
                // The collection is cleared before it is rebuilt, so a repeated load, such as the
                // one after a markup, does not show duplicates.
                Attachments.Clear();

                if(_geodatabaseFeature != null)
                { 
                    var attachments = await _localGDBStallion.GetAttachments(_geodatabaseFeature);

                    foreach (Attachment attachment in attachments)
                    {
                        // Stored attachments are sorted three ways. Those in the deleted list are
                        // hidden. Those in the uncommitted list are skipped here, because that
                        // list is appended in full at the end, so each one appears exactly once.
                        // Only the rest are written to disk and shown.
                        if((_deletedAttachments != null)&&(_deletedAttachments.FirstOrDefault(a => a.Id == attachment.Id) != null))
                        {

                        }
                        else if((_uncommittedAttachments != null)&&(_uncommittedAttachments.FirstOrDefault(a => a.Id == attachment.Id) != null))
                        {
                        }
                        else
                        { 

                            // The attachment's bytes are awaited and written to a file in the
                            // attachment data directory, named after the attachment.
                            // FileMode.Create replaces any file of the same name, so the viewer
                            // and editor can open the attachment by its local path.
                            var data = attachment.GetDataAsync().ConfigureAwait(true);
                            var ms = await data;
                            string path = string.Empty;
                            using (var memoryStream = (MemoryStream)ms)
                            {
                                try
                                {
                                    path = Path.Combine(EFUtils.GetAppDirectory(ConfigManager.AttachmentSettings.DataDirectory),
                                        Path.GetFileName(attachment.Name));
                                    FileStream fileStream =
                                        File.Open(path, FileMode.Create, FileAccess.ReadWrite);
                                    memoryStream.WriteTo(fileStream);
                                    fileStream.Close();
                                }
                                catch
                                {
                                }
                            }

                            // The Attachment reference is kept so that delete and markup can later
                            // hand the stored object back to the geodatabase.
                            Attachments.Add(new EFAttachment
                            {
                                Id = attachment.Id,
                                Name = attachment.Name,
                                ContentType = attachment.ContentType,
                                Size = attachment.Size,
                                Uri = new Uri(path),
                                Attachment = attachment
                            });

                        }
                    }
                    // Hyperlinks are added only when a feature exists and a hyperlink directory is
                    // configured.
                    if(_hyperlinkAttachments != null && ConfigManager.WorkManagementToolSettings.HyperlinkDirectory != null)
                    {
                        var hyperlinkDir = EFUtils.GetAppDirectory(ConfigManager.WorkManagementToolSettings.HyperlinkDirectory);
                        foreach (HyperlinkAttachments hyperlink in _hyperlinkAttachments)
                        {
                            // The id -999 keeps these entries apart from stored ids. Backslashes
                            // become slashes before the Path calls. The file is resolved from the
                            // parent of the hyperlink directory: with hyperlinkDir "/d/Hyper" and
                            // DocumentPath "Docs\a.pdf", Name is "a.pdf" and Uri is
                            // "/d/Hyper/../Docs/a.pdf".
                            Attachments.Add(new EFAttachment
                            {
                                Id = -999,
                                Name = Path.GetFileName(hyperlink.DocumentPath.Replace("\\","/")),
                                ContentType = "unknown",
                                Size = 1,
                                Uri = new Uri(Path.Combine(hyperlinkDir,"..",hyperlink.DocumentPath.Replace("\\","/"))),
                                Attachment = null,
                                HyperlinkAttachment = true
                            });
                        }
                    }
                }
                // Pending attachments are appended even when the feature is null, so they still
                // show for a feature that has no stored attachments.
                if (_uncommittedAttachments != null)
                {
                    foreach (var attachment in _uncommittedAttachments)
                    {
                        Attachments.Add(attachment);
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error loading attachments.");
            }
        }

        public async Task LaunchCamera(object parameter)
        {
            try
            {
                // The limit is checked against the displayed count, which includes hyperlink and
                // pending entries.
                if (MaxNumberOfAttachmentsReached())
                {
                    await EFMessenger
                        .infoMsg($"The maximum number of attachments of {_maxNumberOfAttachments} has been reached.")
                        .ConfigureAwait(false);
                    return;
                }

                // The media plugin must be initialized before its availability flags can be
                // queried.
                await CrossMedia.Current.Initialize();
                if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
                {
                    await EFMessenger.warningMsg("No camera available ...").ConfigureAwait(false);
                    return;
                }
                PhotoOrCameraOpened = true;
                // The photo is also saved to the device album. The camera's file is then moved,
                // not copied, into the attachment data directory.
                MediaFile file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    Directory = "EpochField Photos",
                    PhotoSize = PhotoSize.Large,
                    SaveToAlbum = true
                }).ConfigureAwait(true);


                if (file != null)
                {
                    string DestinationImagePath = Path.Combine(EFUtils.GetAppDirectory(ConfigManager.AttachmentSettings.DataDirectory),Path.GetFileName(file.Path));

                    // File.Move throws if the destination name already exists; the outer catch
                    // handles that case.
                    System.IO.File.Move(file.Path, DestinationImagePath);

                    EFAttachment newAttachment = new EFAttachment
                    {
                        Name = Path.GetFileName(DestinationImagePath),
                        Uri = new Uri(DestinationImagePath),
                        ContentType = "image/png",
                    };

                    // Provisional id = highest current id + 1, starting from 0. For example, ids
                    // 3, 7 and -999 give 8, and an empty list gives 1. Hyperlink ids never raise
                    // the maximum.
                    if (!_commitAttachments)
                    {
                        long curMaxId = 0;
                        foreach (var attachment in Attachments)
                        {
                            if (attachment.Id > curMaxId)
                                curMaxId = attachment.Id;
                        }
                        curMaxId++;
                        newAttachment.Id = curMaxId;
                        _uncommittedAttachments.Add(newAttachment);
                        Attachments.Add(newAttachment);
                    }
                    else
                    {

                        // The bytes are read back from the moved file and stored with content type
                        // "image/png".
                        var newLocalAttachment = await _localGDBStallion.AddAttachment(_geodatabaseFeature, newAttachment.Name,
                                    newAttachment.ContentType, File.ReadAllBytes(DestinationImagePath));

                        newAttachment.Attachment = newLocalAttachment;

                        Attachments.Add(newAttachment);
                    }
                }
                // When committing, the feature is updated even if the user cancelled the camera
                // and file is null.
                if ((_geodatabaseFeature != null) && (_commitAttachments))
                {
                    await _localGDBStallion.UpdateFeature(_geodatabaseFeatureTable, _geodatabaseFeature).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // On any failure, the camera permission decides the message: a denied permission
                // gets a warning, and any other error is logged and shown.
                if (await Permissions.CheckStatusAsync<Permissions.Camera>() != Xamarin.Essentials.PermissionStatus.Granted)
                {
                    await EFMessenger.warningMsg("You don't have permissions to access camera...").ConfigureAwait(false);
                }
                else
                {
                    EFMessenger.ShowAndLogExceptions(ex, "Error launching the camera in Attachments.");
                }
            }
        }


        /// <summary>
        /// Unlike LaunchCamera, the picked photo is not moved. SaveAttachment records it at the
        /// path the picker returned.
        /// </summary>
        public async Task AddImageAttachment(object parameter)
        {
            try
            {
                if (MaxNumberOfAttachmentsReached())
                {
                    await EFMessenger
                        .infoMsg($"The maximum number of attachments of {_maxNumberOfAttachments} has been reached.")
                        .ConfigureAwait(false);
                    return;
                }

                // Initialize must run before IsPickPhotoSupported is read.
                await CrossMedia.Current.Initialize().ConfigureAwait(true);

                if (!CrossMedia.Current.IsPickPhotoSupported)
                {
                    await EFMessenger.warningMsg("No support for selecting photos on this device ...").ConfigureAwait(false);
                    return;
                }


                MediaFile file = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
                {
                    PhotoSize = PhotoSize.Large
                }).ConfigureAwait(true);


                if (file != null)
                {
                    string srcImagePath = file.Path;
                    await SaveAttachment(new FileInfo(srcImagePath));
                }
            }
            catch (Exception ex)
            {
                // This path logs the exception and shows a generic warning, instead of calling
                // ShowAndLogExceptions.
                nlogLogger.Error(ex,ex.Message);
                await EFMessenger.warningMsg("There was an error adding the attachment. See log for details.");
            }
        }
        private async Task AddGenericAttachment(object parameter)
        {
            try
            {
                if (MaxNumberOfAttachmentsReached())
                {
                    await EFMessenger
                            .infoMsg($"The maximum number of attachments of {_maxNumberOfAttachments} has been reached.")
                            .ConfigureAwait(false);
                    return;
                }
                // The platform file picker from the dependency service is limited to the
                // configured document, image and video types. A null result, such as a cancelled
                // pick, adds nothing.
                FileInfo file = await DependencyService.Get<CyroRex.Interfaces.IFilePicker>().PickFile(GetAllowedTypes());

                if (file != null)
                {
                    await SaveAttachment(file);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "There was an error adding the attachment");
            }
        }

        /// <summary>
        /// Joins the three configured type lists in order and keeps any duplicates.
        /// </summary>
        private List<string> GetAllowedTypes()
        {
            var types = new List<string>();
            types.AddRange(GetAllowedTypes(ConfigManager.AttachmentSettings.DocumentAttachmentFileTypes));
            types.AddRange(GetAllowedTypes(ConfigManager.AttachmentSettings.ImageAttachmentFileTypes));
            types.AddRange(GetAllowedTypes(ConfigManager.AttachmentSettings.VideoAttachmentFileTypes));
            return types;
        }
        /// <summary>
        /// Splits on ';' and drops empty items. For example, "pdf;;docx;" gives ["pdf", "docx"],
        /// and null gives an empty list.
        /// </summary>
        private List<string>GetAllowedTypes(string types)
        {
            var retValTypes = new List<string>();            
            if(types != null)
            {
                var typesAry = types.Split(';');
                foreach(var type in typesAry)
                {
                    if(!string.IsNullOrEmpty(type))
                    {
                        retValTypes.Add(type);
                    }
                }
            }
            return retValTypes;
        }
        /// <summary>
        /// Needed to 'copy' image to the app data directory as original may disappear in Temp
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private string SaveImageToAppDirectoryIOS(MediaFile file)
        {
            // Copies the media stream into the attachment data directory, replacing any file of
            // the same name, and returns the new path.
            using (System.IO.Stream stream = file.GetStream())
            {
                // Copy stream to MemoryStream
                MemoryStream memStrm = new MemoryStream();
                // The whole stream is buffered in memory before the file is written.
                stream.CopyTo(memStrm);
                // use 'using' so dispose is guaranteed
                using (memStrm)
                {
                    try
                    {
                        string DestinationImagePath = Path.Combine(EFUtils.GetAppDirectory(ConfigManager.AttachmentSettings.DataDirectory), Path.GetFileName(file.Path));

                        FileStream fileStream = File.Open(DestinationImagePath, FileMode.Create, FileAccess.ReadWrite);

                        memStrm.WriteTo(fileStream);
                        fileStream.Close();
                        return DestinationImagePath;
                    }
                    catch (Exception ex)
                    {
                        nlogLogger.Error(ex, $"Error in AttachmentsViewModel::SaveImageToAppDirectoryIOS");
                    }
                }
            }
            // Null is returned only when the write to the destination failed.
            return null;
        }

        /// <summary>
        /// A null file is ignored. The file is stored either in the geodatabase or as a pending
        /// entry, using the same committed-or-pending rule as the camera path.
        /// </summary>
        private async Task SaveAttachment(FileInfo file)
        {
            if(file == null)
                return;
            // The extension, such as ".pdf", becomes the displayed content type, while the
            // geodatabase receives "Unknown".
            string contentType = Path.GetExtension(file.Name);
            if ((_geodatabaseFeature != null) && (_commitAttachments))
            {
                Attachment localAttachment = null;
                // The returned stored attachment supplies the id and is kept on the entry so it
                // can be deleted later.
                localAttachment = await _localGDBStallion.AddAttachment(_geodatabaseFeature, file.Name,
                            "Unknown", File.ReadAllBytes(file.FullName)).ConfigureAwait(true);

                Attachments.Add(new EFAttachment
                {
                    Id = localAttachment.Id,
                    Name = Path.GetFileName(file.Name),
                    Uri = new Uri(file.FullName),
                    Size = file.Length,
                    ContentType = contentType,
                    Committed = true,
                    Attachment = localAttachment
                });
            }
            else
            {
                // Uses the same provisional id rule as the camera path: highest current id + 1.
                long curMaxId = 0;
                foreach (var attachment in Attachments)
                {
                    if (attachment.Id > curMaxId)
                        curMaxId = attachment.Id;
                }
                curMaxId++;
                var uncommittedAttachment = new EFAttachment
                {
                    Id = curMaxId,
                    Name = Path.GetFileName(file.Name),
                    Uri = new Uri(file.FullName),
                    Size = file.Length,
                    ContentType = contentType,
                    Committed = false
                };

                _uncommittedAttachments.Add(uncommittedAttachment);

                Attachments.Add(uncommittedAttachment);
            }

            // The feature is updated only after a committed add, so the geodatabase change is
            // saved with the feature.
            if ((_geodatabaseFeature != null) && (_commitAttachments))
            {
                await _localGDBStallion.UpdateFeature(_geodatabaseFeatureTable, _geodatabaseFeature).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The parameter is the attachment id, converted to Int32 to find the entry. Nothing
        /// changes unless the user confirms.
        /// </summary>
        public async Task DeleteAttachment(object parameter)
        {
            try
            {
                var epochAttachment = Attachments.FirstOrDefault(a => a.Id == Convert.ToInt32(parameter));

                if (await EFMessenger.yesNoMsg("Are you sure you want to delete the attachment?", "Delete Attachment")
                    .ConfigureAwait(true))
                {
                    // In commit mode, the stored attachment is deleted and the feature updated.
                    // Otherwise a stored attachment joins the deleted list, and a pending one is
                    // simply dropped from the uncommitted list.
                    if (_commitAttachments)
                    {
                        await _localGDBStallion.DeleteAttachments(_geodatabaseFeature,
                            new List<Attachment> {epochAttachment.Attachment}).ConfigureAwait(true);
                        await _localGDBStallion.UpdateFeature(_geodatabaseFeatureTable, _geodatabaseFeature)
                            .ConfigureAwait(true);
                    }
                    else
                    {
                        if (epochAttachment.Attachment != null)
                            _deletedAttachments.Add(epochAttachment.Attachment);
                        else
                            _uncommittedAttachments.Remove(epochAttachment);
                    }

                    // The entry leaves the displayed list in either mode.
                    Attachments.Remove(epochAttachment);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error deleting attachment.");
            }
        }

        /// <summary>
        /// Counts only what is stored for the feature in the geodatabase, ignoring pending, deleted
        /// and hyperlink entries.
        /// </summary>
        public async Task<int> GetAttachmentCount()
        {
            var attachments = await _localGDBStallion.GetAttachments(_geodatabaseFeature);
            return attachments.Count();
        }
        bool MaxNumberOfAttachmentsReached()
        {
            // Example: with a limit of 5, a count of 5 returns true and a count of 4 returns
            // false. A limit of 0 always returns false.
            return ((_maxNumberOfAttachments > 0) && (Attachments.Count >= _maxNumberOfAttachments));
        }
        /// <summary>
        /// This method is async void and started from the SelectedAttachment setter, so every error
        /// has to be caught here.
        /// </summary>
        private async void DisplayAttachment()
        {
            try
            {
                if (SelectedAttachment != null)
                {
                    // Viewing needs storage permission; if it is refused, the user is warned and
                    // nothing opens.
                    if (! await EFUtils.RequestPermission(Permission.Storage))
                    {
                        await EFMessenger.warningMsg("Unable to view attachment.  Access to local device storage denied!!!").ConfigureAwait(false);
                        return;
                    }

                    var openFile = DependencyService.Get<CyroRex.Interfaces.IOpenFile>();
                    if (openFile != null)
                    {
                        // Hyperlink files come from downloaded data and may be missing. A missing
                        // file is logged and reported instead of being opened.
                        if ((SelectedAttachment.HyperlinkAttachment) && (!File.Exists(SelectedAttachment.Uri.LocalPath)))
                        {
                            nlogLogger.Info($"{SelectedAttachment.Name} at path {SelectedAttachment.Uri.LocalPath} was not found");
                            await EFMessenger.infoMsg($"Attachment {SelectedAttachment.Name} was not found.  Please ensure that all downloaded data is up to date" +
                                " and try again.  Otherwise contact your Application Administrator.").ConfigureAwait(false);
                            return;
                        }

                        PhotoOrCameraOpened = true;
                        // Images open in the markup editor only when editing is allowed and the
                        // extension is in _supportedImageTypes. Everything else goes to the
                        // platform file opener.
                        if ((!_isReadOnly) && (_canEditAttachments) &&
                            _supportedImageTypes.Contains(Path.GetExtension(SelectedAttachment.Uri.LocalPath)))
                        {
                            await MarkupAttachments();
                            
                        }
                        else
                        {
                            
                            openFile.OpenAFile(SelectedAttachment.Uri.LocalPath);
                        }
                    }
                }
            }

            catch(Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, $"Error displaying an attachment.");
            }
        }

        /// <summary>
        /// Hyperlink images are never edited in place: the editor saves a "MarkUp_" copy, which
        /// becomes a new attachment. Other images are edited at their own path and then stored
        /// again.
        /// </summary>
        public async Task MarkupAttachments()
        {
           if(SelectedAttachment.HyperlinkAttachment)
            {
                // At the limit, no copy can be added, so the hyperlink file is just opened for
                // viewing.
                if (MaxNumberOfAttachmentsReached())
                {
                    await EFMessenger
                            .infoMsg($"The maximum number of attachments of {_maxNumberOfAttachments} has been reached.")
                            .ConfigureAwait(false);

                    var openFile = DependencyService.Get<CyroRex.Interfaces.IOpenFile>();
                    if (openFile != null)
                    {
                        openFile.OpenAFile(SelectedAttachment.Uri.LocalPath);
                    }
                    return;
                }
                string destFileDirectory = EFUtils.GetAppDirectory(ConfigManager.AttachmentSettings.DataDirectory);

                var fileName = "MarkUp_"+Path.GetFileName(SelectedAttachment.Uri.LocalPath);
                var iFileName = 0;
                // Finds a free name for the copy. For "a.jpg", it tries "MarkUp_a.jpg", then
                // "MarkUp_a(1).jpg", then "MarkUp_a(2).jpg", and so on.
                while (File.Exists(Path.Combine(destFileDirectory, fileName)))
                {
                    iFileName++;
                    fileName = "MarkUp_" + Path.GetFileNameWithoutExtension(SelectedAttachment.Uri.LocalPath) + "(" +
                        iFileName.ToString() + ")" + Path.GetExtension(SelectedAttachment.Uri.LocalPath);
                }
                string DestinationImagePath = Path.Combine(destFileDirectory, fileName);
                var page = new Views.ImageEditor(SelectedAttachment.Uri, new Uri(DestinationImagePath));

                await Application.Current.MainPage.Navigation.PushModalAsync(page, true).ConfigureAwait(true);

                // PageClosedTask completes when the editor closes. A null result means nothing was
                // saved and nothing is added.
                var tempFileName = await page.PageClosedTask.ConfigureAwait(true);
                if(tempFileName != null)
                {
                    //Add the new Photo as an attachment
                    string contentType = Path.GetExtension(tempFileName);
                    if ((_geodatabaseFeature != null) && (_commitAttachments))
                    {
                        var res = await _localGDBStallion.AddAttachment(_geodatabaseFeature, fileName,
                                    "Unknown", File.ReadAllBytes(DestinationImagePath)).ConfigureAwait(true);

                        await _localGDBStallion.UpdateFeature(_geodatabaseFeatureTable, _geodatabaseFeature).ConfigureAwait(true);
                        Attachments.Add(new EFAttachment
                        {
                            Id = res.Id,
                            Name = Path.GetFileName(DestinationImagePath),
                            Uri = new Uri(DestinationImagePath),
                            Size = new FileInfo(DestinationImagePath).Length,
                            ContentType = contentType,
                            Committed = true
                        });
                    }
                    else
                    {
                        long curMaxId = 0;
                        foreach (var attachment in Attachments)
                        {
                            if (attachment.Id > curMaxId)
                                curMaxId = attachment.Id;
                        }
                        curMaxId++;
                        var uncommittedAttachment = new EFAttachment
                        {
                            Id = curMaxId,
                            Name = Path.GetFileName(DestinationImagePath),
                            Uri = new Uri(DestinationImagePath),
                            Size = new FileInfo(DestinationImagePath).Length,
                            ContentType = contentType,
                            Committed = false
                        };

                        _uncommittedAttachments.Add(uncommittedAttachment);

                        Attachments.Add(uncommittedAttachment);
                    }

                    // The reload rebuilds the whole list. A committed copy comes back from the
                    // geodatabase, and a pending copy comes back from the uncommitted list, so the
                    // entry added just above is replaced, not doubled.
                    await LoadAttachments().ConfigureAwait(false);
                }
            }
            else
            { 
                // A null destination is passed to the editor. Afterwards the bytes are read from
                // the attachment's own path, so the edited image is taken from that same file.
                var page = new Views.ImageEditor(SelectedAttachment.Uri, null);

                await Application.Current.MainPage.Navigation.PushModalAsync(page, true).ConfigureAwait(false);

                var tempFileName = await page.PageClosedTask.ConfigureAwait(false);
                if(tempFileName != null)
                {
                    if ((_geodatabaseFeature != null) && (_commitAttachments))
                    {
                        // The stored attachment is replaced by deleting it and adding the file
                        // again. The selected entry then takes the new id and Attachment, so later
                        // deletes target the new record.
                        await _localGDBStallion.DeleteAttachments(_geodatabaseFeature,
                            new List<Attachment> {SelectedAttachment.Attachment}).ConfigureAwait(false);
                        var res = await _localGDBStallion.AddAttachment(_geodatabaseFeature, SelectedAttachment.Uri.LocalPath,
                                    "image/png", File.ReadAllBytes(SelectedAttachment.Uri.LocalPath)).ConfigureAwait(false);
                        SelectedAttachment.Id = res.Id;
                        SelectedAttachment.Attachment = res;
                        await _localGDBStallion.UpdateFeature(_geodatabaseFeatureTable, _geodatabaseFeature).ConfigureAwait(false);
                    }
                    // With commit off, the first edit records the entry as pending and marks its
                    // stored original as deleted, so LoadAttachments shows the edited file. The id
                    // check keeps repeated edits from adding it twice.
                    if ((!_commitAttachments) &&
                        ((_uncommittedAttachments.FirstOrDefault(a => a.Id == SelectedAttachment.Id) == null)))
                    {
                        _uncommittedAttachments.Add(SelectedAttachment);
                        _deletedAttachments.Add(SelectedAttachment.Attachment);
                    }
                }
            }
        }

        public void ItemTapped(object parameter)
        {
            try
            {
                // A parameter that is not an EFAttachment throws InvalidCastException, which is
                // caught and reported below. Assigning the property triggers DisplayAttachment.
                SelectedAttachment = (EFAttachment)parameter;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error processing the Item Tapped in Attachments.");
            }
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

        public override void UnsetTool()
        {

        }
    }
}
