// Stand-in for NiceIO, the Unity editor's path library: a path kept as text with '/'.
using System.IO;

namespace NiceIO
{
    public class NPath
    {
        readonly string m_Path;

        public NPath(string path) => m_Path = path.Replace('\\', '/').TrimEnd('/');

        public static implicit operator NPath(string path) => new NPath(path);

        public NPath Parent => Path.GetDirectoryName(m_Path);
        public string FileName => Path.GetFileName(m_Path);
        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(m_Path);
        public string Extension => Path.GetExtension(m_Path).TrimStart('.');

        /// <summary>
        /// Compares exactly, so ".h" or "H" never match here, unlike NiceIO, which accepts a
        /// leading dot and ignores case.
        /// </summary>
        public bool HasExtension(string extension) => Extension == extension;
        public bool DirectoryExists() => Directory.Exists(m_Path);
        public bool IsChildOf(NPath parent) => m_Path.StartsWith(parent.m_Path + "/");

        public override string ToString() => m_Path;
        public override bool Equals(object obj) => obj is NPath other && other.m_Path == m_Path;
        public override int GetHashCode() => m_Path.GetHashCode();
        public static bool operator ==(NPath a, NPath b) => Equals(a, b);
        public static bool operator !=(NPath a, NPath b) => !Equals(a, b);
    }
}
