/*
 * Builds a list of tools whose local geodatabases can be managed and, when a tool is picked, lists
 * that tool's geodatabase file, marked OK or Locked depending on whether it can be opened. Only
 * the Map Markup and Work Management tools are offered, each only when its settings exist and are
 * visible. Deleting never removes a geodatabase directly: it creates a sibling marker file named
 * after it with ".delete" appended and records the entry as pending, and undo deletes that marker.
 * Closing the window with pending deletes asks for confirmation: yes closes the application with
 * the markers left in place, no removes every marker and reloads the list; with nothing pending it
 * just pops the modal page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using CyroRex.Components;
using CyroRex.Commanding;
using CyroRex.Models;
using CyroRex.Events;
using CyroRex.Models.Base;
using CyroRex.Utils;
using System.IO;
using Xamarin.Forms;

namespace CyroRex.ViewModels
{
    public class GeodatabaseAdminViewModel : NotifyBase
    {
        /// <summary>
        /// Commands are wired before population so they exist even if population throws; any
        /// exception is shown and logged instead of rethrown, so the view model can end up with
        /// commands but an empty or missing tool list.
        /// </summary>
        public GeodatabaseAdminViewModel() : base("")
        {
            try
            {
                WireCommands();
                PopulateGeodatabaseAdminTool();
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error constructing the GeodatabaseAdminViewModel.", false);
            }
        }

        private FeatureLayer _workAssignmentFeatureLayer;
        private const string ASSIGNMENT_STATUS_ASSIGNED = "Assigned";
        private const string ASSIGNMENT_STATUS_INPROGRESS = "In Progress";
        private const string USER_ASSIGNMENT_LAYER = "UserAssignment";
        private const string ALL_INSPECTORS_USERNAME = "AllWorkers";

        private const string PORTAL_USERNAME = "PORTAL_USERNAME";
        private const string WORK_ORDER_GLOBALID = "WORK_ORDER_GLOBALID";
        private const string WORKORDER_OBJECTID = "OBJECTID";
        private const string WORKORDER_NAME = "NAME";
        private const string DOWNLOADAREA_GLOBALID = "WORK_DOWNLOAD_AREA_GLOBALID";
        private const string WORK_DOWNLOAD_AREA = "WorkDownloadArea";
        private const string WORK_ORDER = "WorkOrder";

        private const string SKETCH_DB_NAME = "Sketch";
        private const string MAP_MARKUP_DB_NAME = "Map Markup";
        private const string WORK_DB_NAME = "Work Management";

        private bool _isBusy;
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    OnPropertyChanged("IsBusy");
                }
            }
        }

        private string _busyContent;

        public string BusyContent
        {
            get { return _busyContent; }
            set
            {
                if (_busyContent != value)
                {
                    _busyContent = value;
                    OnPropertyChanged("BusyContent");
                }
            }
        }
        
        private GeodatabaseAdminTool _selectedGeodatabaseAdminTool;
        public GeodatabaseAdminTool SelectedGeodatabaseAdminTool
        {
            get { return _selectedGeodatabaseAdminTool; }
            set
            {
                if (_selectedGeodatabaseAdminTool != value)
                {
                    _selectedGeodatabaseAdminTool = value;
                    OnPropertyChanged("SelectedGeodatabaseAdminTool");
                }
                // This reload runs on every assignment, even when the value is unchanged, so
                // setting the same tool again rebuilds the geodatabase list.
                PopulateGeodatabases();
            }
        }

        private ObservableCollection<GeodatabaseAdminTool> _geodatabaseAdminTools;
        public ObservableCollection<GeodatabaseAdminTool> GeodatabaseAdminTools
        {
            get { return _geodatabaseAdminTools; }
            set
            {
                if (_geodatabaseAdminTools != value)
                {
                    _geodatabaseAdminTools = value;
                    OnPropertyChanged("GeodatabaseAdminTools");
                }
            }
        }

        /// <summary>
        /// Starts as an empty collection so PopulateGeodatabases can always call Clear on it.
        /// </summary>
        private ObservableCollection<AdminGeodatabase> _geodatabases = new ObservableCollection<AdminGeodatabase>();
        public ObservableCollection<AdminGeodatabase> Geodatabases
        {
            get { return _geodatabases; }
            set
            {
                if (_geodatabases != value)
                {
                    _geodatabases = value;
                    OnPropertyChanged("Geodatabases");
                }
            }
        }

        private EFLocalGDBStallion _localGDBStallion = new EFLocalGDBStallion();

        private GeodatabaseAdminTool _selectedGeodatabase;

        public GeodatabaseAdminTool SelectedGeodatabase
        {
            get { return _selectedGeodatabase; }
            set
            {
                if (_selectedGeodatabase != value)
                {
                    _selectedGeodatabase = value;
                    OnPropertyChanged("SelectedGeodatabase");
                }
            }
        }
        
        /// <summary>
        /// Entries that have a ".delete" marker created in this session; a non-empty list is what
        /// makes CloseWindow ask for confirmation instead of just closing.
        /// </summary>
        private List<AdminGeodatabase> _deletedGeodatabases = new List<AdminGeodatabase>();

        public RelayCommand DeleteCommand { get; private set; }
        public RelayCommand UndoCommand { get; private set; }
        public RelayCommand CloseWindowCommand { get; private set; }
        
        /// <summary>
        /// Each command hands its binding parameter straight through; delete and undo expect an
        /// AdminGeodatabase and do nothing for anything else.
        /// </summary>
        void WireCommands()
        {
            DeleteCommand = new RelayCommand(param => DeleteGeodatabase(param))
            {
                IsEnabled = true
            };
            UndoCommand = new RelayCommand(param => UndoDelete(param))
            {
                IsEnabled = true
            };
            CloseWindowCommand = new RelayCommand(param => CloseWindow(param))
            {
                IsEnabled = true
            };
        }

        /// <summary>
        /// Tools are added in a fixed order, Map Markup first, then Work Management, and either can
        /// be absent.
        /// </summary>
        private void PopulateGeodatabaseAdminTool()
        {
            GeodatabaseAdminTools = new ObservableCollection<GeodatabaseAdminTool>();
            AddToListOfToolsToAdminister(ConfigManager.MapMarkupToolSettings, EFEnums.EFTools.MapMarkupTool, MAP_MARKUP_DB_NAME);
            AddToListOfToolsToAdminister(ConfigManager.WorkManagementToolSettings, EFEnums.EFTools.workManagementTool, WORK_DB_NAME);
        }

        private void AddToListOfToolsToAdminister(ConfigurationSettingsBase config, EFEnums.EFTools tool, string label)
        {
            // A tool with no settings or with Visible false is left out, so the list can be empty.
            if(config == null || !(config.Visible)) return;
            GeodatabaseAdminTools.Add(new GeodatabaseAdminTool() { ToolGeodatabaseCreatedBy = tool, Label = label});
        }

        /// <summary>
        /// Clearing comes first, so a null selection or a tool other than these two leaves the list
        /// empty; being async void, completion isn't awaited by the property setter that calls it.
        /// </summary>
        private async void PopulateGeodatabases()
        {
            Geodatabases.Clear();
            if (SelectedGeodatabaseAdminTool == null) return;
            switch (SelectedGeodatabaseAdminTool.ToolGeodatabaseCreatedBy)
            {
                case EFEnums.EFTools.MapMarkupTool:
                    PopulateMapMarkup();
                    break;
                case EFEnums.EFTools.workManagementTool:
                    await PopulateWorkManagement();
                    break;
            }
        }

        /// <summary>
        /// The path is the tool's data directory, run through the portal group subdirectory helper,
        /// joined with GdbName; if no file is there nothing is added.
        /// </summary>
        private void PopulateMapMarkup()
        {
            var outputdir = EFUtils.CreatePortalGroupSubdirectory(EFUtils.GetAppDirectory(ConfigManager.MapMarkupToolSettings.DataDirectory));
            var gdbName = ConfigManager.MapMarkupToolSettings.GdbName;
            var filepath = Path.Combine(outputdir, gdbName);
		    if(!File.Exists(filepath)) return;
            var gdb = new AdminGeodatabase
            {
                Name = MAP_MARKUP_DB_NAME,
                Status = GeodatabaseStatus.OK,
                Filepath = filepath
            };

            try
            {
                // File.Open with only a mode opens for read/write with no sharing, so any other
                // open handle makes it throw; the empty block just probes and releases the file,
                // and any exception marks the entry Locked.
                using (FileStream fs = File.Open(filepath, FileMode.Open))
                {
                }
            }
            catch (Exception)
            {
                gdb.Status = GeodatabaseStatus.Locked;
            }
            Geodatabases.Add(gdb);
        }

        /// <summary>
        /// Same lookup and lock probe as the Map Markup case, but the entry is flagged IsMaster,
        /// and every exception, including from the settings or directory calls, is shown and logged
        /// rather than propagated.
        /// </summary>
        private async Task PopulateWorkManagement()
        {
            try
            {
                var outputdir = EFUtils.CreatePortalGroupSubdirectory(EFUtils.GetAppDirectory(ConfigManager.WorkManagementToolSettings.DataDirectory));
                var gdbName = ConfigManager.WorkManagementToolSettings.GdbName;
                var filepath = Path.Combine(outputdir, gdbName);
                if (!File.Exists(filepath)) return;
                var gdb = new AdminGeodatabase
                {
                    Name = WORK_DB_NAME,
                    Status = GeodatabaseStatus.OK,
                    Filepath = filepath,
                    IsMaster = true
                };

                try
                {
                    using (FileStream fs = File.Open(filepath, FileMode.Open))
                    {
                    }
                }
                catch (Exception)
                {
                    gdb.Status = GeodatabaseStatus.Locked;
                }
                Geodatabases.Add(gdb);
            }
            catch(Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error populating Work Management geodatabase.", false);
            }
        }

        /// <summary>
        /// Returns silently when the parameter isn't an AdminGeodatabase or its file no longer
        /// exists. For the master entry every listed geodatabase is marked, iterating a ToList
        /// snapshot; otherwise only the given one is marked.
        /// </summary>
        public void DeleteGeodatabase(object parameter)
        {
            var dbToDelete = parameter as AdminGeodatabase;
            if (dbToDelete == null) return;
            try
            {
                if(!File.Exists(dbToDelete.Filepath)) return;
                if(dbToDelete.IsMaster)
                {
                    Geodatabases.ToList().ForEach(db => DeleteSingleDb(db));
                }
                else
                {
                    DeleteSingleDb(dbToDelete);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error deleting geodatabase.", false);
            }
        }

        private void DeleteSingleDb(AdminGeodatabase dbToDelete)
        {
            // File.Create makes or truncates the marker, e.g. "work.geodatabase" gets
            // "work.geodatabase.delete"; disposing at once releases the handle so the marker can
            // later be deleted.
            var file = File.Create(dbToDelete.Filepath + ".delete");
            file.Dispose();
            _deletedGeodatabases.Add(dbToDelete);
            dbToDelete.Status = GeodatabaseStatus.Delete;
        }

        /// <summary>
        /// Only the given entry is restored: after a master delete, other entries stay marked.
        /// Deleting a marker that doesn't exist doesn't throw, so undo on an unmarked entry just
        /// resets it to OK and reprobes the lock.
        /// </summary>
        public void UndoDelete(object parameter)
        {
            var dbToUndoDelete = parameter as AdminGeodatabase;
            if (dbToUndoDelete == null) return;
            try
            {
                var origFilepath = dbToUndoDelete.Filepath;
                File.Delete(origFilepath + ".delete");
                _deletedGeodatabases.Remove(dbToUndoDelete);
                dbToUndoDelete.Status = GeodatabaseStatus.OK;
                try
                {
                    using (FileStream fs = File.Open(origFilepath, FileMode.Open))
                    {
                    }
                }
                catch (Exception)
                {
                    dbToUndoDelete.Status = GeodatabaseStatus.Locked;
                }
                
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error undoing delete geodatabase.", false);
            }
        }

        /// <summary>
        /// On yes the application closes with the markers still on disk; on no each marker is
        /// deleted with failures ignored, the pending list is cleared and the list is rebuilt from
        /// disk. PopModalAsync isn't awaited.
        /// </summary>
        public async void CloseWindow(object parameter)
        {
            if (_deletedGeodatabases.Any())
            {
                bool selection = await EFMessenger.yesNoMsg("Are you sure you want to delete the geodatabases?  Answering yes will close the application", "Geodatabase Delete Confirmation");
                if (selection)
                {
                    EFUtils.CloseApplication();
                }
                else
                {
                    foreach (var db in _deletedGeodatabases)
                    {
                        var filepath = db.Filepath + ".delete";
                        try
                        {
                            File.Delete(filepath);
                        }
                        catch
                        {
                        }
                    }
                    _deletedGeodatabases.Clear();
                    PopulateGeodatabases();
                }
            }
            else
            {
                Application.Current.MainPage.Navigation.PopModalAsync();
            }
        }
    }
}
