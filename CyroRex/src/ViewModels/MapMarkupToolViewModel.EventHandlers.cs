using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Utils;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Portal;
using Esri.ArcGISRuntime.Tasks.Geocoding;
using Esri.ArcGISRuntime.UI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;
using static CyroRex.Components.EFEnums;
using CyroRex.Models.MapMarkup;
using Xamarin.Forms.Internals;
using Esri.ArcGISRuntime.Security;
using Map = Esri.ArcGISRuntime.Mapping.Map;
using System.Net.Http;
using System.Net.Http.Headers;
#if __ANDROID__
using Android.Print;
using CyroRex.Droid.Utils;
#endif

namespace CyroRex.ViewModels
{
    public partial class MapMarkupToolViewModel : OfflineToolViewModel
    {
        private readonly static INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog();

        private void SetMapMarkupLayerDefQueries()
        {
            try
            {
                var mapMarkupLayers = EFUtils.GetMapLayersByName(ConfigManager.MapMarkupToolSettings.MapMarkupLayerPrefix);

                foreach (FeatureLayer mapMarkupLayer in mapMarkupLayers)
                {
                    if (DisplayCurrentMapMarkupOnly)
                    {
                        if (SelectedMapMarkup != null)
                        {
                            mapMarkupLayer.DefinitionExpression = "MAPMARKUP_GLOBALID = '{" + SelectedMapMarkup.GlobalId.ToString().ToUpper() + "}'";
                        }
                    }
                    else
                    {
                        string strDef = string.Empty;
                        int i = 1;
                        foreach(MapMarkup mapMarkup in m_OriginalMapMarkupList)
                        {
                            if(i == m_OriginalMapMarkupList.Count)
                            {
                                strDef += "MAPMARKUP_GLOBALID = '{" + mapMarkup.GlobalId.ToString().ToUpper() + "}'";
                            }
                            else
                            {
                                strDef += "MAPMARKUP_GLOBALID = '{" + mapMarkup.GlobalId.ToString().ToUpper() + "}' OR ";
                            }

                            i += 1;
                        }

                        if(string.IsNullOrEmpty(strDef))
                        {
                            strDef = "1=2";
                        }

                        mapMarkupLayer.DefinitionExpression = strDef;
                    }
                }
            }
            catch (Exception exc)
            {
                EFMessenger.ShowAndLogExceptions(exc);
            }
        }
        private async Task<string> GetAToZValue()
        {
            try
            {
                m_AToZLabelList.Clear();
                QueryParameters queryParams = new QueryParameters();
                queryParams.ReturnGeometry = false;
                queryParams.WhereClause = "MAPMARKUP_GLOBALID = '{" + SelectedMapMarkup.GlobalId.ToString().ToUpper() + "}'";

                var results = await m_MapMarkupPointFeatureTable.QueryFeaturesAsync(queryParams);

                foreach (var feat in results)
                {
                    var strLabel = feat.GetAttributeValue(m_LabelTextFieldName) == null ? string.Empty : feat.GetAttributeValue(m_LabelTextFieldName).ToString();
                    if (EFUtils.IsAllLetters(strLabel))
                    {
                        m_AToZLabelList.Add(strLabel);
                    }
                }
                m_AToZLabelList.Sort();
                string val = m_AToZLabelList.Count == 0 ? null : m_AToZLabelList[m_AToZLabelList.Count - 1];
                string res = string.Empty;
                if (val != "Z")
                {
                    res = EFUtils.IncrementLetter(val);
                }

                return res;
            }
            catch (Exception exc)
            {
                EFMessenger.ShowAndLogExceptions(exc);
                return string.Empty;
            }
        }
        private void SetLineMeasurement(Geometry geom)
        {
            try
            {
                double totalMeasurement = GeometryEngine.LengthGeodetic(geom, null, GeodeticCurveType.Normal) * SelectedMeasureCode.ConversionFactor;
                var openPoly = geom as Polyline;
                if (openPoly.Parts[0].PointCount > 1)
                {
                    double lineSegment = GeometryEngine.LengthGeodetic(new Polyline(new List<MapPoint>() {
                    openPoly.Parts[0].Points[openPoly.Parts[0].PointCount - 2],
                    openPoly.Parts[0].Points[openPoly.Parts[0].PointCount - 1]},
                    ApplicationManager.MainMapView.SpatialReference), null, GeodeticCurveType.Normal)
                        * SelectedMeasureCode.ConversionFactor;

                    MeasureResult = string.Format("Segment Len: \n{0:#,##0.00} {1}", lineSegment, SelectedMeasureCode.Abbreviation);
                }

                MeasureResult = string.Format("{0}\nTotal Len: \n{1:#,##0.00} {2}", MeasureResult, totalMeasurement, SelectedMeasureCode.Abbreviation);


                //Segment Angle Calc
                if (ConfigManager.MapMarkupToolSettings.ShowLengthAndAzimuthResults && openPoly.Parts[0].PointCount > 1)
                {
                    var inverseResult = GeometryEngine.DistanceGeodetic(
                    openPoly.Parts[0].Points[openPoly.Parts[0].PointCount - 2],
                    openPoly.Parts[0].Points[openPoly.Parts[0].PointCount - 1],
                    LinearUnits.Meters,
                    AngularUnits.Degrees,
                    GeodeticCurveType.Normal);

                    MeasureResult = string.Format("{0}\nSegment Ang: \n{1:###0.0000}°", MeasureResult, inverseResult.Azimuth1);
                }
            }
            catch (Exception exc)
            {
                EFMessenger.ShowAndLogExceptions(exc);
            }
        }
        protected override void EFEventManager_evIsConnectedChanged(object sender, IsConnectedChangedEventArgs e)
        {
            if (SyncCommand == null)
            {
                return;
            }

            if (ConfigManager.MapMarkupToolSettings == null)
            {
                return;
            }

            SyncCommand.IsEnabled = e.IsConnected;
            base.EFEventManager_evIsConnectedChanged(sender, e);

            if (ConfigManager.MapMarkupToolSettings.LocalSketchingOnly)
            {
                SyncCommand.IsEnabled = false;
            }
            EnableMapMarkupListTools();
            if (ApplicationManager.ConnectedToInternet && !m_GetPortalUserNamesRunning && !m_DonePopulatingSharedUserList)
            {
                m_GetPortalUserNamesRunning = true;
                Task.Run(async () =>
                {
                    await GetPortalUserNames();
                });
            }

            if (!ApplicationManager.ConnectedToInternet)
            {
                m_GetPortalUserNamesRunning = false;
            }
        }
        private void HandleExceptionNicely(Exception exc)
        {
            nlogLogger.Error(exc, exc.Message);
            string msgToUser = $"An error was encountered during this operation.  Details have been logged.  Contact your system administrator for further follow-up.  Additional details: {exc.Message}";
            Device.BeginInvokeOnMainThread(async () =>
            {
                await EFMessenger.warningMsg(msgToUser);
            });
        }
        public async override void EFEventManager_evConfigLoaded(object sender, EventArgs e)
        {
            if (ConfigManager.MapMarkupToolSettings == null)
            {
                return;
            }

            var layerQueries = await Task.Run(() =>
            {
                return GenerateLayerQueries();
            });

            Device.BeginInvokeOnMainThread(async () =>
            {
                await ConfigLoadedAsync(ConfigManager.MapMarkupToolSettings, layerQueries);
            });

            if (ConfigManager.MapMarkupToolSettings != null)
            {
                AToZVisible = ConfigManager.MapMarkupToolSettings.AToZVisible;
                EnableAttachments = ConfigManager.MapMarkupToolSettings.EnableAttachments;
                ShowLengthAndAzimuthResults = ConfigManager.MapMarkupToolSettings.ShowLengthAndAzimuthResults;
            }
        }

