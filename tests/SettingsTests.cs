/*
 * Tests logit project settings validation and dirty tracking, the conversion of engine enums to
 * short codes, and BuildRespondent's deep clone and binary round trip. The serialization test
 * writes to a temporary file that is deleted in finally. It reads the file back through a
 * memory-mapped view, and then also writes to and reads from that view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using BRASATEC.Analysis.HB;
using BRASATEC.Application;
using BRASATEC.Data.CBC;
using Xunit;

namespace BRASATEC.Analysis.CBC.Tests
{
    /// <summary>
    /// Logit project settings (job 13), engine codes (job 14) and compact respondent records (job 15).
    /// </summary>
    public class SettingsTests
    {
        [Fact]
        public void ReportsSettingsOutOfRange()
        {
            var settings = new LogitProjectSettings();
            // Default settings produce no errors, and 100 is the largest allowed iteration count.
            Assert.Empty(settings.QueryErrors("M1"));
            Assert.Equal(100, settings.MaxIterationsDefaults.Maximum);

            settings.StepValue = 0.001;
            settings.MaxIterations = 101;
            settings.ConvergenceLimit = 11;
            // Out-of-range values are stored as given, not clamped. Only QueryErrors reports them,
            // as one message per field prefixed with the model name, in this order.
            Assert.Equal(101, settings.MaxIterations);
            Assert.Equal(new[] { "Model 'M1': The 'Step size' is invalid.", "Model 'M1': The 'Maximum number of iterations' is invalid.", "Model 'M1': The 'Convergence limit' is invalid." },
                settings.QueryErrors("M1").Select(e => e.Message));
        }

        [Fact]
        public void RaisesDirtyEventOnlyOnChange()
        {
            var settings = new LogitProjectSettings();
            var lstEvents = new List<bool>();
            DirtyEventHandler handler = (s, e) => lstEvents.Add(e.IsDirty);
            settings.DirtyChanged += handler;
            // Although the handler is added twice, the asserted list has one entry per change.
            settings.DirtyChanged += handler;

            // Assigning values equal to the defaults raises no event and leaves the settings
            // clean.
            settings.UseRespondentWeights = settings.UseRespondentWeightsDefault;
            settings.ReportDetail = settings.ReportDetailDefault;
            Assert.False(settings.IsDirty);
            Assert.Empty(lstEvents);

            // Setting this to false marks the settings dirty, so its default is not false.
            settings.EstimateNoneIfPresent = false;
            Assert.True(settings.IsDirty);
            Assert.False(settings.EstimateNoneIfPresent);
            settings.ClearDirty();
            // The list holds one event for becoming dirty and one for ClearDirty.
            Assert.Equal(new[] { true, false }, lstEvents);
        }

        [Fact]
        public void ConvertsEngineCodes()
        {
            // Each defined member maps to its engine short. An undefined value such as 7 throws
            // ArgumentException.
            Assert.Equal(new short[] { 0, 1, 2 }, new[] { ConstraintType.Normal, ConstraintType.Fixed, ConstraintType.Backwater }.Select(BuildHelpers.ConvertConstraintType));
            Assert.Equal(1, BuildHelpers.ConvertMemoryScheme(MemoryManagementScheme.Partial));
            Assert.Equal(1, BuildHelpers.ConvertGraphData(GraphData.Estimated));
            Assert.Throws<ArgumentException>(() => BuildHelpers.ConvertConstraintType((ConstraintType)7));
            Assert.Throws<ArgumentException>(() => BuildHelpers.ConvertMemoryScheme((MemoryManagementScheme)7));
            Assert.Throws<ArgumentException>(() => BuildHelpers.ConvertGraphData((GraphData)7));
        }

        [Fact]
        public void ClonesAndSerializesRespondents()
        {
            var resp = new BuildRespondent() { ID = "R1", Weight = 2.5, Demographics = new double[] { 3, 4 } };
            resp.Tasks = new[] { new BuildRespondent.Task() { X = new double[,] { { 1, -1 }, { 0, 1 } }, Y = new double[] { 1, 0 } } };

            // Clone copies the task arrays deeply, so writing to the clone's X and Y leaves the
            // original unchanged.
            BuildRespondent clone = resp.Clone();
            clone.Tasks[0].X[0, 0] = 9;
            clone.Tasks[0].Y[0] = 9;
            Assert.Equal(1, resp.Tasks[0].X[0, 0]);
            Assert.Equal(1, resp.Tasks[0].Y[0]);

            string strFile = TestData.TempFile(".bin");
            try
            {
                using (var writer = new BinaryWriter(File.Create(strFile)))
                {
                    resp.Serialize(writer, true);
                }
                // GetSerializedSize with the same flag must equal the byte count Serialize wrote.
                Assert.Equal(resp.GetSerializedSize(true), new FileInfo(strFile).Length);

                BuildRespondent copy = new BuildRespondent();
                using (var mmf = MemoryMappedFile.CreateFromFile(strFile, FileMode.Open, null, 0, MemoryMappedFileAccess.ReadWrite))
                using (var va = mmf.CreateViewAccessor())
                {
                    // Deserialize returns the number of bytes it read, which must match the
                    // written size.
                    Assert.Equal(resp.GetSerializedSize(true), copy.Deserialize(va, true));
                    // the view form writes the same layout
                    clone.Serialize(va, true);
                    BuildRespondent cloneCopy = new BuildRespondent();
                    cloneCopy.Deserialize(va, true);
                    // The clone was written over the same place, so reading again yields its
                    // changed 9.
                    Assert.Equal(9, cloneCopy.Tasks[0].X[0, 0]);
                    // a respondent without tasks reads back with none, and clones
                    new BuildRespondent() { ID = "R2", Tasks = new BuildRespondent.Task[0] }.Serialize(va, true);
                    BuildRespondent empty = new BuildRespondent();
                    empty.Deserialize(va, true);
                    // Here "none" means a null Tasks array after Clone, not an empty array.
                    Assert.Null(empty.Clone().Tasks);
                }
                // copy was filled before the view was overwritten, so it still holds R1's values.
                Assert.Equal("R1", copy.ID);
                Assert.Equal(2.5, copy.Weight);
                Assert.Equal(new double[] { 3, 4 }, copy.Demographics);
                Assert.Equal(resp.Tasks[0].X, copy.Tasks[0].X);
                Assert.Equal(resp.Tasks[0].Y, copy.Tasks[0].Y);
            }
            finally
            {
                File.Delete(strFile);
            }
        }
    }
}
