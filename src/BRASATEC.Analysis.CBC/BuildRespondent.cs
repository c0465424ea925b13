/*
 * Holds one respondent's weight, demographic values and per-task matrix X with vector Y, and
 * converts it to and from a flat binary record. GetSerializedSize, both Serialize methods and
 * Deserialize share one field order: the id byte length and UTF-8 bytes, the weight, a demographic
 * count and values, then a task count. Each task follows with its row and column counts, X in
 * row-major order, then the Y values. GetSerializedSize gives the byte count to reserve before
 * writing, and Deserialize returns the number of bytes it read.
 */
using BRASATEC.Application;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;

namespace BRASATEC.Analysis.CBC
{
    /// <summary>
    /// A binary format of respondent data. Intended to be a more compact, serialized form for the smaller subset of information needed for statistical calculation.
    /// </summary>
    public class BuildRespondent : IMemoryMappedFileSerialization
    {
        /// <summary>
        /// One task's data. Deserialize rebuilds Y with one value per row of X, so Y must have X's
        /// row count for a record to read back correctly.
        /// </summary>
        public class Task
        {
            public double[,] X;
            public double[] Y;

            public Task Clone()
            {
                return new Task() { X = X.Copy(), Y = (double[])Y.Clone() };
            }
        }
        public string ID { get; set; }
        public double Weight { get; set; }
        public double[] Demographics { get; set; }
        public Task[] Tasks { get; set; }

        /// <summary>
        /// Weight defaults to 1.0 unless set.
        /// </summary>
        public BuildRespondent() { Weight = 1.0; }

        /// <summary>
        /// Returns a deep copy in which demographics and each task are cloned; null demographics or
        /// tasks stay null.
        /// </summary>
        public BuildRespondent Clone()
        {
            double[] demographics = null;
            if (Demographics != null)
            {
                demographics = (double[])Demographics.Clone();
            }
            return new BuildRespondent() { ID = ID.Copy(), Weight = this.Weight, Demographics = demographics, Tasks = Tasks?.Select(t => t.Clone()).ToArray() };
        }

        /// <summary>
        /// Mirrors the layout written by Serialize. For example, an ID of 3 UTF-8 bytes, no
        /// demographics and one task with a 2 by 3 X and 2 Y values needs 4 + 3 + 8 + 4 + 4 + 8 +
        /// 48 + 16 = 95 bytes.
        /// </summary>
        public int GetSerializedSize(bool includeid)
        {
            int size = 0;
            // 4 bytes for int length of id string (in bytes)
            size += 4;
            // n bytes for id string
            size += System.Text.Encoding.UTF8.GetByteCount(ID);
            // 8 bytes for Weight
            size += 8;
            // 4 bytes for demographics count
            size += 4;
            if (Demographics != null)
            {
                size += 8 * Demographics.Length;
            }
            // 4 bytes for task count
            size += 4;
            if (Tasks != null)
            {
                foreach (Task task in Tasks)
                {
                    // 4 bytes for rows of X
                    // 4 bytes for columns of X
                    size += 8;
                    // 8 * rows*columns bytes for X
                    size += task.X.RowCount() * task.X.ColumnCount() * 8;
                    // 8 * n bytes for Y
                    size += task.Y.Length * 8;
                }
            }

            return size;
        }

        /// <summary>
        /// Writes from offset 0 of the view, so the accessor must start at this respondent's record
        /// and span at least GetSerializedSize bytes. A null demographics or task array is written
        /// as a count of zero.
        /// </summary>
        public void Serialize(MemoryMappedViewAccessor va, bool includeid)
        {
            long position = 0;
            // write id string length
            byte[] idbytes = Encoding.UTF8.GetBytes(ID);
            va.Write(position, idbytes.Length);
            position += sizeof(int);
            // write id string
            va.WriteArray(position, idbytes, 0, idbytes.Length);
            position += idbytes.Length;
            // write weight
            va.Write(position, Weight);
            position += sizeof(double);
            // write demographics
            if (Demographics != null)
            {
                va.Write(position, Demographics.Length);
                position += sizeof(int);
                va.WriteArray(position, Demographics, 0, Demographics.Length);
                position += Demographics.Length * sizeof(double);
            }
            else
            {
                va.Write(position, 0);
                position += sizeof(int);
            }
            // write number of tasks
            if (Tasks != null)
            {
                va.Write(position, Tasks.Length);
                position += sizeof(int);
                foreach (Task task in Tasks)
                {
                    // write Ti = task.X.RowCount();
                    var ti = task.X.RowCount();
                    va.Write(position, ti);
                    position += sizeof(int);
                    // write Pi = task.X.ColumnCount();
                    var pi = task.X.ColumnCount();
                    va.Write(position, pi);
                    position += sizeof(int);
                    // write X
                    for (int row = 0; row < ti; row++)
                    {
                        for (int col = 0; col < pi; col++)
                        {
                            va.Write(position, task.X[row, col]);
                            position += sizeof(double);
                        }
                    }
                    // write Y
                    va.WriteArray(position, task.Y, 0, task.Y.Length);
                    position += task.Y.Length * sizeof(double);
                }
            }
            else
            {
                va.Write(position, 0);
                position += sizeof(int);
            }
        }

