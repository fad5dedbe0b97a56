/*
 * Keeps the geodatabase work features of a work flow in step with what the user has done: it
 * writes result, comment and attachment counts, marks features complete, deletes a feature, and
 * counts and commits an asset's attachments. Each writer picks a work line, point or polygon table
 * from the geometry of m_WorkFeature. When WorkFlowParams.WorkFeatures is null it writes that one
 * feature; otherwise it writes every feature in that list. Completion and deletion also add a
 * record to the outbound queue table, and completion can stamp the work order's start and finish
 * dates. Most methods catch their exceptions and report them through EFMessenger;
 * UpdateCompletedWorkFeature lets them reach its caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using CyroRex.Components;
using CyroRex.Models.WorkManagement;
using CyroRex.Utils;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using CyroRex.Models;
using System.IO;
using CyroRex.Extensions;

using Plugin.Media;
using CyroRex.Interfaces;

namespace CyroRex.ViewModels.WorkManagement.WorkFlow
{
	public partial class WorkFlowVM : ViewModelBase, IDisposable
	{
		#region Methods


		/// <summary>
		/// Copies m_ResultCount, m_CommentCount and m_AttachmentCount into the target features and
		/// recomputes the symbol field. A field is set only if the feature has that attribute, and
		/// a feature is written back only if at least one field was set.
		/// </summary>
		private async Task UpdateWorkFeatureCounts()
		{
			try
			{
				bool bModified = false;

				GeodatabaseFeatureTable workPointTable;

				// A Polyline picks the line table, a MapPoint the point table, and any other
				// geometry, including none, the polygon table. The variable holds whichever of the
				// three matched.
				if (m_WorkFeature.Geometry is Polyline)
				{
					workPointTable = m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, WorkOrderLineLayer);
				}
				else if (m_WorkFeature.Geometry is MapPoint)
				{
					workPointTable = m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, WorkOrderPointLayer);
				}
				else
				{
					workPointTable = m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, WorkOrderPolygonLayer);
				}

				if (workPointTable == null) 
					throw new Exception("Unable to find work point table in geodatabase ...");

				// With no multi-selection, only the feature the page was opened on is updated.
				if (WorkFlowParams.WorkFeatures == null)
				{
					bModified = false;

					if (m_WorkFeature.Attributes.ContainsKey(ApplicationManager.WorkManagementTool.WorkOrderPoint_Result_Count))
					{
						m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Result_Count] = m_ResultCount;
						bModified = true;
					}

					if (m_WorkFeature.Attributes.ContainsKey(ApplicationManager.WorkManagementTool.WorkOrderPoint_Comment_Count))
					{
						m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Comment_Count] = m_CommentCount;
						bModified = true;
					}

					if (m_WorkFeature.Attributes.ContainsKey(ApplicationManager.WorkManagementTool.WorkOrderPoint_Attachment_Count))
					{
						m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Attachment_Count] = m_AttachmentCount;
						bModified = true;
					}

					if (m_WorkFeature.Attributes.ContainsKey(ApplicationManager.WorkManagementTool.WorkOrderPoint_Symbol_Field))
					{
						m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Symbol_Field] = CalculateSymbol();
						bModified = true;
					}

					if (bModified)
					{
						await m_GDBStallion.UpdateFeature(workPointTable, m_WorkFeature);
					}
				}
				else
				{
					// The table was chosen from m_WorkFeature's geometry, so every feature in the
					// list is written to that same table. bModified is reset for each feature so
					// that one feature's changes do not force a write of the next.
					foreach (Feature workFeature in WorkFlowParams.WorkFeatures)
					{
						bModified = false;

						if (workFeature.Attributes.ContainsKey(ApplicationManager.WorkManagementTool.WorkOrderPoint_Result_Count))
						{
							workFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Result_Count] = m_ResultCount;
							bModified = true;
						}

						if (workFeature.Attributes.ContainsKey(ApplicationManager.WorkManagementTool.WorkOrderPoint_Comment_Count))
						{
							workFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Comment_Count] = m_CommentCount;
							bModified = true;
						}

						if (workFeature.Attributes.ContainsKey(ApplicationManager.WorkManagementTool.WorkOrderPoint_Attachment_Count))
						{
							workFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Attachment_Count] = m_AttachmentCount;
							bModified = true;
						}

						if (workFeature.Attributes.ContainsKey(ApplicationManager.WorkManagementTool.WorkOrderPoint_Symbol_Field))
						{
							workFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Symbol_Field] = CalculateSymbol();
							bModified = true;
						}

						if (bModified)
						{
							await m_GDBStallion.UpdateFeature(workPointTable, workFeature);
						}
					}
				}
			}
			catch (Exception ex)
			{
				EFMessenger.ShowAndLogExceptions<Exception>(ex);
			}
		}

		/// <summary>
		/// Marks features complete by setting status, completion date, employee name and symbol,
		/// then saves them and queues an outbound change. It can also set the work order's start
		/// date and finish date.
		/// </summary>
		private async Task CompleteWorkFeature()
		{
			try
			{
				GeodatabaseFeatureTable workFeatureTable;

				if (m_WorkFeature.Geometry is Polyline)
				{
					workFeatureTable = m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, WorkOrderLineLayer);
				}
				else if (m_WorkFeature.Geometry is MapPoint)
				{
					workFeatureTable = m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, WorkOrderPointLayer);
				}
				else
				{
					workFeatureTable = m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, WorkOrderPolygonLayer);
				}

				if (workFeatureTable == null) 
					throw new Exception("Unable to find work feature table in geodatabase ...");

				if (WorkFlowParams.WorkFeatures == null)
				{
					// These four attributes are set through the indexer without a ContainsKey
					// check, unlike the counts in UpdateWorkFeatureCounts.
					m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Status] = Convert.ToInt16(WorkPointCompleteCodedValue);
					m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Completion_Date] = DateTime.Now.ToServerDateTime();
					m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Employee_Name] = ApplicationManager.SessionManager.UserName;
					m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Symbol_Field] = CalculateSymbol();

					if (m_WorkFeature.Attributes.ContainsKey(ApplicationManager.WorkManagementTool.WorkOrderPoint_Patrol_Type))
					{
						// Only the single-feature branch sets this field: "I" when
						// HelicopterPatrolCircuitId is an empty string, "H" otherwise.
						m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Patrol_Type] = ApplicationManager.WorkManagementTool.HelicopterPatrolCircuitId == string.Empty ? "I" : "H";
					}

					//set the workfeature object to completed
					WorkFeature workFeature = await GetWorkFeature(m_WorkFeature);
					// The in-memory WorkFeature is marked complete before the All() check below,
					// so that check can see this feature's new status if it is among the work
					// order's WorkFeatures.
					workFeature.Status = Convert.ToInt16(WorkPointCompleteCodedValue);

					await m_GDBStallion.UpdateFeature(workFeatureTable, m_WorkFeature);
					// The change type and the global ID field both follow the table's geometry
					// type: a Polyline uses the line values and anything else uses the point
					// values.
					await EFUtils.CreateOutboundRecord(m_OutboundQueueGeodatabaseFeatureTable, (Guid)WorkFlowParams.WorkOrder.GlobalId,
						m_WorkFeature.FeatureTable.GeometryType == GeometryType.Polyline ? EFUtils.ChangeTypeWorkLineComplete 
						: EFUtils.ChangeTypeWorkPointComplete,
						m_WorkFeature.FeatureTable.GeometryType == GeometryType.Polyline ? (Guid)(m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderLine_GlobalID]) : (Guid)(m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_GlobalID]));

					//set startdate and enddate
					if (WorkFlowParams.WorkOrderType != null)
					{
						GeodatabaseFeatureTable workOrderFeatureTable = null;

						// The start date is stamped only once, when the work order has none yet,
						// so completing a later feature keeps the first date.
						if (WorkFlowParams.WorkOrderType.AutoSaveStartDate)
						{
							if (!WorkFlowParams.WorkOrder.StartDate.HasValue)
							{
								WorkFlowParams.WorkOrder.StartDate = DateTime.Now;
								WorkFlowParams.WorkOrder.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrder_StartDate] = DateTime.Now.ToServerDateTime();

								workOrderFeatureTable = m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, WorkOrderLayer);
								await m_GDBStallion.UpdateFeature(workOrderFeatureTable, WorkFlowParams.WorkOrder.GeodatabaseFeature);
							}
						}

						//check that all work features are completed
						bool bAllWorkFeaturesCompleted = WorkFlowParams.WorkOrder.WorkFeatures.All(y => y.Status == Convert.ToInt32(WorkPointCompleteCodedValue));
						// The finish date is written each time a completion leaves every work
						// feature complete, so a later completion replaces it with the current
						// time. The work order table is looked up here only if the start-date step
						// above did not already fetch it.
						if (WorkFlowParams.WorkOrderType.AutoSaveEndDate & bAllWorkFeaturesCompleted)
						{
							WorkFlowParams.WorkOrder.FinishDate = DateTime.Now;
							WorkFlowParams.WorkOrder.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrder_FinishDate] = DateTime.Now.ToServerDateTime();

							if (workOrderFeatureTable == null)
							{
								workOrderFeatureTable = m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, WorkOrderLayer);
							}
							await m_GDBStallion.UpdateFeature(workOrderFeatureTable, WorkFlowParams.WorkOrder.GeodatabaseFeature);
						}
					}
				}
				else
				{
					// Runs the same steps for each feature in the list. Here the change type and
					// global ID have a third, polygon case, and the patrol type is not set.
					foreach (Feature workFeature in WorkFlowParams.WorkFeatures)
					{
						workFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Status] = Convert.ToInt16(WorkPointCompleteCodedValue);
						workFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Completion_Date] = DateTime.Now.ToServerDateTime();
						workFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Employee_Name] = ApplicationManager.SessionManager.UserName;
						workFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Symbol_Field] = CalculateSymbol();

						//set the workfeature object to completed
						WorkFeature selWorkFeature = await GetWorkFeature(workFeature);
						selWorkFeature.Status = Convert.ToInt16(WorkPointCompleteCodedValue);

						await m_GDBStallion.UpdateFeature(workFeatureTable, workFeature);
						await EFUtils.CreateOutboundRecord(m_OutboundQueueGeodatabaseFeatureTable, (Guid)WorkFlowParams.WorkOrder.GlobalId,
							workFeature.FeatureTable.GeometryType == GeometryType.Polyline ? EFUtils.ChangeTypeWorkLineComplete
							: workFeature.FeatureTable.GeometryType == GeometryType.Point ? EFUtils.ChangeTypeWorkPointComplete
							: EFUtils.ChangeTypeWorkPolygonComplete,
							workFeature.FeatureTable.GeometryType == GeometryType.Polyline ? (Guid)(workFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderLine_GlobalID])
							: workFeature.FeatureTable.GeometryType == GeometryType.Point ? (Guid)(workFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_GlobalID])
							: (Guid)(workFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPolygon_GlobalID]));

						//set startdate and enddate
						if (WorkFlowParams.WorkOrderType != null)
						{
							GeodatabaseFeatureTable workOrderFeatureTable = null;

							if (WorkFlowParams.WorkOrderType.AutoSaveStartDate)
							{
								// After the first feature in the list sets StartDate, HasValue is
								// true, so the start date is written at most once per call.
								if (!WorkFlowParams.WorkOrder.StartDate.HasValue)
								{
									WorkFlowParams.WorkOrder.StartDate = DateTime.Now;
									WorkFlowParams.WorkOrder.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrder_StartDate] = DateTime.Now.ToServerDateTime();

									workOrderFeatureTable = m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, WorkOrderLayer);
									await m_GDBStallion.UpdateFeature(workOrderFeatureTable, WorkFlowParams.WorkOrder.GeodatabaseFeature);
								}
							}

							//check that all work features are completed
							bool bAllWorkFeaturesCompleted = WorkFlowParams.WorkOrder.WorkFeatures.All(y => y.Status == Convert.ToInt32(WorkPointCompleteCodedValue));
							if (WorkFlowParams.WorkOrderType.AutoSaveEndDate & bAllWorkFeaturesCompleted)
							{
								WorkFlowParams.WorkOrder.FinishDate = DateTime.Now;
								WorkFlowParams.WorkOrder.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrder_FinishDate] = DateTime.Now.ToServerDateTime();

								if (workOrderFeatureTable == null)
								{
									workOrderFeatureTable = m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, WorkOrderLayer);
								}
								await m_GDBStallion.UpdateFeature(workOrderFeatureTable, WorkFlowParams.WorkOrder.GeodatabaseFeature);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				EFMessenger.ShowAndLogExceptions<Exception>(ex);
			}
		}

		/// <summary>
		/// Stamps a fresh completion date and the current user name on a feature and saves it,
		/// leaving its status alone. No outbound record is queued. A missing table or a failed
		/// update throws to the caller.
		/// </summary>
		private async Task UpdateCompletedWorkFeature(Feature workFeature)
		{
			GeodatabaseFeatureTable workFeatureTable;
			if (workFeature.Geometry is Polyline)
			{
				workFeatureTable = m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, WorkOrderLineLayer);
			}
			else if (workFeature.Geometry is MapPoint)
			{
				workFeatureTable = m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, WorkOrderPointLayer);
			}
			else
			{
				workFeatureTable = m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, WorkOrderPolygonLayer);
			}

			if (workFeatureTable == null) 
				throw new Exception("Unable to find work feature table in geodatabase ...");

			workFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Completion_Date] = DateTime.Now.ToServerDateTime();
			workFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Employee_Name] = ApplicationManager.SessionManager.UserName;

			await m_GDBStallion.UpdateFeature(workFeatureTable, workFeature);
		}

		/// <summary>
		/// Asks the user to confirm before deleting anything; if the user declines, nothing changes
		/// and the page stays open.
		/// </summary>
		private async Task DeleteFeature(object parameter)
		{
			if (await EFMessenger.yesNoMsg("Are you sure you want to delete this " + Title + "?", "Delete " + Title))
			{

				//put all the existing assetes into my list so that i know what to delete
				foreach (WorkAsset workAsset in Assets)
				{
					// Assets whose ObjectId is 0 are skipped.
					if (workAsset.ObjectId != 0)
						m_DeletedWorkAssets.Add(workAsset);
				}

				//If deletion is confirmed
				await DeleteWorkFeature();

				// The results are set before the modal is popped and the task is completed, so
				// whoever awaits m_Tcs sees WorkFeatureDeleted and PageClosed as true.
				WorkFlowResults.WorkFeatureDeleted = true;
				WorkFlowResults.PageClosed = true;
				await Application.Current.MainPage.Navigation.PopModalAsync();
				m_Tcs.SetResult(WorkFlowResults);
				// Clearing the field after SetResult means this field cannot be used to complete
				// the same task twice.
				m_Tcs = null;

			}
		}

		/// <summary>
		/// Deletes the removed assets, then the work feature, then queues a delete record. An
		/// exception at any step skips the steps after it, so a delete record is queued only after
		/// the feature delete has returned.
		/// </summary>
		private async Task DeleteWorkFeature()
		{
			try
			{
				await DeleteRemovedAssets();

				// Unlike the other methods, this one chooses the layer from Geometry.GeometryType;
				// any type other than Polyline or Point maps to the polygon layer.
				string workFeatureLayer = m_WorkFeature.Geometry.GeometryType == GeometryType.Polyline ? WorkOrderLineLayer
					: m_WorkFeature.Geometry.GeometryType == GeometryType.Point ? WorkOrderPointLayer
					: WorkOrderPolygonLayer;

				GeodatabaseFeatureTable workFeatureGeodatabaseFeatureTable = m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, workFeatureLayer);
				await m_GDBStallion.DeleteFeature(workFeatureGeodatabaseFeatureTable, m_WorkFeature);
				// The global ID is read from the in-memory feature's attributes, which are still
				// available after the row has been deleted.
				await EFUtils.CreateOutboundRecord(m_OutboundQueueGeodatabaseFeatureTable, (Guid)WorkFlowParams.WorkOrder.GlobalId,
					m_WorkFeature.Geometry.GeometryType == GeometryType.Polyline ? EFUtils.ChangeTypeWorkLineDelete
					: m_WorkFeature.Geometry.GeometryType == GeometryType.Point ? EFUtils.ChangeTypeWorkPointDelete
					: EFUtils.ChangeTypeWorkPolygonDelete,
					m_WorkFeature.Geometry.GeometryType == GeometryType.Polyline ? (Guid)(m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderLine_GlobalID])
					: m_WorkFeature.Geometry.GeometryType == GeometryType.Point ? (Guid)(m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_GlobalID])
					: (Guid)(m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPolygon_GlobalID]));
			}
			catch (Exception ex)
			{
				EFMessenger.ShowAndLogExceptions<Exception>(ex);
			}
		}

		/// <summary>
		/// Computes the attachment badge for one asset: stored attachments, plus uncommitted ones,
		/// minus those marked deleted, plus linked documents. Example: 3 stored, 2 uncommitted, 1
		/// deleted and 1 link give 3 + 2 - 1 + 1 = 5.
		/// </summary>
		private async Task GetAttachmentCount(WorkAsset workAsset)
		{
			try
			{
				// m_HyperlinkAttachments is shared, so after this call it holds only the links of
				// the asset counted last.
				m_HyperlinkAttachments.Clear();

				// Resetting first means that a failure partway through leaves the badge hidden
				// instead of showing a stale count.
				workAsset.AttachmentCount = 0;
				workAsset.AttachmentCountVisible = false;

				if (workAsset.GeodatabaseFeature != null)
				{
					var attachments = await m_GDBStallion.GetAttachments(workAsset.GeodatabaseFeature);
					workAsset.AttachmentCount = attachments.Count();
				}

				// Pending additions and deletions count even when the asset has no stored feature,
				// so an unsaved asset can still show a count.
				workAsset.AttachmentCount += workAsset.UncommittedAttachments.Count - workAsset.DeletedAttachments.Count;

				// An asset not yet stored has no linked documents.
				if (m_HyperlinkAttachmentsTable != null && workAsset.GeodatabaseFeature != null)
				{
					// Builds a where clause matching the global ID in upper case and wrapped in
					// braces, with any single quote doubled to keep the SQL literal intact.
					string query = ApplicationManager.WorkManagementTool.HyperlinkAttachments_WorkOrderAssetGlobalId + " = '{" + workAsset.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_GlobalID].ToString().ToUpper().Replace("'", "''") + "}'";
					FeatureQueryResult hyperlinkAttachmentFeatures = await m_GDBStallion.QueryFeatureTable(m_HyperlinkAttachmentsTable, query);

					foreach (Feature hyperlinkAttachmentFeature in hyperlinkAttachmentFeatures)
					{
						HyperlinkAttachments hyperlinkAttachments = new HyperlinkAttachments();
						hyperlinkAttachments.GlobalId = (Guid)(hyperlinkAttachmentFeature.Attributes[ApplicationManager.WorkManagementTool.HyperlinkAttachments_GlobalId]);
						hyperlinkAttachments.WorkOrderAssetGlobalId = (Guid)(hyperlinkAttachmentFeature.Attributes[ApplicationManager.WorkManagementTool.HyperlinkAttachments_WorkOrderAssetGlobalId]);
						// A null document path is stored as an empty string so later string use
						// does not meet null.
						hyperlinkAttachments.DocumentPath = hyperlinkAttachmentFeature.Attributes[ApplicationManager.WorkManagementTool.HyperlinkAttachments_DocumentPath] == null ? string.Empty : hyperlinkAttachmentFeature.Attributes[ApplicationManager.WorkManagementTool.HyperlinkAttachments_DocumentPath].ToString();
						m_HyperlinkAttachments.Add(hyperlinkAttachments);
					}

					workAsset.AttachmentCount += hyperlinkAttachmentFeatures.Count();
				}

				// The badge shows for any count that is not zero.
				workAsset.AttachmentCountVisible = workAsset.AttachmentCount != 0 ? true : false;
			}
			catch (Exception ex)
			{
				EFMessenger.ShowAndLogExceptions<Exception>(ex);
			}
		}

		/// <summary>
		/// Commits an asset's pending attachment changes to its stored feature: deletions first,
		/// then additions, with a feature update after each group.
		/// </summary>
		private async Task SaveAttachments(WorkAsset workAsset)
		{
			try
			{
				if (workAsset.DeletedAttachments.Count > 0)
				{
					await m_GDBStallion.DeleteAttachments(workAsset.GeodatabaseFeature, workAsset.DeletedAttachments);
					await m_GDBStallion.UpdateFeature(m_WorkAssetTable, workAsset.GeodatabaseFeature);
				}

				if (workAsset.UncommittedAttachments.Count > 0)
				{
					// The loop works on an array copy because ReplaceAttachment receives the live
					// UncommittedAttachments collection and may change it while the loop runs.
					EFAttachment[] attachmentsToCommit = new EFAttachment[workAsset.UncommittedAttachments.Count];
					workAsset.UncommittedAttachments.CopyTo(attachmentsToCommit);

					foreach (EFAttachment epochAttachment in attachmentsToCommit)
					{
						EFAttachment attachmentToCommit = epochAttachment;

						#region Compress Image
						long compressionSize = ConfigManager.AttachmentSettings.CompressionSize;
						// A CompressionSize of -1 or lower turns compression off; only files that
						// IsAcceptedImageType accepts are compressed.
						if (compressionSize > -1)
						{
							string uncompressedFilePath = epochAttachment.Uri.LocalPath;
							if (IsAcceptedImageType(uncompressedFilePath))
							{
								string compressedFilePath = null;

								try
								{
									compressedFilePath = await CompressImageAsync(uncompressedFilePath, compressionSize);
								}
								catch (Exception ex)
								{
									// A compression failure is logged and shown to the user, and
									// the original file is then attached instead.
									nlogLogger.Warn($"Could not compress {uncompressedFilePath}.\n" + $"{ex}");
									await EFMessenger.infoMsg("Could not compress image: " + ex.Message);
								}

								// A null or empty result from compression also keeps the original
								// attachment.
								if (!string.IsNullOrEmpty(compressedFilePath))
								{
									attachmentToCommit = ReplaceAttachment(workAsset.UncommittedAttachments, epochAttachment, compressedFilePath);
								}
							}
						}
						#endregion


						// The whole file is read into a byte array before it is handed to
						// AddAttachment; the stream is closed when the using block ends.
						using (Stream stream = File.OpenRead(attachmentToCommit.Uri.LocalPath))
						{
							await m_GDBStallion.AddAttachment(workAsset.GeodatabaseFeature, attachmentToCommit.Name, attachmentToCommit.ContentType, EFUtils.ReadByteArrayFromStream(stream));
						}
					}

					// The feature is updated once after all additions instead of once per
					// attachment.
					await m_GDBStallion.UpdateFeature(m_WorkAssetTable, workAsset.GeodatabaseFeature);
				}
			}
			catch (Exception ex)
			{
				EFMessenger.ShowAndLogExceptions<Exception>(ex);
			}
		}

		/// <summary>
		/// Deletes every file at the top level of the attachment data directory; subdirectories and
		/// their contents are left alone.
		/// </summary>
		public void RemoveAttachmentsFromFileSystem()
		{
			try
			{
				//target directory
				string appDirecory = EFUtils.GetAppDirectory(ConfigManager.AttachmentSettings.DataDirectory);
				string[] files = Directory.GetFiles(appDirecory, "*.*", SearchOption.TopDirectoryOnly);
				foreach (string file in files)
				{
					// Each delete is tried on its own, and a failure is ignored, so one file that
					// cannot be deleted does not stop the rest. Errors in listing the directory go
					// to the outer handler.
					try
					{
						File.Delete(file);
					}
					catch
					{ }
				}
			}
			catch (Exception ex)
			{
				EFMessenger.ShowAndLogExceptions<Exception>(ex);
			}
		}

		#endregion Methods
	}
}
