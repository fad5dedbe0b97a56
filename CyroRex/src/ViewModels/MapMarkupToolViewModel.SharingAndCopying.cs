/*
 * Lets a user share a map markup with portal users or groups, copy a markup with all its related
 * shapes, and build the list of users and groups it can be shared with. GetPortalUserNames fills
 * m_SharedUserList from portal groups, and ShareMapMarkup needs that list to be populated first,
 * or it warns and stops. Sharing keeps the choices in two places: a pipe-joined string on the
 * markup feature and one row per recipient in the sharing table. Copying adds a new markup record,
 * reselects it, then clones each related point, text, line or area feature under the new GlobalId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Portal;
using CyroRex.Components;
using CyroRex.Extensions;
using CyroRex.Models;
using CyroRex.Models.MapMarkup;
using CyroRex.Utils;
using CyroRex.Views;

namespace CyroRex.ViewModels
{
    public partial class MapMarkupToolViewModel : OfflineToolViewModel
    {
        /// <summary>
        /// Command handler whose parameter is the GlobalId of the markup to share. It shows which
        /// recipients are already stored, lets the user change them, and then rewrites the stored
        /// sharing from scratch.
        /// </summary>
        private async void ShareMapMarkup(object parameter)
        {
            try
            {
                // Clears any ticks left over from the last dialog, so only rows read back from the
                // sharing table below start out selected.
                m_SharedUserList.ForEach(user => user.Selected = false);

                await SetSelectedMapMarkup((Guid)parameter, true);

                // An empty list means GetPortalUserNames found no one or never finished, so no
                // dialog is shown; the finally block still clears IsBusy.
                if (m_SharedUserList.Count == 0)
                {
                    EFMessenger.warningMsg("There are either 0 users to share with, or you started BrameNex while you were disconnected from the internet." + Environment.NewLine + Environment.NewLine + "Please close BrameNex, connect to the internet and launch BrameNex to try again ...");
                    return;
                }

                IsBusy = true;
                BusyContent = "Generating user list ...";

                // The GlobalId is written in upper case inside braces to match how it is stored in
                // the sharing table, for example "{1A2B...}".
                string whereClause = m_MapMarkupGlobalIdFieldName + " = '{" + SelectedMapMarkup.GlobalId.ToString().ToUpper() + "}'";
                FeatureQueryResult sharingResult = await m_LocalGeodatabaseStallion.QueryFeatureTable(m_MapMarkupSharingFeatureTable, whereClause);

                foreach (Feature sharingFeature in sharingResult)
                {
                    string userName = sharingFeature.GetAttributeValue(m_SharedMapMarkupUserFieldName).ToString();
                    // Rows whose user name is no longer in the portal list are skipped, so those
                    // recipients are dropped if the user confirms.
                    GenericLookupItem sharedUser = m_SharedUserList.FirstOrDefault(m => m.HiddenValue == userName);
                    if (sharedUser != null)
                    {
                        sharedUser.Selected = true;
                    }
                }

                // The dialog gets the list sorted by display text, so users ("User - ...") sort
                // ahead of groups ("Group - ...").
                List<GenericLookupItem> sortedUsers = m_SharedUserList.OrderBy(o => o.Description).ToList();

                MultiSelectListWindow mslw = new MultiSelectListWindow("Share32.png", "Share Map Markup", "Select Names:", sortedUsers);
                await Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(mslw, true);

                // Only a confirmed dialog changes anything; on cancel the stored sharing is left
                // as it was.
                if (await mslw.PageClosedTask)
                {
                    // Every existing sharing row for this markup is deleted before the new choices
                    // are written, so removed recipients disappear and kept ones are not stored
                    // twice.
                    await m_LocalGeodatabaseStallion.DeleteFeature(m_MapMarkupSharingFeatureTable, sharingResult.ToArray());

                    SelectedMapMarkup.SharedWithOthers = false;

                    string sharedWith = string.Empty;
                    foreach (GenericLookupItem item in mslw.MultiSelectList)
                    {
                        if (item.Selected)
                        {
                            // Builds a pipe-joined list with a trailing pipe, for example
                            // "alice|bob|"; with no selection the field is set to an empty string.
                            sharedWith = sharedWith + item.HiddenValue + "|";
                        }
                    }

                    SelectedMapMarkup.Feature.SetAttributeValue(m_SharedWithFieldName, sharedWith);
                    await m_LocalGeodatabaseStallion.UpdateFeature(m_MapMarkupFeatureTable, SelectedMapMarkup.Feature);

                    // One sharing row is added per selected item, keyed by the markup GlobalId and
                    // the user or group name. SharedWithOthers stays false when nothing is
                    // selected.
                    foreach (GenericLookupItem item in mslw.MultiSelectList)
                    {
                        if (item.Selected)
                        {
                            SelectedMapMarkup.SharedWithOthers = true;

                            Feature shareFeature = m_MapMarkupSharingFeatureTable.CreateFeature();
                            shareFeature.SetAttributeValue(m_MapMarkupGlobalIdFieldName, SelectedMapMarkup.GlobalId);
                            shareFeature.SetAttributeValue(m_SharedMapMarkupUserFieldName, item.HiddenValue);
                            await m_LocalGeodatabaseStallion.AddFeature(m_MapMarkupSharingFeatureTable, shareFeature);
                        }
                    }

                    await UpdateForSharingChange(SelectedMapMarkup);

                    // The toast is shown only when at least one recipient remains, so clearing all
                    // sharing finishes silently.
                    if (SelectedMapMarkup.SharedWithOthers)
                    {
                        EFMessenger.toastMsg(SelectedMapMarkup.Title + " map markup has been shared ...");
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "", false);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Command handler whose parameter is the GlobalId of the markup to copy. It asks for a
        /// unique name within the title field's length, adds a new markup whose geometry is the
        /// source's bounding rectangle, and then clones each related feature into it.
        /// </summary>
        private async void CopyMapMarkup(object parameter)
        {
            try
            {
                await SetSelectedMapMarkup((Guid)parameter, true);

                // The length limit is taken from the title field of the area table. A field length
                // of zero or no such field leaves the name unlimited.
                int maxLength = int.MaxValue;
                Field titleField = m_MapMarkupAreaFeatureTable.Fields.FirstOrDefault(field => field.Name == m_TitleFieldName);
                if (titleField != null && titleField.Length > 0)
                {
                    maxLength = titleField.Length;
                }

                string copyName = GenerateCopyName(SelectedMapMarkup, maxLength);

                GetInfoFromUser infoDlg = new GetInfoFromUser(copyName, "Enter Name", "Copy Map Markup", "MapMarkup_ToolHeader32.png", true, Xamarin.Forms.LayoutOptions.Center, 0.25, 0.3, true);
                await Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(infoDlg, true);

                string mmTitle = await infoDlg.PageClosedTask;
                // An empty name, including the one GenerateCopyName returns when the limit is too
                // small, cancels the copy.
                if (string.IsNullOrEmpty(mmTitle))
                {
                    return;
                }

                bool askAgain = false;
                // Names are compared without regard to case, so "Site A" and "SITE A" count as
                // duplicates.
                if (MapMarkups.FirstOrDefault(s => s.Title.ToUpper() == mmTitle.ToUpper()) != null)
                {
                    await EFMessenger.warningMsg("A map markup with this name already exists. Please choose a new name.");
                    askAgain = true;
                }
                else if (mmTitle.Length > maxLength)
                {
                    await EFMessenger.warningMsg(string.Format("That name is too long. Please enter a name no longer than {0} characters (you currently have {1}).", maxLength, mmTitle.Length));
                    askAgain = true;
                }

                // On a bad name the handler calls itself again, which reopens the prompt filled
                // with the generated name, and this call returns.
                if (askAgain)
                {
                    CopyMapMarkup(parameter);
                    return;
                }

                IsBusy = true;
                BusyContent = "Copying map markup...";

                Feature mmFeat = m_MapMarkupFeatureTable.CreateFeature();
                mmFeat.Attributes[m_TitleFieldName] = mmTitle;
                mmFeat.Attributes[m_CreationDateFieldName] = DateTime.Now.ToServerDateTime();
                mmFeat.Attributes[m_CreatedByFieldName] = ApplicationManager.SessionManager.UserName;
                // The new markup takes the source's bounding rectangle, not its exact outline.
                mmFeat.Geometry = CopyMapMarkupBoundingBox(SelectedMapMarkup.Feature.Geometry);

                // The new markup is added straight to its table and the list is reloaded, so
                // MapMarkups contains the new title for the lookup below.
                await m_MapMarkupFeatureTable.AddFeatureAsync(mmFeat);
                await DisplayMapMarkups();

                // The source's related features must be captured before the selection moves,
                // because SelectedMapMarkup points at the new copy from the next step on.
                List<Feature> existingFeatures = SelectedMapMarkup.RelatedFeatures;

                await SetSelectedMapMarkup(MapMarkups.FirstOrDefault(m => m.Title.ToUpper() == mmTitle.ToUpper()).GlobalId, true);

                // GLOBALID is read from the added feature, and every clone is linked to the new
                // markup with this value.
                Guid globalId = (Guid)mmFeat.GetAttributeValue("GLOBALID");

                // Each related feature is cloned by geometry type, and the clone is added to the
                // new markup's RelatedFeatures. Any other geometry type is skipped. If a clone
                // throws, the loop stops and features already added remain.
                foreach (Feature existingFeature in existingFeatures)
                {
                    if (existingFeature.Geometry.GeometryType == GeometryType.Point)
                    {
                        Feature pointFeature = await CopyMapMarkupPointOrText(existingFeature, globalId);
                        SelectedMapMarkup.RelatedFeatures.Add(pointFeature);
                    }
                    else if (existingFeature.Geometry.GeometryType == GeometryType.Polyline)
                    {
                        Feature lineFeature = await CopyMapMarkupLine(existingFeature, globalId);
                        SelectedMapMarkup.RelatedFeatures.Add(lineFeature);
                    }
                    else if (existingFeature.Geometry.GeometryType == GeometryType.Polygon)
                    {
                        Feature polyFeature = await CopyMapMarkupPolygon(existingFeature, globalId);
                        SelectedMapMarkup.RelatedFeatures.Add(polyFeature);
                    }
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.Message);
                EFMessenger.warningMsg("Could not copy map markup. Please try again. For details see the log. If the problem persists, contact your administrator.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Builds the suggested copy name by adding COPY_POSTFIX to the title. When that would be
        /// too long, the title is cut so the postfix still fits. With a limit of 20 and a postfix
        /// of 7 characters, the first 13 title characters plus the postfix are kept.
        /// </summary>
        private string GenerateCopyName(MapMarkup existingMapMarkup, int maxLength)
        {
            string copyName = existingMapMarkup.Title + COPY_POSTFIX;

            if (copyName.Length > maxLength)
            {
                // If the postfix leaves no room for even one title character, an empty name is
                // returned, and CopyMapMarkup treats that as a cancel.
                if (maxLength - COPY_POSTFIX.Length < 1)
                {
                    return string.Empty;
                }

                int titleLength = maxLength - COPY_POSTFIX.Length;
                copyName = copyName.Substring(0, titleLength) + COPY_POSTFIX;
            }

            return copyName;
        }

        /// <summary>
        /// Turns a geometry into an axis-aligned rectangle polygon from its extent. An extent from
        /// (1,2) to (5,8) gives corners (1,2), (5,2), (5,8), (1,8). Both the envelope and the
        /// polygon use the main map view's spatial reference.
        /// </summary>
        private Geometry CopyMapMarkupBoundingBox(Geometry existingGeometry)
        {
            Envelope extent = new Envelope(existingGeometry.Extent.XMin, existingGeometry.Extent.YMin, existingGeometry.Extent.XMax, existingGeometry.Extent.YMax, ApplicationManager.MainMapView.SpatialReference);

            List<MapPoint> corners = new List<MapPoint>
            {
                new MapPoint(extent.XMin, extent.YMin),
                new MapPoint(extent.XMax, extent.YMin),
                new MapPoint(extent.XMax, extent.YMax),
                new MapPoint(extent.XMin, extent.YMax)
            };

            return new Polygon(corners, ApplicationManager.MainMapView.SpatialReference);
        }

        /// <summary>
        /// Builds a new geometry from the source's coordinates, so a clone does not share a
        /// geometry instance with the original.
        /// </summary>
        private Geometry CopyGeometry(Geometry existingGeometry)
        {
            if (existingGeometry.GeometryType == GeometryType.Point)
            {
                MapPoint point = (MapPoint)existingGeometry;
                return new MapPoint(point.X, point.Y, point.SpatialReference);
            }

            if (existingGeometry.GeometryType == GeometryType.Polyline)
            {
                return new Polyline(((Polyline)existingGeometry).Parts);
            }

            if (existingGeometry.GeometryType == GeometryType.Polygon)
            {
                Polygon polygon = (Polygon)existingGeometry;
                List<MapPoint> points = new List<MapPoint>();

                // Every part's points go into one point list, so a polygon with several parts
                // comes back as a single ring.
                foreach (ReadOnlyPart part in polygon.Parts)
                {
                    foreach (MapPoint point in part.Points)
                    {
                        points.Add(new MapPoint(point.X, point.Y));
                    }
                }

                return new Polygon(points);
            }

            // Any geometry type other than point, polyline or polygon throws, and CopyMapMarkup's
            // handler catches it.
            throw new Exception(string.Format("Unknown GeometryType: {0}", existingGeometry.GeometryType));
        }

        /// <summary>
        /// Clones a point feature with its rotation, symbol, creator, date, comments and label, and
        /// links it to the new markup through globalId. It then stores the clone in the text table
        /// or the point table depending on its final label.
        /// </summary>
        private async Task<Feature> CopyMapMarkupPointOrText(Feature existingFeature, Guid globalId)
        {
            Feature newFeature = m_MapMarkupPointFeatureTable.CreateFeature();
            newFeature.Geometry = CopyGeometry(existingFeature.Geometry);
            newFeature.SetAttributeValue(m_RotationFieldName, existingFeature.GetAttributeValue(m_RotationFieldName));
            newFeature.SetAttributeValue(m_SymbolFieldName, existingFeature.GetAttributeValue(m_SymbolFieldName));
            newFeature.SetAttributeValue(m_MapMarkupGlobalIdFieldName, globalId);
            newFeature.SetAttributeValue(m_CreatedByFieldName, existingFeature.GetAttributeValue(m_CreatedByFieldName));
            newFeature.SetAttributeValue(m_CreationDateFieldName, existingFeature.GetAttributeValue(m_CreationDateFieldName));
            newFeature.SetAttributeValue(m_CommentsFieldName, existingFeature.GetAttributeValue(m_CommentsFieldName));
            newFeature.SetAttributeValue(m_LabelTextFieldName, existingFeature.GetAttributeValue(m_LabelTextFieldName));

            // The check is on the tool's current shape setting, not on the copied feature. While
            // that shape is a non-zero leak point, the copied label is replaced with a fresh one.
            if (CurrentMapMarkupShape == MapMarkupShapeType.NonZeroLeakPoint)
            {
                if (AToZChecked)
                {
                    // GetAToZValue returns an empty value once the letters run out. The throw then
                    // ends the whole copy through CopyMapMarkup's handler.
                    string label = await GetAToZValue();
                    if (string.IsNullOrEmpty(label))
                    {
                        throw new Exception("Z was the last available Non-Zero Leak Point label.  No more labels can be added for this map markup ...");
                    }

                    newFeature.SetAttributeValue(m_LabelTextFieldName, label);
                }
                else
                {
                    // Without A-to-Z labelling, the label is the current leak percentage followed
                    // by PctGasLEL.
                    newFeature.SetAttributeValue(m_LabelTextFieldName, LeakPercentage.ToString() + PctGasLEL);
                }
            }

            // A feature with no label goes to the point table and one with a label goes to the
            // text table, so label text decides where the clone is stored.
            if (newFeature.GetAttributeValue(m_LabelTextFieldName) == null)
            {
                await m_LocalGeodatabaseStallion.AddFeature(m_MapMarkupPointFeatureTable, newFeature);
            }
            else
            {
                await m_LocalGeodatabaseStallion.AddFeature(m_MapMarkupTextFeatureTable, newFeature);
            }

            // The extent is reset after each clone, so a markup with many features resets it once
            // per feature.
            await ResetMapMarkupExtent();

            return newFeature;
        }

        /// <summary>
        /// Clones a line feature with its symbol, creator, date and comments, and links it to the
        /// new markup through globalId.
        /// </summary>
        private async Task<Feature> CopyMapMarkupLine(Feature existingFeature, Guid globalId)
        {
            Feature lineFeature = m_MapMarkupLineFeatureTable.CreateFeature();
            lineFeature.Geometry = CopyGeometry(existingFeature.Geometry);
            lineFeature.SetAttributeValue(m_SymbolFieldName, existingFeature.GetAttributeValue(m_SymbolFieldName));
            lineFeature.SetAttributeValue(m_MapMarkupGlobalIdFieldName, globalId);
            lineFeature.SetAttributeValue(m_CreatedByFieldName, existingFeature.GetAttributeValue(m_CreatedByFieldName));
            lineFeature.SetAttributeValue(m_CreationDateFieldName, existingFeature.GetAttributeValue(m_CreationDateFieldName));
            lineFeature.SetAttributeValue(m_CommentsFieldName, existingFeature.GetAttributeValue(m_CommentsFieldName));

            // Label text is copied only while the tool's current shape is a dimension line;
            // otherwise the clone has no label.
            if (CurrentMapMarkupShape == MapMarkupShapeType.DimensionLine)
            {
                lineFeature.SetAttributeValue(m_LabelTextFieldName, existingFeature.GetAttributeValue(m_LabelTextFieldName));
            }

            await m_LocalGeodatabaseStallion.AddFeature(m_MapMarkupLineFeatureTable, lineFeature);
            await ResetMapMarkupExtent();

            return lineFeature;
        }

        /// <summary>
        /// Clones an area feature like the line version, storing it in the area table.
        /// </summary>
        private async Task<Feature> CopyMapMarkupPolygon(Feature existingFeature, Guid globalId)
        {
            Feature polyFeature = m_MapMarkupAreaFeatureTable.CreateFeature();
            polyFeature.Geometry = CopyGeometry(existingFeature.Geometry);
            polyFeature.SetAttributeValue(m_SymbolFieldName, existingFeature.GetAttributeValue(m_SymbolFieldName));
            polyFeature.SetAttributeValue(m_MapMarkupGlobalIdFieldName, globalId);
            polyFeature.SetAttributeValue(m_CreatedByFieldName, existingFeature.GetAttributeValue(m_CreatedByFieldName));
            polyFeature.SetAttributeValue(m_CreationDateFieldName, existingFeature.GetAttributeValue(m_CreationDateFieldName));
            polyFeature.SetAttributeValue(m_CommentsFieldName, existingFeature.GetAttributeValue(m_CommentsFieldName));

            // Label text is copied only while the tool's current shape is a zero-leak pattern.
            if (CurrentMapMarkupShape == MapMarkupShapeType.ZeroLeakPattern)
            {
                polyFeature.SetAttributeValue(m_LabelTextFieldName, existingFeature.GetAttributeValue(m_LabelTextFieldName));
            }

            await m_LocalGeodatabaseStallion.AddFeature(m_MapMarkupAreaFeatureTable, polyFeature);
            await ResetMapMarkupExtent();

            return polyFeature;
        }

        /// <summary>
        /// Rebuilds m_SharedUserList from the portal. It reads every feature-service item in the
        /// current portal group whose service name appears in the sync endpoint, collects prefixed
        /// groups and their owners and members, and then adds user items and, if configured, group
        /// items. The two flags tell callers whether a run is active and whether the list is
        /// complete.
        /// </summary>
        private async Task GetPortalUserNames()
        {
            try
            {
                ArcGISPortal portal = ApplicationManager.SessionManager.Portal;
                string currentUsername = ApplicationManager.SessionManager.UserName;

                // With no portal but a known user name, the method stops here. The existing list
                // is left in place but marked not done.
                if (portal == null && !string.IsNullOrEmpty(currentUsername))
                {
                    m_DonePopulatingSharedUserList = false;
                    m_GetPortalUserNamesRunning = false;
                    return;
                }

                // The list is cleared before any portal calls, so ShareMapMarkup sees it empty
                // until this run adds items.
                m_SharedUserList.Clear();
                m_DonePopulatingSharedUserList = false;
                m_GetPortalUserNamesRunning = true;

                string currentGroupId = EFUtils.GetPortalGroupId();

                PortalQueryParameters itemQuery = PortalQueryParameters.CreateForItemsOfTypeInGroup(PortalItemType.FeatureService, currentGroupId, null);
                PortalQueryResultSet<PortalItem> itemResults = await ApplicationManager.SessionManager.Portal.FindItemsAsync(itemQuery);

                List<string> eligibleUsers = new List<string>();
                List<string> eligiblePortalNames = new List<string>();
                HashSet<string> foundUsers = new HashSet<string>();
                HashSet<string> foundPortalGroups = new HashSet<string>();

                foreach (PortalItem item in itemResults.Results)
                {
                    Uri serviceUrl = item.ServiceUrl;
                    // The second-to-last URL segment is the service name. For
                    // ".../services/Markup/FeatureServer" that is "Markup/", and it is matched
                    // against the sync endpoint without regard to case.
                    string serviceName = serviceUrl.Segments[serviceUrl.Segments.Length - 2];

                    if (!ConfigManager.MapMarkupToolSettings.SyncEndpoint.ToUpper().Contains(serviceName.ToUpper()))
                    {
                        continue;
                    }

                    PortalItemGroups itemGroups = await item.GetGroupsAsync();

                    // The Admins, Members and Others collections may be null; null ones are
                    // skipped.
                    List<IEnumerable<PortalGroup>> groupLists = new List<IEnumerable<PortalGroup>>
                    {
                        itemGroups.Admins,
                        itemGroups.Members,
                        itemGroups.Others
                    };

                    foreach (IEnumerable<PortalGroup> groupList in groupLists)
                    {
                        if (groupList == null)
                        {
                            continue;
                        }

                        foreach (PortalGroup group in groupList)
                        {
                            // Only groups whose title starts with the portal prefix are used. The
                            // comparison ignores case.
                            if (!group.Title.ToLower().StartsWith(ApplicationManager.SessionManager.m_EfPortalPrefix.ToLower()))
                            {
                                continue;
                            }

                            // Groups other than the current one become sharing targets, listed by
                            // title.
                            if (!group.GroupId.ToLower().Equals(currentGroupId.ToLower()))
                            {
                                foundPortalGroups.Add(group.Title);
                            }

                            // The current user is left out of the list, compared without regard to
                            // case. The HashSet uses the default comparer, so names that differ
                            // only in case are kept as separate entries.
                            if (!currentUsername.ToLower().Equals(group.Owner.ToLower()))
                            {
                                foundUsers.Add(group.Owner);
                            }

                            PortalGroupUsers groupUsers = await group.GetGroupUsersAsync();

                            List<IEnumerable<string>> userLists = new List<IEnumerable<string>>
                            {
                                groupUsers.Admins,
                                groupUsers.Users
                            };

                            foreach (IEnumerable<string> userList in userLists)
                            {
                                if (userList == null)
                                {
                                    continue;
                                }

                                foreach (string user in userList)
                                {
                                    if (!currentUsername.ToLower().Equals(user.ToLower()))
                                    {
                                        foundUsers.Add(user);
                                    }
                                }
                            }
                        }
                    }
                }

                // The sets are copied into lists and sorted with the default comparer, giving a
                // stable order before the items are built.
                eligibleUsers.Clear();
                eligibleUsers.AddRange(foundUsers);
                eligibleUsers.Sort();

                eligiblePortalNames.Clear();
                eligiblePortalNames.AddRange(foundPortalGroups);
                eligiblePortalNames.Sort();

                foreach (string user in eligibleUsers)
                {
                    GenericLookupItem userItem = new GenericLookupItem();
                    userItem.HiddenValue = user;
                    userItem.Type = "PortalUser";
                    userItem.Description = string.Format("User - {0}", user);
                    userItem.Selected = false;
                    m_SharedUserList.Add(userItem);
                }

                // Group items are appended after all user items and only when the setting is on.
                // Their HiddenValue is the group title.
                if (ConfigManager.MapMarkupToolSettings.IncludePortalNamesInSharingList)
                {
                    foreach (string portalName in eligiblePortalNames)
                    {
                        GenericLookupItem groupItem = new GenericLookupItem();
                        groupItem.HiddenValue = portalName;
                        groupItem.Type = "PortalGroup";
                        groupItem.Description = string.Format("Group - {0}", portalName);
                        groupItem.Selected = false;
                        m_SharedUserList.Add(groupItem);
                    }
                }

                // One user search runs per list item, group items included. The Description
                // changes only when exactly one user matches and that user has a full name.
                if (ConfigManager.MapMarkupToolSettings.ShowFullUserNames)
                {
                    foreach (GenericLookupItem gli in m_SharedUserList)
                    {
                        try
                        {
                            PortalQueryParameters userQuery = new PortalQueryParameters(gli.HiddenValue);
                            PortalQueryResultSet<PortalUser> userResults = await ApplicationManager.SessionManager.Portal.FindUsersAsync(userQuery);

                            if (userResults != null && userResults.TotalResultsCount == 1)
                            {
                                PortalUser portalUser = userResults.Results.ElementAt(0);
                                if (portalUser != null && !string.IsNullOrEmpty(portalUser.FullName))
                                {
                                    gli.Description = string.Format("User - {0} ({1})", gli.HiddenValue, portalUser.FullName);
                                }
                            }
                        }
                        catch
                        {
                            // The first failed lookup stops the remaining full-name lookups. Items
                            // not yet reached keep their "User - name" text.
                            break;
                        }
                    }
                }

                // The list is marked complete only after the whole build succeeds; any exception
                // leaves it marked incomplete.
                m_DonePopulatingSharedUserList = true;
            }
            catch (Exception ex)
            {
                m_DonePopulatingSharedUserList = false;
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "", false);
            }
            finally
            {
                // The running flag is always cleared and the list tools are re-enabled, whether
                // the build succeeded or failed.
                m_GetPortalUserNamesRunning = false;
                EnableMapMarkupListTools();
            }
        }
    }
}
