/*
 * Hosts an ArcGIS scene on an Android OpenGL surface, acting as its own renderer and passing
 * touches to the interaction handler. Frames are drawn on demand. The core calls DrawRequested,
 * which sets a lock-guarded flag and requests a frame, and OnDrawFrame draws only while that flag
 * is set. The surface lifecycle maps onto Loaded and Unloaded. SurfaceDestroyed raises Unloaded
 * and marks the view destroyed, and the next surface creation or change raises Loaded again;
 * otherwise it resumes a paused core. Rendering starts only after OglInit installs this view as
 * the renderer.
 */
using Android.Content;
using Android.Opengl;
using Android.Runtime;
using Android.Util;
using Android.Views;
using RuntimeCoreNet.GeneratedWrappers;
using System;
using System.Drawing;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.UI.Controls;

namespace Esri.ArcGISRuntime.UI
{
    internal class SceneGLSurfaceView : GLSurfaceView, ICoreCallback_GeoView_DrawRequested, GLSurfaceView.IRenderer
    {
        #region Private Members

        private const String _logTag = "SceneView";
        //if one of these changes we need to update our renderer and surface.
        private int _lastWidth;
        private int _lastHeight;
        private Boolean _surfaceCleared;

        //Native Objects we use.
        private CoreDevice _coreDevice = null;
        private CoreSceneView _coreReference = null;
        private UserInteractionHandler _deviceInteractionHandler = null;

        /// <summary>
        /// Created at the start of SurfaceDestroyed and completed at its end; OnSurfaceChanged
        /// awaits it, so a surface change arriving mid-unload waits for the unload to finish.
        /// </summary>
        private System.Threading.Tasks.TaskCompletionSource<bool> _unloadTcs = null;
        private object _thisLock = new object();
        /// <summary>
        /// Set by DrawRequested and consumed by OnDrawFrame, both under _thisLock; a request that
        /// arrives while a frame is drawing sets it again and yields one more frame.
        /// </summary>
        private bool _coreDrawRequested;
        /// <summary>
        /// Set from SurfaceDestroyed until the next Loaded; decides whether OnSurfaceChanged raises
        /// Loaded or resumes the core.
        /// </summary>
        private bool _destroyed;

        #endregion
               
        #region Constructor

        public SceneGLSurfaceView(CoreSceneView coreSceneView,
                                  CoreDevice coreDevice,
                                  UserInteractionHandler interactionHandler,
                                  Context context)
            : base(context)
        {
            _coreReference = coreSceneView;
            _coreDevice = coreDevice;
            _deviceInteractionHandler = interactionHandler;
        }

        #endregion
               
        #region OpenGL Methods

        /// <summary>
        /// Configure the underlying GLSurfaceView.
        /// </summary>
        internal void OglInit(int openGLVersion, bool useDefaultEglConfigChooser)
        {
            // Set clickable, otherwise TouchEvent will not receive any events.
            Clickable = true;

            //Setup OpenGL context
            SetEGLContextClientVersion(openGLVersion);
            if (useDefaultEglConfigChooser)
                // 8 bit rgba, 24 bit depth and 8 bit stencil buffer
                SetEGLConfigChooser(8, 8, 8, 8, 24, 8);
            else
                SetEGLConfigChooser(new Esri.ArcGISRuntime.Internal.ArcGISRuntimeEglConfigChooser());

            // GLSurfaceView accepts the client version and config chooser only before SetRenderer,
            // and RenderMode only after it, so this order is required.
            this.SetRenderer(this);

            //Render when requested.
            RenderMode = Rendermode.WhenDirty;
        }

