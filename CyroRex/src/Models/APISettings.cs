/*
 * Holds the settings and data models for the map tools: tracing, URL schemes, circuit viewing,
 * data download, identify, work management, related-feature results and general app options. Most
 * of these are plain property bags. The System.Xml.Serialization attributes set the element and
 * attribute names XmlSerializer uses for them, and property initializers supply defaults when the
 * XML leaves an element out. Only a few classes hold logic.
 * DownloadToolSettings.GetDataDownloadPackages calls DataDownloadPackage.GetMMPKDataDownloadFiles
 * on every configured package and merges the results into one extra package placed ahead of the
 * configured ones. DownloadPackageSettings and EFHierarchicalResultItem raise change notifications
 * through NotifyBase for data binding. EFRelationship derives its key fields from a pair of
 * geodatabase tables and their relationship info.
 */
using CyroRex.Extensions;
using CyroRex.Models.Base;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyroRex.Models
{
    #region Tracing Tool Settings

    /// <summary>
    /// Tracing tool settings. Plain auto-properties such as TraceOptions or
    /// FeatureClassToLayerMappings stay null unless the configuration sets them, while
    /// TraceRelatedFeatures below is created on demand.
    /// </summary>
    public class TracingToolSettings : ConfigurationSettingsBase
    {
        public int MaxRecords { get; set; }
        public int Tolerance { get; set; }
        public List<TraceOption> TraceOptions { get; set; }
        public string ElectricZoneGdb { get; set; }
        public string GasZoneGdb { get; set; }
        public string DataDirectory { get; set; }
        public string ElectricZoneFeatureLayerName { get; set; }
        public string GasZoneFeatureLayerName { get; set; }
        public string FeatureIdColumnName { get; set; }
        public string CustomerFeatureClassList { get; set; }
        public bool DisplayZoneDataOnMap { get; set; }
        public bool ExcludeStartPoint { get; set; }
        public bool ZoomToTrace { get; set; }
        public string TraceBrushColor { get; set; }
        public int TraceBrushWidth { get; set; }
        public double ZoomFactor { get; set; }
        public bool SimulateLatency { get; set; }
        public int MillisecondsDelay { get; set; }
        public FeatureClassToLayerMappingSet FeatureClassToLayerMappings { get; set; }
        /// <summary>
        /// Defaults to true, so a configuration that omits this element still sorts alphabetically.
        /// </summary>
        public bool IsAlphabeticalSort { get; set; } = true;
        public string SqueezeClickIcon { get; set; }
        public string OpenValveClickIcon { get; set; }
        public string SqueezeHighlight { get; set; }
        public string OpenValveHighlight { get; set; }
        public string GasBoundingDeviceList { get; set; }
        /// <summary>
        /// This and the other backed booleans below start false and behave like auto-properties;
        /// the setters do no checks and raise no notifications.
        /// </summary>
        bool _AllowSubtypeSelection = false;
        public bool AllowSubtypeSelection
        {
            get
            {
                return _AllowSubtypeSelection;
            } 
            set
            {
                _AllowSubtypeSelection = value;
            }
        }
        bool _AllowResultExport = false;
        public bool AllowResultExport
        {
            get
            {
                return _AllowResultExport;
            }
            set
            {
                _AllowResultExport = value;
            }
        }
        bool _DeriveShortestPath = false;
        public bool DeriveShortestPath
        {
            get
            {
                return _DeriveShortestPath;
            }
            set
            {
                _DeriveShortestPath = value;
            }
        }

        bool _allowStopPoints = false;
        public bool AllowStopPoints
        {
            get
            {
                return _allowStopPoints;
            }
            set
            {
                _allowStopPoints = value;
            }
        }

        List<TraceRelatedFeatureSpec> _TraceRelatedFeatures;
        /// <summary>
        /// The getter creates an empty list on first read, so callers can add items without a null
        /// check. Assigning null only resets it, and the next read yields a new empty list.
        /// </summary>
        public List<TraceRelatedFeatureSpec> TraceRelatedFeatures {
            get
            {
                if(_TraceRelatedFeatures == null)
                {
                    _TraceRelatedFeatures = new List<TraceRelatedFeatureSpec>();
                }
                return _TraceRelatedFeatures;
            }
            set
            {
                _TraceRelatedFeatures = value;
            }
        }
    }

    #endregion

    /// <summary>
    /// Settings for handling URL scheme requests. ZoomScale falls back to 2000 when the
    /// configuration gives none.
    /// </summary>
    public class UrlSchemeSettings
    {

        public string HighlightColor { get; set; }

        public List<PinDropType> PinDropTypes { get; set; }

        public bool IsDebugUrlScheme { get; set; }

        public double ZoomScale { get; set; } = 2000;
    }

    public class BookmarkToolSettings
    {
        public bool Visible { get; set; }
    }

    #region Circuit Viewer

    /// <summary>
    /// One circuit record for the circuit viewer. It pairs name and ID strings with two color
    /// strings and the circuit's geometry.
    /// </summary>
    public class Circuit
    {
        /// <summary>
        /// Indicates the owning company of the new circuit created from the name in the CircuitName field of the circuit info record.
        /// </summary>
        public string OwnerName { get; set; }

        /// <summary>
        /// Indicates the name of the new circuit created from the name in the CircuitName field of the circuit info record.
        /// </summary>
        public string CircuitName { get; set; }

        /// <summary>
        /// Indicates the name of the Substation Name.
        /// </summary>
        public string SubstationName { get; set; }

        /// <summary>
        /// Indicates the name of the Circuit ID.
        /// </summary>
        public string CircuitID { get; set; }

        public string TypedInFeederID { get; set; }

        public string ColorHex { get; set; }
        public string ColorHexNoAlpha { get; set; }

        public Esri.ArcGISRuntime.Geometry.Geometry CircuitGeometry { get; set; }
    }

    public class CircuitViewerToolSettings : ConfigurationSettingsBase
    {
        public int MaxRecords { get; set; }
        /// <summary>
        /// Default color string kept when the configuration supplies no value.
        /// </summary>
        public string CircuitColorHexValue { get; set; } = "#80FF3366";
        public string FeederTable { get; set; }
        public string FeederColumn { get; set; }
        public string ConductorLayer { get; set; }
        public string ConductorFeederColumn { get; set; }
        public bool LikeSearch { get; set; }

        public string CircuitViewerGeodatabase { get; set; }
        public string DataDirectory { get; set; }

        /// <summary>
        /// Serialized as a SearchFields element that holds one SearchField element per entry.
        /// </summary>
        [XmlArrayAttribute, XmlArrayItem(ElementName = "SearchField")]
        public List<CircuitViewerSearchField> SearchFields { get; set; }
    }

    #endregion

    #region Data Download Tool Settings

    /// <summary>
    /// One file entry in a download package. For MMPK assets it is also built in code by
    /// DataDownloadPackage.GetMMPKDataDownloadFiles.
    /// </summary>
    public class DataDownloadFile
    {
        #region Private Member Variables

        bool _Incremental;

        #endregion

        #region Public Properties

        public string Label { get; set; }

        public string FileToDownload { get; set; }

        public string AppDirectory { get; set; }

        public string FileName { get; set; }

        public string MirrorDirectory { get; set; }

        public string StitchMasterFile { get; set; }

        public string PackageType { get; set; }

        public bool Incremental
        {
            get
            {
                return _Incremental;
            }
            set
            {
                _Incremental = value;
            }
        }

        /// <summary>
        /// True when MirrorDirectory holds at least one non-whitespace character. Null, "" and "
        /// " all give false.
        /// </summary>
        public bool IsFromMirrorDirectory
        {
            get
            {
                return !string.IsNullOrWhiteSpace(MirrorDirectory);
            }
        }

        #endregion
    }

    /// <summary>
    /// A named group of download files. It can also report the MMPK files its entries refer to
    /// through their StitchMasterFile.
    /// </summary>
    public class DataDownloadPackage
    {
        #region Public Properties

        public string PackageName { get; set; }

        public string PackageType { get; set; }

        public string FullExtent { get; set; }

        [XmlArrayAttribute, XmlArrayItem(ElementName = "DataDownloadFile")]
        public List<DataDownloadFile> DataDownloadFiles { get; set; }
        
        /// <summary>
        /// This allows data downloads over cellular/metered networks
        /// </summary>
        public bool AvailableOnCellular { get; set; } = true;

        /// <summary>
        /// Builds a fresh list with one synthetic entry per distinct StitchMasterFile ending in
        /// ".mmpk". Deduplication compares the full path string with case, so "a/Base.mmpk" listed
        /// twice yields one entry, but "a/Base.mmpk" and "b/Base.mmpk" yield two entries with the
        /// same FileName. The caller then removes those by FileName. Each entry gets Label and
        /// FileName "Base.mmpk", FileToDownload "Base.mmpk.zip" and AppDirectory "MMPK".
        /// </summary>
        public List<DataDownloadFile> GetMMPKDataDownloadFiles()
        {
            List<DataDownloadFile> mmpkDataDownloadFiles = new List<DataDownloadFile>();

            //filenames should all be unique
            HashSet<string> usedFilenames = new HashSet<string>();

            // With no DataDownloadFiles the set stays empty and an empty list is returned.
            if (DataDownloadFiles != null)
            {
                //get all of the default MMPK files
                foreach (var dataDownloadFile in DataDownloadFiles)
                {
                    // Only StitchMasterFile is tested; an entry whose own FileName ends in .mmpk
                    // is not picked up unless its StitchMasterFile does too.
                    if (IsMMPKFile(dataDownloadFile.StitchMasterFile))
                    {
                        usedFilenames.Add(dataDownloadFile.StitchMasterFile);
                    }
                }
            }

            //create a new DataDownloadFile for each unique MMPK file found
            foreach (string filename in usedFilenames)
            {
                // The new entry leaves MirrorDirectory, StitchMasterFile, PackageType and
                // Incremental at their defaults, so IsFromMirrorDirectory is false for it.
                DataDownloadFile dataDownloadFile = new DataDownloadFile();
                dataDownloadFile.AppDirectory = "MMPK";

                // Drops any directory part: "maps/Base.mmpk" becomes "Base.mmpk".
                string base_filename = System.IO.Path.GetFileName(filename);

                dataDownloadFile.Label = base_filename;
                dataDownloadFile.FileToDownload = string.Format("{0}.zip", base_filename);
                dataDownloadFile.FileName = base_filename;

                mmpkDataDownloadFiles.Add(dataDownloadFile);
            }

            return mmpkDataDownloadFiles;
        }

        /// <summary>
        /// Lowercases the name, splits it on '.', and compares the last piece with "mmpk".
        /// "Data.MMPK" gives true, "file.mmpk.bak" gives false, and a bare "mmpk" with no dot also
        /// gives true because the single piece matches. Null or empty input gives false.
        /// </summary>
        private bool IsMMPKFile(string fileName)
        {
            bool isMMPK = false;

            char[] delimitedBy = new char[] { '.' };
            if (!string.IsNullOrEmpty(fileName))
            {
                var splitted = fileName.ToLower().Split(delimitedBy);

                isMMPK = splitted[splitted.Length - 1].Equals("mmpk");
            }

            return isMMPK;
        }
        #endregion
    }

    /// <summary>
    /// A per-package user preference, matched to a package by PackageName.
    /// </summary>
    public class DataDownloadPackageSetting
    {
        #region Public Properties

        public string PackageName { get; set; }

        public bool AutomaticallyCheckForUpdates { get; set; }

        #endregion
    }

    /// <summary>
    /// The root element of the serialized document is named Settings, not the class name.
    /// </summary>
    [XmlRoot("Settings")]
    public class DataDownloadSettings
    {
        #region Public Properties

        /// <summary>
        /// A public field rather than a property. The wrapping element is named
        /// DataDownloadPackageSetting, and because no item name is given, each item element also
        /// takes its type name, DataDownloadPackageSetting.
        /// </summary>
        [XmlArrayAttribute("DataDownloadPackageSetting")]
        public List<DataDownloadPackageSetting> DataDownloadPackageSettings;

        #endregion
    }

    /// <summary>
    /// Progress of one file transfer. SizeDownloaded is derived from Size and Percentage rather
    /// than stored.
    /// </summary>
    public class DownloadFileStatus
    {
        #region Public Properties        

        public System.Uri Uri { get; set; }

        public string Filename { get; set; }

        public long Size { get; set; }

        /// <summary>
        /// Computes Size * Percentage / 100.0 and rounds it with Math.Round's default to-even rule.
        /// Size 1000 at 45 percent gives 450, and Size 1001 at 50 percent gives 500.5, which rounds
        /// to 500. The result is turned into a string and parsed back into a long, and any
        /// exception along the way yields 0.
        /// </summary>
        public long SizeDownloaded
        {
            get
            {
                try
                {
                    double dblTemp = System.Math.Round((Size * Percentage / 100.0));

                    return long.Parse(dblTemp.ToString());
                }
                catch { }
                return 0;
            }
        }

        /// <summary>
        /// No range check is applied; a value above 100 makes SizeDownloaded larger than Size.
        /// </summary>
        public int Percentage { get; set; }

        public System.DateTime NewModifiedDate { get; set; }

        #endregion
    }

    /// <summary>
    /// Bindable per-package download state for the UI. Every backed property raises
    /// OnPropertyChanged with its own name, and only when the new value differs from the stored
    /// one, so assigning the same value twice notifies once.
    /// </summary>
    public class DownloadPackageSettings : NotifyBase
    {
        #region Private Member Variables

        string _status;

        bool _checkForUpdates;

        bool _downloadEnabled;

        bool _deleteEnabled;

        int _downloadCount;

        string _downloadCountText;

        bool _downloadCountVisible;

        double _downloadProgress;

        string _packageDate;

        #endregion

        #region Public Properties

        public string PackageName { get; set; }

        public string PackageType { get; set; }

        public string FullExtent { get; set; }
        
        /// <summary>
        /// A plain auto-property; unlike the backed properties below, changing it raises no
        /// notification.
        /// </summary>
        public bool Downloading { get; set; }

        public List<DataDownloadFile> DataDownloadFiles { get; set; }

        /// <summary>
        /// This allows a download to be performed over cellular/metered networks
        /// </summary>
        public bool AvailableOnCellular { get; set; } = true;

        public string Status
        {
            get
            {
                return _status;
            }
            set
            {
                if (_status != value)
                {
                    _status = value;

                    OnPropertyChanged("Status");
                }
            }
        }

        public bool CheckForUpdates
        {
            get
            {
                return _checkForUpdates;
            }
            set
            {
                if (_checkForUpdates != value)
                {
                    _checkForUpdates = value;

                    OnPropertyChanged("CheckForUpdates");
                }
            }
        }

        public bool DownloadEnabled
        {
            get
            {
                return _downloadEnabled;
            }
            set
            {
                if (_downloadEnabled != value)
                {
                    _downloadEnabled = value;

                    OnPropertyChanged("DownloadEnabled");
                }
            }
        }

        public bool DeleteEnabled
        {
            get
            {
                return _deleteEnabled;
            }
            set
            {
                if (_deleteEnabled != value)
                {
                    _deleteEnabled = value;

                    OnPropertyChanged("DeleteEnabled");
                }
            }
        }

        /// <summary>
        /// Keeps DownloadCountText in step with the count. The text property's notification fires
        /// before the DownloadCount notification; setting 3 produces "3".
        /// </summary>
        public int DownloadCount
        {
            get
            {
                return _downloadCount;
            }
            set
            {
                if (_downloadCount != value)
                {
                    _downloadCount = value;
                    DownloadCountText = DownloadCount.ToString();
                    OnPropertyChanged("DownloadCount");

                }
            }
        }

        public string DownloadCountText
        {
            get
            {
                return _downloadCountText;
            }
            set
            {
                if (_downloadCountText != value)
                {
                    _downloadCountText = value;

                    OnPropertyChanged("DownloadCountText");
                }
            }
        }

        public bool DownloadCountVisible
        {
            get
            {
                return _downloadCountVisible;
            }
            set
            {
                if (_downloadCountVisible != value)
                {
                    _downloadCountVisible = value;

                    OnPropertyChanged("DownloadCountVisible");
                }
            }
        }

        public double DownloadProgress
        {
            get
            {
                return _downloadProgress;
            }
            set
            {
                if (_downloadProgress != value)
                {
                    _downloadProgress = value;

                    OnPropertyChanged("DownloadProgress");
                }
            }
        }

        public string PackageDate
        {
            get
            {
                return _packageDate;
            }
            set
            {
                if (_packageDate != value)
                {
                    _packageDate = value;

                    OnPropertyChanged("PackageDate");
                }
            }
        }

        #endregion

        /// <summary>
        /// Passes an empty string to the NotifyBase constructor.
        /// </summary>
        public DownloadPackageSettings() : base("")
        {
        }
    }

    /// <summary>
    /// Download tool settings. It also merges the configured packages with a derived MMPK package.
    /// </summary>
    public class DownloadToolSettings : ConfigurationSettingsBase
    {
        #region Public Properties

        /// <summary>
        /// Read-only, so XmlSerializer never fills it from the XML. The value comes from the base
        /// class's DecodeEnvironment each time it is read.
        /// </summary>
        public string DataDownloadUrl
        {
            get
            {
                return DecodeEnvironment("DataDownloadUrl");
            }
        }

        public bool Visible { get; set; }

        public bool AutomaticDownloads { get; set; }

        public int CheckForUpdatesIntervalSeconds { get; set; }

        public string DataDownloadSettingsFile { get; set; }

        public int DataDownloadParallelDownloads { get; set; }

        public string WildCard { get; set; }

        public bool AuthorizeRequest { get; set; }

        public string AuthenticationType { get; set; }

        public bool EncryptedCredentials { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public List<DataDownloadPackage> DataDownloadPackages { get; set; }

        /// <summary>
        /// Returns a new list with at most one derived package first, followed by the configured
        /// packages in their original order. For example, package A referring to "x/Base.mmpk" and
        /// package B referring to "y/Base.mmpk" and "y/Roads.mmpk" give a first package holding
        /// Base.mmpk (from A) and Roads.mmpk, then A and B. The configured package objects are
        /// added as they are, so they still hold their own file entries.
        /// </summary>
        public List<DataDownloadPackage> GetDataDownloadPackages()
        {
            var packages = new List<DataDownloadPackage>();
            //filenames should all be unique
            HashSet<string> usedFilenames = new HashSet<string>();
            List<DataDownloadFile> mmpkDataDownloadFiles = new List<DataDownloadFile>();

            //gather all MMPK assets to a "MMPK Data" package
            if (DataDownloadPackages != null)
            {
                foreach (DataDownloadPackage dataDownloadPackage in DataDownloadPackages)
                {
                    foreach (DataDownloadFile dataDownloadFile in dataDownloadPackage.GetMMPKDataDownloadFiles())
                    {
                        string filename = dataDownloadFile.FileName;

                        // The first package to produce a FileName keeps it; later duplicates are
                        // dropped. The comparison is case-sensitive.
                        if (!usedFilenames.Contains(filename))
                        {
                            usedFilenames.Add(filename);
                            mmpkDataDownloadFiles.Add(dataDownloadFile);
                        }
                    }
                }
            }

            //if there were any MMPK data assets create a package
            if (mmpkDataDownloadFiles.Count > 0)
            {
                var mmpkDataDownloadPackage = new DataDownloadPackage();
                // The derived package uses a fixed name and the type "Required". FullExtent stays
                // null and AvailableOnCellular keeps its default of true.
                mmpkDataDownloadPackage.PackageName = "MobileMapPackage Files";
                mmpkDataDownloadPackage.PackageType = "Required";
                mmpkDataDownloadPackage.DataDownloadFiles = new List<DataDownloadFile>();
                mmpkDataDownloadPackage.DataDownloadFiles.AddRange(mmpkDataDownloadFiles);

                packages.Add(mmpkDataDownloadPackage);
            }

            //add the remaining user configured packages
            if (DataDownloadPackages != null)
            {
                packages.AddRange(DataDownloadPackages);
            }

            return packages;
        }
        
        /// <summary>
        /// Field name used when no other is configured.
        /// </summary>
        public string UniqueIdentifierField { get; set; } = "GLOBALID";

        public bool StitchGeodatabase { get; set; } = true;

        #endregion
    }

    #endregion

    /// <summary>
    /// Describes one attachment. It carries both its own metadata and an optional ArcGIS Runtime
    /// Attachment object.
    /// </summary>
    public class EFAttachment
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public long Size { get; set; }

        public System.Uri Uri { get; set; }

        public string ContentType { get; set; }

        public bool Committed { get; set; }

        public Esri.ArcGISRuntime.Data.Attachment Attachment { get; set; }

        public bool HyperlinkAttachment { get; set; }
    }

    /// <summary>
    /// A node in a tree of feature results with bindable check state and children. It holds
    /// references to the graphic, the feature, its table and attribute dictionaries, and Dispose
    /// releases them.
    /// </summary>
    public class EFHierarchicalResultItem : NotifyBase, System.IDisposable
    {
        #region Private Member Variables
        bool _isChecked;
        /// <summary>
        /// Backing store for SubItems; may be null, which ItemTotalCount treats like an empty
        /// collection.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<EFHierarchicalResultItem> _subItems;
        bool isDisposed;
        #endregion

        #region Public Properties

        public int ObjectID { get; set; }

        public long ItemId { get; set; }

        public long ParentItemId { get; set; }

        public string ItemLabel { get; set; }

        public string ItemSublabel { get; set; }

        public string ItemIcon { get; set; }

        public string DisplayFieldName { get; set; }

        public string LayerName { get; set; }

        public long LayerID { get; set; }

        public Esri.ArcGISRuntime.UI.Graphic Feature { get; set; }

        public Esri.ArcGISRuntime.Data.GeodatabaseFeatureTable FeatureTable { get; set; }

        public Dictionary<string, object> OriginalAliasAttributes { get; set; }

        public Dictionary<string, object> OriginalAttributes { get; set; }

        public bool GoBackEnabled { get; set; } = true;   

        public EFHierarchicalResultItem SelectedItem { get; set; }

        public EFRelationship Relationship { get; set; }
        
        public bool IsSelectable { get; set; }


        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                if (_isChecked == value)
                    return;

                _isChecked = value;

                OnPropertyChanged("IsChecked");

            }
        }

        /// <summary>
        /// The setter compares references, so assigning the same collection again raises nothing.
        /// Items added to or removed from the collection are reported by the ObservableCollection
        /// itself, not by this property.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<EFHierarchicalResultItem> SubItems
        {
            get
            {
                return _subItems;
            }
            set
            {
                if (_subItems == value)
                    return;

                _subItems = value;
                OnPropertyChanged("SubItems");

            }
        }

        /// <summary>
        /// Counts only direct children and is computed on every read. Null or empty SubItems gives
        /// 1, and three children give 3.
        /// </summary>
        public int ItemTotalCount
        {
            get
            {
                if (SubItems == null || SubItems.Count == 0)
                {
                    return 1;
                }
                else
                {
                    return SubItems.Count;
                }
            }
        }

        public Esri.ArcGISRuntime.Data.Feature RealFeature { get; set; }

        #endregion

        /// <summary>
        /// Each item takes the current value of the shared UniqueIdCounter, which then increases by
        /// one. Relationship starts as an empty EFRelationship rather than null.
        /// </summary>
        public EFHierarchicalResultItem() : base("")
        {                        
            ItemId = CyroRex.Components.ApplicationManager.UniqueIdCounter++;

            Relationship = new EFRelationship();
        }

        /// <summary>
        /// A finalizer run passes false, so only the isDisposed flag changes and no referenced
        /// objects are touched.
        /// </summary>
        ~EFHierarchicalResultItem()
        {
            Dispose(false);
        }

        /// <summary>
        /// GC.SuppressFinalize is not called, so the finalizer still runs later. The isDisposed
        /// guard makes that later run a no-op.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Guarded by isDisposed, so repeated calls do nothing after the first. Only the disposing
        /// path clears references.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    {
                        if (RealFeature != null)
                        {
                          RealFeature = null;
                        }

                        // The collection is emptied but kept, so SubItems is not null after
                        // disposal and listeners see a Clear.
                        if (SubItems != null)
                        {
                            SubItems.DisposeObservableCollection();
                            SubItems.Clear();
                        }

                        if (Relationship != null)
                        {
                          Relationship = null;
                        }

                        // Disposes the selected item as well, so the same item must not still be
                        // in use elsewhere after this call.
                        if (SelectedItem != null)
                        {
                            SelectedItem.Dispose();
                            SelectedItem = null;
                        }
                        if(OriginalAttributes != null)
                        {
                            OriginalAttributes.DisposeEnumerables();
                            OriginalAttributes = null;
                        }

                        if(OriginalAliasAttributes != null)
                        {
                            OriginalAliasAttributes.DisposeEnumerables();
                            OriginalAliasAttributes = null;
                        }
                        if(FeatureTable != null)
                        {
                            FeatureTable = null;
                        }
                        if(Feature != null)
                        {
                            Feature = null;
                        }
                    }                    
                }
                isDisposed = true;
            }
        }
    }

    /// <summary>
    /// Describes one relationship between two tables: the class names, key fields, path labels and
    /// a cardinality string.
    /// </summary>
    public class EFRelationship
    {
        #region Public Properties

        public string GlobalId { get; set; }

        public string Name { get; set; }

        public string Cardinality { get; set; }

        public string OriginClass { get; set; }

        public string OriginPrimaryKey { get; set; }

        public string OriginForeignKey { get; set; }

        public string DestinationClass { get; set; }

        public string DestinationPrimaryKey { get; set; }

        public string DestinationForeignKey { get; set; }

        public string ForwardPathLabel { get; set; }

        public string BackwardPathLabel { get; set; }

        public bool IsSelectable { get; set; }

        /// <summary>
        /// The inverse of IsSelectable, for bindings that need the negated value.
        /// </summary>
        public bool IsNotSelectable { get { return !IsSelectable; } }

        #endregion

        /// <summary>
        /// Leaves every property null and IsSelectable false. EFHierarchicalResultItem's
        /// constructor uses it.
        /// </summary>
        public EFRelationship()
        {
        }

        /// <summary>
        /// Every call creates a new GlobalId, so two objects built from the same relationship info
        /// never share one. IsSelectable starts true.
        /// </summary>
        public EFRelationship(Esri.ArcGISRuntime.ArcGISServices.RelationshipInfo relInfo, Esri.ArcGISRuntime.Data.GeodatabaseFeatureTable origin, Esri.ArcGISRuntime.Data.GeodatabaseFeatureTable destination)
        {
            GlobalId = System.Guid.NewGuid().ToString();
            Name = relInfo.Name;
            IsSelectable = true;

            Esri.ArcGISRuntime.ArcGISServices.RelationshipInfo originRelInfo = null;
            Esri.ArcGISRuntime.ArcGISServices.RelationshipInfo destinationRelInfo = null;

            // Maps the runtime cardinality to the strings "M:M", "1:M" or "1:1". The later branch
            // checks for "M:M".
            if (relInfo.Cardinality == Esri.ArcGISRuntime.ArcGISServices.RelationshipCardinality.ManyToMany)
            {
                Cardinality = "M:M";
            }
            else if (relInfo.Cardinality == Esri.ArcGISRuntime.ArcGISServices.RelationshipCardinality.OneToMany)
            {
                Cardinality = "1:M";
            }
            else if (relInfo.Cardinality == Esri.ArcGISRuntime.ArcGISServices.RelationshipCardinality.OneToOne)
            {
                Cardinality = "1:1";
            }

            // The backward label names the origin table and the forward label names the
            // destination table.
            BackwardPathLabel = origin.DisplayName;
            ForwardPathLabel = destination.DisplayName;

            OriginClass = origin.TableName;
            DestinationClass = destination.TableName;

            {
                // The role of relInfo tells which side it belongs to. The other side's info is
                // found by matching Id in the other table's RelationshipInfos. If several entries
                // match, the last one wins.
                if (relInfo.Role == Esri.ArcGISRuntime.ArcGISServices.RelationshipRole.Origin)
                {
                    originRelInfo = relInfo;

                    foreach (var r in destination.LayerInfo.RelationshipInfos)
                    {
                        if (r.Id == relInfo.Id)
                        {
                            destinationRelInfo = r;
                        }
                    }

                }
                else
                {
                    destinationRelInfo = relInfo;

                    foreach (var r in origin.LayerInfo.RelationshipInfos)
                    {
                        if (r.Id == relInfo.Id)
                        {
                            originRelInfo = r;
                        }
                    }
                }
            }

            // For many-to-many, each side's primary and foreign keys are both set to that side's
            // KeyField. Otherwise the origin primary key comes from the origin side and the origin
            // foreign key from the destination side, and both destination keys stay null.
            if (Cardinality.Equals("M:M"))
            {
                OriginPrimaryKey = originRelInfo.KeyField;
                OriginForeignKey = originRelInfo.KeyField;

                DestinationPrimaryKey = destinationRelInfo.KeyField;
                DestinationForeignKey = destinationRelInfo.KeyField;
            }
            else
            {
                OriginPrimaryKey = originRelInfo.KeyField;
                OriginForeignKey = destinationRelInfo.KeyField;
            }
        }
    }

    /// <summary>
    /// A field name and value pair; the value is untyped.
    /// </summary>
    public class FeatureAttribute
    {
        #region Public Properties

        public string FieldName { get; set; }

        public object FieldValue { get; set; }

        #endregion
    }

    #region General App Settings

    /// <summary>
    /// App-wide settings. HelpUrl, like DataDownloadUrl, is read through DecodeEnvironment and is
    /// never set from the XML.
    /// </summary>
    public class GeneralAppSettings : ConfigurationSettingsBase
    {
        #region Public Properties

        public string HelpUrl
        {
            get
            {
                return DecodeEnvironment("HelpUrl");
            }
        }

        /// <summary>
        /// Backing store for AutoSync; null until a value is assigned.
        /// </summary>
        AutoSync _autoSync;

        [XmlArrayAttribute, XmlArrayItem(ElementName = "ServerTimeZoneId")]
        public List<string> ServerTimeZoneIds { get; set; }

        /// <summary>
        /// Starts as the Id of the local zone; the Id is also used when the value is set to null
        /// or empty.
        /// </summary>
        string _ServerTimeZoneId = System.TimeZoneInfo.Local.Id;

        public string ServerTimeZoneId
        {
            get
            {
                var timeZoneId = _ServerTimeZoneId;

                if (string.IsNullOrEmpty(timeZoneId))
                {
                    timeZoneId = System.TimeZoneInfo.Local.Id;
                }

                return timeZoneId;
            }
            set
            {
                _ServerTimeZoneId = value;
            }
        }

        public string Theme { get; set; }

        public string FullExtent { get; set; }

        /// <summary>
        /// A default of 10 applies when the configuration omits it.
        /// </summary>
        public double ZoomToEnvelopeBufferPercent { get; set; } = 10;

        public double CustomMaxScale { get; set; }

        public string MapServiceIcon { get; set; }

        public string FeatureClassIcon { get; set; }

        public string FeatureIcon { get; set; }

        public string RelationshipsIcon { get; set; }

        public string PointLocationIcon { get; set; }

        public int DynamicRenderingScale { get; set; }

        public List<AppDirectory> ApplicationDirectories { get; set; }

        public List<HyperlinkFeatureClassMapping> HyperlinkFeatureClassMappings { get; set; }

        public List<Hyperlink> Hyperlinks { get; set; }

        public bool EnableMapRotation { get; set; }

        public bool DisableChangePortalButton { get; set; }

        public bool DisableLogOutButton { get; set; }

        public bool HideLogOutButton { get; set; }

        public bool GPSUserControlDisabled { get; set; }

        public bool UseGenericAttachments { get; set; }

        public bool ShowWorkManagementUploadButton { get; set; }

        public bool ShowMemoryDebugButton { get; set; }

        /// <summary>
        /// Starts as an empty list, so an object with no configured entries reads as empty rather
        /// than null. CustomOrderTables below works the same way.
        /// </summary>
        [XmlArrayAttribute, XmlArrayItem(ElementName = "CustomOrderLayer")]
        public List<CustomOrderLayer> CustomOrderLayers { get; set; } = new List<CustomOrderLayer>();

        [XmlArrayAttribute, XmlArrayItem(ElementName = "CustomOrderTable")]
        public List<CustomOrderTable> CustomOrderTables { get; set; } = new List<CustomOrderTable>();

        /// <summary>
        /// When nothing has been assigned, each read returns a new AutoSync that is not stored, so
        /// changes made to that object are not kept. Assigning a value makes later reads return
        /// that same instance.
        /// </summary>
        public AutoSync AutoSync
        {
            get
            {
                AutoSync autoSync = null;

                if(_autoSync == null)
                {
                    autoSync = new AutoSync();
                }
                else
                {
                    autoSync = _autoSync;
                }

                return autoSync;
            }
            set
            {
                _autoSync = value;
            }
        }

        /// <summary>
        /// Starts true, so the check stays on unless the configuration turns it off.
        /// </summary>
        bool _doCheckAssignmentsAgainstDownloadAreas = true;
        public bool DoCheckAssignmentsAgainstDownloadAreas
        {
            get
            {
                return _doCheckAssignmentsAgainstDownloadAreas;
            }
            set
            {
                _doCheckAssignmentsAgainstDownloadAreas = value;
            }
        }

        public string CharactersAllowed { get; set; } = "A-Za-z0-9.&,%$#@!: ;()*";

        /// <summary>
        /// Defaults to "Imperial" when the configuration omits it.
        /// </summary>
        public string MeasurementUnits { get; set; } = "Imperial";

        #endregion
    }

    #endregion

    /// <summary>
    /// One configured search. Layers is serialized as a Layers element with one Layer element per
    /// name.
    /// </summary>
    public class GenericAssetSearch
    {
        public string Label { get; set; }

        public bool ExactInitialSearch { get; set; }

        public bool ForceUppercaseInitialSearch { get; set; }

        [XmlArrayAttribute, XmlArrayItem(ElementName = "Layer")]
        public List<string> Layers { get; set; }

        public string GenericSearchFields { get; set; }
    }

    #region Geodatabase Mapping Import Export

    /// <summary>
    /// Both values are written as XML attributes on the mapping element, not as child elements.
    /// </summary>
    public class GeodatabaseColumnMapping
    {
        [XmlAttribute("ColumnName")]
        public string ColumnName { get; set; }
        [XmlAttribute("ActualColumnName")]
        public string ActualColumnName { get; set; }
    }

    /// <summary>
    /// The tables are a public field wrapped in a GeodatabaseTables element with GeodatabaseTable
    /// items, and Type is an attribute on the mapping element.
    /// </summary>
    public class GeodatabaseMapping
    {
        [XmlArrayAttribute, XmlArrayItem(ElementName = "GeodatabaseTable")]
        public List<GeodatabaseTable> GeodatabaseTables;

        [XmlAttribute("Type")]
        public string Type { get; set; }
    }

    /// <summary>
    /// Column mappings are wrapped in a GeodatabaseColumnMappings element with
    /// GeodatabaseColumnMapping items, and Name is an attribute.
    /// </summary>
    public class GeodatabaseTable
    {
        [XmlArrayAttribute, XmlArrayItem(ElementName = "GeodatabaseColumnMapping")]
        public List<GeodatabaseColumnMapping> GeodatabaseColumnMappings;

        [XmlAttribute("Name")]
        public string Name { get; set; }
    }


    #endregion


    #region Identify Tool Settings

    /// <summary>
    /// One layer the identify tool can query, with its parent and service names and a definition
    /// expression.
    /// </summary>
    public class IdentifiableLayer
    {
        public string ParentLayerName { get; set; }

        public string IdentifiableLayerName { get; set; }

        public bool InitialLayerVisibility { get; set; }

        public string ServiceLayerName { get; set; }

        public string DefinitionExpression { get; set; }
    }

    /// <summary>
    /// Identify tool settings. Unlike the tracing and download settings, this class does not derive
    /// from ConfigurationSettingsBase.
    /// </summary>
    public class IdentifyToolSettings
    {
        #region Public Properties

        public bool Visible { get; set; }

        public int Tolerance { get; set; }

        public int MaxRecords { get; set; }

        public int ReverseGeocodeTolerance { get; set; }

        public bool IsStayHighlighted { get; set; }

        public string LocalGdbDir { get; set; }

        public string LocalGdbName { get; set; }
        
        /// <summary>
        /// Serialized as an ExclusionFields element with one Field element per name.
        /// </summary>
        [XmlArrayAttribute, XmlArrayItem(ElementName = "Field")]
        public List<string> ExclusionFields { get; set; }

        [XmlArrayAttribute, XmlArrayItem(ElementName = "Layer")]
        public List<string> IdentifyLayers { get; set; }

        /// <summary>
        /// IsAlphabeticalSort and IncludeParentGrouping both default to true when the configuration
        /// omits them.
        /// </summary>
        public bool IsAlphabeticalSort { get; set; } = true;

        public bool IncludeParentGrouping { get; set; } = true;

        public bool IdentifyDynamicLayers { get; set; }

        #endregion
    }

    #endregion


    #region Work Management

    /// <summary>
    /// Layout and formatting for one extra field shown in work management views. Every value is a
    /// plain string, int or bool with no validation.
    /// </summary>
    public class WorkAdditionalField
    {
        #region Public Properties

        public string LayerName { get; set; }

        public string FieldName { get; set; }

        public string Label { get; set; }

        public int LabelWidth { get; set; }

        public string Datatype { get; set; }

        public string ValueType { get; set; }

        public int ValueWidth { get; set; }

        public string Formatting { get; set; }

        public bool IsEnabled { get; set; }

        public string LabelTextAlignment { get; set; }

        public string ValueHorizontalAlignment { get; set; }

        #endregion
    }

    public class WorkflowCategoryMapping
    {
        #region Public Properties

        public string Category { get; set; }

        public string FieldName { get; set; }

        #endregion
    }

    /// <summary>
    /// Maps categories to field names for one layer and work order type.
    /// </summary>
    public class WorkflowCategorySet
    {
        #region Public Fields

        /// <summary>
        /// A public field that starts as an empty list; each entry is serialized as a
        /// CategoryMapping element.
        /// </summary>
        [XmlArrayAttribute, XmlArrayItem(ElementName = "CategoryMapping")]
        public List<WorkflowCategoryMapping> WorkflowCategoryMappings = new List<WorkflowCategoryMapping>();

        #endregion

        #region Public Properties

        public string LayerName { get; set; }

        public System.Guid WorkOrderTypeGlobalId { get; set; }

        #endregion
    }

    /// <summary>
    /// Names a customer data layer and its label for one work order type.
    /// </summary>
    public class WorkCustomerDataSet
    {
        public string LayerName { get; set; }

        public string Label { get; set; }

        public System.Guid WorkOrderTypeGlobalId { get; set; }
    }

    #endregion
}
