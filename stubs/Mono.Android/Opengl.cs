// Stand-in for Android.Opengl and the Khronos EGL/GL interfaces: the GL surface runs its renderer's
// callbacks on a render thread of its own as Android does (created, size changed, a frame per
// request) and draws nothing; the GL and EGL objects answer for an OpenGL ES 2.0 device.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Android.Content;
using Javax.Microedition.Khronos.Egl;
using Javax.Microedition.Khronos.Opengles;

namespace Android.Opengl
{
    public enum Rendermode
    {
        WhenDirty = 0,
        Continuously = 1
    }

    public static class GLES20
    {
        public const int GlColorBufferBit = 0x4000;

        public static void GlClear(int mask)
        {
        }
    }

    public class GLSurfaceView : Android.Views.View, Android.Views.ISurfaceHolder
    {
        readonly BlockingCollection<Action> renderQueue = new BlockingCollection<Action>();
        IRenderer renderer;
        bool created;
        int surfaceWidth;
        int surfaceHeight;

        public GLSurfaceView(Context context) : base(context)
        {
        }

        public interface IRenderer : Android.Runtime.IJavaObject
        {
            void OnDrawFrame(IGL10 gl);

            void OnSurfaceChanged(IGL10 gl, int width, int height);

            void OnSurfaceCreated(IGL10 gl, EGLConfig config);
        }

        public interface IEGLConfigChooser : Android.Runtime.IJavaObject
        {
            EGLConfig ChooseConfig(IEGL10 egl, EGLDisplay display);
        }

        /// <summary>
        /// Only a default here: the surface draws a frame on layout and on RequestRender, never
        /// continuously as Android does in Continuously mode.
        /// </summary>
        public Rendermode RenderMode { get; set; } = Rendermode.Continuously;

        public Android.Views.ISurfaceHolder Holder => this;

        public Android.Graphics.Format Format { get; private set; } = Android.Graphics.Format.Opaque;

        public void SetFormat(Android.Graphics.Format format)
        {
            Format = format;
        }

        public int EGLContextClientVersion { get; private set; }

        public IEGLConfigChooser EGLConfigChooser { get; private set; }

        public void SetEGLContextClientVersion(int version)
        {
            EGLContextClientVersion = version;
        }

        public void SetEGLConfigChooser(IEGLConfigChooser configChooser)
        {
            EGLConfigChooser = configChooser;
        }

        public void SetEGLConfigChooser(int redSize, int greenSize, int blueSize, int alphaSize, int depthSize, int stencilSize)
        {
            // The sizes are ignored and any chooser is dropped, so the fixed config is used, where
            // Android installs a chooser that asks for these sizes.
            EGLConfigChooser = null;
        }

        public void SetRenderer(IRenderer renderer)
        {
            this.renderer = renderer;
            // Each call starts another render thread here, where Android throws if a renderer has
            // already been set.
            var thread = new Thread(() =>
            {
                foreach (var action in renderQueue.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception exception)
                    {
                        Android.Util.Log.Error("GLThread", exception.ToString());
                    }
                }
            }) { IsBackground = true, Name = "GLThread" };
            thread.Start();
        }

        public void RequestRender()
        {
            if (created)
                QueueEvent(() => renderer.OnDrawFrame(GL10.Instance));
        }

        public void QueueEvent(Action r)
        {
            if (!renderQueue.IsAddingCompleted)
                renderQueue.Add(r);
        }

        /// <summary>The surface exists once the view has a size; it is created, then sized, on the render thread.</summary>
        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            base.OnLayout(changed, left, top, right, bottom);
            if (renderer == null || Width <= 0 || Height <= 0 || (created && Width == surfaceWidth && Height == surfaceHeight))
                return;
            int width = surfaceWidth = Width, height = surfaceHeight = Height;
            if (!created)
            {
                created = true;
                var config = EGLConfigChooser?.ChooseConfig(EGL10.Instance, EGL10.EglDefaultDisplay) ?? new EGLConfig();
                QueueEvent(() => renderer.OnSurfaceCreated(GL10.Instance, config));
            }
            QueueEvent(() => renderer.OnSurfaceChanged(GL10.Instance, width, height));
            QueueEvent(() => renderer.OnDrawFrame(GL10.Instance));
        }

        protected override void OnDetachedFromWindow()
        {
            if (created)
            {
                created = false;
                // Runs on the render thread here, while Android calls SurfaceDestroyed on the UI
                // thread.
                QueueEvent(() => SurfaceDestroyed(this));
            }
            base.OnDetachedFromWindow();
        }

        public virtual void SurfaceDestroyed(Android.Views.ISurfaceHolder holder)
        {
        }
    }
}

namespace Javax.Microedition.Khronos.Egl
{
    public class EGLConfig : Java.Lang.Object
    {
    }

    public class EGLDisplay : Java.Lang.Object
    {
    }

    public interface IEGL10 : Android.Runtime.IJavaObject
    {
        bool EglChooseConfig(EGLDisplay display, int[] attrib_list, EGLConfig[] configs, int config_size, int[] num_config);

        bool EglGetConfigAttrib(EGLDisplay display, EGLConfig config, int attribute, int[] value);
    }

    /// <summary>The EGL of a device with one RGBA8888 configuration with 24 depth and 8 stencil bits.</summary>
    public sealed class EGL10 : Java.Lang.Object, IEGL10
    {
        public const int EglAlphaSize = 0x3021;
        public const int EglBlueSize = 0x3022;
        public const int EglGreenSize = 0x3023;
        public const int EglRedSize = 0x3024;
        public const int EglDepthSize = 0x3025;
        public const int EglStencilSize = 0x3026;
        public const int EglNone = 0x3038;

        internal static readonly EGL10 Instance = new EGL10();
        internal static readonly EGLDisplay EglDefaultDisplay = new EGLDisplay();
        static readonly EGLConfig config = new EGLConfig();

        static int Attribute(int attribute)
        {
            switch (attribute)
            {
                case EglAlphaSize:
                case EglBlueSize:
                case EglGreenSize:
                case EglRedSize:
                case EglStencilSize:
                    return 8;
                case EglDepthSize:
                    return 24;
                default:
                    return 0;
            }
        }

        public bool EglChooseConfig(EGLDisplay display, int[] attrib_list, EGLConfig[] configs, int config_size, int[] num_config)
        {
            bool matches = true;
            for (int i = 0; i + 1 < attrib_list.Length && attrib_list[i] != EglNone; i += 2)
                matches &= Attribute(attrib_list[i]) >= attrib_list[i + 1];
            num_config[0] = matches ? 1 : 0;
            if (matches && configs != null && config_size > 0)
                configs[0] = config;
            return true;
        }

        public bool EglGetConfigAttrib(EGLDisplay display, EGLConfig config, int attribute, int[] value)
        {
            value[0] = Attribute(attribute);
            return true;
        }
    }
}

namespace Javax.Microedition.Khronos.Opengles
{
    public interface IGL10 : Android.Runtime.IJavaObject
    {
        string GlGetString(int name);
    }

    public sealed class GL10 : Java.Lang.Object, IGL10
    {
        public const int GlVersion = 0x1F02;

        internal static readonly GL10 Instance = new GL10();

        public string GlGetString(int name)
        {
            // Names other than the version give null here, where a real GL context also answers
            // vendor, renderer and extensions.
            return name == GlVersion ? "OpenGL ES 2.0" : null;
        }
    }
}
