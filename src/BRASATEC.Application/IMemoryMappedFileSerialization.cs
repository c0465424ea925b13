using System.IO;
using System.IO.MemoryMappedFiles;

namespace BRASATEC.Application
{
    /// <summary>
    /// An item that is written to a file and read back from a memory map of it.
    /// </summary>
    public interface IMemoryMappedFileSerialization
    {
        /// <summary>
        /// Deserialize reports the bytes it read, so items written one after another can be read
        /// back by advancing the view by that count.
        /// </summary>
        void Serialize(BinaryWriter writer, bool includeid);

        /// <summary>
        /// Reads the item from the start of the view; returns the number of bytes read.
        /// </summary>
        long Deserialize(MemoryMappedViewAccessor va, bool includeid);
    }
}
