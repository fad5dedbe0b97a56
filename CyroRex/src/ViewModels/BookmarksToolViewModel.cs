/*
 * Keeps a list of map bookmarks, each a named extent, in step with a text file of one bookmark per
 * line. When configuration loads, the file path is resolved and the file is parsed into the
 * observable Bookmarks collection. Adding appends a line and an item. Deleting copies every other
 * line to a temp file that then replaces the original. Renaming rewrites the whole file from the
 * collection. m_LineCount is the shared Id counter: set from the file on load and bumped on each
 * add, so a new bookmark gets an Id one above the last Id read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Geometry;
using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Utils;
using Xamarin.Forms;

namespace CyroRex.ViewModels
{
    public class BookmarksToolViewModel : ViewModelBase
    {
        #region enumerations

        /// <summary>
        /// Used only to word the duplicate-name warning, whose text takes the member name via
        /// ToString, e.g. "Unable to Edit bookmark ...".
        /// </summary>
        private enum BookmarkTask
        {
            Add,
            Edit
        }

        #endregion //enumerations

        #region member variables

        /// <summary>
        /// Holds the Id of the last line parsed, not the largest Id, and is pre-incremented on add;
        /// a file whose lines hold Ids 1, 2, 5 leaves it at 5, so the next add gets 6.
        /// </summary>
        private int m_LineCount = 0;
        /// <summary>
        /// Stays null until the config-loaded handler finds a file service; every file read and
        /// write here depends on it being set first.
        /// </summary>
        private string m_BookmarkFilePath;

        /// <summary>
        /// Field delimiter in each stored line, whose layout is Id, name, XMax, XMin, YMax, YMin.
        /// It has no regex metacharacters, so Regex.Split treats it literally.
        /// </summary>
        const string bookmarkSeparator = "~¬~";

        #endregion //member variables

        #region properties

        private ObservableCollection<Bookmark> _bookmarks = new ObservableCollection<Bookmark>();
        public ObservableCollection<Bookmark> Bookmarks
        {
            get
            {
                return _bookmarks;
            }

            set
            {
                if (_bookmarks != value)
                {
                    _bookmarks = value;
                    OnPropertyChanged(nameof(Bookmarks));
                }
            }
        }

        private string _bookmarkText;
        /// <summary>
        /// Bound to the name entry box; besides notifying, the setter turns the Add command on or
        /// off so an empty name cannot be added.
        /// </summary>
        public string BookmarkText
        {
            get
            {
                return _bookmarkText;
            }

            set
            {
                if (_bookmarkText != value)
                {
                    _bookmarkText = value;
                    OnPropertyChanged(nameof(BookmarkText));
                }

                // This runs even when the value is unchanged, so clearing an already empty text
                // still leaves Add disabled.
                if (BookmarkText != string.Empty)
                {
                    BookmarkAddCommand.IsEnabled = true;
                }
                else
                {
                    BookmarkAddCommand.IsEnabled = false;
                }
            }
        }

        #endregion //properties

        #region constructor

        /// <summary>
        /// Registers itself as the application's single bookmarks tool before wiring commands, so
        /// other code can reach it through ApplicationManager.
        /// </summary>
        public BookmarksToolViewModel() : base("")
        {
            ApplicationManager.BookmarksTool = this;
            WireCommands();
        }

        #endregion //constructor

        #region commands

        public RelayCommand BookmarkAddCommand { get; private set; }
        public RelayCommand BookmarkClearCommand { get; private set; }
        public RelayCommand BookmarkDeleteCommand { get; private set; }
        public RelayCommand SaveNameEditCommand { get; private set; }
        public RelayCommand CancelNameEditCommand { get; private set; }
        public RelayCommand BookmarkEditNameCommand { get; private set; }
        public RelayCommand ItemTappedCommand { get; private set; }

        private void WireCommands()
        {
            // Add starts disabled and is only enabled by the BookmarkText setter once a name is
            // typed.
            BookmarkAddCommand = new RelayCommand(BookmarkAdd) { IsEnabled = false };
            BookmarkClearCommand = new RelayCommand(BookmarkClear) { IsEnabled = true };
            BookmarkDeleteCommand = new RelayCommand(BookmarkDelete) { IsEnabled = true };
            BookmarkEditNameCommand = new RelayCommand(BookmarkEditName) { IsEnabled = true };
            SaveNameEditCommand = new RelayCommand(SaveNameEdit) { IsEnabled = true };
            CancelNameEditCommand = new RelayCommand(CancelNameEdit) { IsEnabled = true };
            ItemTappedCommand = new RelayCommand(ItemTapped) { IsEnabled = true };
        }

        #endregion //commands

        #region methods

        /// <summary>
        /// The tapped Bookmark itself is the command parameter; a wrong type makes the cast throw,
        /// which is logged rather than crashing.
        /// </summary>
        public void ItemTapped(object parameter)
        {
            try
            {
                var tappedBookmark = (Bookmark)parameter;
                // Envelope takes xMin, yMin, xMax, yMax in that order, which differs from the
                // field order stored in the file; the extent is treated as Web Mercator.
                EFUtils.SetMapViewpoint(new Envelope(tappedBookmark.XMin, tappedBookmark.YMin, tappedBookmark.XMax, tappedBookmark.YMax, SpatialReferences.WebMercator), 0.5);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error processing Item Tapped in Bookmarks tool.", false);
            }
        }

        /// <summary>
        /// async void because it is a command handler; all failures, including file I/O, are caught
        /// and reported here since nothing awaits this method.
        /// </summary>
        public async void BookmarkAdd(object parameter)
        {
            try
            {
                // Names must be unique; the check compares exact strings against every current
                // bookmark and shows a warning before returning.
                if (await NameAlreadyExists(BookmarkText, BookmarkTask.Add))
                {
                    return;
                }

                // The bookmark captures whatever extent the main map view shows right now, not a
                // stored or selected one.
                Envelope currentExtent = ApplicationManager.MainMapView.VisibleArea.Extent;
                int iID;
                string outputLine;
                // Pre-increment so the new Id is one past the last one known; this relies on
                // PopulateBookmarksList having set the counter from the file.
                iID = ++m_LineCount;
                outputLine = null;

                outputLine = iID.ToString() + bookmarkSeparator + BookmarkText + bookmarkSeparator + currentExtent.XMax.ToString() + bookmarkSeparator + currentExtent.XMin.ToString() + bookmarkSeparator + currentExtent.YMax.ToString() + bookmarkSeparator + currentExtent.YMin.ToString();

                // The line is written to disk before the item is added, so if the write throws,
                // the collection is left unchanged.
                using (StreamWriter w = File.AppendText(m_BookmarkFilePath))
                {
                    w.WriteLine(outputLine);
                }


                Bookmark newBookmark = new Bookmark();
                {
                    newBookmark.Id = iID;
                    newBookmark.BookmarkName = BookmarkText;
                    newBookmark.XMax = currentExtent.XMax;
                    newBookmark.XMin = currentExtent.XMin;
                    newBookmark.YMax = currentExtent.YMax;
                    newBookmark.YMin = currentExtent.YMin;
                    newBookmark.EditingName = false;
                    newBookmark.NewName = BookmarkText;
                }
                Bookmarks.Add(newBookmark);
                // Resetting the text also disables the Add command through the BookmarkText
                // setter.
                BookmarkClear(null);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error adding bookmark.", false);
            }
        }

        public void BookmarkClear(object parameter)
        {
            BookmarkText = String.Empty;
        }

        /// <summary>
        /// The parameter carries the bookmark Id, not the Bookmark object, and nothing is touched
        /// unless the user confirms.
        /// </summary>
        public async void BookmarkDelete(object parameter)
        {
            try
            {
                if (await EFMessenger.yesNoMsg("Are you sure you want to delete the bookmark?", "Delete Bookmark"))
                {
                    int iID = Convert.ToInt32(parameter);

                    // Surviving lines go to a fresh temp file, which is then moved over the
                    // original, so the file is never edited in place.
                    string tempPath = Path.GetTempFileName();
                    using (TextReader w = File.OpenText(m_BookmarkFilePath))
                    {
                        using (StreamWriter w2 = File.AppendText(tempPath))
                        {
                            string readLine;
                            while ((readLine = w.ReadLine()) != null)
                            {
                                foreach (string currentLine in readLine.Split('\n'))
                                {
                                    if (currentLine.Trim() != string.Empty)
                                    {
                                        string outputLine = null;
                                        if (currentLine.Contains("\r"))
                                        {
                                            // Drops a trailing carriage return so the last field
                                            // parses cleanly from files written with CRLF line
                                            // endings.
                                            outputLine = currentLine.Remove(currentLine.Length - 1);
                                        }
                                        else
                                        {
                                            outputLine = currentLine;
                                        }

                                        string[] arrayFields = Regex.Split(outputLine, bookmarkSeparator);
                                        // Only the first field is compared; a line whose Id does
                                        // not match is copied unchanged, so all other bookmarks
                                        // keep their Ids and text.
                                        if (Convert.ToInt32(arrayFields[0]) != iID)
                                        {
                                            w2.WriteLine(readLine);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Delete then Move runs only after both readers are disposed by the using
                    // blocks, which releases the file handles first.
                    File.Delete(m_BookmarkFilePath);
                    File.Move(tempPath, m_BookmarkFilePath);

                    // FirstOrDefault yields null when no item has that Id.
                    Bookmarks.Remove(Bookmarks.FirstOrDefault(b => b.Id == iID));
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error deleting bookmark.", false);
            }
        }

        /// <summary>
        /// The parameter is the Id of the bookmark being renamed; its pending text lives in
        /// NewName, set by BookmarkEditName and the edit box.
        /// </summary>
        public async void SaveNameEdit(object parameter)
        {
            try
            {
                int id = Convert.ToInt32(parameter);

                var otempBookmarks = new System.Collections.ObjectModel.ObservableCollection<Bookmark>();

                foreach (Bookmark obookmark in Bookmarks)
                {
                    if (obookmark.Id != id)
                    {
                        otempBookmarks.Add(obookmark);
                        continue;
                    }

                    // Skips the duplicate check when the name is unchanged, because the bookmark
                    // would otherwise match its own current name.
                    if (obookmark.NewName != obookmark.BookmarkName)
                    {
                        if (await NameAlreadyExists(obookmark.NewName, BookmarkTask.Edit))
                        {
                            // Returning here leaves the bookmark in edit mode with its old name,
                            // and the file untouched.
                            return;
                        }
                    }

                    obookmark.BookmarkName = obookmark.NewName;
                    obookmark.EditingName = false;
                    otempBookmarks.Add(obookmark);
                }

                // Assigning a new collection raises PropertyChanged for Bookmarks, so bound views
                // rebind and show the renamed entry.
                Bookmarks = otempBookmarks;

                // Truncates the file, then writes every bookmark back in collection order with its
                // original Id, opening the file once per line.
                File.WriteAllText(m_BookmarkFilePath, String.Empty);

                foreach (Bookmark currentBookmark in Bookmarks)
                {
                    string outputLine = null;

                    outputLine = currentBookmark.Id.ToString() + bookmarkSeparator + currentBookmark.BookmarkName + bookmarkSeparator + currentBookmark.XMax.ToString() + bookmarkSeparator + currentBookmark.XMin.ToString() + bookmarkSeparator + currentBookmark.YMax.ToString() + bookmarkSeparator + currentBookmark.YMin.ToString();

                    using (StreamWriter w = File.AppendText(m_BookmarkFilePath))
                    {
                        w.WriteLine(outputLine);
                    }

                }
                return;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error saving the edited bookmark name.", false);
            }
        }

        public void CancelNameEdit(object parameter)
        {
            int id = Convert.ToInt32(parameter);

            IEnumerable<Bookmark> foundBookmarks = Bookmarks.Where(b => b.Id == id);

            // The lambda assigns false and returns false, so All stops after the first match: only
            // the first bookmark with this Id leaves edit mode, and the result is not used.
            bool cancelled = foundBookmarks.All(x => x.EditingName = false);
        }

        /// <summary>
        /// Puts one bookmark in edit mode and seeds NewName with its current name; an unknown Id
        /// leaves b null, and the resulting exception is reported by the catch.
        /// </summary>
        public void BookmarkEditName(object parameter)
        {
            try
            {
                int id = Convert.ToInt32(parameter);

                Bookmark b = Bookmarks.FirstOrDefault(fb => fb.Id == id);
                b.EditingName = true;
                b.NewName = b.BookmarkName;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error editing the bookmark name.", false);
            }
            return;
        }

        #endregion //methods

        #region private methods

        /// <summary>
        /// Builds the collection from the file, splitting on newline and trimming a trailing
        /// carriage return as the delete path does; blank lines are skipped.
        /// </summary>
        private void PopulateBookmarksList()
        {
            try
            {
                if (File.Exists(m_BookmarkFilePath))
                {
                    TextReader textReader = File.OpenText(m_BookmarkFilePath);
                    ObservableCollection<Bookmark> oRasterList = new ObservableCollection<Bookmark>();
                    string sLine = textReader.ReadToEnd();
                    textReader.Close();
                    
                    if (sLine != null)
                    {
                        string[] aLines = sLine.Split('\n');
                        foreach (string oOriginalLine in aLines)
                        {
                            if (oOriginalLine.Trim() != String.Empty)
                            {
                                string sOutputLine;
                                if (oOriginalLine.Contains("\r"))
                                {
                                    sOutputLine = oOriginalLine.Remove(oOriginalLine.Length - 1);
                                }
                                else
                                {
                                    sOutputLine = oOriginalLine;
                                }

                                string[] arrayFields = System.Text.RegularExpressions.Regex.Split(sOutputLine, bookmarkSeparator);
                                Bookmark newBookmark = new Bookmark();
                                {
                                    // Fields are read by position, so a line with fewer than six
                                    // fields or non-numeric values throws; the catch then reports
                                    // it and leaves Bookmarks as it was.
                                    newBookmark.Id = Convert.ToInt32(arrayFields[0]);
                                    newBookmark.BookmarkName = (arrayFields[1]);
                                    newBookmark.XMax = Convert.ToDouble(arrayFields[2]);
                                    newBookmark.XMin = Convert.ToDouble(arrayFields[3]);
                                    newBookmark.YMax = Convert.ToDouble(arrayFields[4]);
                                    newBookmark.YMin = Convert.ToDouble(arrayFields[5]);
                                    newBookmark.EditingName = false;
                                    newBookmark.NewName = (arrayFields[1]);
                                }
                                oRasterList.Add(newBookmark);
                                // Overwritten on every line, so the counter ends at the Id of the
                                // last line in the file.
                                m_LineCount = newBookmark.Id;
                            }
                        }
                        // The collection is replaced only if at least one bookmark was parsed, so
                        // an empty file keeps whatever Bookmarks already held.
                        if (oRasterList.Count > 0)
                        {
                            Bookmarks = oRasterList;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error populating the bookmark list.", false);
            }
        }

        /// <summary>
        /// Returns true after warning the user when any bookmark already has this exact name; a
        /// null collection counts as no match.
        /// </summary>
        private async Task<bool> NameAlreadyExists(string nameEntered, BookmarkTask bmTask)
        {
            if (Bookmarks != null)
            {
                foreach (Bookmark obookmark in Bookmarks)
                {
                    if (obookmark.BookmarkName == nameEntered)
                    {
                        await EFMessenger.warningMsg("Unable to " + bmTask.ToString() + " bookmark because a bookmark with this name already exists ...");
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion private methods

        #region event methods

        /// <summary>
        /// Resolves the storage path and loads the list; it must run before any add, delete or
        /// rename, which all use the path.
        /// </summary>
        public override void EFEventManager_evConfigLoaded(object sender, EventArgs e)
        {
            try
            {
                var fileHandler = DependencyService.Get<IEFCloudFile>();

                if (fileHandler != null)
                {
                    // If no IEFCloudFile service is registered, the path stays null; File.Exists
                    // then returns false, so nothing loads.
                    m_BookmarkFilePath = fileHandler.GetFilePathAndName("Bookmarks.txt");
                }

                PopulateBookmarksList();
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error firing the exConfigLoaded event in the Bookmarks tool.", false);
            }
        }

        /// <summary>
        /// Tool and map-tool changes need no action here; these overrides only satisfy the base
        /// class.
        /// </summary>
        public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
        { }

        public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
        { }

        #endregion //event methods

        #region overrides
        //needed if this tool is to operate on the map
        public override void SetTool()
        { }

        /// <summary>
        /// Leaving the tool needs no cleanup, since the list and file persist independently.
        /// </summary>
        public override void UnsetTool()
        { }

        #endregion //overrides
    }
}
