/*
 * Packs files into a single GZip stream of length-prefixed records, and unpacks such a stream back
 * into a directory. CompressDirectory and CompressDirectoryEx turn each file into a path relative
 * to the input directory and pass it to CompressFile. CompressFile appends one record: path
 * length, path characters, content length, content bytes. DecompressToDirectory opens the archive
 * with retries and calls DecompressFile repeatedly, each call consuming one record through
 * ReadFully, until a record cannot be read completely. The layout written by CompressFile and the
 * layout read by DecompressFile must stay identical, since the stream has no header or entry
 * count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using DataMigration.Utilities;
using MigrationTool.Transfer.Core;
using NLog;

namespace DataMigration.Model
{
    public class CompressFileModel
    {
        #region field

        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region core

        /// <summary>
        /// Appends one record using BitConverter in the machine's byte order: a 4-byte count of
        /// UTF-16 code units, 2 bytes per code unit, a 4-byte content length, then the content. For
        /// the path "a\b.txt" (7 chars) and a 10-byte file that is 4 + 14 + 4 + 10 = 32 bytes
        /// before compression. The whole file is read into memory at once.
        /// </summary>
        private static void CompressFile(string sDir, string sRelativePath, GZipStream zipStream)
        {
            //Compress file name
            char[] chars = sRelativePath.ToCharArray();
            zipStream.Write(BitConverter.GetBytes(chars.Length), 0, sizeof(int));
            foreach (char c in chars)
                zipStream.Write(BitConverter.GetBytes(c), 0, sizeof(char));

            //Compress file content
            byte[] bytes = File.ReadAllBytes(Path.Combine(sDir, sRelativePath));
            zipStream.Write(BitConverter.GetBytes(bytes.Length), 0, sizeof(int));
            zipStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads one record and writes its file. True lets the caller go on to the next record.
        /// False means the stream ended or a record was cut short, and it is also how the normal
        /// end of the archive is detected.
        /// </summary>
        private static bool DecompressFile(string sDir, GZipStream zipStream, ProgressDelegate progress)
        {
            //Read file name
            var bytes = new byte[sizeof(int)];
            if (!ReadFully(zipStream, bytes))
                return false;

            // Count of path characters, not bytes; each character is read below as a separate
            // 2-byte chunk.
            int length = BitConverter.ToInt32(bytes, 0);
            bytes = new byte[sizeof(char)];
            var sb = new StringBuilder();
            for (int i = 0; i < length; i++)
            {
                if (!ReadFully(zipStream, bytes))
                    return false;
                char c = BitConverter.ToChar(bytes, 0);
                sb.Append(c);
            }

            string sFileName = sb.ToString();
            // Progress is reported with the entry's relative path as soon as the name is known,
            // before its content is read or written.
            if (progress != null)
                progress(sFileName);

            //Read file content count
            bytes = new byte[sizeof(int)];
            if (!ReadFully(zipStream, bytes))
                return false;
            // The content length sizes the buffer that receives the whole file in one piece.
            length = BitConverter.ToInt32(bytes, 0);

            //Read file content
            bytes = new byte[length];
            if (!ReadFully(zipStream, bytes))
            {
                Logger.Error("DecompressFile: the archive ends inside {0}", sFileName);
                return false;
            }

            string sFile = Path.Combine(sDir, sFileName);
            // An entry whose combined path resolves outside sDir, for example through "..", is not
            // written. Returning true still lets the loop continue, because this record's bytes
            // have already been consumed.
            if (!IsInsideDirectory(sDir, sFile))
            {
                Logger.Error("DecompressFile skipped entry outside target directory: {0}", sFileName);
                return true;
            }

            // A null directory name stops the whole decompression, not just this entry.
            string sDirName = CoreLongPathHelper.Instance.GetDirectoryName(sFile);
            if (sDirName == null)
                return false;
            if (!Directory.Exists(sDirName))
                Directory.CreateDirectory(sDirName);

            //Write file
            using (
                var fs = new FileStream(sFile, FileMode.Create, FileAccess.Write,
                    FileShare.None))
            {
                // FileMode.Create replaces an existing file, so when the archive holds the same
                // path twice the later record wins.
                fs.Write(bytes, 0, length);
            }

            return true;
        }

        /// <summary>
        /// Fills the buffer; false when the stream ends first (a read may return fewer bytes than asked).
        /// </summary>
        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0)
                    return false;
                offset += read;
            }
            return true;
        }

        /// <summary>
        /// Compares full paths without regard to case; an empty or null sDir stands for the current
        /// directory.
        /// </summary>
        private static bool IsInsideDirectory(string sDir, string sFile)
        {
            string sBase = Path.GetFullPath(string.IsNullOrEmpty(sDir) ? "." : sDir);
            // The trailing separator keeps sibling names from matching. Against base "C:\out", the
            // path "C:\outside\x" would pass StartsWith, but against "C:\out\" it does not.
            if (!sBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                sBase += Path.DirectorySeparatorChar;
            return Path.GetFullPath(sFile).StartsWith(sBase, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region method

        public delegate void ProgressDelegate(string sMessage);

        public static void CompressDirectory(string sInDir, string sOutFile, ProgressDelegate progress)
        {
            try
            {
                string[] sFiles = Directory.GetFiles(sInDir, "*.*", SearchOption.AllDirectories);
                // Index where the path under sInDir begins, skipping the separator if sInDir lacks
                // one. For "C:\in" (5 chars) it is 6, so "C:\in\a.txt" becomes "a.txt"; for
                // "C:\in\" it is also 6.
                int nRelativePathStartIndex = sInDir[sInDir.Length - 1] == Path.DirectorySeparatorChar
                    ? sInDir.Length
                    : sInDir.Length + 1;

                // The GZipStream is disposed before the FileStream, so the remaining compressed
                // data reaches the file before it is closed; an existing output file is
                // overwritten.
                using (var fsOut = new FileStream(sOutFile, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var zipStream = new GZipStream(fsOut, CompressionMode.Compress))
                {
                    foreach (string sFile in sFiles)
                    {
                        string sRelativePath = sFile.Substring(nRelativePathStartIndex);
                        if (progress != null)
                            progress(sRelativePath);

                        CompressFile(sInDir, sRelativePath, zipStream);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("CompressDirectory error: {0}", ex.Message);
                // An archive that could not be completed is left empty: its reader takes that as no archive.
                if (File.Exists(sOutFile))
                    File.WriteAllBytes(sOutFile, new byte[0]);
            }
        }

        /// <summary>
        /// Like CompressDirectory, but archives only the listed files and everything under the
        /// listed directories. All paths are cut at the same index derived from sInDir, so they
        /// must lie under sInDir for the stored relative paths to lead back to the same files. A
        /// file named in fileSpecified and also found under a listed directory is stored twice.
        /// </summary>
        public static void CompressDirectoryEx(string sInDir, string sOutFile, ProgressDelegate progress,
            List<string> fileSpecified, List<string> dirSpecified)
        {
            try
            {
                int nRelativePathStartIndex = sInDir[sInDir.Length - 1] == Path.DirectorySeparatorChar
                    ? sInDir.Length
                    : sInDir.Length + 1;

                using (var fsOut = new FileStream(sOutFile, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var zipStream = new GZipStream(fsOut, CompressionMode.Compress))
                {
                    foreach (string sFile in fileSpecified)
                    {
                        string sRelativePath = sFile.Substring(nRelativePathStartIndex);
                        if (progress != null)
                            progress(sRelativePath);

                        CompressFile(sInDir, sRelativePath, zipStream);
                    }

                    foreach (string sDir in dirSpecified)
                    {
                        string[] sFiles = Directory.GetFiles(sDir, "*.*", SearchOption.AllDirectories);
                        foreach (string sSingleFile in sFiles)
                        {
                            string sRelativePath = sSingleFile.Substring(nRelativePathStartIndex);
                            if (progress != null)
                                progress(sRelativePath);

                            CompressFile(sInDir, sRelativePath, zipStream);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("CompressDirectory error: {0}", ex.Message);
                // An archive that could not be completed is left empty: its reader takes that as no archive.
                if (File.Exists(sOutFile))
                    File.WriteAllBytes(sOutFile, new byte[0]);
            }
        }

        public static void DecompressToDirectory(string sCompressedFile, string sDir, ProgressDelegate progress)
        {
            // The archive is opened with FileShare.None, so the open fails while another handle
            // still holds it; such failures are retried every 500 ms, up to 20 attempts.
            int retryCount = 0;

            FileStream fsIn = null;

            while (retryCount < 20)
            {
                try
                {
                    fsIn = new FileStream(sCompressedFile, FileMode.Open, FileAccess.Read, FileShare.None);  //读取之前必须保证发送端已释放文件
                    // Setting the counter to 100 is how a successful open, or a missing file,
                    // leaves the loop.
                    retryCount = 100;
                }
                catch (FileNotFoundException)
                {
                    LogHelper.LogError(LogHelper.Logger, "{0} doesn't exist when decompress!!!", sCompressedFile);
                    retryCount = 100;
                }
                catch (Exception e)
                {
                    LogHelper.LogError(LogHelper.Logger,
                        "Catch Exception when open {0}!!! e.Message={1}", sCompressedFile, e.Message);
                    Thread.Sleep(500);
                    retryCount++;
                }

            }

            // fsIn stays null after a missing file or after 20 failed opens; the logged count is
            // then 100 or 20 respectively.
            if (fsIn == null)
            {
                LogHelper.LogError(LogHelper.Logger, "can not open {0}!!! already retry {1} times",
                    sCompressedFile, retryCount);
                return;
            }

            retryCount = 0;

            while (retryCount < 20)
            {
                try
                {
                    // A retry starts again at the beginning of the archive.
                    fsIn.Position = 0;
                    // leaveOpen is true so fsIn survives the GZipStream of a failed attempt and
                    // can be rewound for the next one.
                    using (GZipStream zipStream = new GZipStream(fsIn, CompressionMode.Decompress, true))
                    {
                        // Every record is handled inside this loop, which ends at the first record
                        // DecompressFile cannot complete. An exception restarts from the first
                        // record and rewrites files already extracted.
                        while (DecompressFile(sDir, zipStream, progress))
                        {
                        }
                    }
                    retryCount = 100;
                }
                catch (Exception e)
                {
                    LogHelper.LogError(LogHelper.Logger,
                        "Catch Exception when decompress {0}!!! e.Message={1}", sCompressedFile, e.Message);
                    Thread.Sleep(500);
                    retryCount++;
                }

            }

            // Closed here either after extraction or after 20 failed attempts.
            fsIn.Dispose();
        }

        #endregion
    }
}