        void GLSurfaceView.IRenderer.OnDrawFrame(Javax.Microedition.Khronos.Opengles.IGL10 gl)
        {
            try
            {
                //only paint when Core calls back
                lock (_thisLock)
                {
                    // Frames the system requests without a pending core request are skipped.
                    if (!_coreDrawRequested)
                    {
                        return;
                    }

                    _coreDrawRequested = false;
                }

                // Clears the color buffer once per surface; SurfaceDestroyed resets the flag, so a
                // new surface starts cleared.
                if (!_surfaceCleared)
                {
                    GLES20.GlClear(GLES20.GlColorBufferBit);
                    _surfaceCleared = true;
                }

                _coreReference.Draw(_coreDevice);
            }
            catch (Exception ex)
            {
                // Errors are logged under the SceneView tag and not rethrown.
                Log.Error(_logTag, ex.ToString());
            }
        }

        async void GLSurfaceView.IRenderer.OnSurfaceChanged(Javax.Microedition.Khronos.Opengles.IGL10 gl, int width, int height)
        {
            try
            {
                if (_unloadTcs != null)
                {
                    // Usually already complete, because SurfaceDestroyed completes it before
                    // returning; the field stays non-null afterwards.
                    await _unloadTcs.Task;
                }

                // OnSurfaceCreated clears this flag when it raises Loaded itself, so Loaded comes
                // from here only if that has not happened since the last destroy.
                if (_destroyed)
                {
                    _destroyed = false;
                    OnLoaded();
                }
                else if (_coreReference.IsPaused())
                {
                    _coreReference.Resume(_coreDevice);
                }

                // Both stored sizes start at 0, so the first surface reports a change from 0x0 to,
                // e.g., 1080x1920.
                if (_lastHeight != height || _lastWidth != width)
                {
                    var oldSize = new Size(_lastWidth, _lastHeight);
                    var newSize = new Size(width, height);

                    _lastHeight = height;
                    _lastWidth = width;

                    OnSurfaceSizeChanged(oldSize, newSize);
                }
            }
            catch (Exception ex)
            {
                Log.Error(_logTag, ex.ToString());
            }
        }

        void GLSurfaceView.IRenderer.OnSurfaceCreated(Javax.Microedition.Khronos.Opengles.IGL10 gl, Javax.Microedition.Khronos.Egl.EGLConfig config)
        {
            try
            {
                _destroyed = false;
                OnLoaded();
            }
            catch (Exception ex)
            {
                Log.Error(_logTag, ex.ToString());
            }
        }           

        /// <summary>
        /// Define the callback for detecting touches.
        /// </summary>
        public override bool OnTouchEvent(MotionEvent e)
        {
            if (_deviceInteractionHandler != null)
            {
                // The cast throws if the handler is not an AndroidDeviceInteractionHandler;
                // without a handler, touches go unconsumed.
                return ((AndroidDeviceInteractionHandler)_deviceInteractionHandler).OnTouchEvent(e);
            }

            return false;
        }

        void ICoreCallback_GeoView_DrawRequested.DrawRequested()
        {
            lock (_thisLock)
            {
                _coreDrawRequested = true;
            }

            // inform the view to draw when ready.
            RequestRender();
        }

        #endregion

        #region Substrate

        public override void SurfaceDestroyed(Android.Views.ISurfaceHolder holder)
        {
            // Created before OnUnloaded runs, so a surface change during unloading has something
            // to await.
            _unloadTcs = new TaskCompletionSource<bool>();
            _surfaceCleared = false;
            OnUnloaded();
            // Marks that the next surface change must raise Loaded instead of resuming; set before
            // the task completes, as its awaiters may resume at once.
            _destroyed = true;
            _unloadTcs.SetResult(true);
            base.SurfaceDestroyed(holder);
        }

        #endregion

        #region Events

        public event EventHandler<SurfaceSizeChangeEventArgs> SurfaceSizeChanged;

        private void OnSurfaceSizeChanged(Size oldSize, Size newSize)
        {
            if (SurfaceSizeChanged != null)
            {
                SurfaceSizeChanged(this, new SurfaceSizeChangeEventArgs(oldSize, newSize));
            }
        }

        public event EventHandler Loaded;

        private void OnLoaded()
        {
            Loaded(this, EventArgs.Empty);
        }

        public event EventHandler Unloaded;

        private void OnUnloaded()
        {
            Unloaded(this, EventArgs.Empty);
        }

        #endregion
    }
}
