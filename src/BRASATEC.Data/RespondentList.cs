/*
 * Stores serializable respondents in a temporary file and reads them back by index through a
 * read-only memory map. GetWriter creates the file, and each Add records the item's byte offset
 * and length. Disposing the writer closes the file and maps it. The indexer needs that map, so it
 * works only after the writer is disposed. Disposing the list releases the map and deletes the
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;

using BRASATEC.Application;

namespace BRASATEC.Data
{
    /// <summary>
    /// A list of respondents kept in a temporary file: the writer serializes each respondent to the file, and the
    /// list reads respondent i back from a memory map of it. Disposing the list deletes the file.
    /// </summary>
    public class RespondentList<T> : IDisposable where T : IMemoryMappedFileSerialization, new()
    {
        private string strFile = null;
        private MemoryMappedFile mmf = null;
        /// <summary>
        /// Entry i of these two lists gives the start offset and the byte length of respondent i in
        /// the file.
        /// </summary>
        private List<long> lstOffsets = new List<long>();
        private List<long> lstLengths = new List<long>();

        public class Writer : IDisposable
        {
            private RespondentList<T> list;
            private BinaryWriter writer;

            internal Writer(RespondentList<T> list)
            {
                this.list = list;
                writer = new BinaryWriter(File.Create(list.strFile));
            }

            public void Add(T item)
            {
                long lOffset = writer.BaseStream.Position;
                item.Serialize(writer, true);
                writer.Flush();
                list.lstOffsets.Add(lOffset);
                // The position after the write minus the start offset is the item's byte count,
                // and that count bounds the item's later view.
                list.lstLengths.Add(writer.BaseStream.Position - lOffset);
            }

            public void Dispose()
            {
                writer.Dispose();
                // Mapping needs at least one item: capacity 0 takes the file's size, and a
                // zero-length file cannot be mapped that way.
                if (list.lstOffsets.Count > 0)
                {
                    list.mmf = MemoryMappedFile.CreateFromFile(list.strFile, FileMode.Open, UniqueIdentifier.Generate(), 0, MemoryMappedFileAccess.Read);
                }
            }
        }

        public Writer GetWriter()
        {
            strFile = Path.GetTempFileName();
            return new Writer(this);
        }

        public int Count
        {
            get { return lstOffsets.Count; }
        }

        public T this[int iIndex]
        {
            get
            {
                T item = new T();
                // Each read builds a new T from a view that covers only that item's bytes.
                using (MemoryMappedViewAccessor va = mmf.CreateViewAccessor(lstOffsets[iIndex], lstLengths[iIndex], MemoryMappedFileAccess.Read))
                {
                    item.Deserialize(va, true);
                }
                return item;
            }
        }

        public void Dispose()
        {
            if (mmf != null)
            {
                mmf.Dispose();
                mmf = null;
            }
            if (strFile != null)
            {
                File.Delete(strFile);
                strFile = null;
            }
        }
    }
}
