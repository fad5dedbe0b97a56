using System;
using Esri.ArcGISRuntime.Security;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms;
using CyroRex.Interfaces;
using CyroRex.Utils;

namespace CyroRex.Components
{
    /// <summary>
    /// Helper class for displaying user-defined messages and alerts to users.
    /// </summary>
    public static class EFMessenger
    {
        //Static Variables
        private static INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog("C:\\Users\\devuser\\source\\repos\\work\\BrameNex_Mobile\\EFCloud\\EFCloud.Shared\\Components\\EFMessenger.cs");
        /// <summary>
        /// Both the logger and the manager come from the DependencyService when the class is first
        /// used. The platform implementation must be registered before any member of this class is
        /// touched.
        /// </summary>
        private static INLogManager nLogManager = DependencyService.Get<INLogManager>();

        /// <summary>
        /// Displays a Message Alert to the user.
        /// </summary>
        /// <param name="theMsg">Takes in 1 parameter of type "string" for the message to be displayed.</param>
        /// <remarks>Returns type bool</remarks>
        public static Task<bool> infoMsg(string theMsg)
        {
            // The returned task completes only after the user dismisses the alert, not when the
            // alert is queued. If the root page cannot be found, the task fails with that
            // exception rather than throwing.
            var tcs = new TaskCompletionSource<bool>();
            try
            {
                // Alerts are always shown on the root page of the navigation stack. An empty stack
                // throws here and faults the returned task.
                Page pg = ApplicationManager.Parent.Navigation.NavigationStack[0];
                Device.BeginInvokeOnMainThread(async () =>
                {
                    
                    await pg.DisplayAlert("BrameNex Mobile: INFO", theMsg, "Ok");
                    tcs.SetResult(true);
                });
            }
            catch (Exception ex)
            {            
                tcs.SetException(ex);
            }
            return tcs.Task;                      
        }

        /// <summary>
        /// Displays a Warning Alert to the user.
        /// </summary>
        /// <param name="theMsg">Takes in 1 parameter of type "string" for the message to be displayed.</param>
        /// <remarks>Returns type bool</remarks>
        public static Task<bool> warningMsg(string theMsg)
        {
            var tcs = new TaskCompletionSource<bool>();
            try
            {
                Page pg = ApplicationManager.Parent.Navigation.NavigationStack[0];
                Device.BeginInvokeOnMainThread(async () =>
                {                   
                    await pg.DisplayAlert("BrameNex Mobile: WARNING", theMsg, "Ok");
                    tcs.SetResult(true);
                });
            }
            catch (Exception ex)
            {              
                tcs.SetException(ex);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Displays an Error Alert to the user.
        /// </summary>
        /// <param name="theMsg">"ex.Message" or formatted message that needs to be displayed to user.</param>
        /// <remarks>Returns type bool. </remarks>
        private static Task<bool> ShowAndLogMsg(string theMsg)
        {
            var tcs = new TaskCompletionSource<bool>();
            try
            {
                // This is the alert behind ShowAndLogExceptions, and it uses the same root-page
                // and task-completion rules as infoMsg.
                Page pg = ApplicationManager.Parent.Navigation.NavigationStack[0];
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await pg.DisplayAlert("BrameNex Mobile: Error", theMsg, "Ok");
                    tcs.SetResult(true);
                });                                            
            }
            catch (Exception ex)
            {                
                tcs.SetException(ex);
            }
            return tcs.Task;
        }
       
        /// <summary>
        /// Logs an error message to file and captures additional details about the error.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="ex"></param>
        /// <param name="friendlyMsg"></param>
        /// <param name="exitApplication"></param>
        /// <param name="showMessageToUser">False only logs the error, without the alert.</param>
        /// <param name="showStackTrace">False leaves the detailed stack out of the alert.</param>
        public static async void ShowAndLogExceptions<T>(this T ex, string friendlyMsg = "", bool exitApplication = false, bool showMessageToUser = true, bool showStackTrace = true) where T : Exception
        {
            // An empty or null friendlyMsg falls back to the exception's own message.
            string alertDisplayMsg = String.IsNullOrEmpty(friendlyMsg) ? ex.Message : friendlyMsg;
            if(ex is System.IO.FileNotFoundException)
            {
                // For a missing file, the file name is appended. For example, "Load failed"
                // becomes "Load failed: <FileName>".
                alertDisplayMsg = String.IsNullOrEmpty(friendlyMsg) ? ex.Message + ": " + (ex as System.IO.FileNotFoundException).FileName : friendlyMsg + ": " + (ex as System.IO.FileNotFoundException).FileName;
            }

            // The error is logged with only the short message, before any stack details are added
            // to it.
            nlogLogger.Error(ex, alertDisplayMsg);

            // Class, method, stack and inner exception details are added to the alert text only
            // when the configured minimum log level passes VerifyMinLogLevel.
            if (showStackTrace && nLogManager.VerifyMinLogLevel(Logging.LogManager.GetLogLevelFromString(ConfigManager.LoggingSettings.MinLogLevel)))
            {
                ex.GetDetailedStack(ref alertDisplayMsg);
            }

            //Append message with additional information to log for user
            alertDisplayMsg = alertDisplayMsg + Environment.NewLine + Environment.NewLine + "See log for additional details.";
            // The method is async void, so callers cannot await it and exceptions thrown here are
            // not returned to them. The application closes only after the user dismisses the
            // alert.
            if (showMessageToUser)
                await ShowAndLogMsg(alertDisplayMsg);

            if(exitApplication)
            {
                EFUtils.CloseApplication();
            }            
        }

