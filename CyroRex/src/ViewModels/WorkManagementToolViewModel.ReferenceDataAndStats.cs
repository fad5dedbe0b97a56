using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Tasks;
using Esri.ArcGISRuntime.Tasks.Offline;
using CyroRex.Components;
using CyroRex.Interfaces;
using CyroRex.Models.WorkManagement;
using CyroRex.Extensions;
using CyroRex.Utils;
using System.Collections.ObjectModel;
using Xamarin.Essentials;
using Esri.ArcGISRuntime.Symbology;
using System.Drawing;
using Esri.ArcGISRuntime.UI;

namespace CyroRex.ViewModels
{
	public partial class WorkManagementToolViewModel : OfflineToolViewModel
	{
		#region methods
        private async Task LoadWorkOrderFeatureClassRef()
        {           
            try
            {
                BusyContent = "Loading work order feature class ref table ...";
                // The list is cleared before the table lookup, so a missing table leaves it empty
                // rather than stale. The sort-field dictionary is only rebuilt once a table is
                // found.
                m_WorkOrderFeatureClassRefs.Clear();
                // get a ref to the work order feature class ref table
                GeodatabaseFeatureTable workOrderFeatureClassRef = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, WorkOrderFeatureClassRefLayer);

                if (workOrderFeatureClassRef == null)
                {
                    await EFMessenger.infoMsg("Unable to find work order feature class ref table in geodatabase ...");
                    return;
                }

                var features = await m_LocalGDBStallion.QueryFeatureTable(workOrderFeatureClassRef, string.Empty);
                
                WorkOrderFeatureClassRefSortFields = new Dictionary<string, string>();

                foreach (var currFeature in features)
                {
                    m_WorkOrderFeatureClassRefs.Add(new WorkOrderFeatureClassRef()
                    {
                        GlobalId = (Guid)currFeature.Attributes[WorkOrderFeatureClassRef_GlobalId]
                        ,																					  
                        WorkOrderTaskTypeGlobalId = (Guid)currFeature.Attributes[WorkOrderFeatureClassRef_WorkOrderTaskTypeGlobalId]
                        ,
                        FeatureClassName = currFeature.Attributes[WorkOrderFeatureClassRef_FeatureClassName] == null ? string.Empty : currFeature.Attributes[WorkOrderFeatureClassRef_FeatureClassName].ToString()
                        ,
                        FeatureClassAliasName = currFeature.Attributes[WorkOrderFeatureClassRef_FeatureClassAliasName] == null ? string.Empty : currFeature.Attributes[WorkOrderFeatureClassRef_FeatureClassAliasName].ToString()
                        ,
                        FeatureClassDefExpr = currFeature.Attributes[WorkOrderFeatureClassRef_FeatureClassDefExpr] == null ? string.Empty : currFeature.Attributes[WorkOrderFeatureClassRef_FeatureClassDefExpr].ToString()
                        ,
                        FeatureClassDisplayField = currFeature.Attributes[WorkOrderFeatureClassRef_FeatureClassDisplayField] == null ? string.Empty : currFeature.Attributes[WorkOrderFeatureClassRef_FeatureClassDisplayField].ToString()
                        ,
                        FeatureClassSortField = currFeature.Attributes[WorkOrderFeatureClassRef_FeatureClassSortField] == null ? string.Empty : currFeature.Attributes[WorkOrderFeatureClassRef_FeatureClassSortField].ToString()
                        ,
                        FeatureClassKeyFieldName = currFeature.Attributes[WorkOrderFeatureClassRef_FeatureClassKeyFieldName] == null ? string.Empty : currFeature.Attributes[WorkOrderFeatureClassRef_FeatureClassKeyFieldName].ToString()
                        ,
                        FeatureClassKeyFieldType = currFeature.Attributes[WorkOrderFeatureClassRef_FeatureClassKeyFieldType] == null ? string.Empty : currFeature.Attributes[WorkOrderFeatureClassRef_FeatureClassKeyFieldType].ToString()
                    });

                    // Only the first row for a given feature class name supplies the sort field.
                    // Later rows with the same name are still added to
                    // m_WorkOrderFeatureClassRefs, but they do not change the dictionary. Rows
                    // with a null name share the empty-string key.
                    if (!WorkOrderFeatureClassRefSortFields.ContainsKey(m_WorkOrderFeatureClassRefs[m_WorkOrderFeatureClassRefs.Count - 1].FeatureClassName))
                    {
                        WorkOrderFeatureClassRefSortFields.Add(m_WorkOrderFeatureClassRefs[m_WorkOrderFeatureClassRefs.Count - 1].FeatureClassName, m_WorkOrderFeatureClassRefs[m_WorkOrderFeatureClassRefs.Count - 1].FeatureClassSortField);
                    }
                }	// end for each found feature
			}
			catch (Exception e)
			{
				nlogLogger.Error(e, e.StackTrace);
                EFMessenger.ShowAndLogExceptions(e, string.Empty, false);
            }
		}

