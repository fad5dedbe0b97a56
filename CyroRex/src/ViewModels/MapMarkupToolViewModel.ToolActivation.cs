/*
 * Activates and deactivates the map markup tool on the shared main map view. SetTool saves the
 * sketch editor's default symbols, then either loads the offline geodatabase or, when one is
 * present, shows the stored markups and their layers. It also subscribes to connectivity changes,
 * builds the tool graphics layer and draw commands on first use, and fills the owner filter.
 * UnsetTool ends any editing, puts back the saved symbols and removes the connectivity handler, so
 * SetTool and UnsetTool are expected to be called in pairs.
 */
using Esri.ArcGISRuntime.ArcGISServices;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.UI.Controls;
using CyroRex.Components;
using static CyroRex.Components.EFEnums;
using CyroRex.Events;
using CyroRex.Models.MapMarkup;
using CyroRex.Utils;
using System;
using Xamarin.Forms;

namespace CyroRex.ViewModels
{
    public partial class MapMarkupToolViewModel : OfflineToolViewModel
    {
        /// <summary>
        /// Null is the value passed when no shape type applies, as UnsetTool does when it resets
        /// which feature properties are visible.
        /// </summary>
        public enum MapMarkupShapeType { Freehand, Point, Polygon, Polyline, Text, NonZeroLeakPoint, ZeroLeakPattern, DimensionLine, WitnessLine, Null };

        //
        // Public methods
        //
        public override async void SetTool()
        {
            try
            {
                //Cache the default symbols for the Sketch Editor
                m_DefaultVertexSymbol = ApplicationManager.MainMapView.SketchEditor.Style.VertexSymbol;
                m_DefaultFillSymbol = ApplicationManager.MainMapView.SketchEditor.Style.FillSymbol;
                m_DefaultLineSymbol = ApplicationManager.MainMapView.SketchEditor.Style.LineSymbol;

                // Returning here still runs the finally block, so the layer definition queries are
                // applied and m_ToolLoaded ends up true even though nothing else was set up.
                if (IsBusy)
                    return;

                // m_ToolLoaded stays false for the whole load and is set back to true only in the
                // finally block.
                m_ToolLoaded = false;


                //If no GDB - get one (maybe offline)
                if (OfflineGeodatabase == null)
                {
                    // The markup tools stay disabled while there is no geodatabase to save into.
                    EnableMapMarkupTools(false);

                    if (ApplicationManager.ConnectedToInternet)
                        await SyncOfflineDB();
                    else
                    {
                        // Offline, no geodatabase is created here; the busy overlay shows the
                        // waiting message and the sync status records that creation is waiting on
                        // connectivity.
                        IsBusy = true;
                        BusyContent = WaitingForInternetConnection;
                        EFGeodatabase.EFCreateSyncStatus = EFCreateSyncStatus.WaitingOnConnectivity;
                    }
                }
                else
                {
                    //Set Collections
                    if (m_OriginalMapMarkupList.Count == 0)
                    {
                        // Markups are read only when the original list is empty, so later
                        // activations reuse what was already loaded.
                        await DisplayMapMarkups();
                    }

                    //Add Points
                    DisplayMapMarkupLayers();
                }

                //Subscribe to Internet Connectvitiy changes
                EFEventManager.evIsConnectedChanged += EFEventManager_evIsConnectedChanged;
                // The handler is called once straight away with the current state, so the tool
                // matches connectivity without waiting for the next change event.
                EFEventManager_evIsConnectedChanged(this, new IsConnectedChangedEventArgs { IsConnected = ApplicationManager.ConnectedToInternet });

                //Set tool graphics layer if not set
                if (MapMarkupToolGraphicsLayer == null)
                {
                    // A null graphics layer marks the first activation; the undo and redo
                    // subscriptions and the draw tool setup sit inside this check so repeated
                    // activations do not add duplicate handlers.
                    MapMarkupToolGraphicsLayer = EFUtils.GetToolGraphicsLayer("MapMarkupToolGraphics");
                    MapMarkupToolGraphicsLayer.IsVisible = true;

                    //Subscribe to Undo and Redo
                    ApplicationManager.MainMapView.SketchEditor.RedoCommand.CanExecuteChanged += RedoCommand_CanExecuteChanged;
                    ApplicationManager.MainMapView.SketchEditor.UndoCommand.CanExecuteChanged += UndoCommand_CanExecuteChanged;

                    //Set up the tool commands
                    await PopulateMapMarkupDrawTools();
                }

                //Owners
                if (MapMarkupOwners.Count == 0)
                {
                    // The owner options are filled only once, and index 0 ("All") is the default
                    // chosen below.
                    MapMarkupOwners.Add("All");
                    MapMarkupOwners.Add("Mine");
                    MapMarkupOwners.Add("Shared With Me");
                }

                //Defaults
                if (SelectedMapMarkupOwner == null)
                    SelectedMapMarkupOwner = MapMarkupOwners[0];

                //Populate measure values
                PopulateMeasureValues(MeasureTools.Line);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                // This runs after success, after a caught exception, and after the early busy
                // return.
                SetMapMarkupLayerDefQueries();
                m_ToolLoaded = true;
            }
        }
        /// <summary>
        /// Editing is completed before the sketch is cancelled, so finished work is kept. Removing
        /// the connectivity handler balances the one SetTool adds on each activation.
        /// </summary>
        public override async void UnsetTool()
        {
            //Cancel to avoid lost of work
            CompleteEditing();
            CancelActiveSketch();
            DeactivateSelect();

            SetFeaturePropertyVisibility(MapMarkupShapeType.Null);

            //Set back the fill and line syles
            ApplicationManager.MainMapView.SketchEditor.Style.FillSymbol = m_DefaultFillSymbol;
            ApplicationManager.MainMapView.SketchEditor.Style.LineSymbol = m_DefaultLineSymbol;
            ApplicationManager.MainMapView.SketchEditor.Style.VertexSymbol = m_DefaultVertexSymbol;

            //Unsubscribe to Internet Connectvitiy changes
            EFEventManager.evIsConnectedChanged -= EFEventManager_evIsConnectedChanged;
        }
    }
}
