// Stand-in for tar_cs, the tar reader the unpacker uses; the reading is handed on to SharpZipLib.
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Tar;

namespace tar_cs
{
    public enum EntryType : byte
    {
        FileObsolete = 0,
        File = (byte)'0',
        Directory = (byte)'5',
    }

    public class TarEntryInfo
    {
        public string FileName { get; internal set; }

        public EntryType EntryType { get; internal set; }
    }

    public class TarReader
    {
        private readonly TarInputStream _tar;

        public TarReader(Stream stream)
        {
            _tar = new TarInputStream(stream, Encoding.UTF8);
        }

        public TarEntryInfo FileInfo { get; private set; }

        /// <summary>
        /// Moves to the next entry, past the data of the current one; false at the end.
        /// </summary>
        public bool MoveNext(bool skipData)
        {
            var entry = _tar.GetNextEntry();
            FileInfo = entry == null ? null : new TarEntryInfo { FileName = entry.Name, EntryType = (EntryType)entry.TarHeader.TypeFlag };
            return entry != null;
        }

        /// <summary>
        /// Copies the current entry's data into the stream.
        /// </summary>
        public void Read(Stream destination) => _tar.CopyEntryContents(destination);
    }
}
