using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Content;
using Android.Opengl;
using Android.Views;
using Esri.ArcGISRuntime.UI.Controls;
using Java.Lang;
using Javax.Microedition.Khronos.Egl;
using Javax.Microedition.Khronos.Opengles;

namespace Esri.ArcGISRuntime.Internal
{
    internal static class OpenGLVersionFinder
    {
        private static TaskCompletionSource<int> _initOpenGLVersionTcs = new TaskCompletionSource<int>();

        private static bool _wasTaskStarted = false;

        private static string _settingsFileName = "com.esri.arcgisruntime.settings";

        private static string _openGlVersionKeyName = "glEsMajorVersion";

        /// <summary>
        /// Only the first call does any work; every later call returns the same task, whether or
        /// not it has finished.
        /// </summary>
        public static Task<int> GetOpenGLVersionAsync(GeoView parentView)
        {
            if (!_wasTaskStarted)
            {
                _wasTaskStarted = true;

                // The version 2 library is loaded before the cached version is read, so it is in
                // place on both paths.
                JavaSystem.LoadLibrary("GLESv2");

                var settings = parentView.Context.GetSharedPreferences(_settingsFileName, FileCreationMode.Private);
                // A stored value of 0 or less, including a missing key, counts as not yet detected
                // and starts a live check.
                var glEsMajorVersion = settings.GetInt(_openGlVersionKeyName, 0);
                if (glEsMajorVersion > 0)
                {
                    // If GL version detection task has already been performed, return the stored (saved to settings value)
                    if (glEsMajorVersion == 3)
                    {
                        JavaSystem.LoadLibrary("GLESv3");
                    }

                    _initOpenGLVersionTcs.TrySetResult(glEsMajorVersion);
                }
                else
                {
                    // Otherwise create a GL view to fetch the current version and attach it to the GeoView to trigger the check
                    var openGLVersionCheckView = new OpenGLVersionCheckView(parentView.Context, _initOpenGLVersionTcs)
                    {
                        LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent)
                    };

                    // Wait for result, store it in the local settings, detach the GL check view from the GeoView
                    _initOpenGLVersionTcs.Task.ContinueWith(t =>
                    {
                        var editor = settings.Edit();
                        editor.PutInt(_openGlVersionKeyName, t.Result);
                        editor.Commit();

                        parentView.RemoveViewInternal(openGLVersionCheckView);

                    }, TaskScheduler.Current);

                    // Start GL version check
                    parentView.AddViewInternal(openGLVersionCheckView);
                }
            }

            return _initOpenGLVersionTcs.Task;
        }

        // A dummy surface view used to detect the current version of the OpenGL library
        private class OpenGLVersionCheckView : GLSurfaceView, GLSurfaceView.IRenderer
        {
            TaskCompletionSource<int> _initOpenGLVersionTcs;
            /// <summary>
            /// A task that has already completed leaves the view with no renderer, so it never
            /// reports a result.
            /// </summary>
            public OpenGLVersionCheckView(Context context, TaskCompletionSource<int> initTcs)
                : base(context)
            {
                // Check if view is allowed to initialize
                if (initTcs.Task.IsCompleted)
                {
                    return;
                }

                _initOpenGLVersionTcs = initTcs;

                // Request OpenGL ES 2.0 context
                SetEGLContextClientVersion(2);

                if (GeoView.UseDefaultEGLConfigChooser())
                {
                    // Use highest quality EGL config
                    SetEGLConfigChooser(8, 8, 8, 8, 24, 8);
                }
                else
                {
                    // Use the custom EGL config chooser
                    SetEGLConfigChooser(new ArcGISRuntimeEglConfigChooser());
                }

                // Assign renderer
                SetRenderer(this);
            }

            public void OnDrawFrame(IGL10 gl)
            {
            }

            public void OnSurfaceChanged(IGL10 gl, int width, int height)
            {
            }

            public void OnSurfaceCreated(IGL10 gl, EGLConfig config)
            {
                // Check if view is allowed to finalize
                if (_initOpenGLVersionTcs.Task.IsCompleted)
                {
                    return;
                }

                // Check the GL version returned by the library
                Match match = Regex.Match(gl.GlGetString(GL10.GlVersion), @"\d+");
                int openGLVersion;
                if (match.Success && int.TryParse(match.Value, out openGLVersion))
                {
                    // Load corresponding .so
                    if (openGLVersion == 3)
                    {
                        JavaSystem.LoadLibrary("GLESv3");
                    }
                }
                else
                {
                    openGLVersion = 2;
                }

                // TrySetResult tolerates the task having been completed elsewhere already.
                _initOpenGLVersionTcs.TrySetResult(openGLVersion);
            }
        }
    }
}
