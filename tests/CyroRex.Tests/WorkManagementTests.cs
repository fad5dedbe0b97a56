/*
 * Drives the work management tool through its UI against a geodatabase that the class builds
 * itself, then reads the results straight from the SQLite file. The static Lazy Work is created by
 * the first test that touches it. OpenWorkArea opens the tool while no geodatabase exists and
 * records what that open left. BuildWorkGeodatabase then writes the gdb_ system tables with
 * Microsoft.Data.Sqlite and seeds orders, task types, lookups and work features through ArcGIS
 * Runtime. Tests act with AppHost.Do text commands, poll with AppHost.Until, run view-model code
 * on the main thread through AppHost.OnMain, and check stored values with Row, Asset, Scalar and
 * AssetAttachments. Tests that use Work share one tool and geodatabase, so completed poles and
 * added attachments carry over between them, and Dispose puts the tool and map back after each
 * test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyroRex.Components;
using CyroRex.Converters;
using CyroRex.Models.WorkManagement;
using CyroRex.Utils;
using CyroRex.ViewModels;
using CyroRex.ViewModels.WorkManagement.WorkFlow;
using CyroRex.Views.WorkManagement;
using CyroRex.Views.WorkManagement.WorkFlow;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Microsoft.Data.Sqlite;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace CyroRex.Tests
{
    /// <summary>
    /// xUnit builds one instance per test and calls Dispose after it, so the cleanup below runs
    /// between tests while the static fields persist for the whole class.
    /// </summary>
    public class WorkManagementTests : IDisposable
    {
        /// <summary>
        /// The ids are fresh for each run and static, so the seeded rows and every test's lookups
        /// agree; the geodatabase stores them in the braced upper-case form that Stored produces.
        /// </summary>
        static readonly Guid WorkOrderTypeId = Guid.NewGuid();
        static readonly Guid InspectTaskId = Guid.NewGuid();
        static readonly Guid SurveyTaskId = Guid.NewGuid();
        static readonly Guid HazardTaskId = Guid.NewGuid();
        static readonly Guid ConditionCategoryId = Guid.NewGuid();
        static readonly Guid RottenValueId = Guid.NewGuid();
        static readonly Guid SignatureCommentId = Guid.NewGuid();
        static readonly Guid WorkOrderId = Guid.NewGuid();
        static readonly Guid OtherCrewWorkOrderId = Guid.NewGuid();
        static readonly Guid Pole17 = Guid.NewGuid();
        static readonly Guid Pole18 = Guid.NewGuid();
        static readonly Guid Pole19 = Guid.NewGuid();
        static readonly Guid Pole20 = Guid.NewGuid();
        static readonly Guid Pole21 = Guid.NewGuid();
        static readonly Guid Pole22 = Guid.NewGuid();
        static readonly Guid Span4 = Guid.NewGuid();
        static readonly Guid Lot9 = Guid.NewGuid();
        static readonly Guid Lot10 = Guid.NewGuid();
        /// <summary>
        /// Lazy builds the work area once, on the first read of Value, and every later test gets
        /// the same tool and geodatabase.
        /// </summary>
        static readonly Lazy<WorkArea> Work = new Lazy<WorkArea>(OpenWorkArea);

        /// <summary>
        /// Holds what the first open of the tool produced, plus the state Dispose needs to restore.
        /// </summary>
        sealed class WorkArea
        {
            /// <summary>
            /// Full path of the work geodatabase inside the portal group's subdirectory of the data
            /// directory; every SQLite read in this class opens this file.
            /// </summary>
            public string Path;
            public WorkManagementToolViewModel Tool;
            /// <summary>
            /// The three FirstOpen values are captured before the geodatabase is built and are
            /// checked only by WorkGeodatabaseIsNotCreatedWhileServicesAreUnreachable.
            /// </summary>
            public bool FirstOpenLeftGeodatabase;
            public bool FirstOpenLeftBusy;
            public string FirstOpenToast;
            /// <summary>
            /// Map viewpoint from before the first open, put back by Dispose after each test.
            /// </summary>
            public Esri.ArcGISRuntime.Mapping.Viewpoint Viewpoint;
        }

        public void Dispose()
        {
            // Tests that never touch Work, such as the converter and column mapping ones, must not
            // trigger building the geodatabase from here.
            if (!Work.IsValueCreated)
                return;
            var tool = Work.Value.Tool;
            AppHost.OnMain(() =>
            {
                // Closing an opened order first puts the tool back on the order list that OpenTool
                // and OpenWorkOrder start from.
                if (tool.WorkOrderOpen)
                    tool.BackToWorkOrdersCommand.Execute(null);
                // The map returns to the extent recorded before the first open.
                return ApplicationManager.MainMapView.SetViewpointAsync(Work.Value.Viewpoint);
            });
        }

        [Fact]
        public void CrewSeesOnlyItsWorkOrders()
        {
            var tool = OpenTool();

            // Only WO-100 appears because its UserAssignment row names Crew1 while WO-200 is
            // assigned to crew2; status code 1 reads Assigned in the seeded WorkOrderStatus
            // domain.
            var workOrders = AppHost.OnMain(() => tool.WorkOrders.Select(w => (w.SourceWorkId, w.StatusDescription)).ToList());

            Assert.Equal(new[] { ("WO-100", "Assigned") }, workOrders);
            // crew1 is not assigned an order of crew10 only.
            Assert.True(AppHost.OnMain(() => new WorkOrder { AssignmentList = "[\"Crew1\"]" }.IsAssignedToCurrentUser));
            Assert.False(AppHost.OnMain(() => new WorkOrder { AssignmentList = "[\"crew10\"]" }.IsAssignedToCurrentUser));
        }

        [Fact]
        public void OpeningWorkOrderListsItsPointsLinesAndPolygonsWithStatus()
        {
            var tool = OpenWorkOrder();

            // Keyed by GlobalId so each feature is checked by id; the status text comes from the
            // WorkFeatureStatus domain, where the seeded codes 0, 1 and 2 read Complete, New and
            // In Progress.
            var features = AppHost.OnMain(() => tool.WorkFeatures.ToDictionary(f => f.GlobalId, f => (f.FeatureClassAliasName, f.DisplayValue, f.StatusDescription, f.GeodatabaseFeature.Geometry.GeometryType)));

            // Pole 21 was seeded with status 0, Span 4 with 1 and Lot 9 with 2. Only the Pole
            // class has a WorkOrderFeatureClassRef alias, so Conductor and Easement are expected
            // under their class names.
            Assert.Equal(("Utility Pole", "Pole 21", "Complete", GeometryType.Point), features[Pole21]);
            Assert.Equal(("Conductor", "Span 4", "New", GeometryType.Polyline), features[Span4]);
            Assert.Equal(("Easement", "Lot 9", "In Progress", GeometryType.Polygon), features[Lot9]);
            // Six poles, one span and two lots make nine, and with no filter set the filtered list
            // holds all of them.
            Assert.Equal(9, features.Count);
            Assert.Equal(9, AppHost.OnMain(() => tool.FilteredWorkFeatures.Count));
            // Show returns a text dump of the screen, which is searched for labels of points, the
            // line and both polygons.
            var screen = AppHost.Show();
            Assert.All(new[] { "Pole 17", "Pole 22", "Span 4", "Lot 9", "Lot 10" }, shown => Assert.Contains("Label \"" + shown + "\"", screen));
        }

        [Fact]
        public void AllOkAndNotWorkedWriteStatusAndCompletionToGeodatabase()
        {
            var tool = OpenWorkOrder();

            // Pole 17 belongs to the Inspect task, which is seeded with ONE_CLICK_COMPLETE.
            AppHost.Do("tap Pole 17 > AllOk");
            Answer("Complete Work - All OK", "Yes");
            // SQLite integers come back as long, so the status is compared with 0L; an int 0 would
            // never be Equals to it. Waiting on IsBusy as well keeps the next step from starting
            // while the tool is still saving.
            AppHost.Until(() => Row("WorkOrderPoint", Pole17, "STATUS").Equals(0L) && !tool.IsBusy);

            Assert.Equal("crew1", Row("WorkOrderPoint", Pole17, "EMPLOYEE_NAME"));
            // The stored date is parsed from text and only checked to within a day of now, which
            // tolerates the clock and time zone of the stored value.
            Assert.InRange(DateTime.Parse((string)Row("WorkOrderPoint", Pole17, "COMPLETION_DATE")), DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1));

            // The work code counts are captured before Lot 10 goes through complete and back, and
            // they must end at the same numbers.
            var counts = AppHost.OnMain(() => (tool.SelectedWorkOrder.WorkCodeCounts[0], tool.SelectedWorkOrder.WorkCodeCounts[1]));
            AllOkThenNotWorked(tool, "Lot 10", "WorkOrderPolygon", Lot10);

            // Not Worked clears the completion date to NULL, which the reader returns as DBNull
            // rather than null.
            Assert.Equal(DBNull.Value, Row("WorkOrderPolygon", Lot10, "COMPLETION_DATE"));
            // Status 1 reads New in the list once the view model catches up, so this waits instead
            // of asserting once.
            AppHost.Until(() => tool.WorkFeatures.Single(f => f.GlobalId == Lot10).StatusDescription == "New");
            AppHost.OnMain(() => Assert.Equal(counts, (tool.SelectedWorkOrder.WorkCodeCounts[0], tool.SelectedWorkOrder.WorkCodeCounts[1])));
        }

        /// <summary>Completes a work feature with its All OK button, then sets it back with Not Worked.</summary>
        static void AllOkThenNotWorked(WorkManagementToolViewModel tool, string name, string table, Guid id)
        {
            AppHost.Do("tap " + name + " > AllOk");
            Answer("Complete Work - All OK", "Yes");
            // Waiting until the tool is not busy before the second tap keeps Not Worked from
            // arriving while the completion is still being saved.
            AppHost.Until(() => Row(table, id, "STATUS").Equals(0L) && !tool.IsBusy);
            AppHost.Do("tap " + name + " > NotWorked");
            Answer("Incomplete", "Yes");
            // Status 1 is New in the WorkFeatureStatus domain, the state the seeded features had
            // before.
            AppHost.Until(() => Row(table, id, "STATUS").Equals(1L));
        }

        [Fact]
        public void WorkpointColourShowsNotActiveStatusAsCompleted()
        {
            var converter = new WorkpointColorConvertor();
            // Both theme colours are read on the main thread. They must differ, or the converter
            // checks below could not tell completed from not completed.
            var (completed, notCompleted) = AppHost.OnMain(() =>
            {
                ThemeUtil.GetCurrentTheme();
                return (ThemeUtil.GetEFColor(ThemeUtil.EFColors.WorkOrderStatusCompletedColor), ThemeUtil.GetEFColor(ThemeUtil.EFColors.WorkOrderStatusNotCompletedColor));
            });

            Assert.NotEqual(completed, notCompleted);
            // The converter takes sbyte and short values alike: NotActive and -1 map to the
            // completed colour, while 1 and 2 map to the not-completed colour.
            Assert.Equal(completed, converter.Convert((sbyte)WorkFeatureStatus.NotActive, typeof(Color), null, null));
            Assert.Equal(notCompleted, converter.Convert((sbyte)1, typeof(Color), null, null));
            Assert.Equal(notCompleted, converter.Convert((short)2, typeof(Color), null, null));
            Assert.Equal(completed, converter.Convert((short)-1, typeof(Color), null, null));
        }

        [Fact]
        public void WorkFlowFormAnswersAreWrittenWhenCompleted()
        {
            var tool = OpenWorkOrder();
            // Pole 19 belongs to the Survey task, whose form carries the required Condition
            // category and the signature comment.
            var form = OpenWorkFlowForm("Pole 19");

            AnswerCondition(form);
            // Save And Complete saves the answers and completes the feature in one step, after a
            // confirmation.
            AppHost.Do("tap Save And Complete");
            Answer("Complete", "Yes");
            AppHost.Until(() => Row("WorkOrderPoint", Pole19, "STATUS").Equals(0L));

            // The chosen value is stored in Pole 19's asset row as JSON holding both its lookup id
            // and its text.
            var results = (string)Asset(Pole19, "WORK_ORDER_VALUE_RESULT_JSON");
            Assert.Contains(RottenValueId.ToString(), results, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("Rotten", results);
            // The status in the view model is read only after the form has left the modal stack
            // and the main page shows again.
            AppHost.Until(() => !(Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() is WorkFlowForm) && Application.Current.MainPage.IsVisible);
            Assert.Equal("Complete", AppHost.OnMain(() => tool.WorkFeatures.Single(f => f.GlobalId == Pole19).StatusDescription));
        }

        [Fact]
        public void RequiredWorkFlowItemsBlockCompletion()
        {
            var tool = OpenWorkOrder();

            // The command is run with Pole 20's id directly, without the form, and is refused with
            // a warning because Condition is required and unanswered.
            AppHost.OnMain(() => tool.CompleteWorkFeatureCommand.Execute(Pole20));
            Answer("WARNING", "Ok", "cannot be completed until all required data is entered");

            var form = OpenWorkFlowForm("Pole 20");
            // Closing the form in finally keeps a failed check from leaving it open over the next
            // test.
            try
            {
                AppHost.Do("tap Save And Complete");
                Answer("WARNING", "Ok", "Condition");
            }
            finally
            {
                AppHost.Do("tap closeBtn");
            }

            // Neither attempt changed the row: the status stays 1 and no workflow results were
            // written.
            Assert.Equal(1L, Row("WorkOrderPoint", Pole20, "STATUS"));
            Assert.Equal(DBNull.Value, Asset(Pole20, "WORK_ORDER_VALUE_RESULT_JSON"));
        }

        [Fact]
        public void WorkOrderFormSaveWritesFieldValues()
        {
            var tool = OpenTool();
            // Comments stored in another form than the form's own are reported and kept as they are.
            AppHost.OnMain(() =>
            {
                // The WorkOrderComment entry is added to the work order object's JSON before its
                // form opens.
                var workOrder = tool.WorkOrders.Single(w => w.SourceWorkId == "WO-100");
                var values = Newtonsoft.Json.Linq.JObject.Parse(workOrder.WorkOrderJSONFieldValues);
                values["WorkOrderComment"] = new Newtonsoft.Json.Linq.JArray("Checked the span");
                workOrder.WorkOrderJSONFieldValues = values.ToString();
            });

            AppHost.Do("tap WO-100 > Details");
            AppHost.Until(() => Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() is WorkOrderForm);
            // The form reports the comment entry with an Error alert, which is dismissed with Ok.
            Answer("Error", "Ok");
            // CREW_NOTES is the one editable field declared in the seeded WORK_ORDER_FIELD_JSON of
            // the Pole Inspection type.
            AppHost.Do("type CREW_NOTES Pole 17 leaning");
            AppHost.Do("tap Save");
            AppHost.Until(() => !(Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() is WorkOrderForm));

            // The saved JSON keeps both the typed note and the comment entry.
            Assert.Contains("Pole 17 leaning", (string)Row("WorkOrder", WorkOrderId, "WORK_ORDER_JSON_FIELD_VALUES"));
            Assert.Contains("Checked the span", (string)Row("WorkOrder", WorkOrderId, "WORK_ORDER_JSON_FIELD_VALUES"));
            // The save also queues a WorkOrderUpdate change keyed by the order's id in stored
            // form.
            Assert.True(Convert.ToInt64(Scalar("SELECT COUNT(*) FROM OutboundQueue WHERE CHANGE_TYPE = 'WorkOrderUpdate' AND EPOCH_WORK_GLOBALID = $p0", Stored(WorkOrderId))) > 0);
        }

        [Fact]
        public void PhotoTakenOnWorkFlowFormIsStoredAsAttachmentOfWorkAssetOnSave()
        {
            var tool = OpenWorkOrder();
            // Earlier tests may already have added photos to Pole 22, so the count is taken first.
            int before = AssetAttachments(Pole22).Count;

            TakePhotoAndSave(tool, before);

            var stored = AssetAttachments(Pole22);
            Assert.Equal(before + 1, stored.Count);
            var (name, contentType, data) = stored.Last();
            Assert.EndsWith(".png", name);
            Assert.Equal("image/png", contentType);
            // The first four bytes are checked against the PNG signature, and the name and content
            // type against the PNG format.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, data.Take(4));
        }

        [Fact]
        public void AttachmentDeletedOnAttachmentsPageLeavesGeodatabaseOnSave()
        {
            var tool = OpenWorkOrder();
            TakePhotoAndSave(tool, AssetAttachments(Pole22).Count);
            // The names are captured after the new photo is saved, so the last one is that photo.
            var before = AssetAttachments(Pole22).Select(a => a.Name).ToList();

            var form = OpenWorkFlowForm("Pole 22");
            var page = OpenAttachmentsPage(before.Count);
            // The last attachment is deleted by id and the delete confirmed; the page list shrinks
            // by one before the form is saved.
            AppHost.OnMain(() => page.DeleteAttachmentCommand.Execute(page.Attachments.Last().Id));
            Answer("Delete Attachment", "Yes");
            AppHost.Until(() => page.Attachments.Count == before.Count - 1);
            CloseAttachmentsPageAndSave(tool, form);

            // Only the last name is gone, and the rest stay in attachment_id order.
            Assert.Equal(before.Take(before.Count - 1), AssetAttachments(Pole22).Select(a => a.Name));
        }

        [Fact]
        public void SignatureDrawnOnTheFormsSignatureCommentIsSavedWithTheAsset()
        {
            var tool = OpenWorkOrder();
            var form = OpenWorkFlowForm("Pole 22");

            // Tapping the comment's label opens the CommentEditor, whose signature pad shows for
            // this SIGNATURE comment.
            AppHost.Do("tap Crew Signature:");
            AppHost.Until(() => Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() is CommentEditor editor && editor.SignatureVisible);
            // The drag passes through (20,20), (120,60) and (220,30), spanning 200 across and 40
            // down; the decoded image must be wider than 200 and taller than 40.
            AppHost.Do("drag signatureView 20 20 120 60 220 30");
            AppHost.Do("tap Save");
            // Saving the editor returns to the work-flow form, which SaveForm then answers and
            // saves.
            SaveForm(tool, form);

            // The comment results are an array with one entry per comment, matched by
            // Workflow_Comment_Lookup_GlobalID; Comment_Result holds the signature as base64 image
            // data.
            var results = System.Text.Json.JsonDocument.Parse((string)Asset(Pole22, "WORK_ORDER_COMMENT_RESULT_JSON")).RootElement.EnumerateArray();
            var signature = results.Single(r => Guid.Parse(r.GetProperty("Workflow_Comment_Lookup_GlobalID").GetString()) == SignatureCommentId);
            using (var image = SkiaSharp.SKBitmap.Decode(Convert.FromBase64String(signature.GetProperty("Comment_Result").GetString())))
                Assert.True(image.Width > 200 && image.Height > 40);
        }

        [Fact]
        public void AttachmentEditedInTheImageEditorIsSavedWithItsSaveButton()
        {
            var tool = OpenWorkOrder();
            // Photos are added until at least two exist, so the edited first one has another to
            // move past.
            while (AssetAttachments(Pole22).Count < 2)
                TakePhotoAndSave(tool, AssetAttachments(Pole22).Count);
            var stored = AssetAttachments(Pole22).Select(a => a.Name).ToList();
            var form = OpenWorkFlowForm("Pole 22");
            OpenAttachmentsPage(stored.Count);
            // The attachment is tapped by its stored name to open the image editor.
            AppHost.Do("tap " + stored[0]);
            AppHost.Until(() => Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() is CyroRex.Views.ImageEditor);
            AppHost.Do("tap Save");
            Answer("INFO", "Ok", "Image has been updated");
            AppHost.Do("tap closeBtn");
            CloseAttachmentsPageAndSave(tool, form);

            // The edited attachment is stored as the newest, so the first name moves to the end:
            // names a, b become b, a.
            Assert.Equal(stored.Skip(1).Append(stored[0]), AssetAttachments(Pole22).Select(a => a.Name));
        }

        /// <summary>Opens Pole 22's form, takes a photo with the device's camera on its attachments page, and saves the form.</summary>
        static void TakePhotoAndSave(WorkManagementToolViewModel tool, int stored)
        {
            var form = OpenWorkFlowForm("Pole 22");
            var page = OpenAttachmentsPage(stored);
            // A blank 40 by 30 PNG is written to a temp file with a random name.
            string photo = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            using (var bitmap = new SkiaSharp.SKBitmap(40, 30))
                File.WriteAllBytes(photo, bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
            try
            {
                // Photos are named by the second they are taken in, so the one before must be a second old.
                Thread.Sleep(1000);
                AppHost.Do("file " + photo);
                AppHost.Do("tap Camera");
                // The photo counts as taken when the page lists one more attachment than it opened
                // with.
                AppHost.Until(() => page.Attachments.Count == stored + 1);
            }
            finally
            {
                // The temp file is deleted even when the wait fails.
                File.Delete(photo);
            }
            CloseAttachmentsPageAndSave(tool, form);
        }

        static AttachmentsViewModel OpenAttachmentsPage(int stored)
        {
            AppHost.Do("tap Attachments");
            AppHost.Until(() => Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() is CyroRex.Views.Attachments);
            // The view model is taken from the binding context of the top modal page.
            var page = AppHost.OnMain(() => (AttachmentsViewModel)Application.Current.MainPage.Navigation.ModalStack.Last().BindingContext);
            // Waiting for the expected count lets callers measure changes from a fully loaded
            // list.
            AppHost.Until(() => page.Attachments.Count == stored);
            return page;
        }

        /// <summary>Closes the attachments page, answers the form's required category and saves the form.</summary>
        static void CloseAttachmentsPageAndSave(WorkManagementToolViewModel tool, WorkFlowVM form)
        {
            // closeBtn closes the attachments page and leaves the work-flow form on top.
            AppHost.Do("tap closeBtn");
            SaveForm(tool, form);
        }

        /// <summary>Back on the work-flow form: answers its required category and saves it.</summary>
        static void SaveForm(WorkManagementToolViewModel tool, WorkFlowVM form)
        {
            AppHost.Until(() => Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() is WorkFlowForm);
            AnswerCondition(form);
            AppHost.Do("tap Save");
            // The save is done when the form has left the top of the modal stack and the tool is
            // no longer busy.
            AppHost.Until(() => !(Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() is WorkFlowForm) && !tool.IsBusy);
        }

        [Fact]
        public void ColumnNamesComeFromMappingsOfGeodatabaseType()
        {
            AppHost.LoadConfig();

            // Geodatabase type and table names match regardless of case, and the mapped column
            // name comes back in its stored form.
            Assert.Equal("STATUS", AppHost.OnMain(() => EFUtils.MapGeodatabaseColumn("mobile", "workorderpoint", "Status")));
            // An unknown column and a geodatabase type without mappings both throw; because they
            // are thrown on the main thread, they reach the test as an AggregateException from
            // AppHost.OnMain.
            Assert.Throws<AggregateException>(() => AppHost.OnMain(() => EFUtils.MapGeodatabaseColumn("Mobile", "WorkOrderPoint", "NO_SUCH_COLUMN")));
            Assert.Throws<AggregateException>(() => AppHost.OnMain(() => EFUtils.MapGeodatabaseColumn("Enterprise", "WorkOrderPoint", "STATUS")));
        }

        [Fact]
        public void WorkGeodatabaseIsNotCreatedWhileServicesAreUnreachable()
        {
            // Reading Work.Value builds the work area if no test has done so yet; the values were
            // captured during the open with no geodatabase on the device.
            var work = Work.Value;

            Assert.False(work.FirstOpenLeftGeodatabase);
            Assert.False(work.FirstOpenLeftBusy);
            Assert.Equal("Internet connection has been lost ...", work.FirstOpenToast);
        }

        static WorkManagementToolViewModel OpenTool()
        {
            var tool = Work.Value.Tool;
            AppHost.Do("tap Work Management");
            // The tool is ready once loading ends and the list has orders; the second argument
            // lengthens the wait for this load.
            AppHost.Until(() => !tool.IsBusy && tool.WorkOrders.Any(), 60000);
            return tool;
        }

        /// <summary>Opens work order WO-100 with its Open button in the work order list.</summary>
        static WorkManagementToolViewModel OpenWorkOrder()
        {
            var tool = OpenTool();
            AppHost.Do("tap WO-100 > Open");
            // Both the feature list and the map points must be showing, because callers then tap
            // features by their display value.
            AppHost.Until(() => !tool.IsBusy && tool.WorkPointsVisible && tool.WorkFeatures.Any(), 60000);
            return tool;
        }

        static WorkFlowVM OpenWorkFlowForm(string workFeature)
        {
            // The feature is tapped by its display value, such as Pole 19, on its EditWorkFeature
            // button.
            AppHost.Do("tap " + workFeature + " > EditWorkFeature");
            AppHost.Until(() => Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() is WorkFlowForm);
            var form = AppHost.OnMain(() => (WorkFlowVM)Application.Current.MainPage.Navigation.ModalStack.Last().BindingContext);
            // Callers tap categories only after WorkflowLoaded is true.
            AppHost.Until(() => form.WorkflowLoaded);
            return form;
        }

        /// <summary>Opens the form's Condition category and answers Rotten by tapping their items.</summary>
        static void AnswerCondition(WorkFlowVM form)
        {
            AppHost.Do("tap Condition:");
            // Rotten is tapped only after it appears in SingleSelectValues, and the step ends only
            // when the Condition category's Value reads Rotten.
            AppHost.Until(() => form.SingleSelectValues.Any(v => v.GlobalId == RottenValueId));
            AppHost.Do("tap Rotten");
            AppHost.Until(() => form.WFCategories.Single(c => c.GlobalId == ConditionCategoryId).Value == "Rotten");
        }

        /// <summary>Answers the alert whose title and message hold the given texts.</summary>
        static void Answer(string title, string button, string message = "")
        {
            AlertArguments alert = null;
            // Polls PopupManager.Pending for the first alert whose title and message contain the
            // texts; the default empty message matches any message.
            AppHost.Until(() => (alert = PopupManager.Pending.OfType<AlertArguments>().FirstOrDefault(a => a.Title.Contains(title) && a.Message.Contains(message))) != null);
            // The result is true when the button is the alert's Accept text, such as Yes on a
            // Yes/No alert, and false for the other button.
            AppHost.OnMain(() => alert.SetResult(button == alert.Accept));
        }

        /// <summary>
        /// The first open of the tool finds no work on the device and tries to create it through the
        /// sync service; then the crew's work geodatabase is built where the tool looks for it, and
        /// the tool is opened on it.
        /// </summary>
        static WorkArea OpenWorkArea()
        {
            AppHost.LoadConfig();
            var work = new WorkArea();
            AppHost.OnMain(() =>
            {
                // The portal group name selects the subdirectory that the geodatabase path is
                // built in.
                ApplicationManager.SelectedPortalGroupName = "Line Crews";
                work.Viewpoint = ApplicationManager.MainMapView.GetCurrentViewpoint(Esri.ArcGISRuntime.Mapping.ViewpointType.BoundingGeometry);
                work.Path = Path.Combine(EFUtils.CreatePortalGroupSubdirectory(EFUtils.GetAppDirectory(ConfigManager.WorkManagementToolSettings.DataDirectory)), ConfigManager.WorkManagementToolSettings.GdbName);
                // The tool's view model is the binding context of the single WorkManagementTool in
                // the tool panel.
                work.Tool = (WorkManagementToolViewModel)ApplicationManager.Parent.FindByName<Grid>("ToolPanelGrid").Children.OfType<WorkManagementTool>().Single().BindingContext;
            });
            var toast = AppHost.OnMain(() => ApplicationManager.Parent.FindByName<Label>("lblToastMessage"));
            // The toast is cleared so that the wait below ends only on a toast from this open.
            AppHost.OnMain(() => toast.Text = null);
            AppHost.Do("tap Work Management");
            // With no geodatabase on the device, the open ends with a toast and IsBusy false;
            // these and the file's existence are recorded before anything is built.
            AppHost.Until(() => toast.Text != null && !work.Tool.IsBusy);
            work.FirstOpenToast = AppHost.OnMain(() => toast.Text);
            work.FirstOpenLeftBusy = AppHost.OnMain(() => work.Tool.IsBusy);
            work.FirstOpenLeftGeodatabase = File.Exists(work.Path);
            // The Lazy factory is synchronous, so the build is waited on here.
            BuildWorkGeodatabase(work.Path).GetAwaiter().GetResult();
            return work;
        }

        static async Task BuildWorkGeodatabase(string path)
        {
            // Each table's column list comes from the column mappings of the sync geodatabase
            // type, as table name to actual column names.
            var tables = AppHost.OnMain(() => ConfigManager.GeodatabaseColumnMappings.Geodatabases.Single(g => g.Type == ConfigManager.WorkManagementToolSettings.SyncGeodatabaseType).GeodatabaseTables
                .ToDictionary(t => t.Name, t => t.GeodatabaseColumnMappings.Select(c => c.ActualColumnName).ToList()));
            // Line features take the point columns too, and polygon features take the point
            // columns alone, so all three work feature tables have the point columns.
            tables["WorkOrderLine"] = tables["WorkOrderLine"].Union(tables["WorkOrderPoint"]).ToList();
            tables["WorkOrderPolygon"] = tables["WorkOrderPoint"];
            // OutboundQueue's columns are given here in full.
            tables["OutboundQueue"] = new List<string> { "GLOBALID", "EPOCH_WORK_GLOBALID", "CHANGE_TYPE", "CHANGE_RECORD_GLOBALID", "CREATION_DATE", "STATUS" };
            // Only these four tables get a SHAPE column and a spatial reference; the rest are
            // plain tables.
            var geometries = new Dictionary<string, string> { ["WorkOrder"] = "Polygon", ["WorkOrderPoint"] = "Point", ["WorkOrderLine"] = "Polyline", ["WorkOrderPolygon"] = "Polygon" };
            // The file made by CreateFile is then opened as plain SQLite to write the system table
            // rows directly.
            Geodatabase.CreateFile(path);
            using (var connection = Open(path, SqliteOpenMode.ReadWriteCreate))
            {
                // Coded values are numbered by position: in WorkFeatureStatus 0 is Complete, 1 New
                // and 2 In Progress; in WorkOrderStatus 1 is Assigned.
                foreach (var (domain, codes) in new[] { ("WorkFeatureStatus", new[] { "Complete", "New", "In Progress" }), ("WorkOrderStatus", new[] { "Complete", "Assigned", "In Progress" }) })
                {
                    Execute(connection, "INSERT INTO gdb_domains VALUES ($p0, 'Int16')", domain);
                    for (int code = 0; code < codes.Length; code++)
                        Execute(connection, "INSERT INTO gdb_coded_values VALUES ($p0, $p1, $p2)", domain, code, codes[code]);
                }
                // Each table gets the next layer id, starting at 1 in the dictionary's order.
                int layerId = 1;
                foreach (var table in tables)
                {
                    geometries.TryGetValue(table.Key, out var geometryType);
                    // Spatial tables get Web Mercator, 3857, as their spatial reference; plain
                    // tables get NULL, which Command binds through its DBNull mapping.
                    Execute(connection, "INSERT INTO gdb_tables VALUES ($p0, $p1, $p0, $p0, $p2, $p3, 'OBJECTID', 'GLOBALID', NULL, NULL, NULL, 1)", table.Key, layerId++, geometryType, geometryType == null ? null : (object)3857);
                    Execute(connection, "INSERT INTO gdb_fields VALUES ($p0, 'OBJECTID', NULL, 'OID', NULL, 0, NULL)", table.Key);
                    var columns = new List<string> { "\"OBJECTID\" INTEGER PRIMARY KEY AUTOINCREMENT" };
                    foreach (var column in table.Value.Where(c => c != "OBJECTID"))
                    {
                        // STATUS is an Int16 with a coded-value domain in every table but
                        // OutboundQueue: WorkOrderStatus for WorkOrder and WorkFeatureStatus for
                        // the rest.
                        bool status = column == "STATUS" && table.Key != "OutboundQueue";
                        string domain = !status ? null : table.Key == "WorkOrder" ? "WorkOrderStatus" : "WorkFeatureStatus";
                        Execute(connection, "INSERT INTO gdb_fields VALUES ($p0, $p1, NULL, $p2, NULL, 1, $p3)", table.Key, column, status ? "Int16" : FieldTypeOf(column), domain);
                        columns.Add("\"" + column + "\"");
                    }
                    if (geometryType != null)
                    {
                        Execute(connection, "INSERT INTO gdb_fields VALUES ($p0, 'SHAPE', NULL, 'Geometry', NULL, 1, NULL)", table.Key);
                        columns.Add("\"SHAPE\" BLOB");
                    }
                    // The names are quoted in CREATE TABLE so they match the names written to
                    // gdb_tables and gdb_fields.
                    Execute(connection, "CREATE TABLE \"" + table.Key + "\" (" + string.Join(", ", columns) + ")");
                }
            }

            // Seeding goes through ArcGIS Runtime rather than SQL, so geometry is written by the
            // same library that reads it.
            var geodatabase = await Geodatabase.OpenAsync(path);
            try
            {
                var mercator = SpatialReference.Create(3857);
                // Points are offsets in metres from one origin, so At(1000, 1000) is 1000 across
                // and 1000 up from At(0, 0); area is the 1000 by 1000 square that holds all the
                // work.
                MapPoint At(double x, double y) => new MapPoint(-9000000 + x, 5000000 + y, mercator);
                var area = new Polygon(new[] { At(0, 0), At(1000, 0), At(1000, 1000), At(0, 1000) }, mercator);
                // The order type declares CREW_NOTES as its one editable field, which
                // WorkOrderFormSaveWritesFieldValues types into.
                await Add(geodatabase, "WorkOrderType", null, ("GLOBALID", WorkOrderTypeId), ("WORK_ORDER_TYPE", "Pole Inspection"), ("CAN_COMPLETE", "true"),
                    ("WORK_ORDER_FIELD_JSON", "[{\"objectId\":1,\"fieldNameCol\":\"CREW_NOTES\",\"fieldTypeCol\":\"String\",\"fieldLengthCol\":\"200\",\"isEditableCol\":true,\"enumeratedTypeCol\":\"\"}]"));
                // Inspect allows one-click completion and editing completed work; Survey carries
                // the form items below; Hazard allows adding, moving and deleting point work
                // features.
                await Add(geodatabase, "WorkOrderTaskType", null, ("GLOBALID", InspectTaskId), ("WORK_ORDER_TYPE_GLOBALID", WorkOrderTypeId), ("WORK_ORDER_TASK_TYPE", "Inspect"), ("ONE_CLICK_COMPLETE", "true"), ("CAN_EDIT_COMPLETED_WORK", "true"), ("JSON_CONFIG", "{}"));
                await Add(geodatabase, "WorkOrderTaskType", null, ("GLOBALID", SurveyTaskId), ("WORK_ORDER_TYPE_GLOBALID", WorkOrderTypeId), ("WORK_ORDER_TASK_TYPE", "Survey"), ("JSON_CONFIG", "{}"));
                await Add(geodatabase, "WorkOrderTaskType", null, ("GLOBALID", HazardTaskId), ("WORK_ORDER_TYPE_GLOBALID", WorkOrderTypeId), ("WORK_ORDER_TASK_TYPE", "Hazard"), ("DESCRIPTION", "Tree over the line"),
                    ("NEW_FEATURE_GEOMETRY_TYPE", "Point"), ("CAN_ADD_WORK_FEATURES", "true"), ("CAN_MOVE_WORK_FEATURES", "true"), ("CAN_DELETE_WORK_FEATURES", "true"), ("JSON_CONFIG", "{}"));
                // Condition is a required single-select category of the Survey task, with Good and
                // Rotten as its values in that sequence.
                await Add(geodatabase, "WorkflowCategoryLookup", null, ("GLOBALID", ConditionCategoryId), ("WORK_ORDER_TASK_TYPE_GLOBALID", SurveyTaskId), ("CATEGORY_NAME", "Condition"), ("CATEGORY_SEQUENCE", 1), ("IS_REQUIRED", "true"), ("IS_MULTISELECT", "false"));
                await Add(geodatabase, "WorkflowValueLookup", null, ("GLOBALID", Guid.NewGuid()), ("WORKFLOW_CAT_LOOKUP_GLOBALID", ConditionCategoryId), ("VALUE", "Good"), ("VALUE_SEQUENCE", 1));
                await Add(geodatabase, "WorkflowValueLookup", null, ("GLOBALID", RottenValueId), ("WORKFLOW_CAT_LOOKUP_GLOBALID", ConditionCategoryId), ("VALUE", "Rotten"), ("VALUE_SEQUENCE", 2));
                // The optional signature comment also belongs to the Survey task.
                await Add(geodatabase, "WorkOrderCommentLookup", null, ("GLOBALID", SignatureCommentId), ("WORK_ORDER_TASK_TYPE_GLOBALID", SurveyTaskId), ("COMMENT_DATA_TYPE", "SIGNATURE"), ("LABEL", "Crew Signature"), ("IS_REQUIRED", "false"), ("COMMENT_SEQUENCE", 1));
                // Only Pole under Inspect gets an alias, Utility Pole.
                await Add(geodatabase, "WorkOrderFeatureClassRef", null, ("GLOBALID", Guid.NewGuid()), ("WORK_ORDER_TASK_TYPE_GLOBALID", InspectTaskId), ("FEATURE_CLASS_NAME", "Pole"), ("FEATURE_CLASS_ALIAS_NAME", "Utility Pole"));
                // WO-100 starts with status 1, Assigned, and an empty CREW_NOTES value.
                await Add(geodatabase, "WorkOrder", area, ("GLOBALID", WorkOrderId), ("WORK_ORDER_TYPE_GLOBALID", WorkOrderTypeId), ("SOURCE_WORK_ID", "WO-100"), ("STATUS", 1), ("WORK_ORDER_JSON_FIELD_VALUES", "{\"CREW_NOTES\":\"\"}"));
                await Add(geodatabase, "WorkOrder", area, ("GLOBALID", OtherCrewWorkOrderId), ("WORK_ORDER_TYPE_GLOBALID", WorkOrderTypeId), ("SOURCE_WORK_ID", "WO-200"), ("STATUS", 1));
                // Assignments are by portal user name: Crew1 for WO-100 and crew2 for WO-200.
                await Add(geodatabase, "UserAssignment", null, ("GLOBALID", Guid.NewGuid()), ("PORTAL_USERNAME", "Crew1"), ("WORK_ORDER_GLOBALID", WorkOrderId));
                await Add(geodatabase, "UserAssignment", null, ("GLOBALID", Guid.NewGuid()), ("PORTAL_USERNAME", "crew2"), ("WORK_ORDER_GLOBALID", OtherCrewWorkOrderId));
                // Rows are added in this order, so Pole 17 is the first point and Span 4 the first
                // line, which the shared OBJECTID check relies on; Pole 18 and Pole 21 start
                // Complete.
                await Add(geodatabase, "WorkOrderPoint", At(500, 500), WorkFeature(Pole17, InspectTaskId, "Pole", "Pole 17", 1));
                await Add(geodatabase, "WorkOrderPoint", At(400, 400), WorkFeature(Pole18, InspectTaskId, "Pole", "Pole 18", 0));
                await Add(geodatabase, "WorkOrderPoint", At(300, 300), WorkFeature(Pole19, SurveyTaskId, "Pole", "Pole 19", 1));
                await Add(geodatabase, "WorkOrderPoint", At(200, 200), WorkFeature(Pole20, SurveyTaskId, "Pole", "Pole 20", 1));
                await Add(geodatabase, "WorkOrderPoint", At(600, 600), WorkFeature(Pole21, InspectTaskId, "Pole", "Pole 21", 0));
                await Add(geodatabase, "WorkOrderPoint", At(700, 700), WorkFeature(Pole22, SurveyTaskId, "Pole", "Pole 22", 1));
                await Add(geodatabase, "WorkOrderLine", new Polyline(new[] { At(100, 100), At(900, 100) }, mercator), WorkFeature(Span4, InspectTaskId, "Conductor", "Span 4", 1));
                await Add(geodatabase, "WorkOrderPolygon", area, WorkFeature(Lot9, InspectTaskId, "Easement", "Lot 9", 2));
                await Add(geodatabase, "WorkOrderPolygon", new Polygon(new[] { At(0, 0), At(500, 0), At(500, 500) }, mercator), WorkFeature(Lot10, InspectTaskId, "Easement", "Lot 10", 1));
                // Only Poles 19, 20 and 22 get a WorkOrderAsset row, each with a new asset id;
                // Pole 19's row comes first.
                foreach (var pole in new[] { Pole19, Pole20, Pole22 })
                    await Add(geodatabase, "WorkOrderAsset", null, ("GLOBALID", Guid.NewGuid()), ("WORK_ORDER_POINT_GLOBALID", pole), ("ASSET_GLOBALID", Guid.NewGuid()), ("FEATURE_CLASS_NAME", "Pole"));
            }
            finally
            {
                // Closing the geodatabase releases the file before it is reopened with SQLite.
                geodatabase.Close();
            }
            using (var connection = Open(path, SqliteOpenMode.ReadWrite))
                Execute(connection, "DELETE FROM gdb_edits");
        }

        static (string, object)[] WorkFeature(Guid id, Guid taskType, string featureClass, string display, int status)
        {
            // SYMBOL_FIELD joins class and status, such as Pole|1 for Pole 17, and is read again
            // after a status change.
            return new (string, object)[] { ("GLOBALID", id), ("WORK_ORDER_GLOBALID", WorkOrderId), ("WORK_ORDER_TASK_TYPE_GLOBALID", taskType), ("FEATURE_CLASS_NAME", featureClass), ("DISPLAY_VALUE", display), ("STATUS", status), ("SYMBOL_FIELD", featureClass + "|" + status) };
        }

        static async Task Add(Geodatabase geodatabase, string tableName, Esri.ArcGISRuntime.Geometry.Geometry geometry, params (string Name, object Value)[] values)
        {
            var table = geodatabase.GeodatabaseFeatureTable(tableName);
            // The table is loaded before CreateFeature; geometry may be null for the plain tables.
            await table.LoadAsync();
            var feature = table.CreateFeature();
            feature.Geometry = geometry;
            foreach (var (name, value) in values)
                feature.Attributes[name] = value;
            await table.AddFeatureAsync(feature);
        }

        static string FieldTypeOf(string column)
        {
            // The checks are tried in order, so GLOBALID itself maps to GlobalID, while
            // WORK_ORDER_GLOBALID ends in GLOBALID and maps to Guid.
            if (column == "GLOBALID")
                return "GlobalID";
            if (column.EndsWith("GLOBALID"))
                return "Guid";
            // && binds before ||, so LAST_UPDATED_TIME is always Date; COMPLETION_DATE is Date,
            // while a name starting with AUTO_SAVE falls through.
            if (column.EndsWith("_DATE") && !column.StartsWith("AUTO_SAVE") || column == "LAST_UPDATED_TIME")
                return "Date";
            if (column.EndsWith("_COUNT") || column.EndsWith("SEQUENCE") || column == "GROUP_ID" || column == "BREADCRUMB_TIME_INTERVAL_SECS")
                return "Int32";
            if (column == "UNIT_COST" || column == "SEGMENT_DISTANCE_METERS" || column == "BREADCRUMB_DIST_INTERVAL_MTRS")
                return "Float64";
            // Any column not matched above is stored as Text.
            return "Text";
        }

        /// <summary>A GUID as the geodatabase stores it.</summary>
        static string Stored(Guid id) => id.ToString("B").ToUpperInvariant();

        static object Row(string table, Guid globalId, string column)
        {
            // Table and column are spliced into the SQL, quoted, because parameters can hold only
            // values. ExecuteScalar gives null when no row matches and DBNull when the column is
            // NULL, which the delete and Not Worked checks rely on.
            return Scalar("SELECT \"" + column + "\" FROM \"" + table + "\" WHERE GLOBALID = $p0", Stored(globalId));
        }

        static object Asset(Guid workPoint, string column)
        {
            // Reads the asset row linked to the work point; if there is more than one, the first
            // row returned is used.
            return Scalar("SELECT \"" + column + "\" FROM WorkOrderAsset WHERE WORK_ORDER_POINT_GLOBALID = $p0", Stored(workPoint));
        }

        /// <summary>The stored attachments of the work point's asset, oldest first.</summary>
        static List<(string Name, string ContentType, byte[] Data)> AssetAttachments(Guid workPoint)
        {
            // Attachments hang off the asset row by table_name and feature_id and are ordered by
            // attachment_id.
            using (var connection = Open(Work.Value.Path, SqliteOpenMode.ReadOnly))
            using (var reader = Command(connection, "SELECT a.name, a.content_type, a.data FROM gdb_attachments a JOIN WorkOrderAsset w ON a.table_name = 'WorkOrderAsset' AND a.feature_id = w.OBJECTID WHERE w.WORK_ORDER_POINT_GLOBALID = $p0 ORDER BY a.attachment_id", new object[] { Stored(workPoint) }).ExecuteReader())
                return reader.Cast<System.Data.IDataRecord>().Select(r => (r.GetString(0), r.GetString(1), (byte[])r.GetValue(2))).ToList();
        }

        static object Scalar(string sql, params object[] values)
        {
            // A fresh read-only connection per query reads whatever the app has written by then.
            using (var connection = Open(Work.Value.Path, SqliteOpenMode.ReadOnly))
            using (var command = Command(connection, sql, values))
                return command.ExecuteScalar();
        }

        internal static SqliteConnection Open(string path, SqliteOpenMode mode)
        {
            // With pooling off, disposing a connection also closes its file handle.
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false }.ToString());
            connection.Open();
            return connection;
        }

        static void Execute(SqliteConnection connection, string sql, params object[] values)
        {
            using (var command = Command(connection, sql, values))
                command.ExecuteNonQuery();
        }

        internal static SqliteCommand Command(SqliteConnection connection, string sql, object[] values)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            // Parameters are bound as $p0, $p1 and so on in order; null becomes DBNull.Value so it
            // binds as SQL NULL.
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
            return command;
        }

        [Fact]
        public void NotWorkedOnALineSetsTheLineBackAndLeavesThePointOfTheSameObjectIdAlone()
        {
            var tool = OpenWorkOrder();
            // Pole 17 and Span 4 were each added first to their tables and share an OBJECTID, so
            // only the table tells the two rows apart.
            Assert.Equal(Row("WorkOrderPoint", Pole17, "OBJECTID"), Row("WorkOrderLine", Span4, "OBJECTID"));
            var pole = AppHost.OnMain(() => tool.WorkFeatures.Single(f => f.GlobalId == Pole17).GeodatabaseFeature);
            // The pole's symbol is captured rather than written out, because earlier tests may
            // have completed Pole 17.
            var poleSymbol = AppHost.OnMain(() => pole.Attributes["SYMBOL_FIELD"]);

            AllOkThenNotWorked(tool, "Span 4", "WorkOrderLine", Span4);

            // Not Worked leaves status 1 in the line's symbol, while the pole's symbol stays as it
            // was.
            Assert.EndsWith("|1", (string)Row("WorkOrderLine", Span4, "SYMBOL_FIELD"));
            Assert.Equal(poleSymbol, AppHost.OnMain(() => pole.Attributes["SYMBOL_FIELD"]));
        }

        [Fact]
        public void CompleteOfAnOrderWithOpenWorkTakesNoTap()
        {
            OpenTool();

            // WO-100 still has open work, such as Pole 20, whose required Condition no test
            // answers. The Complete tap therefore throws with a message containing disabled.
            var refused = Assert.Throws<AggregateException>(() => AppHost.Do("tap WO-100 > Complete"));

            Assert.Contains("disabled", refused.InnerException.Message);
            // The order keeps status 1, Assigned.
            Assert.Equal(1L, Row("WorkOrder", WorkOrderId, "STATUS"));
        }

        [Fact]
        public void AssetTabOfAClassThatNoMapLayerShowsIsNamedByTheAssetsObjectId()
        {
            OpenWorkOrder();
            var form = OpenWorkFlowForm("Pole 19");
            try
            {
                // Pole 19's asset is the first WorkOrderAsset row, and its tab shows Asset-
                // followed by that row's OBJECTID, such as Asset-1 for OBJECTID 1.
                AppHost.Until(() => form.AssetTabs.Any());
                Assert.Equal("Asset-" + Asset(Pole19, "OBJECTID"), AppHost.OnMain(() => form.AssetTabs.First().DisplayValue));
            }
            finally
            {
                AppHost.Do("tap closeBtn");
            }
        }

        [Fact]
        public void WorkFeatureAddedAtAMapTapIsMovedByTheNextTapsAndDeleted()
        {
            var tool = OpenWorkOrder();
            var mercator = SpatialReference.Create(3857);
            try
            {
                // Add Work Feature makes the next map tap create a feature of the Hazard task, the
                // one seeded with CAN_ADD_WORK_FEATURES and Point geometry.
                AppHost.Do("tap Add Work Tools");
                AppHost.Do("tap Add Work Feature");
                // ScreenOf turns the map point 800 across and 200 up from the origin into screen
                // coordinates; MapTap returns the map point actually hit.
                var spot = MapMarkupTests.ScreenOf(new MapPoint(-9000000 + 800, 5000000 + 200, mercator));
                var at = MapMarkupTests.MapTap(spot.X, spot.Y);
                AppHost.Until(() => tool.WorkFeatures.Any(f => f.WorkOrderTaskTypeGlobalID == HazardTaskId) && Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() is WorkFlowForm);
                var hazard = AppHost.OnMain(() => tool.WorkFeatures.Single(f => f.WorkOrderTaskTypeGlobalID == HazardTaskId));
                AppHost.Do("tap Save");
                AppHost.Until(() => !(Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() is WorkFlowForm) && !tool.IsBusy);
                // The new point takes the task type name as its class and gets a WorkOrderAsset
                // row.
                Assert.Equal("Hazard", Row("WorkOrderPoint", hazard.GlobalId, "FEATURE_CLASS_NAME"));
                Assert.NotNull(Asset(hazard.GlobalId, "OBJECTID"));

                AppHost.Do("tap Other Work Tools");
                AppHost.Do("tap Move Work Feature");
                // A move takes two taps: one on the feature, then one on its new spot 50 across
                // and 50 up.
                var from = MapMarkupTests.ScreenOf(at);
                MapMarkupTests.MapTap(from.X, from.Y);
                var to = MapMarkupTests.ScreenOf(new MapPoint(-9000000 + 850, 5000000 + 250, mercator));
                var moved = MapMarkupTests.MapTap(to.X, to.Y);
                // The move is done once OutboundQueue has a WorkPointMove row for the feature.
                AppHost.Until(() => Convert.ToInt64(Scalar("SELECT COUNT(*) FROM OutboundQueue WHERE CHANGE_TYPE = 'WorkPointMove' AND CHANGE_RECORD_GLOBALID = $p0", Stored(hazard.GlobalId))) > 0);
                var stored = AppHost.OnMain(() => (MapPoint)hazard.GeodatabaseFeature.Geometry);
                // The stored point must be within 5 units of the second tap and 50 to 100 from the
                // first; a 50 by 50 shift is about 70.7.
                Assert.InRange(GeometryEngine.Distance(stored, moved), 0, 5);
                Assert.InRange(GeometryEngine.Distance(stored, at), 50, 100);

                // Pan leaves move mode before the feature's DeleteWorkFeature button is tapped in
                // the list.
                AppHost.Do("tap Pan");
                AppHost.Do("tap " + hazard.DisplayValue + " > DeleteWorkFeature");
                Answer("Delete", "Yes");
                // A deleted row reads as null from Row because no row matches, and the delete
                // queues exactly one WorkPointDelete.
                AppHost.Until(() => Row("WorkOrderPoint", hazard.GlobalId, "OBJECTID") == null && !tool.IsBusy);
                Assert.Equal(1L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM OutboundQueue WHERE CHANGE_TYPE = 'WorkPointDelete' AND CHANGE_RECORD_GLOBALID = $p0", Stored(hazard.GlobalId))));
            }
            finally
            {
                // Pan is tapped again in finally so that a failure cannot leave add or move mode
                // on for the next test.
                AppHost.Do("tap Pan");
            }
        }
    }
}
