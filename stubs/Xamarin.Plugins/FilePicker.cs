// Stand-in for Plugin.FilePicker on Android: the picker is the host's, reached with a
// GET_CONTENT intent; a file whose name matches none of the allowed types is not offered, so
// choosing one picks nothing.
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Threading.Tasks;
using Plugin.FilePicker.Abstractions;

namespace Plugin.FilePicker.Abstractions
{
    public class FileData
    {
        readonly string path;

        internal FileData(string path)
        {
            this.path = path;
        }

        public string FileName => Path.GetFileName(path);

        public Stream GetStream()
        {
            return File.OpenRead(path);
        }
    }
}

namespace Plugin.FilePicker
{
    public static class CrossFilePicker
    {
        public static FilePickerImplementation Current { get; } = new FilePickerImplementation();
    }

    public sealed class FilePickerImplementation
    {
        internal FilePickerImplementation()
        {
        }

        /// <summary>
        /// Allowed types are file-name patterns ("*.pdf") or extensions ("pdf", ".pdf"); none
        /// given allows every file.
        /// </summary>
        public Task<FileData> PickFile(string[] allowedTypes)
        {
            return Task.Run(() =>
            {
                string path = HostActivity.ChooseFile("android.intent.action.GET_CONTENT", "*/*");
                if (path == null || !File.Exists(path) || !IsAllowed(Path.GetFileName(path), allowedTypes))
                    return null;
                return new FileData(path);
            });
        }

        static bool IsAllowed(string name, string[] allowedTypes)
        {
            if (allowedTypes == null || allowedTypes.Length == 0)
                return true;
            return allowedTypes.Any(type =>
            {
                string pattern = type.IndexOfAny(new[] { '*', '?' }) >= 0 ? type : "*." + type.TrimStart('.');
                return FileSystemName.MatchesSimpleExpression(pattern, name, ignoreCase: true);
            });
        }
    }
}
