/*
 * Packs several streams into one in-memory zip archive and returns it positioned at the start.
 * Each source is opened lazily through its factory, copied into an entry with optimal compression,
 * and disposed before the next one is opened, so only one source stream is open at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Brarovo.Front.Api.Plugins.Common.Helpers
{
    public class ZipArchiveCreator
    {
        public static Stream CreateStream(IEnumerable<(Func<Stream>, string)> streams)
        {
            var outStream = new MemoryStream();
            // The leaveOpen argument keeps outStream usable after the archive is disposed.
            // Disposing the archive is what writes the zip directory, so the position is reset
            // only after this block.
            using (var archive = new ZipArchive(outStream, ZipArchiveMode.Create, true))
            {
                foreach (var (streamFunc, fileLogName) in streams)
                {
                    using (var stream = streamFunc())
                    {
                        CreateArchiveEntry(archive, fileLogName, stream);
                    }
                }
            }

            outStream.Position = 0;
            // The caller owns the returned MemoryStream and must dispose it.
            return outStream;
        }

        public static byte[] Create(IEnumerable<(byte[], string)> files)
        {
            using (var stream = (MemoryStream)CreateStream(files.Select(x => ((Func<Stream>)(() => new MemoryStream(x.Item1)), x.Item2))))
                return stream.ToArray();
        }

        private static void CreateArchiveEntry(ZipArchive archive, string fileLogName, Stream stream)
        {
            var entry = archive.CreateEntry(fileLogName, CompressionLevel.Optimal);
            using (var zipLogStream = entry.Open())
            {
                stream.CopyTo(zipLogStream);
            }
        }
    }
}
