using System;
using System.IO;
using Mono.Unix;

namespace MigrationTool.Transfer.Core
{
    /// <summary>
    /// File operations of the transfer.
    /// </summary>
    public class CoreLongPathHelper
    {
        private static readonly CoreLongPathHelper instance = new CoreLongPathHelper();

        public static CoreLongPathHelper Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// True when a process has the file open, as a mail program keeps its data file open.
        /// </summary>
        public static bool IsFileOccupied(string path)
        {
            string fullPath = Path.GetFullPath(path);
            foreach (var process in Directory.GetDirectories("/proc"))
            {
                try
                {
                    foreach (var descriptor in Directory.GetFiles(Path.Combine(process, "fd")))
                    {
                        var link = new UnixSymbolicLinkInfo(descriptor);
                        if (link.HasContents && link.ContentsPath == fullPath)
                            return true;
                    }
                }
                catch (Exception)
                {
                    // Not a process, or one that ended or is not ours to read.
                }
            }
            return false;
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// Copies the file, making the destination's folder when it is missing.
        /// </summary>
        public void CopyTheFile(string source, string destination)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            File.Copy(source, destination, true);
        }

        public void CreateTheDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public void DeleteDir(string path)
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }

        public void DeleteTheFile(string path)
        {
            File.Delete(path);
        }

        /// <summary>
        /// Deletes everything inside the folder and keeps the folder.
        /// </summary>
        public void ClearDirectory(string path)
        {
            var directory = new DirectoryInfo(path);
            if (!directory.Exists)
                return;
            foreach (var file in directory.GetFiles())
                file.Delete();
            foreach (var subDirectory in directory.GetDirectories())
                subDirectory.Delete(true);
        }

        public string GetDirectoryName(string path)
        {
            return Path.GetDirectoryName(path);
        }
    }

    public class CoreLongPathFileInfo
    {
        public CoreLongPathFileInfo(string path)
        {
            Length = new FileInfo(path).Length;
        }

        public long Length { get; private set; }
    }
}
