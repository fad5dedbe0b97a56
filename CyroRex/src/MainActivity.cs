/*
 * Hosts the Forms application. OnCreate initializes the UI libraries, registers process-wide
 * exception handlers, keeps the screen on, hides the title bar and loads App. If the activity was
 * opened with a data URI, OnCreate then records that URI on ApplicationManager and handles it at
 * once if the main map is already loaded. Permission results go to the permissions plugin.
 * Unhandled and unobserved exceptions are wrapped under a label naming their source, then written
 * to EFUtils.Log and to an NLog logger at Fatal level.
 */
using Syncfusion.SfImageEditor.XForms;
using System;
using CyroRex.Utils;
using Plugin.Permissions;
using Android.Content.PM;
using DLToolkit.Forms.Controls;
using Syncfusion.Licensing;
using ZXing.Net.Mobile.Forms.Android;
using CyroRex.Interfaces;
using System.Threading.Tasks;
using System.Web;
using Android.Graphics;
using Android.Net;
using Esri.ArcGISRuntime.Geometry;
using Java.IO;
using File = Java.IO.File;
using Environment = Android.OS.Environment;
using Math = System.Math;
using Uri = Android.Net.Uri;
using CyroRex.Android;
using CyroRex.Components;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace CyroRex
{
    /// <summary>
    /// Links using the bramenex scheme open this activity, including from a browser.
    /// </summary>
    [Activity(Icon = "@drawable/icon",ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    [IntentFilter(new[] { Intent.ActionView }, DataScheme = "bramenex", Categories = new[] { Intent.CategoryDefault,  Intent.CategoryBrowsable })]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsApplicationActivity
    {
        // Assigned in OnCreate and used by OnCreate's catch block and by HandleURLRequest.
        Interfaces.INLogLogger nLogLogger = null;

        protected override void OnCreate(Bundle bundle)
        {
            // All of startup sits in one try block, so a failure skips every later step,
            // LoadApplication included, and is only logged.
            try { 
            Xamarin.Forms.Forms.Init(this, bundle);

            NLogManager logManager = new NLogManager();
            nLogLogger = logManager.GetLog();
            
            Matcha.BackgroundService.Droid.BackgroundAggregator.Init(this);
            base.OnCreate(bundle);
            Xamarin.Essentials.Platform.Init(this, bundle);
            FFImageLoading.Forms.Platform.CachedImageRenderer.Init(false);

            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledExceptionHandler;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskSchedulerUnobservedTaskException;

            // Keeps the display awake while this activity's window is visible.
            Window.SetFlags(WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn);

            Xamarin.Forms.Forms.SetTitleBarVisibility(this, Xamarin.Forms.AndroidTitleBarVisibility.Never);

            Plugin.CurrentActivity.CrossCurrentActivity.Current.Init(this, bundle);
            FlowListView.Init();

            
            ZXing.Net.Mobile.Forms.Android.Platform.Init();
            
            LoadApplication(new App());

            // Data is set when the activity is opened through a bramenex link. The
            // null-conditional calls make a launch without data skip this.
            if (!string.IsNullOrEmpty(Intent?.Data?.ToString()))
            {
                   HandleURLRequest(Intent?.Data);
            }
        }
            catch (Exception exc)
            {
                EFUtils.Log(exc);
                nLogLogger.Error(exc, exc.Message);
            }
        }

        #region URL Scheme requests
        private void HandleURLRequest(Uri urlInfo)
        {
            try
            {
                // Stored before the map check, so the values are kept on ApplicationManager even
                // when CheckUrlScheme is not called now.
                Components.ApplicationManager.UrlScheme = urlInfo.ToString();
                Components.ApplicationManager.UrlSchemeHost = urlInfo.Host;
                Components.ApplicationManager.UrlSchemeQuery = urlInfo.Query;
            
                // CheckUrlScheme runs only when MainMap exists and its LoadStatus is Loaded.
                if (CyroRex.Components.ApplicationManager.MainMap != null && CyroRex.Components.ApplicationManager.MainMap.LoadStatus == Esri.ArcGISRuntime.LoadStatus.Loaded)
                        Components.UrlScheme.CheckUrlScheme();
            }
            catch (Exception exc)
            {
                nLogLogger.Error(exc, exc.Message);
            }
        }
        #endregion

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Passes results to the Plugin.Permissions implementation before the base activity
            // sees them.
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        #region Global error handling
        static void CurrentDomainUnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // The label becomes the message and the original becomes the inner exception. An
            // ExceptionObject that is not an Exception leaves the inner exception null.
            var exception = new Exception("CurrentDomainUnhandledExceptionHandler", args.ExceptionObject as Exception);

            EFUtils.Log(exception);

            // The handler is static and cannot reach the instance field, so it builds its own
            // logger on each call.
            NLogManager logManager = new NLogManager();
            var nLogLogger = logManager.GetLog();
            nLogLogger.Fatal(exception, exception.Message);
        }

        static void TaskSchedulerUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs args)
        {
            // Wraps the unobserved task's exception the same way, labeled with this handler's
            // name.
            var exception = new Exception("TaskSchedulerUnobservedTaskException",args.Exception);
            
            EFUtils.Log(exception);

            NLogManager logManager = new NLogManager();
            var nLogLogger = logManager.GetLog();
            nLogLogger.Fatal(exception, exception.Message);
        }
        #endregion

        protected override void OnResume()
        {
            base.OnResume();
        }
    }
}
