// Stand-in for the Java side of Mono.Android (Java.Lang, Java.IO): plain .NET objects on this host.
using System;
using System.Runtime.CompilerServices;

namespace Java.Lang
{
    public class Object : IDisposable, Android.Runtime.IJavaObject
    {
        /// <summary>
        /// Always zero here, where in Mono.Android a live Java object has a non-zero JNI handle.
        /// </summary>
        public IntPtr Handle { get; } = IntPtr.Zero;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public sealed class Thread : Object
    {
        static readonly ConditionalWeakTable<System.Threading.Thread, Thread> threads = new ConditionalWeakTable<System.Threading.Thread, Thread>();

        Thread()
        {
        }

        public static Thread CurrentThread()
        {
            return ForThread(System.Threading.Thread.CurrentThread);
        }

        internal static Thread ForThread(System.Threading.Thread thread)
        {
            return threads.GetValue(thread, t => new Thread());
        }
    }

    public static class JavaSystem
    {
        public static void Exit(int status)
        {
            System.Environment.Exit(status);
        }

        /// <summary>This host has no native Android libraries to load; the GL surface draws nothing.</summary>
        public static void LoadLibrary(string libname)
        {
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string pathname)
        {
            Path = pathname;
        }

        public string Path { get; }

        public string AbsolutePath => System.IO.Path.GetFullPath(Path);

        public bool Exists()
        {
            return System.IO.File.Exists(Path) || System.IO.Directory.Exists(Path);
        }

        public bool SetReadable(bool readable)
        {
            if (!Exists())
                return false;
            var mode = System.IO.File.GetUnixFileMode(Path);
            // Making a file readable sets the user, group and other read bits here, while Java's
            // setReadable(true) grants read to the owner only.
            System.IO.File.SetUnixFileMode(Path, readable ? mode | System.IO.UnixFileMode.UserRead | System.IO.UnixFileMode.GroupRead | System.IO.UnixFileMode.OtherRead : mode & ~System.IO.UnixFileMode.UserRead);
            return true;
        }

        public override string ToString()
        {
            return Path;
        }
    }
}

namespace Android.Runtime
{
    public interface IJavaObject : IDisposable
    {
        IntPtr Handle { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public static class ResourceIdManager
    {
        /// <summary>The ids in Resource.Designer.cs are already final on this host.</summary>
        public static void UpdateIdValues()
        {
        }
    }

    public static class JavaObjectExtensions
    {
        public static T JavaCast<T>(this IJavaObject instance) where T : class, IJavaObject
        {
            return (T)instance;
        }
    }
}
