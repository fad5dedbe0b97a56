/*
 * Drives an asset search panel over the map. Configured searches are grouped by an Electric or Gas
 * schema. Each search fills one shared StackLayout with label, entry and picker controls, and the
 * search command reads those controls back into an SQL-style where clause that is run against
 * geodatabase feature tables. Results are grouped under one parent item per operational layer
 * label and decoded through a shared in-memory lookup cache; the selected result drives map
 * highlighting, the attribute list, hyperlinks and routing. Picker lists cascade, so a parent
 * picker's chosen code filters its child's lookup query, and tool activation hooks map taps and
 * builds the schema tabs.
 */
using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Extensions;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Utils;
using CyroRex.Views;
using Esri.ArcGISRuntime.ArcGISServices;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CyroRex.ViewModels
{
    /// <summary>
    /// View model for the asset search tool; its shared state is the form container, the lookup
    /// cache, the highlight overlay and the result tree, and most handlers read several of these
    /// together.
    /// </summary>
    public class AssetSearchToolViewModel : ViewModelBase
    {
        #region Types

        /// <summary>
        /// Schemas a configured search can belong to. The member names are the matching keys,
        /// compared ignoring case with each configured search's Schema text.
        /// </summary>
        private enum SearchSchema
        {
            Electric,
            Gas
        }
        #endregion
        #region fields

        private List<RelationshipItem> m_Relationships = new List<RelationshipItem>();
        /// <summary>
        /// Set by ShowResultLocation from the result's label, falling back to the current search's
        /// label when the result has none.
        /// </summary>
        private string m_GraphicTitle;
        /// <summary>
        /// Highlight overlay, assigned on config load. ShowResultLocation replaces its contents
        /// with one graphic for the selected result, and ClearGraphics empties it, tolerating null
        /// through the null-conditional operator.
        /// </summary>
        private GraphicsOverlay m_GraphicsOverlay;
        /// <summary>
        /// Holds the overlay reference across FlashAllAssets' three-second timer, which writes it
        /// back into m_GraphicsOverlay when it fires.
        /// </summary>
        private GraphicsOverlay m_tempGraphicsOverlay;
        /// <summary>
        /// The single container reused by every search form. Each input control's StyleId holds its
        /// field name, which is how GenerateQueryString, FindBindablePicker, AssetSearchClear and
        /// EnableSearchButton find fields again. It is cleared and refilled whenever the current
        /// search changes.
        /// </summary>
        private StackLayout m_SearchContentsSL = new StackLayout();
        /// <summary>
        /// Logger used to warn when a search result's display field was removed by the exclusion
        /// list.
        /// </summary>
        private static INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog("C:\\Users\\devuser.DEVBOX-VM\\source\\repos\\work\\BrameNex_Mobile\\EFCloud\\EFCloud.Shared\\ViewModels\\AssetSearchToolViewModel.cs");
        /// <summary>
        /// Lookup cache shared by every picker and by result decoding, keyed by LayerName plus
        /// FieldName. Items are only ever appended, never removed, so one layer/field pair can
        /// gather repeated entries, and each lookup takes the first match.
        /// </summary>
        private ObservableCollection<LookupItem> m_InMemoryLookupList = new ObservableCollection<LookupItem>();
        /// <summary>
        /// Hyperlinks for the selected result. SetHyperlink refreshes the list and the Hyperlink
        /// command reads it.
        /// </summary>
        private List<Hyperlink> m_Hyperlinks = new List<Hyperlink>();
        /// <summary>
        /// Set by UnsetTool once a tab has been shown, so later SetTool calls skip rebuilding the
        /// tabs and reselecting a search.
        /// </summary>
        private bool tabsAlreadySet;
        /// <summary>
        /// Electric starts as the active tab colour and Gas as the inactive one; each tab tap swaps
        /// the pair.
        /// </summary>
        private Color _electricTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.ActiveTabColor);
        public Color ElectricTabColor
        {
            get { return _electricTabColor; }
            set
            {
                if (_electricTabColor != value)
                {
                    _electricTabColor = value;
                    OnPropertyChanged("ElectricTabColor");
                }
            }
        }

        private Color _gasTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.InActiveTabColor);
        public Color GasTabColor
        {
            get { return _gasTabColor; }
            set
            {
                if (_gasTabColor != value)
                {
                    _gasTabColor = value;
                    OnPropertyChanged("GasTabColor");
                }
            }
        }

        private bool _electricTabVisible;
        public bool ElectricTabVisible
        {
            get { return _electricTabVisible; }
            set
            {
                if (_electricTabVisible != value)
                {
                    _electricTabVisible = value;
                    OnPropertyChanged("ElectricTabVisible");
                }
            }
        }

        private bool _gasTabVisible;
        public bool GasTabVisible
        {
            get { return _gasTabVisible; }
            set
            {
                if (_gasTabVisible != value)
                {
                    _gasTabVisible = value;
                    OnPropertyChanged("GasTabVisible");
                }
            }
        }

        private bool _searchEnabled = true;
        public bool SearchEnabled
        {
            get { return _searchEnabled; }
            set
            {
                if (_searchEnabled != value)
                {
                    _searchEnabled = value;
                    OnPropertyChanged("SearchEnabled");
                }
            }
        }

        /// <summary>
        /// Searches of the selected schema, rebuilt by PopulateAssetSearchList.
        /// </summary>
        private ObservableCollection<AssetSearch> _assetSearches;
        public ObservableCollection<AssetSearch> AssetSearches
        {
            get { return _assetSearches; }
            set
            {
                if (_assetSearches != value)
                {
                    _assetSearches = value;
                    OnPropertyChanged("AssetSearches");
                }
            }
        }

        /// <summary>
        /// The search whose form is shown. Setting it rebuilds the form.
        /// </summary>
        private AssetSearch _currentAssetSearch;
        public AssetSearch CurrentAssetSearch
        {
            get { return _currentAssetSearch; }
            set
            {
                if (_currentAssetSearch != value)
                {
                    _currentAssetSearch = value;
                    OnPropertyChanged("CurrentAssetSearch");
                    // A search with a blank Layer is a generic search, with one free-text box
                    // matched against several layers; otherwise each configured field gets its own
                    // control. The new value is read at once, so it must be non-null.
                    if (string.IsNullOrWhiteSpace(CurrentAssetSearch.Layer))
                        CreateGenericUI();
                    else
                        CreateSearchUI();
                }
            }
        }

        /// <summary>
        /// Template the view binds to. Each time content is created from it, the factory returns
        /// the same shared StackLayout.
        /// </summary>
        private DataTemplate _searchUI;
        public DataTemplate SearchUI
        {
            get { return _searchUI; }
            set
            {
                if (_searchUI != value)
                {
                    _searchUI = value;
                    OnPropertyChanged("SearchUI");
                }
            }
        }

        /// <summary>
        /// Root of the result tree: one parent item per operational layer label, with the feature
        /// items as its SubItems.
        /// </summary>
        private ObservableCollection<EFHierarchicalResultItem> _searchResultItems = new ObservableCollection<EFHierarchicalResultItem>();
        public ObservableCollection<EFHierarchicalResultItem> SearchResultItems
        {
            get { return _searchResultItems; }
            set
            {
                if (_searchResultItems != value)
                {
                    _searchResultItems = value;
                    OnPropertyChanged("SearchResultItems");
                }
            }
        }

        /// <summary>
        /// The selected result. Setting it is the single path that updates the highlight, the
        /// attribute rows and the command states.
        /// </summary>
        private EFHierarchicalResultItem _selectedSearchResultItem = null;
        public EFHierarchicalResultItem SelectedSearchResultItem
        {
            get { return _selectedSearchResultItem; }
            set
            {
                try
                {
                    if (_selectedSearchResultItem != value)
                    {
                        _selectedSearchResultItem = value;
                        OnPropertyChanged("SelectedSearchResultItem");
                    }
                    // All three commands are turned off first, so a null or attribute-less
                    // selection leaves them off. A usable feature turns route and flash back on,
                    // and SetHyperlink decides the hyperlink command.
                    HyperlinkCommand.IsEnabled = false;
                    RouteAssetCommand.IsEnabled = false;
                    FlashAllAssetCommand.IsEnabled = false;
                    if (value != null && (value.Feature != null && value.Feature.Attributes.Count > 0))
                    {
                        // The old highlight is removed before the new one is drawn, and the
                        // attribute rows are built before the hyperlinks are looked up for the
                        // same item.
                        ClearGraphics();
                        ShowResultLocation(SelectedSearchResultItem);
                        PopulateFeatureAttributes(SelectedSearchResultItem);
                        RouteAssetCommand.IsEnabled = true;
                        FlashAllAssetCommand.IsEnabled = true;
                        SetHyperlink();

                    }


                }
                catch (Exception ex)
                {
                    EFMessenger.ShowAndLogExceptions(ex, "Error in setting SelectedSearchResultItem in Asset Search.");
                }
            }
        }
        /// <summary>
        /// The level of the result tree currently on screen. Replacing the collection recomputes
        /// TotalItemCount; adding to the same collection later does not update the count.
        /// </summary>
        private ObservableCollection<EFHierarchicalResultItem> _currentBindableSearchResultItem = new ObservableCollection<EFHierarchicalResultItem>();
        public ObservableCollection<EFHierarchicalResultItem> CurrentBindableSearchResultItem
        {
            get
            {
                return _currentBindableSearchResultItem;
            }
            set
            {
                if (_currentBindableSearchResultItem == value)
                    return;
                _currentBindableSearchResultItem = value;
                OnPropertyChanged("CurrentBindableSearchResultItem");
                TotalItemCount = GetTotalItemCount();
            }
        }
        private int _totalItemCount = 0;
        public int TotalItemCount
        {
            get { return _totalItemCount; }
            set
            {
                if (_totalItemCount == value)
                    return;
                _totalItemCount = value;
                OnPropertyChanged("TotalItemCount");
            }
        }

        /// <summary>
        /// Sums each shown item's ItemTotalCount. For example, two items reporting 3 and 4 give 7,
        /// and an empty level gives 0.
        /// </summary>
        private int GetTotalItemCount()
        {
            int ic = 0;
            foreach (EFHierarchicalResultItem efhri in CurrentBindableSearchResultItem)
            {
                ic += efhri.ItemTotalCount;
            }
            return ic;

        }

        /// <summary>
        /// Display rows for the selected result. PopulateFeatureAttributes rebuilds them, and the
        /// details modal receives this same collection.
        /// </summary>
        private ObservableCollection<object> _featureAttributes = new ObservableCollection<object>();
        public ObservableCollection<object> FeatureAttributes
        {
            get { return _featureAttributes; }
            set
            {
                if (_featureAttributes != value)
                {
                    _featureAttributes = value;
                    OnPropertyChanged("FeatureAttributes");
                }
            }
        }
        private int _assetCount = 0;
        public int AssetCount
        {
            get { return _assetCount; }
            set
            {
                if (_assetCount != value)
                {
                    // Any change to the count, including a reset to 0 from a nonzero value, also
                    // sets ShowAssetList to true.
                    ShowAssetList = true;
                    _assetCount = value;
                    OnPropertyChanged("AssetCount");
                }
            }
        }
        /// <summary>
        /// Switches between the result list and the search form. ViewSearchUI sets it to false, and
        /// a search that finds results sets it to true.
        /// </summary>
        private bool _showAssetList = false;
        public bool ShowAssetList
        {
            get { return _showAssetList; }
            set
            {
                if (_showAssetList != value)
                {
                    _showAssetList = value;
                    OnPropertyChanged("ShowAssetList");
                }
            }
        }
        #endregion

        #region constructor
        /// <summary>
        /// Registers this instance on ApplicationManager as the asset search tool, then creates the
        /// commands.
        /// </summary>
        public AssetSearchToolViewModel() : base("")
        {
            ApplicationManager.AssetSearchTool = this;
            WireCommands();
        }
        #endregion


        /// <summary>
        /// Commands bound by the view. Their IsEnabled flags are switched by the selection setter,
        /// EnableSearchButton and FlashAllAssets.
        /// </summary>
        public RelayCommand ElectricTabTappedCommand { get; private set; }
        public RelayCommand GasTabTappedCommand { get; private set; }
        public RelayCommand AssetSearchCommand { get; private set; }
        public RelayCommand AssetSearchClearCommand { get; private set; }
        public RelayCommand RouteAssetCommand { get; private set; }
        public RelayCommand ViewSearchUICommand { get; private set; }
        public RelayCommand ShowChildrenCommand { get; private set; }
        public RelayCommand BackToParentCommand { get; private set; }
        public RelayCommand ItemTappedCommand { get; private set; }
        public RelayCommand HyperlinkCommand { get; private set; }
        public RelayCommand OpenAssetSearchDetailsModalCommand { get; private set; }
        public RelayCommand FlashAllAssetCommand { get; private set; }

        #region command methods
        /// <summary>
        /// Search, route, hyperlink and flash start disabled because they need form input or a
        /// selected result. EnableSearchButton and the SelectedSearchResultItem setter turn them
        /// on.
        /// </summary>
        private void WireCommands()
        {
            ElectricTabTappedCommand = new RelayCommand(new Action<object>(ElectricTabTapped)) { IsEnabled = true };
            GasTabTappedCommand = new RelayCommand(new Action<object>(GasTabTapped)) { IsEnabled = true };
            AssetSearchCommand = new RelayCommand(new Action<object>(AssetSearch)) { IsEnabled = false };
            RouteAssetCommand = new RelayCommand(new Action<object>(RouteToAsset)) { IsEnabled = false };
            ViewSearchUICommand = new RelayCommand(new Action<object>(ViewSearchUI)) { IsEnabled = true };
            AssetSearchClearCommand = new RelayCommand(new Action<object>(AssetSearchClear)) { IsEnabled = true }; ;
            ShowChildrenCommand = new RelayCommand(new Action<object>(ShowChildren)) { IsEnabled = true };
            BackToParentCommand = new RelayCommand(new Action<object>(BackToParent)) { IsEnabled = true };
            ItemTappedCommand = new RelayCommand(new Action<object>(ItemTapped)) { IsEnabled = true };
            HyperlinkCommand = new RelayCommand(new Action<object>(Hyperlink)) { IsEnabled = false };
            OpenAssetSearchDetailsModalCommand = new RelayCommand(new Action<object>(OpenAssetSearchDetailsModal)) { IsEnabled = true };
            FlashAllAssetCommand = new RelayCommand(new Action<object>(FlashAllAssets)) { IsEnabled = false };
        }

        /// <summary>
        /// Marks Electric active and Gas inactive, then loads the Electric searches. Loading them
        /// selects the first search, which builds its form.
        /// </summary>
        private void ElectricTabTapped(object parameter)
        {
            try
            {
                ElectricTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.ActiveTabColor);
                GasTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.InActiveTabColor);
                PopulateAssetSearchList(SearchSchema.Electric);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error selecting the Electric Tab in Asset Search.");
            }
        }

        /// <summary>
        /// Mirror of ElectricTabTapped for the Gas schema.
        /// </summary>
        private void GasTabTapped(object parameter)
        {
            try
            {
                GasTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.ActiveTabColor);
                ElectricTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.InActiveTabColor);
                PopulateAssetSearchList(SearchSchema.Gas);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error in selecting the Gas Tab in Asset Search.");
            }
        }

        /// <summary>
        /// Filters the configured searches by schema text, ignoring case; for example, a Schema of
        /// "electric" matches Electric. A replaced AssetSearches collection is always a new
        /// instance, so the view is notified each time.
        /// </summary>
        private void PopulateAssetSearchList(SearchSchema searchSchema)
        {
            switch (searchSchema)
            {
                case SearchSchema.Electric:
                    AssetSearches = new ObservableCollection<AssetSearch>(
                            ConfigManager.AssetSearchToolSettings.AssetSearches
                            .Where(f => f.Schema.ToUpper() == SearchSchema.Electric.ToString().ToUpper()));
                    break;
                case SearchSchema.Gas:
                    AssetSearches = new ObservableCollection<AssetSearch>(
                            ConfigManager.AssetSearchToolSettings.AssetSearches
                            .Where(f => f.Schema.ToUpper() == SearchSchema.Gas.ToString().ToUpper()));
                    break;

            }
            // Assigning index 0 runs the CurrentAssetSearch setter, which builds the form. When no
            // search matches, the previous current search and its form are kept.
            if (AssetSearches.Count > 0)
                CurrentAssetSearch = AssetSearches[0];
        }

        /// <summary>
        /// Builds the field form on the main thread. The controls are created inside the
        /// DataTemplate factory, which runs whenever the view creates content from SearchUI, so the
        /// label/control pairs reflect CurrentAssetSearch at that moment.
        /// </summary>
        private void CreateSearchUI()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Pickers whose default value was found in their list. Their child pickers are
                // loaded in the finally block, after every control exists, because a child picker
                // must be in the container before FindBindablePicker can reach it.
                List<BindablePicker> defaultValueList = new List<BindablePicker>();
                try
                {
                    // Clearing the shared container first drops the previous search's controls, so
                    // StyleId lookups see only the current fields.
                    m_SearchContentsSL.Children.Clear();
                    SearchUI = new DataTemplate((Func<object>)(() =>
                    {
                        try
                        {
                            m_SearchContentsSL.Orientation = StackOrientation.Horizontal;
                            m_SearchContentsSL.Padding = 10;
                            // Each field adds a label followed by its input control, so the
                            // container alternates label and input in configured field order.
                            foreach (AssetSearchField assetField in CurrentAssetSearch.AssetSearchFields)
                            {
                                Label lbl = new Label();
                                lbl.HorizontalOptions = LayoutOptions.StartAndExpand;
                                lbl.Text = assetField.Label + ":";
                                m_SearchContentsSL.Children.Add(lbl);

                                // UIElement is matched ignoring case. A value other than TEXT or
                                // LIST still adds a label, but no input control.
                                switch (assetField.UIElement.ToUpper())
                                {
                                    case "TEXT":
                                        Entry ent = new Entry();
                                        ent.HorizontalOptions = LayoutOptions.FillAndExpand;
                                        ent.StyleId = assetField.Name;
                                        // TextChanged is hooked before the default text is set, so
                                        // a default value already counts toward enabling the
                                        // search button.
                                        ent.TextChanged += Entry_TextChanged;
                                        m_SearchContentsSL.Children.Add(ent);
                                        if (!string.IsNullOrEmpty(assetField.DefaultFieldValue))
                                            ent.Text = assetField.DefaultFieldValue;
                                        break;
                                    // A picker's items come from the first source that applies: a
                                    // query on DomainLookupLayer, the in-memory cache, the field's
                                    // configured values, the layer's coded-value domain, or its
                                    // feature types.
                                    case "LIST":
                                        BindablePicker bp = new BindablePicker();
                                        bp.StyleId = assetField.Name;
                                        bp.DisplayMemberPath = "Description";
                                        // A picker with a parent field starts disabled; it is
                                        // filled only when the parent picker gets a real
                                        // selection.
                                        if (!string.IsNullOrEmpty(assetField.DomainLookupLayer))
                                        {
                                            if (string.IsNullOrEmpty(assetField.ParentFieldName))
                                            {
                                                this.IsBusy = true;
                                                this.ShowCancel = false;
                                                this.BusyContent = "Populating pick lists ...";
                                                // GetLookupValues posts its work to the main thread,
                                                // so this picker's ItemsSource may still be unset
                                                // when the default value check below runs.
                                                GetLookupValues(assetField, bp, false);
                                            }
                                            else
                                                bp.IsEnabled = false;
                                        }
                                        else if (!UseInMemoryLookupList(bp, CurrentAssetSearch.Layer, assetField.Name))
                                        {
                                            // Configured literal values become items whose code
                                            // and description are the same text.
                                            List<string> allAssetFields = new List<string>(assetField.AssetSearchFieldValues);
                                            if (allAssetFields.Count > 0)
                                            {
                                                ObservableCollection<LookupItem> oc = new ObservableCollection<LookupItem>();
                                                foreach (string field in allAssetFields)
                                                {
                                                    LookupItem lookupItem = new LookupItem() { Code = field, Description = field, LayerName = CurrentAssetSearch.Layer, FieldName = assetField.Name };
                                                    oc.Add(lookupItem);
                                                }
                                                FinalizePicker(ref oc, bp, CurrentAssetSearch.Layer, assetField.Name);
                                            }
                                            else
                                            {
                                                // DomainLookupLayer is empty in this branch, so the
                                                // domain source is the search's own layer and
                                                // field.
                                                FeatureLayer featureLayer = (FeatureLayer)FindMapLayer(CurrentAssetSearch.Layer);
                                                // A missing layer throws into the template's catch,
                                                // which reports the error and returns no content.
                                                if (featureLayer == null)
                                                    throw new Exception("Cannot find " + CurrentAssetSearch.Layer + " layer in map ...");
                                                GeodatabaseFeatureTable gdbFeatTable = (GeodatabaseFeatureTable)featureLayer.FeatureTable;
                                                Field theField = gdbFeatTable.Fields.FirstOrDefault(f => f.Name == assetField.Name);
                                                // A coded-value domain on the field takes priority
                                                // over feature types. A field with neither leaves
                                                // the picker without any items source.
                                                if (theField.Domain != null && theField.Domain is CodedValueDomain)
                                                {
                                                    ObservableCollection<LookupItem> oc = new ObservableCollection<LookupItem>();
                                                    EFUtils.PopulateListFromDomain(ref oc, theField.Domain);
                                                    FinalizePicker(ref oc, bp, CurrentAssetSearch.Layer, assetField.Name);
                                                }
                                                else if (gdbFeatTable.TypeIdField != null && gdbFeatTable.TypeIdField.ToUpper() == assetField.Name.ToUpper())
                                                {
                                                    IReadOnlyList<FeatureType> theFeatureTypes = gdbFeatTable.FeatureTypes;
                                                    ObservableCollection<LookupItem> oc = new ObservableCollection<LookupItem>();
                                                    foreach (FeatureType featureType in theFeatureTypes)
                                                    {
                                                        // A feature type with a null Id gets the code text
                                                        // "Null", so every item has a non-empty code.
                                                        LookupItem lookupItem = new LookupItem() { Code = featureType.Id == null ? "Null" : featureType.Id.ToString(), Description = featureType.Name };
                                                        oc.Add(lookupItem);
                                                    }
                                                    FinalizePicker(ref oc, bp, CurrentAssetSearch.Layer, assetField.Name);
                                                }
                                            }
                                        }
                                        // When a default value is configured, it is looked up by
                                        // description, not by code.
                                        if (!string.IsNullOrEmpty(assetField.DefaultFieldValue))
                                        {
                                            ObservableCollection<LookupItem> items = bp.ItemsSource as ObservableCollection<LookupItem>;
                                            // When the default text is not in the list, or the list
                                            // is still loading, index 0 is selected. After
                                            // FinalizePicker sorts the list, that is the blank entry.
                                            int i = items == null ? -1 : items.IndexOf(items.FirstOrDefault(l => l.Description == assetField.DefaultFieldValue));
                                            // A match at index i marks this picker for the child
                                            // cascade in the finally block.
                                            if (i != -1)
                                            {
                                                defaultValueList.Add(bp); //added because call to FindChildLookupValues sets the selected index to 0
                                                bp.SelectedIndex = i;
                                            }
                                            else
                                                bp.SelectedIndex = 0;
                                        }
                                        else
                                            bp.SelectedIndex = 0;
                                        // The change handler is attached only after the initial
                                        // SelectedIndex is set, so setting up the form does not
                                        // start child lookups; the finally block starts them on
                                        // purpose for pickers that have defaults.
                                        bp.SelectedIndexChanged += BindablePicker_SelectedIndexChanged;
                                        m_SearchContentsSL.Children.Add(bp);
                                        break;

                                }

                            }
                            // The template always hands back this same StackLayout instance.
                            return m_SearchContentsSL;
                        }

                        catch (Exception ex)
                        {
                            EFMessenger.ShowAndLogExceptions(ex, "Error setting the UI in Asset Search");
                            return null;
                        }
                        finally
                        {
                            // Runs whether building succeeded or failed: child pickers of
                            // defaulted parents are loaded, the search button state is recomputed,
                            // and the busy text is primed for the next fetch.
                            foreach (BindablePicker b in defaultValueList)
                            {
                                FindChildLookupValues(b);
                            }
                            EnableSearchButton();
                            IsBusy = false;
                            BusyContent = "Fetching " + CurrentAssetSearch.Label + " data ...";
                        }
                    }));
                }
                catch (Exception ex)
                {
                    EFMessenger.ShowAndLogExceptions(ex, "Error creating the UI in Asset Search");
                }
                finally
                {
                    // Clears the busy flag again in case creating the template failed before its
                    // own finally ran.
                    IsBusy = false;
                }
            });
        }

        /// <summary>
        /// Builds the single-box form for a generic search. The entry's StyleId is the generic
        /// label plus "Entry", which matches no field name; GenericSearch reads the first Entry by
        /// position instead of by StyleId.
        /// </summary>
        private void CreateGenericUI()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    m_SearchContentsSL.Children.Clear();
                    SearchUI = new DataTemplate((Func<object>)(() =>
                    {
                        try
                        {
                            m_SearchContentsSL.Orientation = StackOrientation.Horizontal;
                            m_SearchContentsSL.Padding = 10;
                            Label lbl = new Label();
                            lbl.HorizontalOptions = LayoutOptions.StartAndExpand;
                            lbl.Text = CurrentAssetSearch.GenericAssetSearch.Label + ":";
                            m_SearchContentsSL.Children.Add(lbl);
                            Entry ent = new Entry();
                            ent.HorizontalOptions = LayoutOptions.FillAndExpand;
                            ent.StyleId = CurrentAssetSearch.GenericAssetSearch.Label + "Entry";
                            ent.TextChanged += Entry_TextChanged;
                            m_SearchContentsSL.Children.Add(ent);
                            return m_SearchContentsSL;
                        }

                        catch (Exception ex)
                        {
                            EFMessenger.ShowAndLogExceptions(ex, "Error creating Generic Search UI data template.");
                            return null;
                        }
                        finally
                        {
                            // The search button state is recomputed even when building the
                            // template failed.
                            EnableSearchButton();
                            IsBusy = false;
                            BusyContent = "Fetching " + CurrentAssetSearch.Label + " data ...";
                        }
                    }));
                }
                catch (Exception ex)
                {
                    EFMessenger.ShowAndLogExceptions(ex, "Error creating Generic Search UI.");
                }
                finally
                {
                    IsBusy = false;
                }
            });
        }
        /// <summary>
        /// Recomputes the search button first. It cascades to child pickers only when a real item
        /// with a non-blank code is chosen, so choosing the blank item leaves the child pickers as
        /// they were.
        /// </summary>
        private void BindablePicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                EnableSearchButton();
                BindablePicker bp = sender as BindablePicker;
                if (bp.SelectedItem != null && !string.IsNullOrEmpty(((LookupItem)bp.SelectedItem).Code))
                {
                    FindChildLookupValues(bp);
                }

            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error firing BindablePicker_SelectedIndexChanged in Asset Search.");
            }
        }

        /// <summary>
        /// Any text edit can enable or disable the search button.
        /// </summary>
        private void Entry_TextChanged(object sender, TextChangedEventArgs e)
        {

            EnableSearchButton();
        }


        /// <summary>
        /// Fills one picker from DomainLookupLayer on the main thread. Loads driven by a parent
        /// (lookingForChildren) always query, because cache entries carry no parent value and
        /// cannot tell filtered lists apart. First loads reuse the cache whenever it already has
        /// entries for this search's layer and field.
        /// </summary>
        private void GetLookupValues(AssetSearchField assetField, BindablePicker bindablePicker, bool lookingForChildren)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    this.IsBusy = true;
                    this.BusyContent = "Fetching lookup values for " + assetField.Label + " ...";
                    // The picker stays disabled until FinalizePicker enables it, and it stays
                    // disabled after an early return, an error or an empty result.
                    bindablePicker.IsEnabled = false;
                    if (lookingForChildren || !UseInMemoryLookupList(bindablePicker, CurrentAssetSearch.Layer, assetField.Name))
                    {
                        ObservableCollection<LookupItem> oc = new ObservableCollection<LookupItem>();
                        // The lookup layer is matched only by service layer name, without
                        // FindMapLayer's fallback to the table name.
                        Layer theLayer = FindMapLayerByServiceLayerName(assetField.DomainLookupLayer);
                        if (theLayer == null)
                        {
                            await EFMessenger.warningMsg("Cannot find " + assetField.DomainLookupLayer + " layer in the map ...\n\nIdentify geodatabase may not have been downloaded yet, or " + assetField.DomainLookupLayer + " may not exist in that geodatabase ...");
                            return;
                        }
                        GeodatabaseFeatureTable gdbFeatTable = (GeodatabaseFeatureTable)((FeatureLayer)theLayer).FeatureTable;
                        // The domain is read from DomainLookupColumn on the lookup layer, while
                        // the type-id check below compares the layer's type field with the search
                        // field's own name.
                        Field theField = gdbFeatTable.Fields.FirstOrDefault(f => f.Name == assetField.DomainLookupColumn);
                        if (theField.Domain != null && theField.Domain is CodedValueDomain)
                        {
                            EFUtils.PopulateListFromDomain(ref oc, theField.Domain);
                        }
                        else if (gdbFeatTable.TypeIdField != null && gdbFeatTable.TypeIdField.ToUpper() == assetField.Name.ToUpper())
                        {
                            IReadOnlyList<FeatureType> theFeatureTypes = gdbFeatTable.FeatureTypes;
                            foreach (FeatureType featureType in theFeatureTypes)
                            {
                                LookupItem lookupItem = new LookupItem() { Code = featureType.Id == null ? "Null" : featureType.Id.ToString(), Description = featureType.Name };
                                oc.Add(lookupItem);
                            }
                        }
                        else
                        {
                            //regenerate the where clause of the current bindablepicker to make sure it is not null for child domain column 
                            string whereClause2 = GenerateLookupWhereClause(assetField, true);
                            // Without a parent, the clause "COL = COL" keeps every row whose
                            // column is not null; for example, DomainLookupColumn SIZE gives "SIZE
                            // = SIZE".
                            if (string.IsNullOrEmpty(whereClause2))
                                whereClause2 = assetField.DomainLookupColumn + " = " + assetField.DomainLookupColumn;

                            QueryParameters domainQueryParameters = new QueryParameters();
                            // At most MaxRecords rows are read, and no geometry. The distinct
                            // codes come only from those rows, so values found only beyond that
                            // limit do not appear in the list.
                            domainQueryParameters.MaxFeatures = ConfigManager.AssetSearchToolSettings.MaxRecords;
                            domainQueryParameters.ReturnGeometry = false;
                            domainQueryParameters.WhereClause = whereClause2;
                            var result = await gdbFeatTable.QueryFeaturesAsync(domainQueryParameters);
                            List<Feature> features = result.ToList();
                            if (features.Count > 0)
                            {
                                foreach (Feature f in features)
                                {
                                    // Code and description are both the raw column text. Duplicate
                                    // codes are skipped with a linear scan of the list built so
                                    // far.
                                    string code = f.Attributes[assetField.DomainLookupColumn].ToString();
                                    LookupItem lookupItem = new LookupItem() { Code = code, Description = code };
                                    if (oc.FirstOrDefault(c => c.Code == code) == null)
                                        oc.Add(lookupItem);

                                }
                            }
                        }
                        // FinalizePicker stores the items under the search's layer and field name,
                        // not under the lookup layer, so later UseInMemoryLookupList calls for
                        // this field find them.
                        if (oc.Count() > 0)
                        {
                            FinalizePicker(ref oc, bindablePicker, CurrentAssetSearch.Layer, assetField.Name);
                        }
                        else
                        {
                            bindablePicker.IsEnabled = false;
                            await EFMessenger.warningMsg("No lookup values found for " + assetField.Label + " ...");
                        }
                    }
                }
                catch (Exception ex)
                {
                    EFMessenger.ShowAndLogExceptions(ex, "Error getting lookup values in Asset Search.");
                }
                finally
                {
                    this.IsBusy = false;
                }
            });
        }
        /// <summary>
        /// Copies the cached items for the layer/field into a new collection sorted by description,
        /// so the picker never holds the cache list itself. It returns false, leaving the picker
        /// untouched, when nothing is cached.
        /// </summary>
        private bool UseInMemoryLookupList(BindablePicker bp, string layerName, string fieldName)
        {
            ObservableCollection<LookupItem> tempColl = new ObservableCollection<LookupItem>(m_InMemoryLookupList.Where(l => l.LayerName == layerName && l.FieldName == fieldName).ToList());
            tempColl = new ObservableCollection<LookupItem>(tempColl.OrderBy(c => c.Description));
            if (tempColl.Count > 0)
            {
                bp.IsEnabled = true;
                bp.ItemsSource = tempColl;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Appends a blank item, tags every item with the layer and field, caches them all (the
        /// blank one included), then sorts by description. With the default string ordering the
        /// empty description sorts first, so index 0 is the blank "no filter" choice. Through ref,
        /// the caller's variable receives the sorted copy, which is also the picker's source.
        /// </summary>
        private void FinalizePicker(ref ObservableCollection<LookupItem> liColl, BindablePicker bp, string layerName, string fieldName)
        {
            bp.IsEnabled = true;
            liColl.Add(new LookupItem() { Code = string.Empty, Description = string.Empty });
            foreach (LookupItem li in liColl)
            {
                li.LayerName = layerName;
                li.FieldName = fieldName;
                m_InMemoryLookupList.Add(li);
            }
            IOrderedEnumerable<LookupItem> result = liColl.OrderBy(c => c.Description);
            liColl = new ObservableCollection<LookupItem>(result);
            bp.ItemsSource = liColl;
        }

        /// <summary>
        /// Builds the filter for a child picker's lookup query from its parent's selected code,
        /// following the parent chain upward. For example, a field whose parent SUBSTATION (STRING)
        /// has code A1, with DomainLookupColumn CODE and noNulls set, gives "SUBSTATION = 'A1' AND
        /// CODE IS NOT NULL"; if SUBSTATION has its own parent, that parent's condition is appended
        /// with another AND and no null check.
        /// </summary>
        private string GenerateLookupWhereClause(AssetSearchField assetField, bool noNulls)
        {
            if (string.IsNullOrEmpty(assetField.ParentFieldName))
                return string.Empty;
            // The picker found here belongs to ParentFieldName. FindBindablePicker throws if the
            // form has no such picker.
            BindablePicker childPicker = FindBindablePicker(assetField.ParentFieldName);
            // An unselected or blank parent throws. Called from GetLookupValues, that exception
            // reaches its catch, which reports the error and clears the busy flag.
            if (childPicker.SelectedItem == null)
                throw new Exception("Parent field " + assetField.ParentFieldName + " not selected ...");
            LookupItem li = (LookupItem)childPicker.SelectedItem;
            if (string.IsNullOrEmpty(li.Code))
                throw new Exception("Parent field " + assetField.ParentFieldName + " not selected ...");
            AssetSearchField theAssetField = FindAssetField(assetField.ParentFieldName);
            string txt = li.Code;
            string whereClause = assetField.ParentFieldName + " = ";
            // Only the exact text "STRING" gets quotes and tick escaping; any other data type
            // inserts the code bare.
            if (theAssetField.DataType == "STRING")
                whereClause += "'" + EFUtils.SanitizeTickInString(txt) + "'";
            else
                whereClause += txt;
            if (noNulls)
                whereClause += " AND " + assetField.DomainLookupColumn + " IS NOT NULL";
            if (!string.IsNullOrEmpty(theAssetField.ParentFieldName))
            {
                return whereClause + " AND " + GenerateLookupWhereClause(theAssetField, false);
            }
            else
                return whereClause;
        }

        /// <summary>
        /// Resets the whole chain of pickers below this one, then loads only the immediate child
        /// when this picker holds a real code. Grandchildren stay blank and disabled until the
        /// child picker has a selection of its own.
        /// </summary>
        private void FindChildLookupValues(BindablePicker bindablePicker)
        {

            try
            {
                AssetSearchField assetField = FindAssetField(bindablePicker.StyleId);
                if (!string.IsNullOrEmpty(assetField.ChildFieldName))
                {
                    ClearChildValues(assetField);
                    if (bindablePicker.SelectedItem != null && !string.IsNullOrEmpty(((LookupItem)bindablePicker.SelectedItem).Code))
                    {
                        AssetSearchField childAssetField = FindAssetField(assetField.ChildFieldName);
                        GetLookupValues(childAssetField, FindBindablePicker(assetField.ChildFieldName), true);
                    }
                }
            }
            catch
            {
                // The busy state is dropped before rethrowing, so a failed cascade does not leave
                // the busy overlay up; the caller's handler reports the error.
                this.IsBusy = false;
                this.ShowCancel = false;
                throw;
            }
        }

        /// <summary>
        /// Sends a tapped row through the selection setter, which highlights it and loads its
        /// attributes. A parameter that is not a result item ends in the catch.
        /// </summary>
        public void ItemTapped(object parameter)
        {
            try
            {
                SelectedSearchResultItem = (EFHierarchicalResultItem)parameter;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error processing Item Tapped in Asset Search");
            }
        }

        /// <summary>
        /// Runs a search. Generic searches branch off early. Field searches build one where clause
        /// from the form, AND it with the layer's definition expression, query up to MaxRecords
        /// features and add them to the result tree. The finally block runs on every exit,
        /// including the early returns, and shows the first group with its first item selected.
        /// </summary>
        public async void AssetSearch(object parameter)
        {

            try
            {
                this.IsBusy = true;
                this.ShowCancel = true;
                // ClearResults clears the graphics at once, but empties the collections through a
                // posted main-thread action.
                ClearResults();
                m_Relationships = new List<RelationshipItem>();

                if (string.IsNullOrWhiteSpace(CurrentAssetSearch.Layer))
                {
                    await GenericSearch();
                    return;
                }

                string whereClause = GenerateQueryString();
                // An empty clause means no control held a usable value, or formatting failed, so
                // no query runs.
                if (whereClause == string.Empty)
                {
                    EFMessenger.toastMsg("No features returned from asset search ...");
                    this.IsBusy = false;
                    this.ShowCancel = false;
                    return;
                }

                // FindMapLayer tries the service layer name first, then the feature class table
                // name.
                Layer theLayer = FindMapLayer(CurrentAssetSearch.Layer);
                if (theLayer == null)
                {
                    await EFMessenger.warningMsg("Cannot find " + CurrentAssetSearch.Layer + " layer in the map ...\n\nIdentify geodatabase may not have been downloaded yet, or " + CurrentAssetSearch.Layer + " may not exist in that geodatabase ...");
                    return;
                }
                QueryParameters assetSearchQueryParameters = new QueryParameters();
                assetSearchQueryParameters.MaxFeatures = ConfigManager.AssetSearchToolSettings.MaxRecords;
                assetSearchQueryParameters.ReturnGeometry = true;
                assetSearchQueryParameters.WhereClause = whereClause;
                assetSearchQueryParameters.OutSpatialReference = ApplicationManager.MainMapView.SpatialReference;
                // A fresh token source for each search. ProcessSearchResultsAsync checks it
                // between features, and CurrentViewModel is set to this instance alongside it.
                Canceller = new CancellationTokenSource();
                CancellationToken cancelToken = Canceller.Token;
                CurrentViewModel = this;
                FeatureLayer featureLayer = (FeatureLayer)theLayer;
                GeodatabaseFeatureTable featTable = (GeodatabaseFeatureTable)featureLayer.FeatureTable;
                if (!string.IsNullOrEmpty(featureLayer.DefinitionExpression))
                    assetSearchQueryParameters.WhereClause = string.Format("{0} AND {1}", featureLayer.DefinitionExpression, whereClause);
                var result = await featTable.QueryFeaturesAsync(assetSearchQueryParameters, cancelToken);
                await ProcessSearchResultsAsync(result, featTable.LayerInfo);
                return;
            }
            catch (TaskCanceledException ex)
            {
                Console.WriteLine(ex);
                this.IsBusy = false;
                this.ShowCancel = false;
                return;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error searching for an Asset.");
                return;
            }
            finally
            {
                // Only the first parent group is shown. If it has more children than MaxRecords, a
                // copy of the first MaxRecords is bound; for example, 120 children with MaxRecords
                // 100 shows 100. Otherwise the group's live SubItems collection is bound.
                if (SearchResultItems.Count > 0)
                {
                    if (SearchResultItems[0].SubItems.Count > ConfigManager.AssetSearchToolSettings.MaxRecords)
                    {
                        EFMessenger.toastMsg("Found " + SearchResultItems[0].SubItems.Count.ToString() + " features but only showing top " + ConfigManager.AssetSearchToolSettings.MaxRecords.ToString() + " of them");
                        CurrentBindableSearchResultItem = new ObservableCollection<EFHierarchicalResultItem>(SearchResultItems[0].SubItems.Take(ConfigManager.AssetSearchToolSettings.MaxRecords));
                    }
                    else
                        CurrentBindableSearchResultItem = SearchResultItems[0].SubItems;
                    // Selecting index 0 runs the selection setter, which zooms to and highlights
                    // that feature and fills the attribute rows.
                    SelectedSearchResultItem = CurrentBindableSearchResultItem[0];
                    ShowAssetList = true;
                }
                else
                    EFMessenger.toastMsg("No features returned from asset search ...");

                this.IsBusy = false;
                this.ShowCancel = false;
            }
        }

        /// <summary>
        /// Adds query results to SearchResultItems. It finds the operational layer label whose data
        /// holds the features, reuses or creates the parent item with that label, then builds one
        /// child per feature in display-field order, decoding subtypes, coded values and cached
        /// lookups and attaching possible relationships. Children already present in the parent are
        /// skipped, so repeated generic queries do not add the same feature twice.
        /// </summary>
        private async Task ProcessSearchResultsAsync(FeatureQueryResult result, ArcGISFeatureLayerInfo layerInfo)
        {
            // Yielding lets pending UI work run before the per-feature loop starts.
            await Task.Yield();

            List<Feature> features = result.ToList();
            if (features.Count > 0)
            {
                Feature f = features[0];
                GeodatabaseFeatureTable gdbFeatTab = (GeodatabaseFeatureTable)f.FeatureTable;
                string lookUpPath = gdbFeatTab.Geodatabase.Path;
                string parentLyrName = string.Empty;
                // Mobile map package layers are matched by table name, and other services by the
                // geodatabase path containing their IdentifyGdb name. Each break leaves only its
                // innermost loop, so a later matching entry overwrites parentLyrName and the last
                // match wins; with no match the name stays empty.
                foreach (var v in ConfigManager.OperationalLayers)
                {
                    if (v.ServiceType.ToUpper() == "MOBILEMAPPACKAGE")
                    {
                        if (v.OpenedMMPK != null)
                        {
                            foreach (Map m in v.OpenedMMPK.Maps)
                            {
                                foreach (Layer l in m.AllLayers)
                                {
                                    if (l is FeatureLayer && ((GeodatabaseFeatureTable)((FeatureLayer)l).FeatureTable).TableName == features[0].FeatureTable.TableName)
                                    {
                                        parentLyrName = v.Label;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        foreach (var ds in v.MapServiceDataSources)
                        {
                            if (!string.IsNullOrEmpty(ds.IdentifyGdb))
                            {
                                if (lookUpPath.Contains(ds.IdentifyGdb))
                                {
                                    parentLyrName = v.Label;
                                    break;
                                }
                            }
                        }
                    }
                }
                // Parents are found by LayerName, so results from several layers of one service
                // share one parent item.
                EFHierarchicalResultItem parentItem = SearchResultItems.FirstOrDefault(e => e.LayerName == parentLyrName);
                if (parentItem == null)
                {
                    parentItem = new EFHierarchicalResultItem()
                    {
                        ItemLabel = parentLyrName,
                        ItemIcon = ConfigManager.GeneralAppSettings.MapServiceIcon,
                        LayerName = parentLyrName,
                        SubItems = new ObservableCollection<EFHierarchicalResultItem>()
                    };
                    SearchResultItems.Add(parentItem);
                }
                string dfName = EFUtils.SafeGetDisplayFieldName(layerInfo, f.FeatureTable);
                // Features are sorted by the display field's raw value only when the first feature
                // has that attribute; otherwise the query order is kept.
                List<Feature> r2 = (features[0].Attributes.ContainsKey(dfName) == true ? features.OrderBy(o => o.Attributes[dfName]).ToList() : features.ToList());
                var excludedFeatures = new HashSet<string>();
                foreach (var feat in r2)
                {
                    // Yielding on each feature keeps the UI responsive and lets a cancel request
                    // be seen between features.
                    await Task.Yield();
                    if (Canceller.IsCancellationRequested)
                        throw new TaskCanceledException();

                    EFHierarchicalResultItem childItem = new EFHierarchicalResultItem();
                    // Layer id and object id identify the feature for relationship lookups and
                    // duplicate checks.
                    childItem.LayerID = (int)layerInfo.ServiceLayerId;
                    childItem.ObjectID = Convert.ToInt32(feat.Attributes[layerInfo.ObjectIdFieldName]);
                    childItem.ItemSublabel = EFUtils.StripLayersScalePrefix(layerInfo.ServiceLayerName);
                    childItem.ItemIcon = ConfigManager.GeneralAppSettings.FeatureIcon;
                    childItem.DisplayFieldName = dfName;
                    childItem.LayerName = feat.FeatureTable.TableName;
                    childItem.SubItems = new ObservableCollection<EFHierarchicalResultItem>();
                    childItem.ParentItemId = parentItem.ItemId;
                    childItem.FeatureTable = gdbFeatTab;
                    childItem.RealFeature = feat;
                    if (feat != null && feat.Attributes != null)
                    {
                        // Attribute steps: custom field order, subtype and coded-value decoding in
                        // place, then keys renamed through SetAttributeKeysToColumnName and
                        // excluded fields removed ignoring case. The Graphic carries the renamed,
                        // filtered set.
                        childItem.OriginalAttributes = EFUtils.CustomFieldOrdering(childItem.LayerName, feat.Attributes);
                        EFUtils.DecodeSubTypes(feat.FeatureTable, childItem.OriginalAttributes);
                        EFUtils.DecodeCodedValues(feat.FeatureTable, childItem.OriginalAttributes);
                        childItem.OriginalAliasAttributes = EFUtils.SetAttributeKeysToColumnName(gdbFeatTab, childItem.OriginalAttributes);
                        foreach (var att in ConfigManager.AssetSearchToolSettings.ExclusionFields)
                        {
                            EFUtils.DictionaryCaseInsensitiveDelete(childItem.OriginalAliasAttributes, att);
                        }
                        try
                        {
                            // When the Graphic constructor rejects the arguments, the error is
                            // reported and this item's Feature stays unset.
                            Graphic g = new Graphic(feat.Geometry, childItem.OriginalAliasAttributes);
                            childItem.Feature = g;
                        }
                        catch (ArgumentException ex)
                        {
                            EFMessenger.ShowAndLogExceptions(ex, "Error with argument passed in to graphic");
                        }
                    }
                    // Runs after the Graphic exists, because it rewrites Feature.Attributes by
                    // field alias from the in-memory cache.
                    DecodeDomainValuesAndSubTypes(layerInfo, childItem);

                    // The label comes from the display field's alias in the graphic attributes,
                    // and a null value shows as "Null". When the display field was excluded, the
                    // label stays unset and the alias is recorded for the warning below.
                    Field theField = ((GeodatabaseFeatureTable)feat.FeatureTable).Fields.FirstOrDefault(fld => fld.Name.Equals(dfName));
                    if (theField != null && childItem.Feature.Attributes.ContainsKey(theField.Alias))
                        childItem.ItemLabel = childItem.Feature.Attributes[theField.Alias] == null ? "Null" : childItem.Feature.Attributes[theField.Alias].ToString();
                    else
                        excludedFeatures.Add(theField != null ? theField.Alias : dfName);
                    // Replaces the empty SubItems set above with the relationships possible for
                    // this feature.
                    childItem.SubItems = EFRelationships.GetPossibleRelationships(parentLyrName, feat.FeatureTable.TableName, childItem.ItemId, childItem.RealFeature);
                    if (!EFUtils.HierarchicalResultItemExistsInList(parentItem.SubItems.ToList(), childItem))
                        parentItem.SubItems.Add(childItem);



                }
                // One warning lists every display field that was missing from the filtered
                // attributes.
                if (excludedFeatures != null)
                {
                    if (excludedFeatures.Count > 0)
                    {
                        nlogLogger.Warn("You attempted to search on excluded fields", excludedFeatures);
                    }
                }

            }
            // Checked again after the loop, so a cancel during an empty result or after the last
            // feature still reaches AssetSearch as a TaskCanceledException.
            if (Canceller.IsCancellationRequested)
                throw new TaskCanceledException();
        }

        /// <summary>
        /// Drills into a result whose id is parsed from the parameter's text. Related features are
        /// loaded only when the item has no children yet, and the loaded set stays on the item, so
        /// a later visit reuses it. The item records itself as its SelectedItem, which BackToParent
        /// reads.
        /// </summary>
        public async void ShowChildren(object parameter)
        {
            try
            {
                int objectId = Convert.ToInt32(parameter.ToString());
                EFHierarchicalResultItem efhri = EFUtils.GetHierarchicalResultItemById(objectId, SearchResultItems);
                efhri.SelectedItem = efhri;
                if (efhri.SubItems == null || efhri.SubItems.Count() == 0)
                {
                    this.IsBusy = true;
                    this.BusyContent = "Loading related items ...";
                    // SubItems is nulled before the await, so bindings see no children while the
                    // load runs.
                    efhri.SubItems = null;
                    efhri.SubItems = await EFRelationships.GetRelatedFeatures(efhri, SearchResultItems);
                    if (efhri.SubItems == null || efhri.SubItems.Count() == 0)
                    {
                        EFMessenger.toastMsg("No related items found ...");
                        return;
                    }
                }
                // Selecting index 0 highlights the first child, so an empty loaded set has already
                // returned above.
                CurrentBindableSearchResultItem = efhri.SubItems;
                SelectedSearchResultItem = CurrentBindableSearchResultItem[0];
                return;

            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error showing child record in Asset Search.");
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        /// <summary>
        /// Shows the list that contains the item with the parameter's id: the root list when its
        /// ParentItemId is 0, otherwise its parent's SubItems. It then reselects the SelectedItem
        /// recorded on that item.
        /// </summary>
        public void BackToParent(object parameter)
        {
            try
            {
                int objectId = Convert.ToInt32(parameter.ToString());
                EFHierarchicalResultItem efhri = EFUtils.GetHierarchicalResultItemById(objectId, SearchResultItems);
                if (efhri.ParentItemId == 0)
                    CurrentBindableSearchResultItem = SearchResultItems;
                else
                {
                    EFHierarchicalResultItem efhriParent = EFUtils.GetHierarchicalResultItemById(efhri.ParentItemId, SearchResultItems);
                    CurrentBindableSearchResultItem = efhriParent.SubItems;
                }
                if (CurrentBindableSearchResultItem.Count() > 0)
                    SelectedSearchResultItem = efhri.SelectedItem;

            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error navigating back to Parent record in Asset Search.");
            }
        }

        /// <summary>
        /// Walks the form controls in order and ANDs one condition for each entry with text and
        /// each picker holding a non-blank code; labels are skipped. For example, entry NAME with
        /// "ab" (STRING, no wildcard) and picker STATUS with code 2 (NUMBER) give "NAME = 'ab' AND
        /// STATUS = 2".
        /// </summary>
        private string GenerateQueryString()
        {
            string whereClause = string.Empty;
            //eg: wc = "STATUS = 'Abandoned'" 

            foreach (View v in m_SearchContentsSL.Children)
            {
                if (v is Entry)
                {
                    Entry ent = (Entry)v;
                    if (!string.IsNullOrEmpty(ent.Text))
                    {
                        bool forceUppercaseSearch = false;
                        string wildcardSearchType = string.Empty;
                        AssetSearchField assetField = GetAssetSearchField(ent.StyleId);
                        // A missing or unparsable ForceUppercaseSearch value leaves the flag
                        // false.
                        bool.TryParse(assetField.ForceUppercaseSearch, out forceUppercaseSearch);
                        if (!string.IsNullOrEmpty(assetField.WildcardSearchType))
                            wildcardSearchType = assetField.WildcardSearchType;
                        // The formatter gets the clause built so far only to decide whether to
                        // prefix " AND "; it returns just the new fragment.
                        whereClause += FormatWhereClauseFromTextbox(ent.StyleId, assetField.DataType, forceUppercaseSearch, wildcardSearchType, ent.Text.Trim(), whereClause);
                    }
                }
                else if (v is BindablePicker)
                {
                    BindablePicker bp = (BindablePicker)v;
                    if (bp.SelectedItem != null)
                    {
                        LookupItem li = (LookupItem)bp.SelectedItem;
                        if (!string.IsNullOrEmpty(li.Code))
                        {
                            bool forceUppercaseSearch = false;
                            AssetSearchField assetField = GetAssetSearchField(bp.StyleId);
                            bool.TryParse(assetField.ForceUppercaseSearch, out forceUppercaseSearch);
                            string txt = li.Code;
                            whereClause += FormatWhereClauseFromComboBox(bp.StyleId, assetField.DataType, forceUppercaseSearch, txt, whereClause);
                        }
                    }
                }
            }
            return whereClause;
        }

        /// <summary>
        /// Exact-case match on the field name. It returns null when nothing matches, whereas
        /// FindAssetField throws.
        /// </summary>
        private AssetSearchField GetAssetSearchField(string fieldName)
        {
            foreach (AssetSearchField assetField in CurrentAssetSearch.AssetSearchFields)
            {
                if (assetField.Name == fieldName)
                {
                    return assetField;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns only this field's fragment, prefixed with " AND " when a clause already exists.
        /// STRING and NUMBER are the only accepted types; anything else throws into the catch,
        /// which reports the error and returns an empty fragment. An unknown wildcard type adds no
        /// condition and leaves only the prefix.
        /// </summary>
        private string FormatWhereClauseFromTextbox(string fieldName, string dataType, bool forceUppercaseSearch, string wildcardSearchType, string value, string currentWhereClause)
        {
            try
            {
                string whereClause = string.Empty;
                switch (dataType)
                {
                    case "STRING":
                        if (!string.IsNullOrEmpty(currentWhereClause))
                            whereClause += " AND ";
                        if (!forceUppercaseSearch)
                        {
                            if (string.IsNullOrEmpty(wildcardSearchType))
                                whereClause += fieldName + " = '" + EFUtils.SanitizeTickInString(value) + "'";
                            else
                                switch (wildcardSearchType.ToLower())
                                {
                                    // For example, value "ab12" with type x% gives "NAME like
                                    // 'ab12%'". The value is taken as typed, as in the equality
                                    // above; only forceUppercaseSearch uppercases both sides.
                                    case "x%":
                                        whereClause += fieldName + " like '" + EFUtils.SanitizeTickInString(value) + "%'";
                                        break;
                                    case "%x":
                                        whereClause += fieldName + " like '%" + EFUtils.SanitizeTickInString(value) + "'";
                                        break;
                                    case "%x%":
                                        whereClause += fieldName + " like '%" + EFUtils.SanitizeTickInString(value) + "%'";
                                        break;
                                    case "free":
                                        whereClause += fieldName + " like '" + EFUtils.SanitizeTickInString(value) + "'";
                                        break;
                                }

                        }
                        else
                        {
                            // Without a wildcard, a forced-uppercase search matches the typed text
                            // plus its upper and lower forms through ForceUppercase, instead of
                            // applying Upper() to the column.
                            if (string.IsNullOrEmpty(wildcardSearchType))
                                whereClause += ForceUppercase(fieldName, EFUtils.SanitizeTickInString(value));
                            else
                                switch (wildcardSearchType.ToLower())
                                {
                                    // With a wildcard, both sides are uppercased; for example,
                                    // "ab" with %x% gives "Upper(NAME) like '%AB%'".
                                    case "x%":
                                        whereClause += "Upper(" + fieldName + ") like '" + EFUtils.SanitizeTickInString(value.ToUpper()) + "%'";
                                        break;
                                    case "%x":
                                        whereClause += "Upper(" + fieldName + ") like '%" + EFUtils.SanitizeTickInString(value.ToUpper()) + "'";
                                        break;
                                    case "%x%":
                                        whereClause += "Upper(" + fieldName + ") like '%" + EFUtils.SanitizeTickInString(value.ToUpper()) + "%'";
                                        break;
                                    case "free":
                                        whereClause += "Upper(" + fieldName + ") like '" + EFUtils.SanitizeTickInString(value.ToUpper()) + "'";
                                        break;
                                }
                        }

                        break;

                    case "NUMBER":
                        // Anything but digits, % and _ is removed first; for example, "12a3"
                        // becomes "123", while "abc" becomes empty and adds no condition.
                        string numToken = SanitizeNumber(value);
                        if (numToken == string.Empty)
                            return string.Empty;

                        if (!string.IsNullOrEmpty(currentWhereClause))
                            whereClause += " AND ";
                        // A typed % or _ turns the number into a LIKE pattern on its text form
                        // whatever the configured wildcard; for example, "12%" gives "Cast(NUM as
                        // VarChar(20)) like '12%'".
                        if (numToken.Contains('%') || numToken.Contains('_'))
                        {
                            whereClause += "Cast(" + fieldName + " as VarChar(20)) like '" + numToken + "'";
                        }
                        else
                            if (string.IsNullOrEmpty(wildcardSearchType))
                            whereClause += fieldName + " = " + numToken;
                        else
                            switch (wildcardSearchType.ToLower())
                            {
                                case "x%":
                                    whereClause += "Cast(" + fieldName + " as VarChar(20)) like '" + numToken + "%'";
                                    break;
                                case "%x":
                                    whereClause += "Cast(" + fieldName + " as VarChar(20)) like '%" + numToken + "'";
                                    break;
                                case "%x%":
                                    whereClause += "Cast(" + fieldName + " as VarChar(20)) like '%" + numToken + "%'";
                                    break;
                                // "free" compares the number with a quoted literal instead of a
                                // LIKE pattern.
                                case "free":
                                    whereClause += fieldName + " = '" + numToken + "'";
                                    break;
                            }
                        break;

                    default:
                        // Data types are compared case-sensitively, so "string" in the
                        // configuration lands here.
                        throw new Exception("Invalid field data type of " + dataType.ToUpper() + " found in config file ...");

                }
                return whereClause;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error formatting the where clause from text box in Asset Search.");
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a case-variant match without Upper(). Text that has no case, such as "123", gives
        /// an equality; otherwise it gives an IN list of the text plus its differing upper and
        /// lower forms, so "Ab" gives "COL IN ('Ab','AB','ab')". Other mixes such as "aB" are not
        /// matched.
        /// </summary>
        private string ForceUppercase(string column, string text)
        {
            try
            {
                string supperCaseText = text.ToUpper();
                string lowerCaseText = text.ToLower();
                if (text == supperCaseText && text == lowerCaseText)
                    return column + " = '" + EFUtils.SanitizeTickInString(text) + "'";
                else
                {
                    string filter = column + " IN ('" + text + "'";
                    if (text != supperCaseText)
                        filter += ",'" + supperCaseText + "'";
                    if (text != lowerCaseText)
                        filter += ",'" + lowerCaseText + "'";
                    return filter + ")";
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error forcing upper case in Asset Search.");
                return string.Empty;
            }
        }


        /// <summary>
        /// Picker values are codes, so no wildcard applies. STRING codes are quoted and optionally
        /// compared through Upper(), and NUMBER codes are inserted unquoted after tick escaping.
        /// </summary>
        private string FormatWhereClauseFromComboBox(string fieldName, string dataType, bool forceUppercaseSearch, string value, string currentWhereClause)
        {
            try
            {
                string whereClause = string.Empty;
                if (!string.IsNullOrEmpty(currentWhereClause))
                    whereClause += " AND ";
                switch (dataType)
                {
                    case "STRING":
                        if (forceUppercaseSearch)
                            whereClause += "Upper(" + fieldName + ") = '" + EFUtils.SanitizeTickInString(value.ToUpper()) + "'";
                        else
                            whereClause += fieldName + " = '" + EFUtils.SanitizeTickInString(value) + "'";
                        break;

                    case "NUMBER":
                        whereClause += fieldName + " = " + EFUtils.SanitizeTickInString(value);
                        break;
                    default:
                        throw new Exception("Invalid field data type of " + dataType.ToUpper() + " found in config file ...");

                }
                return whereClause;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error formatting where clause from combo box.");
                return string.Empty;
            }
        }

        /// <summary>
        /// Keeps only digits, % and _, so decimal points and minus signs are dropped; for example,
        /// "-1.5" becomes "15".
        /// </summary>
        private string SanitizeNumber(string textNumber)
        {
            string allowedChars = "01234567890%_";
            char[] charToken = textNumber.Where(c => allowedChars.Contains(c)).ToArray();
            return new string(charToken);
        }

        /// <summary>
        /// Empties the results and blanks every entry. Pickers with items go back to index 0, which
        /// after FinalizePicker's sort is the blank item; when the index actually changes, the
        /// change handler recomputes the search button.
        /// </summary>
        public void AssetSearchClear(object parameter)
        {
            try
            {
                ClearResults();
                foreach (View v in m_SearchContentsSL.Children)
                {
                    if (v is Entry)
                        ((Entry)v).Text = string.Empty;
                    else if (v is BindablePicker)
                    {

                        BindablePicker bp = ((BindablePicker)v);
                        if (bp.Items != null && bp.Items.Count > 0)
                            bp.SelectedIndex = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error clearing the asset search.");
            }
        }

        /// <summary>
        /// Replaces coded attribute values on a result's graphic with their descriptions, keyed by
        /// field alias. For each coded-value domain field, and for the type-id field, it checks the
        /// cache first; only when the layer/field has no cached entries at all are the domain codes
        /// or feature types added and the lookup tried again. If entries exist but none has this
        /// code, the raw value is kept.
        /// </summary>
        private void DecodeDomainValuesAndSubTypes(ArcGISFeatureLayerInfo layerInfo, EFHierarchicalResultItem resultItem)
        {


            foreach (Field field in layerInfo.Fields)
            {
                // Coded-value domains are checked before the type-id field, so a type field that
                // also has a domain is decoded from its domain.
                if (field.Domain != null && field.Domain is CodedValueDomain)
                {
                    if (resultItem.Feature.Attributes.ContainsKey(field.Alias))
                    {
                        // A null attribute value matches no cached code, so it stays as is.
                        LookupItem c2 = m_InMemoryLookupList.FirstOrDefault(item => item.LayerName == resultItem.LayerName && item.FieldName == field.Alias && item.Code == resultItem.Feature.Attributes[field.Alias]?.ToString());
                        if (c2 != null)
                        {
                            resultItem.Feature.Attributes["" + field.Alias + ""] = c2.Description;
                        }
                        else
                        {
                            c2 = m_InMemoryLookupList.FirstOrDefault(item => item.LayerName == resultItem.LayerName && item.FieldName == field.Alias);
                            if (c2 == null)
                            {
                                ObservableCollection<LookupItem> oc = new ObservableCollection<LookupItem>();
                                EFUtils.PopulateListFromDomain(ref oc, field.Domain);
                                foreach (LookupItem li in oc)
                                {
                                    li.LayerName = resultItem.LayerName;
                                    li.FieldName = field.Alias;
                                    m_InMemoryLookupList.Add(li);
                                }
                                c2 = m_InMemoryLookupList.FirstOrDefault(item => item.LayerName == resultItem.LayerName && item.FieldName == field.Alias && item.Code == resultItem.Feature.Attributes[field.Alias]?.ToString());
                                if (c2 != null)
                                {
                                    resultItem.Feature.Attributes["" + field.Alias + ""] = c2.Description;
                                }
                            }
                        }
                    }
                }
                else if (layerInfo.TypeIdFieldName != null && layerInfo.TypeIdFieldName.ToUpper() == field.Name.ToUpper() && resultItem.Feature.Attributes.ContainsKey(field.Alias))
                {

                    LookupItem c2 = m_InMemoryLookupList.FirstOrDefault(item => item.LayerName == resultItem.LayerName && item.FieldName == field.Alias && item.Code == resultItem.Feature.Attributes[field.Alias]?.ToString());
                    if (c2 != null)
                    {
                        resultItem.Feature.Attributes["" + field.Alias + ""] = c2.Description;
                    }
                    else
                    {
                        c2 = m_InMemoryLookupList.FirstOrDefault(item => item.LayerName == resultItem.LayerName && item.FieldName == field.Alias);
                        if (c2 == null)
                        {
                            // Feature types are cached with the same "Null" code rule used when
                            // the picker lists are built.
                            foreach (FeatureType featureType in layerInfo.FeatureTypes)
                            {
                                LookupItem lookupItem = new LookupItem() { Code = featureType.Id == null ? "Null" : featureType.Id.ToString(), Description = featureType.Name };

                                lookupItem.LayerName = resultItem.LayerName;
                                lookupItem.FieldName = field.Alias;
                                m_InMemoryLookupList.Add(lookupItem);
                            }
                            c2 = m_InMemoryLookupList.FirstOrDefault(item => item.LayerName == resultItem.LayerName && item.FieldName == field.Alias && item.Code == resultItem.Feature.Attributes[field.Alias]?.ToString());
                            if (c2 != null)
                            {
                                resultItem.Feature.Attributes["" + field.Alias + ""] = c2.Description;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Shows the current attribute rows in a generic modal. The same collection instance is
        /// passed in, and the method waits for the modal's close task before it returns.
        /// </summary>
        public async void OpenAssetSearchDetailsModal(object parameter)
        {
            try
            {
                GenericDetailsModalViewModel gdmvm = new GenericDetailsModalViewModel();
                gdmvm.Title = "Asset Search Details";
                gdmvm.WindowIcon = "Search40.png";
                gdmvm.FeatureAttributes = FeatureAttributes;
                GenericDetailsModal modal = new GenericDetailsModal(gdmvm);
                await Application.Current.MainPage.Navigation.PushModalAsync(modal);
                await modal.PageCosedTask;

            }
            catch (Exception exception)
            {
                EFMessenger.ShowAndLogExceptions(exception, "Error opeing the Asset Search Details Modal.");
            }
        }

        #region generic search
        /// <summary>
        /// Runs a free-text search over the configured layers and comma-separated field names,
        /// taking the text from the first Entry in the form. With ExactInitialSearch, the first
        /// pass is an equality; if it finds nothing, it retries with the lowercase text when that
        /// differs, then with a contains (%x%) match. For example, "Ab12" tries "= 'Ab12'", then "=
        /// 'ab12'", then "like '%Ab12%'". Without ExactInitialSearch, only one contains pass runs.
        /// </summary>
        private async Task GenericSearch()
        {
            string searchText = string.Empty;
            // A missing or empty set of matching layers stops the search with a warning before any
            // query runs.
            List<Layer> assetSearchLyrs = FindMapLayersByServiceLayerName(CurrentAssetSearch.GenericAssetSearch.Layers);
            if (assetSearchLyrs == null || assetSearchLyrs.Count == 0)
            {
                await EFMessenger.warningMsg("Cannot find layers in the map for " + CurrentAssetSearch.Name + " ...\n\nIdentify geodatabase may not have been downloaded yet, or no layers may exist for " + CurrentAssetSearch.Name + " ...");
                return;
            }
            // Field names are split on commas without trimming, and RunGenericSearch matches names
            // exactly, so the configured names must have no spaces around the commas.
            List<string> fldNames = CurrentAssetSearch.GenericAssetSearch.GenericSearchFields.Split(',').ToList();
            foreach (View v in m_SearchContentsSL.Children)
            {
                if (v is Entry)
                {
                    Entry ent = (Entry)v;
                    // ForceUppercaseInitialSearch uppercases the typed text here and also selects
                    // upper-case matching in the formatter.
                    if (CurrentAssetSearch.GenericAssetSearch.ForceUppercaseInitialSearch)
                        searchText = ent.Text.ToUpper().Trim();
                    else
                        searchText = ent.Text.Trim();
                    break;
                }
            }
            // Every generic field is treated as STRING, so the text is always quoted.
            string  fieldDataType = "STRING";
            bool forceUppercaseInitialSearch;
            bool exactInitialSearch = CurrentAssetSearch.GenericAssetSearch.ExactInitialSearch;
            string wildcardSearchType = exactInitialSearch ? string.Empty : "%x%";
            // One token source covers all passes, so a single cancel stops the retries too.
            Canceller = new CancellationTokenSource();
            CancellationToken cancelToken = Canceller.Token;
            CurrentViewModel = this;
            forceUppercaseInitialSearch = CurrentAssetSearch.GenericAssetSearch.ForceUppercaseInitialSearch;

            await RunGenericSearch(cancelToken, fldNames, assetSearchLyrs, fieldDataType, forceUppercaseInitialSearch, wildcardSearchType, searchText);
            // Each retry runs only when the passes before it added nothing to SearchResultItems.
            if (SearchResultItems.Count == 0 && CurrentAssetSearch.GenericAssetSearch.ExactInitialSearch)
            {
                //do a case insensitive search for lower case equivalent
                if (SearchResultItems.Count == 0 && searchText.ToLower() != searchText)
                    await RunGenericSearch(cancelToken, fldNames, assetSearchLyrs, fieldDataType, forceUppercaseInitialSearch, wildcardSearchType, searchText.ToLower());
                //do search that contains the string
                if (SearchResultItems.Count == 0 & exactInitialSearch)
                    await RunGenericSearch(cancelToken, fldNames, assetSearchLyrs, fieldDataType, forceUppercaseInitialSearch, "%x%", searchText);

            }

        }

        /// <summary>
        /// For each field name, builds one clause and queries every feature layer that has a field
        /// with exactly that name, ANDed with the layer's definition expression. Results from every
        /// field and layer collect in SearchResultItems through ProcessSearchResultsAsync, which
        /// skips children already present under their parent.
        /// </summary>
        private async Task RunGenericSearch(CancellationToken cancelToken, List<string> fieldNames, List<Layer> assetSearchLayers
            , string dataType, bool forceUpperSearch, string wildcardSearch, string searchTxt)
        {
            foreach (string fldName in fieldNames)
            {
                string whereClause = FormatWhereClauseFromTextbox(fldName, dataType, forceUpperSearch, wildcardSearch, searchTxt, string.Empty);
                QueryParameters assetSearchQueryParameters = new QueryParameters();
                assetSearchQueryParameters.MaxFeatures = ConfigManager.AssetSearchToolSettings.MaxRecords;
                assetSearchQueryParameters.ReturnGeometry = true;
                assetSearchQueryParameters.WhereClause = whereClause;
                assetSearchQueryParameters.OutSpatialReference = ApplicationManager.MainMapView.SpatialReference;
                foreach (Layer theLayer in assetSearchLayers)
                {
                    if (theLayer is FeatureLayer)
                    {
                        FeatureLayer featureLayer = (FeatureLayer)theLayer;
                        GeodatabaseFeatureTable featTable = (GeodatabaseFeatureTable)featureLayer.FeatureTable;
                        // WhereClause is set again for every layer because the same parameters
                        // object is reused across layers.
                        if (!string.IsNullOrEmpty(featureLayer.DefinitionExpression))
                            assetSearchQueryParameters.WhereClause = string.Format("{0} AND {1}", featureLayer.DefinitionExpression, whereClause);
                        else
                            assetSearchQueryParameters.WhereClause = whereClause;
                        if (featTable.Fields.Any(f => f.Name == fldName))
                        {
                            var result = await featTable.QueryFeaturesAsync(assetSearchQueryParameters, cancelToken);
                            await ProcessSearchResultsAsync(result, featTable.LayerInfo);
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Opens the selected result's link directly when there is one, and a list of display names
        /// when there are several. The chosen row's Id is its index in m_Hyperlinks, as assigned by
        /// the counter.
        /// </summary>
        private async void Hyperlink(object parameter)
        {
            try
            {

                switch (m_Hyperlinks.Count())
                {
                    case 0:
                        EFMessenger.toastMsg("No hyperlinks found ...");
                        return;
                    case 1:
                        EFHyperlink.Display(m_Hyperlinks[0].HyperlinkPath, m_Hyperlinks[0].UsePlatformSharing);
                        break;
                    default:
                        ObservableCollection<SelectFromMultipleObject> objectToDisplayColl = new ObservableCollection<SelectFromMultipleObject>();
                        int counter = 0;
                        foreach (Hyperlink hl in m_Hyperlinks)
                        {
                            SelectFromMultipleObject sfmo = new SelectFromMultipleObject() { Id = counter++, ObjectHeader = hl.DisplayName, ObjectIdVisible = false };
                            objectToDisplayColl.Add(sfmo);
                        }
                        SelectFromMultipleObjectsWindow sfmowHyperlinks = new SelectFromMultipleObjectsWindow("Link_ToolHeader32.png", "Hyperlinks", "Select a file:",
                              objectToDisplayColl, false, false);


                        await Application.Current.MainPage.Navigation.PushModalAsync(sfmowHyperlinks);
                        // A null close result means the list was dismissed without a choice.
                        if (await sfmowHyperlinks.PageClosedTask != null)
                        {
                            Hyperlink selectedHyperlink = m_Hyperlinks[sfmowHyperlinks.SelectedObject.Id];
                            EFHyperlink.Display(selectedHyperlink.HyperlinkPath, selectedHyperlink.UsePlatformSharing);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error opening Hyperlink in Asset Search.");
            }
        }
        /// <summary>
        /// Looks up links from the selected item's layer name and original attributes, and enables
        /// the command only when at least one link is found.
        /// </summary>
        private void SetHyperlink()
        {
            try
            {
                if (SelectedSearchResultItem == null)
                {
                    HyperlinkCommand.IsEnabled = false;
                    return;
                }
                m_Hyperlinks = EFHyperlink.FindHyperlinks(SelectedSearchResultItem.LayerName, SelectedSearchResultItem.OriginalAttributes);
                if (m_Hyperlinks.Count() == 0)
                    HyperlinkCommand.IsEnabled = false;
                else
                    HyperlinkCommand.IsEnabled = true;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error setting hyperlink in Asset Search.");
            }
        }
        /// <summary>
        /// Collects every geodatabase feature layer whose service layer name, with its scale prefix
        /// stripped, equals one of the requested names ignoring case. Results follow the order of
        /// the requested names; a layer matching two names is added twice, and layers without
        /// LayerInfo are skipped.
        /// </summary>
        private List<Layer> FindMapLayersByServiceLayerName(List<string> serviceLayerNames)
        {
            List<Layer> layers = new List<Layer>();
            IReadOnlyList<FeatureLayer> testLayers = ApplicationManager.GetAllMapFeatureLayers();
            foreach (string layerName in serviceLayerNames)
            {
                foreach (FeatureLayer testLayer in testLayers)
                {
                    if (testLayer.FeatureTable is GeodatabaseFeatureTable)
                    {
                        GeodatabaseFeatureTable testFeatureTable = testLayer.FeatureTable as GeodatabaseFeatureTable;
                        if (testFeatureTable.LayerInfo != null && EFUtils.StripLayersScalePrefix(testFeatureTable.LayerInfo.ServiceLayerName).ToUpper() == layerName.ToUpper())
                        {
                            layers.Add(testLayer);
                        }
                    }
                }
            }
            return layers;
        }
        /// <summary>
        /// Tries the service layer name first, then falls back to the feature class table name; it
        /// returns null when neither matches.
        /// </summary>
        private Layer FindMapLayer(string name)
        {
            Layer theLayer = FindMapLayerByServiceLayerName(name);
            if (theLayer == null)
                theLayer = FindFirstMapLayerByFeatureClassName(name);
            return theLayer;
        }

        /// <summary>
        /// Returns the first feature layer whose stripped service layer name matches ignoring case,
        /// or null.
        /// </summary>
        private Layer FindMapLayerByServiceLayerName(string serviceLayerName)
        {
            IReadOnlyList<FeatureLayer> testLayers = ApplicationManager.GetAllMapFeatureLayers();
            foreach (FeatureLayer testLayer in testLayers)
            {
                if (testLayer.FeatureTable is GeodatabaseFeatureTable)
                {
                    GeodatabaseFeatureTable testFeatureTable = testLayer.FeatureTable as GeodatabaseFeatureTable;
                    if (EFUtils.StripLayersScalePrefix(testFeatureTable.LayerInfo.ServiceLayerName).ToUpper() == serviceLayerName.ToUpper())
                        return testLayer;

                }
            }
            return null;
        }

        /// <summary>
        /// Fallback that matches the stripped table name ignoring case. It searches only the main
        /// map's layers, not GetAllMapFeatureLayers.
        /// </summary>
        private Layer FindFirstMapLayerByFeatureClassName(string featureClassName)
        {
            foreach (Layer testLayer in ApplicationManager.MainMapView.Map.AllLayers)
            {
                if (testLayer is FeatureLayer)
                {
                    FeatureLayer testFeatureLayer = testLayer as FeatureLayer;
                    if (testFeatureLayer.FeatureTable is GeodatabaseFeatureTable)
                    {
                        GeodatabaseFeatureTable testFeatureTable = testFeatureLayer.FeatureTable as GeodatabaseFeatureTable;
                        if (EFUtils.StripLayersScalePrefix(testFeatureTable.TableName).ToUpper() == featureClassName.ToUpper())
                            return testLayer;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Shows one tab for each schema found in the configuration, then opens Electric when it
        /// exists, otherwise Gas. With neither, no search is loaded and no form is built.
        /// </summary>
        private void SetSearchTabs()
        {
            ElectricTabVisible = false;
            GasTabVisible = false;
            foreach (AssetSearch assetSearch in ConfigManager.AssetSearchToolSettings.AssetSearches)
            {
                if (assetSearch.Schema.ToUpper() == "ELECTRIC")
                    ElectricTabVisible = true;
                if (assetSearch.Schema.ToUpper() == "GAS")
                    GasTabVisible = true;
            }
            if (ElectricTabVisible)
                ElectricTabTapped(null);
            else if (GasTabVisible)
                GasTabTapped(null);
        }

        private void ClearGraphics()
        {
            m_GraphicsOverlay?.Graphics.Clear();
        }

        /// <summary>
        /// Graphics are cleared at once, while the collections and the selection are cleared in a
        /// posted main-thread action. Setting SelectedSearchResultItem to null there also disables
        /// the route, flash and hyperlink commands.
        /// </summary>
        private void ClearResults()
        {
            try
            {
                ClearGraphics();
                Device.BeginInvokeOnMainThread(() =>
                {

                    SearchResultItems.Clear();
                    AssetCount = 0;
                    CurrentBindableSearchResultItem.Clear();
                    FeatureAttributes.Clear();
                    SelectedSearchResultItem = null;

                });
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error clearing results in Asset Search.");
            }
        }

        /// <summary>
        /// Finds a picker by its StyleId, which is its field name. It throws when the form has
        /// none, which stops cascades whose parent or child names do not match a field.
        /// </summary>
        private BindablePicker FindBindablePicker(string name)
        {
            foreach (View v in m_SearchContentsSL.Children)
            {
                if (v is BindablePicker)
                {
                    if (((BindablePicker)v).StyleId == name)
                        return (BindablePicker)v;
                }
            }
            throw new Exception("Bindable Picker " + name + " not found ...");

        }

        /// <summary>
        /// Exact-case match on the current search's fields; it throws when nothing matches, unlike
        /// GetAssetSearchField.
        /// </summary>
        private AssetSearchField FindAssetField(string fieldName)
        {
            foreach (AssetSearchField assetField in CurrentAssetSearch.AssetSearchFields)
            {
                if (assetField.Name == fieldName)
                {
                    return assetField;
                }
            }
            throw new Exception("Asset " + fieldName + " not found ...");
        }

        /// <summary>
        /// Resets the child picker to a single blank item, selects it and disables it, then
        /// recurses down the chain; for example, with REGION over SUBSTATION over CIRCUIT, a change
        /// to REGION clears both lower pickers. The old ItemsSource is cleared in place; the
        /// sources set by UseInMemoryLookupList and FinalizePicker are separate copies, so the
        /// cache keeps its entries.
        /// </summary>
        private void ClearChildValues(AssetSearchField assetField)
        {
            if (!string.IsNullOrEmpty(assetField.ChildFieldName))
            {
                BindablePicker bp = FindBindablePicker(assetField.ChildFieldName);
                if (bp.ItemsSource != null)
                    ((ObservableCollection<LookupItem>)bp.ItemsSource).Clear();
                ObservableCollection<LookupItem> oc = new ObservableCollection<LookupItem>();
                oc.Add(new LookupItem() { Code = string.Empty, Description = string.Empty });
                bp.ItemsSource = oc;
                bp.SelectedIndex = 0;
                bp.IsEnabled = false;
                AssetSearchField assetSearchField = FindAssetField(bp.StyleId);
                if (!string.IsNullOrEmpty(assetSearchField.ChildFieldName))
                    ClearChildValues(assetSearchField);
            }
        }

        /// <summary>
        /// Enables search when at least one entry has text or one picker holds a non-blank code.
        /// Text made only of spaces still counts as filled.
        /// </summary>
        private void EnableSearchButton()
        {
            try
            {
                bool buttonEnabled = false;
                foreach (View v in m_SearchContentsSL.Children)
                {
                    if (v is Entry)
                    {

                        if (string.IsNullOrEmpty(((Entry)v).Text))
                            continue;
                        else
                        {
                            buttonEnabled = true;
                            break;
                        }

                    }
                    else if (v is BindablePicker)
                    {
                        BindablePicker bp = (BindablePicker)v;
                        if (bp.SelectedItem != null && !string.IsNullOrEmpty(((LookupItem)bp.SelectedItem).Code))
                        {
                            buttonEnabled = true;
                            break;
                        }
                    }
                }
                if (this.AssetSearchCommand != null)
                {
                    AssetSearchCommand.IsEnabled = buttonEnabled;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error enabling the search button in Asset Search.");
            }
        }

        /// <summary>
        /// Posts to the main thread, then zooms to the result and draws one highlight graphic.
        /// Points zoom to their centre at the configured scale and get a picture marker; lines and
        /// polygons zoom to their extent widened slightly. Any other geometry type adds an empty
        /// graphic.
        /// </summary>
        private void ShowResultLocation(EFHierarchicalResultItem efhri)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {    //get graphic title 
                    if (string.IsNullOrEmpty(efhri.ItemLabel))
                        m_GraphicTitle = CurrentAssetSearch.Label;
                    else
                        m_GraphicTitle = efhri.ItemLabel;

                    // A result without geometry shows a warning and draws nothing.
                    if (efhri.Feature.Geometry == null)
                    {
                        await EFMessenger.warningMsg("Null geometry found for asset ...");
                        return;
                    }



                    Graphic g = new Graphic();

                    switch (efhri.Feature.Geometry.GeometryType)
                    {
                        case GeometryType.Point:
                            PictureMarkerSymbol pms = await EFUtils.GetPointLocationPictureMarkerSymbol();
                            EFUtils.SetMapViewpoint(EFUtils.GetGeomCenter(efhri.Feature.Geometry), ConfigManager.AssetSearchToolSettings.ZoomScale, 0.5);
                            g = new Graphic(efhri.Feature.Geometry, efhri.Feature.Attributes, pms);
                            break;
                        case GeometryType.Polyline:
                            SimpleLineSymbol sls = EFUtils.GetLineHighlightSymbol();
                            EFUtils.SetMapViewpoint(EFUtils.ExpandWebMercatorEnvelope(efhri.Feature.Geometry.Extent, 0.00002), 0.5);
                            g = new Graphic(efhri.Feature.Geometry, efhri.Feature.Attributes, sls);
                            break;
                        case GeometryType.Polygon:
                            SimpleFillSymbol sfs = EFUtils.GetPolygonHighlightSymbol();
                            EFUtils.SetMapViewpoint(EFUtils.ExpandWebMercatorEnvelope(efhri.Feature.Geometry.Extent, 0.00002), 0.5);
                            g = new Graphic(efhri.Feature.Geometry, efhri.Feature.Attributes, sfs);
                            break;
                    }
                    // Clearing again here matters because this work runs on the main thread after
                    // the caller's ClearGraphics.
                    m_GraphicsOverlay.Graphics.Clear();
                    m_GraphicsOverlay.Graphics.Add(g);
                }
                catch (Exception ex)
                {
                    EFMessenger.ShowAndLogExceptions(ex, "Error showing the result's location in Asset Search.");
                }
            });
        }

        /// <summary>
        /// Prefers the renamed, filtered alias attributes and falls back to the graphic's
        /// attributes. It reorders them to the layer's field order unless alphabetical sort is
        /// configured, then builds display rows with title-cased names and dates reduced to their
        /// date part.
        /// </summary>
        private void PopulateFeatureAttributes(EFHierarchicalResultItem selectedAsset)
        {
            try
            {
                IDictionary<string, object> attrToUse = new Dictionary<string, object>();
                bool usingAliasAttributes = false;
                if (selectedAsset.OriginalAliasAttributes != null && selectedAsset.OriginalAliasAttributes.Count > 0)
                {
                    attrToUse = selectedAsset.OriginalAliasAttributes;
                    usingAliasAttributes = true;
                }
                else
                {
                    attrToUse = selectedAsset.Feature.Attributes;
                    usingAliasAttributes = false;
                }

                if (!ConfigManager.IdentifyToolSettings.IsAlphabeticalSort)
                {
                    attrToUse = EFUtils.SetAttributeOrderToMxdOrder(selectedAsset.FeatureTable, attrToUse, usingAliasAttributes);
                }
                FeatureAttributes.DisposeObservableCollection();
                // Information about the culture, needed for ToTitleCase()
                TextInfo textInfo = new CultureInfo("en-US", false).TextInfo;

                //convert the attributes to a list of what to display
                var featureAttributesTempList = new List<FeatureAttribute>();

                // Names are title-cased with a fixed en-US culture, so "pole number" becomes "Pole
                // Number" on every device.
                foreach (KeyValuePair<string, object> featureAttribute in attrToUse)
                {
                    object fieldValue;
                    // Only DateTimeOffset values are changed; their Date is a midnight DateTime,
                    // so the text shows that midnight time in the current culture's format.
                    if (featureAttribute.Value != null && featureAttribute.Value.GetType() == typeof(DateTimeOffset))
                        fieldValue = ((DateTimeOffset)featureAttribute.Value).Date.ToString();
                    else
                        fieldValue = featureAttribute.Value;
                    featureAttributesTempList.Add(new FeatureAttribute()
                    {
                        // Convert attribute name to Title case
                        FieldName = textInfo.ToTitleCase(featureAttribute.Key),
                        FieldValue = fieldValue
                    });
                }
                // A new collection replaces the old one, so the property raises a change
                // notification.
                FeatureAttributes = new ObservableCollection<object>(featureAttributesTempList);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error populating the feature attributes in Asset Search.");
            }
        }

        /// <summary>
        /// Routes to the centre of the selected geometry, with the result's sublabel in brackets as
        /// the title. When no external routing app is configured, it first switches to the address
        /// search tool, then asks for the route start.
        /// </summary>
        private async void RouteToAsset(object parameter)
        {
            try
            {
                MapPoint routeEndLocation = EFUtils.GetGeomCenter(SelectedSearchResultItem.Feature.Geometry);
                string routeEndTitle = "[" + SelectedSearchResultItem.ItemSublabel + "]";
                if (!ApplicationManager.AddressSearchTool.IsExternalRoutingSoftwareAvailableAndConfigured)
                    EFEventManager.EFToolChanged(this, EFEnums.EFTools.AddressSearchTool);
                await ApplicationManager.AddressSearchTool.PromptForRoutePosition(routeEndTitle, routeEndLocation);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error routing to the asset.");
            }
        }

        private void ViewSearchUI(object parameter)
        {
            ShowAssetList = false;
        }

        /// <summary>
        /// Removes each shown result's graphic from the highlight overlay and flashes it, with the
        /// command disabled meanwhile. A 3000 ms timer that returns false, and so fires once, turns
        /// the command back on. The overlay reference is saved first and written back when the
        /// timer fires.
        /// </summary>
        private void FlashAllAssets(object parameter)
        {
            try
            {
                m_tempGraphicsOverlay = m_GraphicsOverlay;
                try
                {
                    FlashAllAssetCommand.IsEnabled = false;
                    foreach (EFHierarchicalResultItem efHierarItem in CurrentBindableSearchResultItem)
                    {
                        m_GraphicsOverlay.Graphics.Remove(efHierarItem.Feature);
                        EFUtils.FlashGraphic(efHierarItem.Feature, false);
                    }
                }
                catch (Exception)
                {
                    // A failure partway through still lets the timer below turn the command back
                    // on.
                    EFMessenger.toastMsg("Could not highlight device. Please try again...");
                }

                Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(3000), () =>
                {
                    m_GraphicsOverlay = m_tempGraphicsOverlay;
                    FlashAllAssetCommand.IsEnabled = true;
                    return false;
                });
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error flashing all assets.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Identifies at most one graphic on the highlight overlay within a tolerance of 10 around
        /// the tap, graphics only and without popups.
        /// </summary>
        private async void MainMapView_GeoViewTapped(object sender, GeoViewInputEventArgs e)
        {
            try
            {
                double radius = 10;
                int maxFeatures = 1;
                IdentifyGraphicsOverlayResult idGOR = await ApplicationManager.MainMapView.IdentifyGraphicsOverlayAsync(m_GraphicsOverlay, e.Position, radius, false, maxFeatures);
            }

            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error firing GeoViewTapped event in Asset Search.");
            }
        }

        /// <summary>
        /// The highlight overlay exists only after config load; until then ClearGraphics does
        /// nothing.
        /// </summary>
        public override void EFEventManager_evConfigLoaded(object sender, EventArgs e)
        {
            m_GraphicsOverlay = EFUtils.GetToolGraphicsLayer("AssetSearchToolGraphicsLayer");
        }

        /// <summary>
        /// Switching to this tool sets it up, and any other tool change tears it down.
        /// </summary>
        public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
        {
            if (e.CurrentTool == EFEnums.EFTools.assetSearchTool)
                SetTool();
            else
                UnsetTool();
        }

        public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
        /* This function needs to be overridden with an emty body 
         * so that ViewModelBase calls do not run on event */
        { }
        /// <summary>
        /// Subscribes to map taps and builds the tabs unless an earlier UnsetTool recorded them as
        /// built. Each SetTool must be paired with an UnsetTool, or the tap handler would be
        /// subscribed twice.
        /// </summary>
        public override void SetTool()
        {
            ApplicationManager.MainMapView.GeoViewTapped += MainMapView_GeoViewTapped;
            if (!tabsAlreadySet)
                SetSearchTabs();

        }

        /// <summary>
        /// Removes the highlight and the tap handler. It records the tabs as built only when one
        /// was visible, so a configuration with no schemas is checked again on the next activation.
        /// </summary>
        public override void UnsetTool()
        {
            ClearGraphics();
            if (ElectricTabVisible || GasTabVisible)
                tabsAlreadySet = true;
            ApplicationManager.MainMapView.GeoViewTapped -= MainMapView_GeoViewTapped;

        }

    }
    #endregion
}