        /// <summary>
        /// Detailed extension method for logging nested exceptions and where they were thrown in clear text.
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="message"></param>                        
        private static void GetDetailedStack(this Exception ex, ref string message)
        {
            //Get Method that the exception was thrown from
            MethodBase site = ex.TargetSite;
            // TargetSite can be null, for example when no stack is captured, so "undetermined" is
            // used instead.
            string callingMethod = site?.Name ?? "undetermined";
            string callingClass = site?.DeclaringType?.FullName ?? "undetermined";
            message = message + Environment.NewLine + Environment.NewLine + "Calling Class:\t\t" + callingClass + Environment.NewLine 
                    + "Calling Method:\t\t" + callingMethod + Environment.NewLine + "Exception Message:\t" + ex.Message
                    + Environment.NewLine + Environment.NewLine + "Exception Stack: " + Environment.NewLine + ex.StackTrace;
            ex.GetInnerExceptions(ref message);
        }

        /// <summary>
        /// Inner Extension Exception Recursive method for logging nested inner exceptions.
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="message"></param>                        
        private static void GetInnerExceptions(this Exception ex, ref string message)
        {
            if (null != ex.InnerException)
            {                
                MethodBase site = ex.InnerException.TargetSite;
                string innerCallingMethod = site?.Name ?? "undetermined";
                string innerCallingClass = site?.DeclaringType?.FullName ?? "undetermined";
                // Each level of nesting adds one INNER EXCEPTION block, starting from the
                // outermost, and recursion stops at the first null InnerException.
                message = message + Environment.NewLine + Environment.NewLine + "======== INNER EXCEPTION ========" 
                    + Environment.NewLine + "Calling Class:\t\t" + innerCallingClass + Environment.NewLine 
                    + "Calling Method:\t\t" + innerCallingMethod + Environment.NewLine + "Exception Message:\t" + ex.InnerException.Message
                    + Environment.NewLine + Environment.NewLine + "Exception Stack: " + Environment.NewLine + ex.InnerException.StackTrace;
                ex.InnerException.GetInnerExceptions(ref message);
            }
        }

        /// <summary>
        /// Displays a Yes or No user prompt/alert to the user. Takes in 1 parameter of type string for the message box message.
        /// </summary>
        /// <param name="theMsg"></param>
        /// <param name="theTitle"></param>
        /// <returns>A TaskCompletionSource object containing a boolean variable value of true or false depending on the selection the user made</returns>
        public static Task<bool> yesNoMsg(string theMsg, string theTitle)
        {
            var tcs = new TaskCompletionSource<bool>();
            try
            {
                Page pg = ApplicationManager.Parent.Navigation.NavigationStack[0];
                Device.BeginInvokeOnMainThread(async () =>
                {                                     
                    // Returns true for "Yes" and false for "No".
                    bool result = await pg.DisplayAlert(theTitle, theMsg, "Yes", "No");
                    tcs.SetResult(result);
                });
            }
            catch (Exception ex)
            {                
                tcs.SetException(ex);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Displays a 2 selection option Yes or No user prompt/alert to the user. Takes in 1 parameter of type string for the message box message.
        /// </summary>
        /// <param name="theMsg"></param>
        /// <param name="theTitle"></param>
        /// <returns>A TaskCompletionSource object containing a boolean variable value of true or false depending on the selection the user made</returns>
        public static Task<bool> choiceMsg(string theMsg, string theTitle,
            string acceptString, string cancelString)
        {
            var tcs = new TaskCompletionSource<bool>();
            try
            {
                Page pg = ApplicationManager.Parent.Navigation.NavigationStack[0];
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // The task result is true when the accept button is chosen and false when the
                    // cancel button is chosen.
                    bool result = await pg.DisplayAlert(theTitle,
                                                        theMsg,
                                                        acceptString, cancelString);
                    tcs.SetResult(result);
                });
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Displays a Toast Message at the bottom of the map page. Takes in 1 parameter of type string for the message box message.
        /// </summary>
        /// <param name="theMsg">String of message to be displayed in toast window</param>
        public static void toastMsg(string theMsg)
        {
            // This assumes ApplicationManager.Parent contains elements named lblToastMessage and
            // toastMessage. If either is missing, FindByName returns null and the access fails on
            // the UI thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                //Sets the text to the toast window
                var toastMsg = ApplicationManager.Parent.FindByName<Label>("lblToastMessage");
                toastMsg.Text = theMsg;

                //Gets the toast window
                var toastWindow = ApplicationManager.Parent.FindByName<Grid>("toastMessage");

                //Create the animation root object on which we’ll chain the other animations we need                
                Animation closedAnimations = new Animation();
                // Heights are in device units. The toast grows from 0 to 70, holds at 70, then
                // shrinks back to 0.
                Animation heightAnimation = new Animation((v) => toastWindow.HeightRequest = v, 0, 70);
                Animation fadeAnimation = new Animation((v) => toastWindow.Opacity = v, 0, 1);
                Animation stayAnimation = new Animation((v) => toastWindow.HeightRequest = v, 70, 70);
                Animation closeAnimation = new Animation((v) => toastWindow.HeightRequest = v, 70, 0);
                //We want both animations (height & fade) to run at the same time at the beginning of the process
                closedAnimations.Add(0, .01, fadeAnimation);
                closedAnimations.Add(0, .25, heightAnimation);
                closedAnimations.Add(.25, .75, stayAnimation);
                closedAnimations.Add(.75, 1, closeAnimation);
                //The commit tells the animation that it’s the root animation, and that it’s to be started
                closedAnimations.Commit(toastWindow, "ChildAnimations", 16, 5000);
            });


        }
    }
}
