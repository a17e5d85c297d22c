using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace MigrationTool.Transfer.Helper
{
    /// <summary>
    /// A pack of files for a retry: gzip of the count, then each file's ID, length and bytes.
    /// </summary>
    public static class CompressionPack
    {
        public static void Write(Stream target, IList<string> files)
        {
            using (var writer = new BinaryWriter(new GZipStream(target, CompressionMode.Compress, true)))
            {
                writer.Write(files.Count);
                foreach (var file in files)
                {
                    writer.Write(file);
                    using (var source = File.OpenRead(file))
                    {
                        writer.Write(source.Length);
                        source.CopyTo(writer.BaseStream);
                    }
                }
            }
        }

        /// <summary>
        /// Hands each file of the pack to onFile with its ID and bytes.
        /// </summary>
        public static void Read(Stream source, Action<string, byte[]> onFile)
        {
            using (var reader = new BinaryReader(new GZipStream(source, CompressionMode.Decompress)))
            {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    string id = reader.ReadString();
                    long length = reader.ReadInt64();
                    onFile(id, reader.ReadBytes((int)length));
                }
            }
        }
    }
}