		private async Task LoadFeatureClassRelationships()
		{
			try
			{
				BusyContent = "Loading feature class relationships ...";
				// Both lists are cleared up front. A missing relationship table returns early and
				// leaves both of them empty.
				m_FeatureClassRelationships.Clear();
				m_RelationshipToComments.Clear();

				GeodatabaseFeatureTable featureClassRelationships = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, FeatClassRelationshipLayer);

				if (featureClassRelationships == null)
				{
					await EFMessenger.infoMsg("Unable to find feature class relationship table in geodatabase ...");
					return;
				}
								
				var relFeatures = await m_LocalGDBStallion.QueryFeatureTable(featureClassRelationships, string.Empty);
				foreach (var currFeature in relFeatures)
				{
					m_FeatureClassRelationships.Add(new FeatureClassRelationship()
					{
						GlobalId = (Guid)currFeature.Attributes[FeatClassRelationship_GlobalId]
						,
						WorkOrderFclassRefGlobalId = (Guid)currFeature.Attributes[FeatClassRelationship_WorkOrderFclassRefGlobalId]
						,
						Cardinality = currFeature.Attributes[FeatClassRelationship_Cardinality] == null ? string.Empty : currFeature.Attributes[FeatClassRelationship_Cardinality].ToString()
						,
						OriginClass = currFeature.Attributes[FeatClassRelationship_OriginClass] == null ? string.Empty : currFeature.Attributes[FeatClassRelationship_OriginClass].ToString()
						,
						OriginPrimaryKey = currFeature.Attributes[FeatClassRelationship_OriginPrimaryKey] == null ? string.Empty : currFeature.Attributes[FeatClassRelationship_OriginPrimaryKey].ToString()
						,
						OriginForeignKey = currFeature.Attributes[FeatClassRelationship_OriginForeignKey] == null ? string.Empty : currFeature.Attributes[FeatClassRelationship_OriginForeignKey].ToString()
						,
						DestinationClass = currFeature.Attributes[FeatClassRelationship_DestinationClass] == null ? string.Empty : currFeature.Attributes[FeatClassRelationship_DestinationClass].ToString()
						,
						DestinationPrimaryKey = currFeature.Attributes[FeatClassRelationship_DestinationPrimaryKey] == null ? string.Empty : currFeature.Attributes[FeatClassRelationship_DestinationPrimaryKey].ToString()
						,
						DestinationForeignKey = currFeature.Attributes[FeatClassRelationship_DestinationForeignKey] == null ? string.Empty : currFeature.Attributes[FeatClassRelationship_DestinationForeignKey].ToString()
						,
						ForwardPathLabel = currFeature.Attributes[FeatClassRelationship_ForwardPathLabel] == null ? string.Empty : currFeature.Attributes[FeatClassRelationship_ForwardPathLabel].ToString()
						,
						BackwardPathLabel = currFeature.Attributes[FeatClassRelationship_BackwardPathLabel] == null ? string.Empty : currFeature.Attributes[FeatClassRelationship_BackwardPathLabel].ToString()
						,
						IsSelectable = currFeature.Attributes[FeatClassRelationship_IsSelectable] != null && bool.TryParse(currFeature.Attributes[FeatClassRelationship_IsSelectable].ToString(), out bool temp) ? temp : false
					});
				}	// end for each found relationship feature
				
				// now get relationship to comment information
				GeodatabaseFeatureTable relationshipToComment = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, RelationshipToCommentLayer);

