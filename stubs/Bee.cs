// Stand-in for Bee, the Unity editor's build system: each step is carried out when it is set up.
using System.Collections.Generic;
using System.IO;
using NiceIO;

namespace Bee.Core
{
    public class Backend
    {
        readonly List<string> m_ExtensionsScannedByHash = new();

        public void AddExtensionToBeScannedByHashInsteadOfTimeStamp(string extension) => m_ExtensionsScannedByHash.Add(extension);
    }

    public static class TextFile
    {
        public static NPath Setup(NPath path, string contents)
        {
            Directory.CreateDirectory(path.Parent.ToString());
            File.WriteAllText(path.ToString(), contents);
            return path;
        }
    }
}

namespace Bee.Tools
{
    public static class ListExtensions
    {
        public static void Add<T>(this List<T> list, IEnumerable<T> items) => list.AddRange(items);
    }
}
