using System;
using System.Drawing;
using System.Threading.Tasks;
using Android.Content;
using Android.Opengl;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Esri.ArcGISRuntime.Internal;
using Javax.Microedition.Khronos.Egl;
using Javax.Microedition.Khronos.Opengles;
using RuntimeCoreNet.GeneratedWrappers;
using Size = System.Drawing.Size;

namespace Esri.ArcGISRuntime.UI.Controls
{
    internal class MapGLSurfaceView : GLSurfaceView, ICoreCallback_GeoView_DrawRequested, GLSurfaceView.IRenderer
    {
        private const string _logTag = "MapView";
        private int _lastWidth;
        private int _lastHeight;
        private bool _surfaceCleared;
        private CoreDevice _coreDevice;
        private CoreMapView _coreReference;
        private UserInteractionHandler _deviceInteractionHandler;
        private TaskCompletionSource<bool> _unloadTcs;
        private bool _destroyed;

        public MapGLSurfaceView(CoreMapView coreMapView, CoreDevice coreDevice, UserInteractionHandler interactionHandler, Context context)
            :base(context)
        {
            this._coreReference = coreMapView;
            this._coreDevice = coreDevice;
            this._deviceInteractionHandler = interactionHandler;
        }

        /// <summary>
        /// Initialize the OpenGL surface
        /// </summary>
        /// <param name="openGLVersion">2 or 3 ( to be supported ).</param>
        /// <param name="useDefaultEglConfigChooser"> True/False</param>
        public void OglInit(int openGLVersion, bool useDefaultEglConfigChooser)
        {
            Clickable = true;

            // Set OpenGL version
            SetEGLContextClientVersion(openGLVersion);

            // Use 24 bit depth buffer for 3D scenes
            if (useDefaultEglConfigChooser)
            {
                // RGBA 8-8-8-8 with a 24-bit depth and 8-bit stencil buffer.
                SetEGLConfigChooser(8, 8, 8, 8, 24, 8 /*stencil bits*/);
            }
            else
            {
                SetEGLConfigChooser(new ArcGISRuntimeEglConfigChooser());
            }

            // Set the renderer to respond to draw requests
            SetRenderer(this);
            // Frames are drawn only on RequestRender, which DrawRequested issues when the core
            // asks for a redraw.
            RenderMode = Rendermode.WhenDirty;
        }

        void IRenderer.OnDrawFrame(IGL10 gl)
        {
            // Exceptions are logged rather than rethrown so one bad frame does not take down the
            // GL thread.
            try
            {
                // Clear the view when the surface is recreated
                if (!_surfaceCleared)
                {
                    // The first frame after a surface is created or recreated is cleared before
                    // drawing so old buffer content does not show.
                    GLES20.GlClear(GLES20.GlColorBufferBit);
                    _surfaceCleared = true;
                }

                _coreReference.Draw(_coreDevice);
            }
            catch (Exception ex)
            {
                Log.Error(_logTag, ex.ToString());
            }
        }

        /// <summary>
        /// Async void: the await may resume after this callback returns, so the code below can run
        /// off the GL thread's normal sequence.
        /// </summary>
        async void IRenderer.OnSurfaceChanged(IGL10 gl, int width, int height)
        {
            try
            {
                // Wait until any unload operations are finished
                if (_unloadTcs != null) await _unloadTcs.Task;

                // Recreate everything if we needed to destroy the surface
                if (_destroyed)
                {
                    _destroyed = false;
                    OnLoaded();
                }
                // Otherwise resume only
                else if (_coreReference.IsPaused())
                {
                    _coreReference.Resume(_coreDevice);
                }

                // The size event fires only on real changes; the first call reports an old size of
                // 0 x 0.
                if (_lastHeight != height || _lastWidth != width)
                {
                    // Raise surface size changed event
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

        void IRenderer.OnSurfaceCreated(IGL10 gl, EGLConfig config)
        {
            try
            {
                // Reset here too because a fresh surface may be created without a prior destroy.
                _destroyed = false;
                OnLoaded();
            }
            catch (Exception ex)
            {
                Log.Error(_logTag, ex.ToString());
            }
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            if (_deviceInteractionHandler != null)
            {
                // The handler is assumed to be an AndroidDeviceInteractionHandler; any other type
                // throws an InvalidCastException here.
                return ((AndroidDeviceInteractionHandler)_deviceInteractionHandler).OnTouchEvent(e);
            }

            return false;
        }

        public void DrawRequested()
        {
            // Tell the OpenGL surface it should draw its content
            RequestRender();
        }

        public override void SurfaceDestroyed(ISurfaceHolder holder)
        {
            // Allow for asynchronous destruction
            _unloadTcs = new TaskCompletionSource<bool>();

            // Forces the next frame to clear the new surface.
            _surfaceCleared = false;
            OnUnloaded();

            // Set after Unloaded is raised, and before the task completes (its awaiters may resume
            // at once), so the next OnSurfaceChanged raises Loaded again.
            _destroyed = true;
            _unloadTcs.SetResult(true);

            // The base call runs last so Unloaded handlers still see the surface.
            base.SurfaceDestroyed(holder);
        }

        /// <summary>
        /// Raised whenever the surface size of this view changes
        /// </summary>
        public event EventHandler<SurfaceSizeChangeEventArgs> SurfaceSizeChanged;

        private void OnSurfaceSizeChanged(Size oldSize, Size newSize)
        {
            SurfaceSizeChanged?.Invoke(this, new SurfaceSizeChangeEventArgs(oldSize, newSize));
        }

        public event EventHandler Loaded;

        /// <summary>
        /// Throws NullReferenceException if nobody has subscribed to Loaded; OnSurfaceCreated
        /// catches and logs that.
        /// </summary>
        private void OnLoaded()
        {
            (Loaded).Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Unloaded;

        /// <summary>
        /// Does nothing if nobody has subscribed to Unloaded.
        /// </summary>
        private void OnUnloaded()
        {
            Unloaded?.Invoke(this, EventArgs.Empty);
        }
    }
}