				// If this table is missing, the relationships loaded above stay in place, but
				// m_RelationshipToComments stays empty.
				if (relationshipToComment == null)
				{
					await EFMessenger.infoMsg("Unable to find relationship to comment table in geodatabase ...");
					return;
				}
								
				var commentFeatures = await m_LocalGDBStallion.QueryFeatureTable(relationshipToComment, string.Empty);

				foreach (var currFeature in commentFeatures)
				{
					m_RelationshipToComments.Add(new RelationshipToComment()
					{
						GlobalId = (Guid)currFeature.Attributes[RelationshipToComment_GlobalId]
						,
						FclassRelationshipGlobalId = (Guid)currFeature.Attributes[RelationshipToComment_FclassRelationshipGlobalId]
						,
						WorkOrderCommentLookupGlobalId = (Guid)currFeature.Attributes[RelationshipToComment_WorkOrderCmtLookupGlobalId]
						,
						SelectedDestinationClassField = currFeature.Attributes[RelationshipToComment_SelectedDestinationClassFld] == null ? string.Empty : currFeature.Attributes[RelationshipToComment_SelectedDestinationClassFld].ToString()
					});
				}	// end for each found relationship feature				
			}
			catch (Exception e)
			{
				nlogLogger.Error(e, e.StackTrace);
                EFMessenger.ShowAndLogExceptions(e, string.Empty, false);
            }		
		}

		/// <summary>
		/// Returns the attribute as text, or the given default.
		/// </summary>
		private string GetAttributeWithDefault(Feature feature, string attName, string defaultValue)
		{
			string attValue = defaultValue;
			// The default is used when the attribute is missing or null. Otherwise the value's
			// ToString result is returned, which may be an empty string.
			if (feature.Attributes.ContainsKey(attName) && feature.Attributes[attName] != null)
			{
				attValue = feature.Attributes[attName].ToString();
			}

			return attValue;
		}

		/// <summary>
		/// Returns true only when the table was found and every row was read without an exception.
		/// </summary>
		private async Task<bool> LoadUserAssignments()
        {
			bool success = false;

			try
			{
                BusyContent = "Loading user assignments ...";
                UserAssignments.Clear();

                GeodatabaseFeatureTable userAssignmentTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, UserAssignmentLayer);
				if (userAssignmentTable == null)
				{
					await EFMessenger.warningMsg(string.Format("Unable to find {0} table in geodatabase.", UserAssignmentLayer));
					return false;
				}

				// Matching is case-insensitive because both sides are lowercased. The user id and
				// group name have single quotes doubled so they stay inside the SQL string
				// literal. The query keeps rows for this user, for the all-workers name and for
				// the selected portal group.
				string whereClause = $"LOWER({UserAssignment_Portal_Username}) IN ('{ApplicationManager.GlobalUserId.ToLower().Replace("'", "''")}', '{AllWorkersUserName.ToLower()}','{ApplicationManager.SelectedPortalGroupName.ToLower().Replace("'", "''")}')";
                var results = await m_LocalGDBStallion.QueryFeatureTable(userAssignmentTable, whereClause);

                foreach (var result in results)
                {
                    // there could be downloaded features in the data that could be deleted (rolling baseline), so check before using
                    if (result.Attributes[UserAssignment_WorkOrder_GlobalID] != null)
                    {
                        UserAssignment userAssignment = new UserAssignment();

						// The ids are parsed from their text form, so a value that is not a Guid
						// throws. The catch then returns false, and any assignments added before
						// the failure remain in UserAssignments.
						userAssignment.WorkOrderGlobalId = Guid.Parse(result.Attributes[UserAssignment_WorkOrder_GlobalID].ToString());
						userAssignment.PortalUserName = result.Attributes[UserAssignment_Portal_Username].ToString();
						
					    userAssignment.GlobalId = Guid.Parse(result.Attributes[UserAssignment_GlobalID].ToString());
                        UserAssignments.Add(userAssignment);
                    }
                }

				success = true;
			}
			catch (Exception e)
			{
				nlogLogger.Error(e, e.StackTrace);
                EFMessenger.ShowAndLogExceptions(e, string.Empty, false);
            }

			return success;
		}
						
		/// <summary>
		/// Returns null when the attribute is null.
		/// </summary>
		private DateTime? GetDateFromAttribute(Feature feature, string attribute)
		{
			if (feature.Attributes[attribute] == null)
			{
				return null;
			}

			// A non-null value must be a DateTimeOffset, otherwise the cast throws. The value is
			// converted to local time.
			return ((DateTimeOffset)feature.Attributes[attribute]).ToLocalDateTime();
		}
		
		private async Task LoadWorkFeatureStats()
		{
			BusyContent = "Loading Work Orders ...";

			// The three passes run one after another and share each work order's WorkCodeCounts.
			// Their order decides which counts survive the resets inside each pass.
			await LoadWorkPointStats();
			await LoadWorkLineStats();
			await LoadWorkPolygonStats();

			// This is set even when a pass failed, because each pass catches its own exceptions.
			SelectedWorkOrder.WorkFeatureStatsLoaded = true;
		}		
		
		/// <summary>
		/// this method counts status values for work points and aggregates them to the work order
		/// note that you need to find the right work order to add the stats to before aggregating for count text string
		/// </summary>		
		private async Task LoadWorkPointStats()
		{
			try
			{
				GeodatabaseFeatureTable workFeatures = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderPoint");
				SetStatusCodedValues(workFeatures);

				// init all work orders
				foreach (WorkOrder workOrder in WorkOrders)
				{
					SetStatusCodedValuesForWorkOrder(workOrder);
				}

				QueryParameters queryParameters = new QueryParameters();
				queryParameters.ReturnGeometry = false;
				queryParameters.WhereClause = string.Empty;

				var features = await workFeatures.QueryFeaturesAsync(queryParameters);

				await Task.Run(() =>
				{
					// find the work order
					WorkOrder lastWorkOrder = null;

					foreach (var feature in features)
					{
						if (feature.Attributes[WorkOrderPoint_WorkOrder_GlobalID] != null)
						{
							// since there can be a lot of records, let's try to reduce the searching when the last searched on is the same as the current feature
							if (lastWorkOrder == null || lastWorkOrder.GlobalId != (Guid)feature.Attributes[WorkOrderPoint_WorkOrder_GlobalID])
							{
								// if we are dealing with several thousand points, the use of a dictionary could prove to be more efficient
								lastWorkOrder = WorkOrders.FirstOrDefault(a => a.GlobalId == (Guid)feature.Attributes[WorkOrderPoint_WorkOrder_GlobalID]);
							}

							// The id may point to a work order that is not in WorkOrders, for
							// example one not assigned to this user. That feature is then skipped
							// and not counted.
							if (lastWorkOrder != null)
							{
								// Each status value is read as text and converted to a byte, then
								// used as the key of WorkCodeCounts. A null status, a non-numeric
								// value or one outside 0 to 255 throws here. That exception ends
								// the whole Task.Run, so the catch block sees it and the remaining
								// counts for this pass stay partial.
								lastWorkOrder.WorkCodeCounts[Convert.ToSByte(feature.Attributes[WorkOrderPoint_Status].ToString())]++;
							}
						}
					}
				});

				foreach (WorkOrder workOrder in WorkOrders)
				{
					// make sure the role information is correct
					foreach (KeyValuePair<short, long> workCodeCount in workOrder.WorkCodeCounts)
					{
						// Status key 0 is ignored here. Any other status with a nonzero count
						// drops the work order's cached WorkFeatures and gives it a new empty
						// collection. The break makes this happen at most once per work order.
						if (workCodeCount.Key != 0 && workCodeCount.Value > 0)
						{
							// can update role 
							workOrder.DisposeWorkFeatures();
							workOrder.WorkFeatures = new ObservableCollection<WorkFeature>();
							break;
						}
					}

					SetCountText(workOrder);
				}
			}
			catch (Exception e)
			{
				// The busy state is cleared here so that a failed pass does not leave the busy
				// indicator on. The later passes still run.
				IsBusy = false;

				nlogLogger.Error(e, e.StackTrace);
                EFMessenger.ShowAndLogExceptions(e, string.Empty, false);
            }			
		}

		/// <summary>
		/// this method counts status values for work lines and aggregates them to the work order
		/// note that you need to find the right work order to add the stats to before aggregating for count text string
		/// </summary>		
		private async Task LoadWorkLineStats()
		{
			try
			{
				GeodatabaseFeatureTable workFeatures = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderLine");				

				SetStatusCodedValues(workFeatures);

				// init all work orders
				foreach (WorkOrder workOrder in WorkOrders)
				{
					// requery if we are refreshing and if the work order still contains the work orders..
					if (string.IsNullOrWhiteSpace(workOrder.CountText))
					{						
						SetStatusCodedValuesForWorkOrder(workOrder);						
					}
				}			
				
				QueryParameters queryParameters = new QueryParameters();
				queryParameters.ReturnGeometry = false;
				queryParameters.WhereClause = string.Empty;

				var features = await workFeatures.QueryFeaturesAsync(queryParameters);

				await Task.Run(() =>
				{
					// find the work order
					WorkOrder lastWorkOrder = null;

					foreach (var feature in features)
					{
						if (feature.Attributes[WorkOrderLine_WorkOrder_GlobalID] != null)
						{
							// since there can be a lot of records, let's try to reduce the searching when the last searched on is the same as the current feature
							if (lastWorkOrder == null || lastWorkOrder.GlobalId != (Guid)feature.Attributes[WorkOrderLine_WorkOrder_GlobalID])
							{
								// if we are dealing with several thousand points, the use of a dictionary could prove to be more efficient
								lastWorkOrder = WorkOrders.FirstOrDefault(a => a.GlobalId == (Guid)feature.Attributes[WorkOrderLine_WorkOrder_GlobalID]);
							}

							if (lastWorkOrder != null)
							{
								lastWorkOrder.WorkCodeCounts[Convert.ToSByte(feature.Attributes[WorkOrderLine_Status].ToString())]++;
							}
						}
					}
				});

				foreach (WorkOrder workOrder in WorkOrders)
				{
					// make sure the role information is correct
					foreach (KeyValuePair<short, long> workCodeCount in workOrder.WorkCodeCounts)
					{
						if (workCodeCount.Key != 0 && workCodeCount.Value > 0)
						{
							// can update role 
							workOrder.DisposeWorkFeatures();
							workOrder.WorkFeatures = new ObservableCollection<WorkFeature>();
							break;
						}
					}

					SetCountText(workOrder);
				}
			}
			catch (Exception e)
			{
				IsBusy = false;

				nlogLogger.Error(e, e.StackTrace);
                EFMessenger.ShowAndLogExceptions(e, string.Empty, false);
            }
		}

		/// <summary>
		/// this method counts status values for work polygons and aggregates them to the work order
		/// note that you need to find the right work order to add the stats to before aggregating for count text string
		/// </summary>		
		private async Task LoadWorkPolygonStats()
		{
			try
			{
				GeodatabaseFeatureTable workFeatures = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderPolygon");
				SetStatusCodedValues(workFeatures);

				// init all work orders
				foreach (WorkOrder workOrder in WorkOrders)
				{
					// As in the line pass, only work orders without count text are reset before the
					// polygons are counted.
					if (string.IsNullOrWhiteSpace(workOrder.CountText))
					{
						SetStatusCodedValuesForWorkOrder(workOrder);
					}
				}

				QueryParameters queryParameters = new QueryParameters();
				queryParameters.ReturnGeometry = false;
				queryParameters.WhereClause = string.Empty;
								
				var features = await workFeatures.QueryFeaturesAsync(queryParameters);

				await Task.Run(() =>
				{
					// find the work order
					WorkOrder lastWorkOrder = null;

					foreach (var feature in features)
					{
						if (feature.Attributes[WorkOrderPolygon_WorkOrder_GlobalID] != null)
						{
							// since there can be a lot of records, let's try to reduce the searching when the last searched on is the same as the current feature
							if (lastWorkOrder == null || lastWorkOrder.GlobalId != (Guid)feature.Attributes[WorkOrderPolygon_WorkOrder_GlobalID])
							{
								// if we are dealing with several thousand points, the use of a dictionary could prove to be more efficient
								lastWorkOrder = WorkOrders.FirstOrDefault(a => a.GlobalId == (Guid)feature.Attributes[WorkOrderPolygon_WorkOrder_GlobalID]);
							}

							if (lastWorkOrder != null)
							{
								lastWorkOrder.WorkCodeCounts[Convert.ToSByte(feature.Attributes[WorkOrderPolygon_Status].ToString())]++;
							}
						}
					}
				});

				foreach (WorkOrder workOrder in WorkOrders)
				{
					// make sure the role information is correct
					foreach (KeyValuePair<short, long> workCodeCount in workOrder.WorkCodeCounts)
					{
						if (workCodeCount.Key != 0 && workCodeCount.Value > 0)
						{
							// can update role 
							workOrder.DisposeWorkFeatures();
							workOrder.WorkFeatures = new ObservableCollection<WorkFeature>();
							break;
						}
					}

					SetCountText(workOrder);
				}
			}
			catch (Exception e)
			{
				IsBusy = false;
                EFMessenger.ShowAndLogExceptions(e, string.Empty, false);
            }
		}

		/// <summary>
		/// get the feature layer name
		/// </summary>
		/// <param name="workFeature">feature</param>
		/// <returns></returns>
		private string GetFeatureLayerName(Feature workFeature)
		{
			string className = string.Empty;
			// NOTE this is being named using masked names from the database, and not aliased
			if (workFeature.Geometry?.GeometryType == GeometryType.Polyline)
			{
				className = WorkOrderLine_FeatureClass_Name;
			}
			else if (workFeature.Geometry?.GeometryType == GeometryType.Point)
			{
				className = WorkOrderPoint_FeatureClass_Name;
			}
			else
			{
				className = WorkOrderPolygon_FeatureClass_Name;
			}

			// A missing value gives an empty string. The indexer must still find the attribute
			// key.
			if (workFeature.Attributes[className] == null)
			{
				return string.Empty;
			}

			string featureClassName = workFeature.Attributes[className].ToString();
			List<Layer> layers = ApplicationManager.MainMap.AllLayers.Where(l => EFUtils.StripLayersScalePrefix(l.Name).ToUpper() == featureClassName.ToUpper()).ToList();
			// The service layer name is used only when exactly one map layer matches and that
			// layer is a FeatureLayer. Names are compared after the scale prefix is stripped and
			// both sides are uppercased. With no match, or more than one, the raw class name is
			// returned.
			if (layers.Count == 1 && layers[0] is FeatureLayer)
			{
				// This assumes the layer's feature table is an ArcGISFeatureTable. If it is not,
				// the cast gives null and reading LayerInfo throws.
				return EFUtils.StripLayersScalePrefix(((layers[0] as FeatureLayer).FeatureTable as ArcGISFeatureTable).LayerInfo.ServiceLayerName);
			}
			else 
			{
				return featureClassName;
			}
		}
		#endregion
	}
}
