/*
 * Reads a single attribute value from an EGL frame buffer configuration.
 */
using Javax.Microedition.Khronos.Egl;

namespace Esri.ArcGISRuntime.Internal
{
    internal static class OpenGLExtensions
    {
        /// <summary>
        /// The value comes back through a one-element array. A failed query returns 0, which looks
        /// the same as an attribute whose real value is 0.
        /// </summary>
        internal static int GetAttribute(this EGLConfig config, IEGL10 egl, EGLDisplay display, int attribute)
        {
            int[] result = new int[1];
            if (egl.EglGetConfigAttrib(display, config,
                    attribute, result))
            {
                return result[0];
            }

            return 0;
        }
    }
}