        public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
        {
            if (e.CurrentTool == EFTools.MapMarkupTool)
            {
                SetTool();
            }
            else
            {
                UnsetTool();
            }
        }

        public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
        {
            m_CurrentMapToolType = e.ToolType;
        }
        #region SyncOfflineDatabase
        protected override async Task SyncOfflineDB()
        {
            try
            {
                IsBusy = true;

                SyncCountTotal = 1;
                SyncCountComplete = 0;
                var layerOptions = await GenerateLayerQueries();
                await SyncOrCreateDatabaseIfNotExistsAsync(ConfigManager.MapMarkupToolSettings, layerOptions);
            }
            catch (Exception exc)
            {
                EFMessenger.ShowAndLogExceptions(exc);
            }
            finally
            {
                SyncCountComplete = 0;
                SyncCountTotal = 0;
                await DisplayMapMarkups();
                SetMapMarkupLayerDefQueries();
            }
        }

        #endregion
        #region Measurement Tools

        private void PopulateMeasureValues(MeasureTools selTool)
        {
            try
            {
                SelectedMeasureCode = null;
                MeasureValues.Clear();
                MeasureValues = ConfigManager.MeasureToolSettings.MeasureObjects.Where(m => m.MeasureType == selTool).ToList();
                if (!string.IsNullOrEmpty(m_SavedLineMeasureCode))
                {
                    SelectedMeasureCode = MeasureValues.FirstOrDefault(mv => mv.Description == m_SavedLineMeasureCode);
                }

                if (SelectedMeasureCode == null)
                {
                    SelectedMeasureCode = MeasureValues[0];
                }
            }
            catch (Exception exc)
            {
                EFMessenger.ShowAndLogExceptions(exc);
            }
        }
        #endregion

