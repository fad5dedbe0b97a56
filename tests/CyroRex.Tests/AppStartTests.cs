/*
 * End-to-end tests of starting and signing in to the app. Most tests run the launcher as a
 * separate process on a new device folder, write it a script of UI commands on standard input, and
 * get back the screen text it prints. Running the launcher a second time on the same folder shows
 * what the first run stored. Before a run, tests that change the portal's service geodatabases set
 * the rows they check, and after the run they read the result back through Sql. Launch,
 * LastScreen, NewDevice, SignInCrew1 and the portal settings URL are shared with other test
 * classes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Android.App;
using CyroRex.Components;
using Microsoft.Data.Sqlite;
using Xamarin.Forms;
using Xunit;

namespace CyroRex.Tests
{
    public class AppStartTests
    {
        /// <summary>
        /// A local address that the portal selection page is pointed at, both in the sign-in
        /// scripts here and in the cancel test.
        /// </summary>
        internal const string PortalSettingsUrl = "http://127.0.0.1:8380/PortalSettings.xml";

        /// <summary>What a new user types to sign in as crew1 on the portal selection page.</summary>
        internal static readonly string[] SignInCrew1 = { "tap Log In", "type PortalUrl " + PortalSettingsUrl, "tap Continue", "type UserName crew1", "type Password pole42", "tap Sign In" };

        /// <summary>
        /// Runs in the test process, not through the launcher. It reads the root page through
        /// AppHost.OnMain so the Forms page is touched on the main thread, and it expects the
        /// splash activity to have handed over to MainActivity.
        /// </summary>
        [Fact]
        public void LauncherStartOfSplashActivityReachesMapPage()
        {
            var page = AppHost.OnMain(() => ((NavigationPage)Xamarin.Forms.Application.Current.MainPage).RootPage);

            Assert.IsType<MapPage>(page);
            Assert.IsType<MainActivity>(ActivityThread.Current);
        }

        [Fact]
        public void StartCommandSignsANewUserInThroughThePortalAndARestartSignsInAgainWithoutAPrompt()
        {
            // A new folder holds no stored sign-in, so the first launch must prompt.
            string device = NewDevice();

            // crew9 is refused first and its alert is dismissed, then crew2 signs in. Of the
            // portal items listed, including the Electric one, the script picks Gas, and four
            // "answer Ok" clear the prompts that follow. The closing "show" prints the final
            // screen.
            string first = Launch(device, null, "tap Log In", "type PortalUrl " + PortalSettingsUrl, "tap Continue",
                "type UserName crew9", "type Password valve7", "tap Sign In", "answer Ok",
                "type UserName crew2", "type Password valve7", "tap Sign In", "answer Ok",
                "tap BrameNexCloud_Test_TestUtility-Gas", "tap OK", "answer Ok", "answer Ok", "answer Ok", "answer Ok", "show");
            Assert.Contains("alert \"BrameNex Mobile: INFO\": \"Could not log in. Check your username and password and try again.\"", first);
            Assert.Contains("Label \"BrameNexCloud_Test_TestUtility-Electric\"", first);
            // Only the text after the last screen marker is checked here, so items seen on earlier
            // screens don't satisfy these asserts.
            string signedIn = LastScreen(first);
            Assert.Contains("ToolButtonControl \"Work Management\"", signedIn);
            Assert.Contains("ToolButtonControl \"Map Markup\"", signedIn);
            Assert.Contains("Label \"crew2\"", signedIn);
            Assert.Contains("Label \"BrameNexCloud_Test_TestUtility-Gas\"", signedIn);

            // This launch uses the same device folder and starts with a link. The missing "Sign
            // in" shows the stored session was reused, and the 1:1,500 scale label is checked on
            // the final screen after the link.
            string restarted = Launch(device, "bramenex://zoomtocoord?lat=35.2&lng=-80.8", "answer Ok", "answer Ok", "answer Ok", "show");
            Assert.DoesNotContain("Sign in", restarted);
            Assert.Contains("Label \"crew2\"", LastScreen(restarted));
            Assert.Contains("Label \"1:1,500\"", LastScreen(restarted));
        }

        [Fact]
        public void IntegratedWindowsSignInGoesThroughTheAppsLogInPageAndRefusesAWrongUser()
        {
            string device = NewDevice();

            // This portal's sign-in page uses the field name "Username" and a "Log In" button,
            // unlike the "UserName"/"Sign In" page above. After the refused user the script shows
            // the screen, dismisses the alert and taps Continue again.
            string screen = Launch(device, null, "tap Log In", "type PortalUrl http://127.0.0.1:8380/PortalSettingsIWA.xml", "tap Continue",
                "type Username crew9", "type Password valve7", "tap Log In", "show", "answer Ok",
                "tap Continue", "type Username crew1", "type Password pole42", "tap Log In", "answer Ok", "answer Ok", "answer Ok", "show");
            Assert.Contains("alert \"BrameNex Mobile: INFO\": \"Invalid username or password\"", screen);
            // Searching only from the alert onward shows that the portal selection page follows
            // the refusal, not just that it appeared earlier.
            Assert.Contains("PortalSelection", screen.Substring(screen.IndexOf("Invalid username or password")));
            string signedIn = LastScreen(screen);
            Assert.Contains("ToolButtonControl \"Work Management\"", signedIn);
            Assert.Contains("Label \"crew1\"", signedIn);
        }

        [Fact]
        public void DownloadedAreaHoldsTheLayersAndMapPackageThatAssetSearchIdentifyAndTracingWorkOn()
        {
            string device = NewDevice();
            // The first launch signs in and downloads Area 1. The second launch below has no
            // sign-in commands, so its search, identify and trace depend on what this run stored
            // in the device folder.
            Launch(device, null, SignInCrew1.Concat(new[] { "answer Ok", "answer Ok", "answer Ok", "tap Download", "answer Ok", "tap Area 1 > Download", "answer Ok" }).ToArray());

            // The same screen point is tapped for the identify and for the trace start point.
            string restarted = Launch(device, null, "answer Ok", "answer Ok", "answer Ok",
                "tap Asset Search", "type POLE_ID P-1002", "tap Search", "tap Identify", "maptap 89 407", "show",
                "tap Tracing", "tap Add Trace Point", "maptap 89 407", "tap T-1", "tap OK", "tap Options", "tap Start Trace", "show");
            Assert.Contains("Label \"P-1002\"", restarted);
            Assert.Contains("Label \"Results: 4\"", restarted);
            Assert.Contains("Label \"TA_Area1Poles\"", restarted);
            Assert.Contains("Label \"Lighting\"", restarted);
            Assert.Contains("Label \"TRANSFORMER - T-1\"", LastScreen(restarted));
            // \s+ matches the whitespace between the separate "Results:" and "8" label lines.
            Assert.Matches("Label \"Results:\"\\s+Label \"8\"", LastScreen(restarted));
        }

        [Fact]
        public void CrewCompletesWorkAndMarksUpTheMapAndSyncsBothWithTheServicesThatSendBackTheirOwnChanges()
        {
            string device = NewDevice();
            // The service copies under the test output folder, which this test edits and reads
            // directly.
            string work = Path.Combine(AppContext.BaseDirectory, "portal", "services", "WorkManagement.geodatabase");
            string markups = Path.Combine(AppContext.BaseDirectory, "portal", "services", "MapMarkup.geodatabase");
            // A random six-character suffix keeps the markup count at 432 free of markups saved by
            // earlier runs.
            string title = "Crossarm " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Resets both points to STATUS 1 with no completion date, so the first sync has
            // something to complete whatever earlier runs left.
            Sql(work, "UPDATE WorkOrderPoint SET STATUS = 1, COMPLETION_DATE = NULL WHERE DISPLAY_VALUE IN ('P-1001', 'P-1004')");

            string first = Launch(device, null, SignInCrew1.Concat(new[] { "answer Ok", "answer Ok", "answer Ok", "tap Work Management" }).Concat(Enumerable.Repeat("show", 16))
                .Concat(new[] { "tap WO-100 > Open", "show", "tap P-1001 > AllOk", "answer Yes", "tap Sync" }).Concat(Enumerable.Repeat("show", 6)).ToArray());
            Assert.Contains("Label \"P-1002\"", first);
            // STATUS 0 in the service copy shows the AllOk completion on the device reached the
            // service through Sync.
            Assert.Equal(0L, Sql(work, "SELECT STATUS FROM WorkOrderPoint WHERE DISPLAY_VALUE = 'P-1001'"));

            // A service-side change made between the two launches. The second launch's Sync must
            // bring it down to the device replica checked at 431.
            Sql(work, "UPDATE WorkOrderPoint SET STATUS = 0 WHERE DISPLAY_VALUE = 'P-1004'");
            Launch(device, null, new[] { "answer Ok", "answer Ok", "answer Ok", "tap Work Management" }.Concat(Enumerable.Repeat("show", 6)).Append("tap Sync")
                .Concat(Enumerable.Repeat("show", 6)).Append("tap Map Markup").Concat(Enumerable.Repeat("show", 10))
                .Concat(new[] { "tap New Map Markup", "type tbNewName " + title, "tap Save", "tap " + title + " > Edit", "tap Red Dot", "maptap 89 407", "tap Complete Edits", "tap Map Markups", "tap Sync" })
                .Concat(Enumerable.Repeat("show", 6)).ToArray());
            // The device's own replica for crew1 in the launcher's device folder.
            Assert.Equal(0L, Sql(Path.Combine(device, "cache", "Data", "electric", "crew1", "WM_Crew.geodatabase"), "SELECT STATUS FROM WorkOrderPoint WHERE DISPLAY_VALUE = 'P-1004'"));
            // $p0 is bound to the markup title. Joining points to markups by GLOBALID, a count of
            // exactly 1 means the one red dot arrived with this title.
            Assert.Equal(1L, Sql(markups, "SELECT COUNT(*) FROM EFMapMarkup_Point p JOIN EFMapMarkup m ON m.GLOBALID = p.MAPMARKUP_GLOBALID WHERE m.TITLE = $p0", title));
        }

        [Fact]
        public void CrewFillsTheSurveyWhoseRuleRequiresTheRotLocationAddsAHazardAndTheSyncTakesBothToTheService()
        {
            string device = NewDevice();
            string work = Path.Combine(AppContext.BaseDirectory, "portal", "services", "WorkManagement.geodatabase");
            // Removes hazards and clears P-1003's stored answers, so after the sync the asserts
            // see only what this run wrote.
            Sql(work, "DELETE FROM WorkOrderPoint WHERE FEATURE_CLASS_NAME = 'Hazard'");
            Sql(work, "UPDATE WorkOrderAsset SET WORK_ORDER_COMMENT_RESULT_JSON = NULL, WORK_ORDER_VALUE_RESULT_JSON = NULL WHERE WORK_ORDER_POINT_GLOBALID = '{F7000000-0000-0000-0000-000000000003}'");

            string screen = Launch(device, null, SignInCrew1.Concat(new[] { "answer Ok", "answer Ok", "answer Ok", "tap Work Management" }).Concat(Enumerable.Repeat("show", 16))
                .Concat(new[] { "tap WO-100 > Open", "show", "tap P-1003 > EditWorkFeature", "show", "show", "tap Condition:", "tap Rotten", "show", "tap Replace the pole", "tap OK", "tap Save",
                    "tap Rot Location: > Entry", "type commentEntry Rot at the ground line", "tap Save", "tap Crossarms: > Entry", "type commentInteger 2", "tap Save",
                    "pick Last Treated: > ExtendedDatePicker 5/1/2019", "tap Save", "show", "tap Add Work Tools", "tap Add Work Feature", "maptap 89 407", "show",
                    "show", "tap Save", "show", "tap Sync" }).Concat(Enumerable.Repeat("show", 6)).ToArray());

            // The activity type prompt must appear when P-1003 is edited.
            Assert.Contains("Label [lblMessage] \"Select an activity type:\"", screen);
            // This message appears once "Rotten" is chosen and before Rot Location is filled.
            Assert.Matches("Required: .* - Rot Location", screen);
            // SQLite's || joins the two JSON columns, so one string holds the comment and value
            // answers.
            string answers = (string)Sql(work, "SELECT WORK_ORDER_COMMENT_RESULT_JSON || WORK_ORDER_VALUE_RESULT_JSON FROM WorkOrderAsset WHERE WORK_ORDER_POINT_GLOBALID = '{F7000000-0000-0000-0000-000000000003}'");
            // The crossarm count must be stored as the quoted string "2", and choosing "Replace
            // the pole" stores the REPLACE activity code.
            Assert.All(new[] { "Rot at the ground line", "\"2\"", "2019", "\"Value_ActivityCodes\":\"REPLACE\"" }, answer => Assert.Contains(answer, answers));
            Assert.Equal(1L, Sql(work, "SELECT COUNT(*) FROM WorkOrderPoint WHERE FEATURE_CLASS_NAME = 'Hazard'"));
        }

        [Fact]
        public void CancelOnThePortalsSignInPageReturnsToPortalSelection()
        {
            // The in-process app is shared with other tests, so its settings and session are saved
            // here and put back in finally.
            var (settings, session) = AppHost.OnMain(() => (ApplicationManager.AppSetts, ApplicationManager.SessionManager));
            try
            {
                DataToolsTests.OpenPortalSelection();
                AppHost.Do("type PortalUrl " + PortalSettingsUrl);
                AppHost.Do("tap Continue");
                // Waits until the portal's own sign-in page, with its UserName entry, is showing.
                AppHost.Until(() => AppHost.Show().Contains("Entry [UserName]"));
                AppHost.Do("tap Cancel");

                AppHost.Until(DataToolsTests.TopModalShowsPortalSelection);
                AppHost.OnMain(() =>
                {
                    // The portal URL and client id stay in memory after Cancel, but there is no
                    // credential and no portal settings file was written.
                    Assert.Equal("http://127.0.0.1:8380/portal", ApplicationManager.AppSetts.ServiceUri);
                    Assert.Equal("cyrorex", ApplicationManager.AppSetts.ClientId);
                    Assert.Null(ApplicationManager.SessionManager.Credential);
                    Assert.False(File.Exists(DataToolsTests.PortalSettingsFile()));
                });
            }
            finally
            {
                // Runs even when an assert fails, so the shared app is not left on the modal page
                // with changed settings.
                DataToolsTests.ClosePortalSelection();
                AppHost.OnMain(() =>
                {
                    ApplicationManager.AppSetts = settings;
                    ApplicationManager.SessionManager = session;
                });
            }
        }

        /// <summary>
        /// Runs the start command (the launcher, on the device folder and with the link given) with
        /// the commands a user types, and hands back what the screen showed.
        /// </summary>
        internal static string Launch(string device, string link, params string[] commands)
        {
            // Redirecting all three streams lets the test feed commands and read the screen. The
            // process runs "dotnet Android.Launcher.dll --device <folder>", plus "--intent <link>"
            // when a link is given.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string argument in new[] { Path.Combine(AppContext.BaseDirectory, "Android.Launcher.dll"), "--device", device }.Concat(link == null ? new string[0] : new[] { "--intent", link }))
                start.ArgumentList.Add(argument);
            using (var launcher = Process.Start(start))
            {
                // Both output pipes are drained while commands are written, so the launcher can't
                // block on a full pipe.
                launcher.BeginErrorReadLine();
                var screen = launcher.StandardOutput.ReadToEndAsync();
                // The whole script is written at once and ended with "quit", which the launcher
                // handles after the other commands.
                foreach (string command in commands.Append("quit"))
                    launcher.StandardInput.WriteLine(command);
                // 180000 ms is three minutes. After that the test fails instead of waiting
                // forever.
                Assert.True(launcher.WaitForExit(180000), "The launcher did not end");
                return screen.Result;
            }
        }

        internal static string LastScreen(string screen)
        {
            // Starts at the last "== " marker. If the output has no marker, LastIndexOf gives -1
            // and Substring throws ArgumentOutOfRangeException.
            return screen.Substring(screen.LastIndexOf("== "));
        }

        /// <summary>A new device folder for the start command.</summary>
        internal static string NewDevice()
        {
            // Only builds the path, with 32 hex digits from a new Guid so each call is unique.
            // Nothing is created here.
            return Path.Combine(Path.GetTempPath(), "cyrorex-start-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Opens the file ReadWrite, which requires it to exist, and binds values through
        /// WorkManagementTests.Command (referred to as $p0 at 432). It returns the first column of
        /// the first row or null, and SQLite integers come back as long, hence 0L and 1L in the
        /// asserts.
        /// </summary>
        internal static object Sql(string path, string sql, params object[] values)
        {
            using (var connection = WorkManagementTests.Open(path, SqliteOpenMode.ReadWrite))
            using (var command = WorkManagementTests.Command(connection, sql, values))
                return command.ExecuteScalar();
        }
    }
}
