/*
 * Holds a path set at construction and a table-name-to-strings map that is null until assigned.
 */
using System.Collections.Generic;

namespace CyroRex.Models
{
    public class GDBData
    {
        public string Path;
        public Dictionary<string, List<string>> TableData;

        public GDBData(string path)
        {
            Path = path;
        }
    }
}
