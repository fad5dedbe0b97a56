using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using CyroRex.Components;
using static CyroRex.Components.ConfigManager;
using CyroRex.Interfaces;
using CyroRex.Models.WorkManagement;
using CyroRex.Utils;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        #region Methods
        /// <summary>
        /// The user can drag a work feature to a new location on the map.
        /// This feature must exist in the current Work Order.
        /// The Work Order boundary will now be updated to account for the new location.
        /// </summary>
        /// <param name="moveFeature">Current Work Feature that is to be moved</param>
        private async Task MoveSelectedWorkFeature(Feature moveFeature)
        {
            try
            {
                // A completed order rejects the move before any sketch state or event handler is
                // set up.
                if (SelectedWorkOrder.StatusCode == WorkManagementToolSettings.CompleteWorkCode)
                {
                    // Work order is completed 
                    EFMessenger.toastMsg("This work order is completed and the feature cannot be moved");
                    return;
                }

                m_MoveFeature = moveFeature;
                // Map taps are switched off while dragging so that a tap does not start another
                // action in the middle of the move.
                SubscribeToMapViewTappedEvent(false);

                #region SketchEditor Configuration

                SketchEditConfiguration sketchEditConfiguration = new SketchEditConfiguration
                {
                    AllowMove = true,
                    AllowRotate = false,
                    AllowVertexEditing = false,
                    RequireSelectionBeforeDrag = false
                };

                #region !!! Fix An Unusual Bug (UWP sometimes doesn't show magnifier) !!!

                // Writing false and then the saved value toggles the magnifier setting so the map
                // view applies it again; the end state is unchanged.
                bool initialMagnifierEnabledState = ApplicationManager.MainMapView.InteractionOptions.IsMagnifierEnabled;
                ApplicationManager.MainMapView.InteractionOptions.IsMagnifierEnabled = false;
                ApplicationManager.MainMapView.InteractionOptions.IsMagnifierEnabled = initialMagnifierEnabledState;

                #endregion

                #region Select Vertex Symbol
                if (m_MoveFeature.Geometry?.GeometryType == GeometryType.Point)
                {
                   // Using the plain vertex symbol for the selected vertex keeps a dragged point
                   // looking the same as when it is not selected.
                   ApplicationManager.MainMapView.SketchEditor.Style.SelectedVertexSymbol = ApplicationManager.MainMapView.SketchEditor.Style.VertexSymbol;
                }
                #endregion

                // The handler is added on every call and never removed in the shown code, so each
                // later move adds one more subscription.
                ApplicationManager.MainMapView.SketchEditor.GeometryChanged += SketchEditor_GeometryChanged;

                //Start the MainMapView.SketchEditor to edit the geometry
                #region Select Sketch Creation Mode
                SketchCreationMode sketchCreationMode;

                //Convert GeometryType to Sketch creationMode
                switch (m_MoveFeature.Geometry?.GeometryType)
                {
                    case GeometryType.Point:
                        sketchCreationMode = SketchCreationMode.Point;
                        break;
                    case GeometryType.Polyline:
                        sketchCreationMode = SketchCreationMode.Polyline;
                        break;
                    case GeometryType.Polygon:
                        sketchCreationMode = SketchCreationMode.Polygon;
                        break;
                    default:
                        sketchCreationMode = SketchCreationMode.Point;
                        break;
                }

                // Whatever the switch chose is overwritten here; the mode is parsed from the
                // geometry type name, so a geometry type with no same-named SketchCreationMode
                // throws, and a null geometry throws before parsing.
                sketchCreationMode = (SketchCreationMode)Enum.Parse(typeof(SketchCreationMode),
                    m_MoveFeature.Geometry.GeometryType.ToString());
                #endregion
                
                await ApplicationManager.MainMapView.SketchEditor.StartAsync(
                    m_MoveFeature.Geometry, sketchCreationMode, sketchEditConfiguration);
                #endregion

                #region Geodatabase
                // This runs only after StartAsync returns, that is, after the sketch has been
                // completed or cancelled.
                await GeodatabaseChanges();
                #endregion
            }
            catch (TaskCanceledException)
            {
                //Scenario is when initializing the sketch editor and action is cancelled
                return;
            }

            catch (Exception ex)
            {
                // Every failure is both logged and shown to the user; a cancelled sketch start is
                // caught above and ends silently.
                nlogLogger.Error(ex,ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                //Need to clear the variable so when moving the MapView on the map , it will not trigger it again and again
                MoveWorkFeature(null);
            }
        }

        /// <summary>
        /// Runs on every geometry change during the sketch. The first change that passes validation
        /// saves the feature, closes the sketch, and queues one outbound record.
        /// </summary>
        private async void SketchEditor_GeometryChanged(object sender, GeometryChangedEventArgs e)
        {
            try
            {
                #region Vertex Validation

                // A polyline's first part must keep its vertex count; if a drag added or removed
                // vertices, the original shape is put back and nothing is saved.
                if (m_MoveFeature.Geometry?.GeometryType == GeometryType.Polyline)
                {
                    var polylineAbout = (Polyline)m_MoveFeature.Geometry;
                    var polylineFrom = (Polyline)e.NewGeometry;
                    
                    //User move geometry and didnt update vertex
                    if (polylineAbout.Parts[0].PointCount != polylineFrom.Parts[0].PointCount)
                    {
                        // ReplaceGeometry raises GeometryChanged again with the original geometry,
                        // and that call then hits the unchanged-geometry check below.
                        ApplicationManager.MainMapView.SketchEditor.ReplaceGeometry(polylineAbout);
                        return;
                    }
                    
                    //User drag the line but does not update
                    if (m_MoveFeature.Geometry == e.NewGeometry)
                    { 
                        EFMessenger.toastMsg("Drag the work feature you want to move.");
                        return;
                    }
                }
                    
                
                if (m_MoveFeature.Geometry?.GeometryType == GeometryType.Polygon)
                {
                    var polygonAbout = (Polygon)m_MoveFeature.Geometry;
                    var polygonFrom = (Polygon)e.NewGeometry;
                    // Polygons are checked over all parts, e.g. rings of 5 and 4 points give 9,
                    // and any other total after the edit is rejected.
                    var pointSumPoligonAbout = polygonAbout.Parts.Sum(part => part.PointCount);
                    var pointSumPoligonFrom = polygonFrom.Parts.Sum(part => part.PointCount);
                    
                    //User move geometry and didnt update vertex
                    if (pointSumPoligonAbout != pointSumPoligonFrom )
                    {
                        ApplicationManager.MainMapView.SketchEditor.ReplaceGeometry(polygonAbout);
                        return;
                    }
                    
                    //User drag the line but does not update
                    if (m_MoveFeature.Geometry == e.NewGeometry)
                    { 
                        EFMessenger.toastMsg("Drag the work feature you want to move.");
                        return;
                    }
                }
                #endregion          
                #region Validation: Is the feature placed within the current work order boundary?
                //Check that the feature is within the Work Order boundary. If yes, then it will be allowed.
                //Otherwise, it will return an error message letting the user know that the feature needs to be within the current Work Order.
                //NOTE: When using work management tool to add new features 'Are' allowed outside of current Work Order
                if (!CanAddWorkFeaturesOutsideOfWorkOrder())
                {
                    // An order with no geometry skips the boundary check, so the move is allowed
                    // anywhere.
                    if (SelectedWorkOrder.Geometry != null && !GeometryEngine.Within(e.NewGeometry, SelectedWorkOrder.Geometry))
                    {
                        // Completing and then cancelling leaves the feature's stored geometry
                        // unchanged, because it is only assigned after this check.
                        await CompleteEditing();
                        CancelActiveSketch();
                        EFMessenger.toastMsg("Please select a location within the current Work Order...");
                        return;
                    } 
                }

                #endregion

                // Switch back to view mode to apply changes
                m_MoveFeature.Geometry = e.NewGeometry;
                // The table is updated before the sketch closes, so a failed update throws to the
                // catch with the sketch still active.
                await m_MoveFeature.FeatureTable.UpdateFeatureAsync(m_MoveFeature);
                await CompleteEditing();
                CancelActiveSketch();

                #region Update Zooming and Properties
                
                // FindWorkOrder is called with zooming suppressed so the map does not jump away
                // from the spot just chosen; the flag is restored straight after.
                m_ZoomToExtent = false;
                FindWorkOrder(m_MoveFeature);
                m_ZoomToExtent = true;

                MoveWorkFeature(null);

                #endregion

                #region Update work feature geometry in the selected work order collection

                //Update WorkFeatures geometry on the work order
                var globalId = (Guid)m_MoveFeature.GetAttributeValue(WorkOrderPoint_GlobalID);

                // FirstOrDefault returns null when the order has no feature with this GlobalID,
                // and the assignment then throws into the catch; the feature table has already
                // been updated by then.
                SelectedWorkOrder.WorkFeatures.FirstOrDefault(w => w.GlobalId == globalId).GeodatabaseFeature.Geometry =
                    m_MoveFeature.Geometry;

                #endregion

                #region Adjust any AdHoc Boundary Changes
                if (SelectedWorkOrder.IsAdhoc)
                {                    
                    // Ad hoc order boundaries are recomputed only after the order's feature list
                    // holds the new geometry.
                    await UpdateAdHocWorkOrderBoundary();
                }
                #endregion               

                #region Update Outbound Queue
                //Update the outboundQueue table with the move features record
                await EFUtils.CreateOutboundRecord(OutboundQueueGeodatabaseFeatureTable, SelectedWorkOrder.GlobalId,
                      m_MoveFeature.Geometry.GeometryType == GeometryType.Polyline
                        ? "WorkLineMove"
                        : m_MoveFeature.Geometry.GeometryType == GeometryType.Point
                            ? "WorkPointMove"
                            : "WorkPolygonMove", globalId);               
                #endregion
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex,ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// CompleteCommand runs only when the editor is on and the command can run, so calling this
        /// with no active sketch only waits.
        /// </summary>
        private async Task CompleteEditing()
        {
            //Make sure sketch editing has been completed
            if (ApplicationManager.MainMapView.SketchEditor.IsEnabled &&
                ApplicationManager.MainMapView.SketchEditor.CompleteCommand.CanExecute(null))
            {
                ApplicationManager.MainMapView.SketchEditor.CompleteCommand.Execute(null);
            }
            
            //Delay this is needed to prevent a crash on iOS
            await Task.Delay(100);
        }

        /// <summary>
        /// Safe to call when no sketch is active: the cancel command runs only while the editor is
        /// on and the command allows it.
        /// </summary>
        private void CancelActiveSketch()
        {
            if (ApplicationManager.MainMapView.SketchEditor.IsEnabled &&
                ApplicationManager.MainMapView.SketchEditor.CancelCommand.CanExecute(null))
            {
                ApplicationManager.MainMapView.SketchEditor.CancelCommand.Execute(null);
            }
        }
        #endregion
    }
}
