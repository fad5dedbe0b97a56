/*
 * Contract for letting the user pick a file of allowed types, returning FileInfo.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace CyroRex.Interfaces
{
    public interface IFilePicker
    {
        Task<FileInfo> PickFile(List<string> allowedTypes);
    }
}
