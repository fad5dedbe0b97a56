/*
 * Picks an EGL frame buffer configuration for a GLSurfaceView by trying three attribute lists from
 * strictest to loosest and returning the first that the display supports. All three ask for 8-bit
 * red, green, blue and alpha. They differ only in depth and stencil: 24-bit depth with 8-bit
 * stencil, then 16-bit depth with 8-bit stencil, then neither. The result is null if even the last
 * list matches nothing.
 */
using System;
using Android.OS;
using Javax.Microedition.Khronos.Egl;
using Android.Opengl;

namespace Esri.ArcGISRuntime.Internal
{
    internal class ArcGISRuntimeEglConfigChooser : Java.Lang.Object, GLSurfaceView.IEGLConfigChooser
    {
        public EGLConfig ChooseConfig(IEGL10 egl, EGLDisplay display)
        {
            EGLConfig EglConfig = null;
            // Attribute lists are key/value pairs ended by EglNone. The sizes are minimums, so EGL
            // may return a config with larger buffers.
            int[] attribList = new int[]
                    {
                            EGL10.EglRedSize, 8,
                            EGL10.EglGreenSize, 8,
                            EGL10.EglBlueSize, 8,
                            EGL10.EglAlphaSize, 8,
                            EGL10.EglDepthSize, 24,
                            EGL10.EglStencilSize, 8,
                            EGL10.EglNone
                     };

            EglConfig = CheckForEGLConfig(egl, display, attribList);
            if (EglConfig != null)
            {
                return EglConfig;
            }

            attribList = new int[]
                {
                    EGL10.EglRedSize, 8,
                    EGL10.EglGreenSize, 8,
                    EGL10.EglBlueSize, 8,
                    EGL10.EglAlphaSize, 8,
                    EGL10.EglDepthSize, 16,
                    EGL10.EglStencilSize, 8,
                    EGL10.EglNone
                };
            EglConfig = CheckForEGLConfig(egl, display, attribList);

            if (EglConfig != null)
            {
                return EglConfig;
            }

            // With no depth or stencil entry, this last list places no requirement on those
            // buffers.
            attribList = new int[]
            {
                    EGL10.EglRedSize, 8,
                       EGL10.EglGreenSize, 8,
                       EGL10.EglBlueSize, 8,
                       EGL10.EglAlphaSize, 8,
                       EGL10.EglNone
                   };
            EglConfig = CheckForEGLConfig(egl, display, attribList);

            return EglConfig;
        }

        /// <summary>
        /// Returns the first matching config, or null when none match.
        /// </summary>
        private EGLConfig CheckForEGLConfig(IEGL10 egl, EGLDisplay display, int[] attribList)
        {
            EGLConfig EglConfig = null;
            EGLConfig[] configList = new EGLConfig[1];
            int[] numConfigs = new int[1];
            // With a null array and size 0, this call only counts the matching configs into
            // numConfigs[0].
            egl.EglChooseConfig(display, attribList, null, 0, numConfigs);
            if (numConfigs[0] > 0)
            {
                // Only reached when at least one config matches, so configList[0] gets a real
                // config.
                egl.EglChooseConfig(display, attribList, configList, 1, numConfigs);
                EglConfig = configList[0];
            }
            return EglConfig;
        }
    }
}
