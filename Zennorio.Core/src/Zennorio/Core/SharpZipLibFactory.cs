using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Zennorio.Core
{
    /// <summary>
    /// The zip reader and writer behind <see cref="ProjectArchive"/>, on SharpZipLib.
    /// </summary>
    public sealed class SharpZipLibFactory
    {
        public static readonly SharpZipLibFactory Default = new SharpZipLibFactory();

        private SharpZipLibFactory()
        {
        }

        /// <summary>
        /// Writes a zip of the named entries into the output (and closes it); <paramref name="writeEntry"/> fills
        /// each entry's stream, which it must leave open.
        /// </summary>
        internal void Write(Stream output, IEnumerable<string> entryNames, Action<string, Stream> writeEntry)
        {
            using (var zip = new ZipOutputStream(output))
            {
                foreach (var entryName in entryNames)
                {
                    zip.PutNextEntry(new ZipEntry(entryName) { DateTime = DateTime.Now });
                    writeEntry(entryName, zip);
                    zip.CloseEntry();
                }
                zip.Finish();
            }
        }

        /// <summary>
        /// Hands each file entry of the zip to <paramref name="readEntry"/> (which must leave its stream open), and
        /// closes the input.
        /// </summary>
        internal void Read(Stream input, Action<string, Stream> readEntry)
        {
            using (var zip = new ZipInputStream(input))
            {
                ZipEntry entry;
                while ((entry = zip.GetNextEntry()) != null)
                {
                    if (entry.IsFile)
                    {
                        readEntry(entry.Name, zip);
                    }
                }
            }
        }
    }
}