        #region
        async Task AssociateWorkOrder(object parameter)
        {
            if (ApplicationManager.WorkManagementTool.SelectedWorkOrder == null)
            {
                await EFMessenger.infoMsg("Please select a work order in the Work Management Tool to associate with this Map Markup");
                return;
            }

            await SetSelectedMapMarkup((Guid)parameter, true);

            SelectedMapMarkup.WorkOrderGlobalId = ApplicationManager.WorkManagementTool.SelectedWorkOrder.GlobalId;
            SelectedMapMarkup.Feature.Attributes[m_WorkOrderGlobalIdFieldName] = ApplicationManager.WorkManagementTool.SelectedWorkOrder.GlobalId;
            SelectedMapMarkup.WorkOrderDisassociateVisible = true;
            SelectedMapMarkup.WorkOrderAssociateVisible = false;
            SelectedMapMarkup.WorkOrderDisplayValue = ApplicationManager.WorkManagementTool.SelectedWorkOrder.WorkOrderDisplayFieldValue1;
            SelectedMapMarkup.Feature.Attributes[m_WorkOrderDisplayName] = ApplicationManager.WorkManagementTool.SelectedWorkOrder.WorkOrderDisplayFieldValue1;
            EFLocalGDBStallion.UpdateFeature(m_MapMarkupFeatureTable, SelectedMapMarkup.Feature);
        }
        #endregion
        async Task DisassociateWorkOrder(object parameter)
        {
            await SetSelectedMapMarkup((Guid)parameter, true);

            if (await EFMessenger.yesNoMsg("Are you sure you want to disassociate this Map Markup from Work Order: " + SelectedMapMarkup.WorkOrderDisplayValue + "?", "Remove Work Order"))
            {
                SelectedMapMarkup.WorkOrderGlobalId = Guid.Empty;
                SelectedMapMarkup.Feature.Attributes[m_WorkOrderGlobalIdFieldName] = null;
                SelectedMapMarkup.WorkOrderDisassociateVisible = false;
                SelectedMapMarkup.WorkOrderAssociateVisible = true;
                SelectedMapMarkup.WorkOrderDisplayValue = string.Empty;
                EFLocalGDBStallion.UpdateFeature(m_MapMarkupFeatureTable, SelectedMapMarkup.Feature);
            }
        }
    }
}