        /// <summary>
        /// Writes the same byte layout as the view overload through a stream writer. The id length
        /// is written explicitly, and writing a byte array adds no length prefix of its own, so
        /// both overloads produce identical bytes.
        /// </summary>
        public void Serialize(BinaryWriter writer, bool includeid)
        {
            // write id string length
            byte[] idbytes = Encoding.UTF8.GetBytes(ID);
            writer.Write(idbytes.Length);
            // write id string
            writer.Write(idbytes);
            // write weight
            writer.Write(Weight);
            // write demographics
            if (Demographics != null)
            {
                writer.Write(Demographics.Length);
                foreach (double value in Demographics)
                {
                    writer.Write(value);
                }
            }
            else
            {
                writer.Write(0);
            }
            // write number of tasks
            if (Tasks != null)
            {
                writer.Write(Tasks.Length);
                foreach (Task task in Tasks)
                {
                    // write Ti = task.X.RowCount();
                    var Ti = task.X.RowCount();
                    writer.Write(Ti);
                    // write Pi = task.X.ColumnCount();
                    var Pi = task.X.ColumnCount();
                    writer.Write(Pi);
                    // write X
                    for (int row = 0; row < Ti; row++)
                    {
                        for (int col = 0; col < Pi; col++)
                        {
                            writer.Write(task.X[row, col]);
                        }
                    }
                    // write Y
                    foreach (double value in task.Y)
                    {
                        writer.Write(value);
                    }
                }
            }
            else
            {
                writer.Write(0);
            }
        }

        /// <summary>
        /// Reads a record written by Serialize from offset 0 and returns its length in bytes, which
        /// a caller can use to find where the next record starts. A zero count restores null, so an
        /// empty demographics or task array comes back as null.
        /// </summary>
        public long Deserialize(MemoryMappedViewAccessor va, bool includeid)
        {
            long position = 0;
            // read id string length
            var len = va.ReadInt32(position);
            position += sizeof(int);
            // read id string
            var idbytes = new byte[len];
            va.ReadArray(position, idbytes, 0, len);
            position += len;
            ID = Encoding.UTF8.GetString(idbytes);
            // read weight
            Weight = va.ReadDouble(position);
            position += sizeof(double);
            // read demographics
            var demcount = va.ReadInt32(position);
            position += sizeof(int);
            if (demcount > 0)
            {
                Demographics = new double[demcount];
                va.ReadArray(position, Demographics, 0, demcount);
                position += Demographics.Length * sizeof(double);
            }
            else
            {
                Demographics = null;
            }
            // read number of tasks
            var taskcount = va.ReadInt32(position);
            position += sizeof(int);
            if (taskcount > 0)
            {
                Tasks = new Task[taskcount];
                for (int i = 0; i < taskcount; i++)
                {
                    Tasks[i] = new Task();
                    var Ti = va.ReadInt32(position);
                    position += sizeof(int);
                    var Pi = va.ReadInt32(position);
                    position += sizeof(int);
                    // Y is sized from the row count Ti, because the layout stores no separate Y
                    // length.
                    Tasks[i].X = new double[Ti, Pi];
                    Tasks[i].Y = new double[Ti];
                    for (int row = 0; row < Ti; row++)
                    {
                        for (int col = 0; col < Pi; col++)
                        {
                            Tasks[i].X[row, col] = va.ReadDouble(position);
                            position += sizeof(double);
                        }
                    }
                    va.ReadArray(position, Tasks[i].Y, 0, Ti);
                    position += Tasks[i].Y.Length * sizeof(double);
                }
            }
            else
            {
                Tasks = null;
            }

            return position;
        }

    }
}
