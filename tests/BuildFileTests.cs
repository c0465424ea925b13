/*
 * Writes CBC build files byte by byte and checks that CBCBuildFileReader reads them back, across
 * the file versions, together with the deficiency test and the reader's rejection of bad files.
 * BuildFileWriter lays the sections out in order. It records where each section starts, then goes
 * back and patches those positions into the header once they are all known. Each test writes
 * temporary files, opens readers on them and deletes the files in a finally block. The deletion
 * runs even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BRASATEC.Data;
using BRASATEC.Data.CBC;
using BRASATEC.Data.Conjoint;
using Xunit;

namespace BRASATEC.Analysis.CBC.Tests
{
    /// <summary>
    /// Writes a small CBC build file in the layout that CBCBuildFileReader reads: header, project data,
    /// engine data, respondent data, then (5.0.64.0) respondent offsets and IDs.
    /// </summary>
    internal static class BuildFileWriter
    {
        /// <summary>
        /// Each writer branch checks these versions with &gt;= or &lt;, so a field added in one
        /// version is also written for every later version.
        /// </summary>
        public const uint V4740 = 262144, V4760 = 262656, V5000 = 327680, V5064 = 328192;

        public static string Write(uint uiVersion, IAttributeModel model, IList<BuildRespondent> lstResps, ushort uiNone = 0, bool bEstNone = false,
            ushort uiCoding = 2, IList<RespondentFilter> lstFilters = null, byte[] abEngine = null)
        {
            // The header is an 8-byte ASCII tag and a 4-byte version, which brings the stream to
            // position 12. Twenty zero bytes follow, room for five uint section offsets that are
            // overwritten at the end.
            string strFile = TestData.TempFile(".cbcbld");
            using (BinaryWriter bw = new BinaryWriter(File.Create(strFile)))
            {
                bw.Write(Encoding.ASCII.GetBytes("CBCBUILD"));
                bw.Write(uiVersion);
                bw.Write(new byte[20]);

                // Each section offset is taken from the stream position just before the section's
                // tag is written.
                uint uiProj = (uint)bw.BaseStream.Position;
                bw.Write(Encoding.ASCII.GetBytes("PROJDATA"));
                bw.Write(0u);
                bw.Write((short)model.AttributeCount);
                for (int a = 0; a < model.AttributeCount; a++)
                {
                    WriteText(bw, model.GetAttributeLabel(a));
                    bw.Write((ushort)0);
                    // The attribute's coding method goes in as its enum value cast to ushort. The
                    // first test round-trips six consecutive values this way.
                    bw.Write((ushort)model.GetAttributeCodingMethod(a));
                    bw.Write((short)model.GetAttributeLevelCount(a));
                    for (int l = 0; l < model.GetAttributeLevelCount(a); l++)
                    {
                        WriteText(bw, model.GetAttributeLevelLabel(a, l));
                        // Level values are written as doubles straight after each level label.
                        // There is no separate count beyond the level count written above.
                        bw.Write(model.GetAttributeLevelValue(a, l, false));
                    }
                }
                bw.Write((short)model.InteractionCount);
                for (int i = 0; i < model.InteractionCount; i++)
                {
                    int iAtt1 = 0, iAtt2 = 0;
                    model.GetInteraction(i, ref iAtt1, ref iAtt2);
                    bw.Write((short)iAtt1);
                    bw.Write((short)iAtt2);
                }
                // With no filters given, a count of 0 is written and no filter records follow.
                lstFilters = lstFilters ?? new RespondentFilter[0];
                bw.Write((short)lstFilters.Count);
                foreach (RespondentFilter filter in lstFilters)
                {
                    bw.Write((short)filter.VariableIndex);
                    bw.Write((ushort)filter.Comparator);
                    bw.Write(filter.Value);
                }
                // The none option, the estimate-none flag and the coding are written as ushort,
                // byte and ushort. The first test expects a none value of 1 to read as Included
                // and a coding of 0 to read as Dummy.
                bw.Write(uiNone);
                bw.Write((byte)(bEstNone ? 1 : 0));
                bw.Write(uiCoding);

                // With no engine bytes, no block is written and the engine offset stays 0. The
                // version test expects EngineSettings to be null in that case.
                uint uiEngine = 0;
                if (abEngine != null)
                {
                    uiEngine = (uint)bw.BaseStream.Position;
                    bw.Write(abEngine);
                }

                uint uiData = (uint)bw.BaseStream.Position;
                bw.Write(Encoding.ASCII.GetBytes("RESPDATA"));
                bw.Write(0);
                bw.Write(lstResps.Count);
                List<uint> lstOffsets = new List<uint>();
                for (int r = 0; r < lstResps.Count; r++)
                {
                    BuildRespondent resp = lstResps[r];
                    // Each offset marks the start of a respondent's record, at its integer ID. The
                    // list is written out later as the RESPOFST section.
                    lstOffsets.Add((uint)bw.BaseStream.Position);
                    int iID;
                    // The record holds an integer ID, so an ID that does not parse falls back to
                    // the 1-based position. For example, "R7" and "R8" become 1 and 2. Such
                    // textual IDs survive only through the RESPDTID section.
                    bw.Write(int.TryParse(resp.ID, out iID) ? iID : r + 1);
                    if (uiVersion >= V4760)
                    {
                        bw.Write(resp.Weight);
                    }
                    if (uiVersion >= V5000)
                    {
                        // A null demographics array is written as a zero-length array. The count
                        // is always present from V5000 on.
                        double[] adZ = resp.Demographics ?? new double[0];
                        bw.Write(adZ.Length);
                        // The method group resolves to BinaryWriter.Write(double), so each value
                        // takes 8 bytes.
                        Array.ForEach(adZ, bw.Write);
                    }
                    bw.Write(resp.Tasks.Length);
                    foreach (BuildRespondent.Task task in resp.Tasks)
                    {
                        // Each task stores its row and column counts, then every row's design
                        // values followed by that row's response.
                        bw.Write(task.X.GetLength(0));
                        bw.Write(task.X.GetLength(1));
                        for (int i = 0; i < task.X.GetLength(0); i++)
                        {
                            for (int j = 0; j < task.X.GetLength(1); j++)
                            {
                                bw.Write(task.X[i, j]);
                            }
                            if (uiVersion >= V5000)
                            {
                                bw.Write(task.Y[i]);
                            }
                            else
                            {
                                // Before V5000 the response is truncated to an int. Only
                                // whole-number responses round-trip in the older layouts.
                                bw.Write((int)task.Y[i]);
                            }
                        }
                        if (uiVersion < V5000)
                        {
                            // Older versions carry one extra double after each task's rows. It is
                            // always written as 1.0 here.
                            bw.Write(1.0);
                        }
                    }
                }

                // Both offsets stay 0 below V5064, where neither section is written.
                uint uiOffsets = 0, uiIDs = 0;
                if (uiVersion >= V5064)
                {
                    uiOffsets = (uint)bw.BaseStream.Position;
                    bw.Write(Encoding.ASCII.GetBytes("RESPOFST"));
                    lstOffsets.ForEach(bw.Write);
                    uiIDs = (uint)bw.BaseStream.Position;
                    bw.Write(Encoding.ASCII.GetBytes("RESPDTID"));
                    foreach (BuildRespondent resp in lstResps)
                    {
                        WriteText(bw, resp.ID);
                    }
                }

                // Seeking back to byte 12 overwrites the twenty reserved bytes. The five offsets
                // go in this fixed order: project, respondent data, engine, respondent offsets,
                // respondent IDs. This order differs from the order the sections appear in the
                // file, where the engine block comes before the respondent data.
                bw.Seek(12, SeekOrigin.Begin);
                foreach (uint uiOffset in new[] { uiProj, uiData, uiEngine, uiOffsets, uiIDs })
                {
                    bw.Write(uiOffset);
                }
            }
            return strFile;
        }

        /// <summary>
        /// Simulated respondents (TestData.Simulate) coded for a model with effects coding.
        /// </summary>
        public static List<BuildRespondent> Code(AttributeModel model, List<CBCRespondent> lstResps)
        {
            // Every respondent is coded as a single-choice task with no none option and effects
            // coding, matching the models built by TestData.PartWorthModel.
            return lstResps.Select(r => r.ToBuildResp(model, null, ChoiceTaskResponseType.SingleChoice, ChoiceTaskNoneOption.None, VariableCodingMethod.Effects)).ToList();
        }

        /// <summary>
        /// Text is stored as an int32 byte count followed by the UTF-8 bytes. The count is bytes,
        /// not characters, so non-ASCII labels stay readable.
        /// </summary>
        private static void WriteText(BinaryWriter bw, string strText)
        {
            byte[] abText = Encoding.UTF8.GetBytes(strText);
            bw.Write(abText.Length);
            bw.Write(abText);
        }
    }

    public class BuildFileTests
    {
        /// <summary>
        /// Part worths for a 3-level and a 2-level attribute, passed to TestData.Simulate. The
        /// deficiency test replaces one row of its own copy.
        /// </summary>
        private static readonly double[][] aadPartWorths = { new[] { 1.0, 0, -1 }, new[] { 0.5, -0.5 } };

        [Fact]
        public void ReadsProjectDataRespondentIDsAndEngineSettings()
        {
            AttributeModel model = new AttributeModel();
            for (int a = 0; a < 6; a++)
            {
                // Casting a to AttributeCodingMethod gives each of the six attributes a different
                // coding, so a mix-up between attributes would show in the assertions.
                model.AddAttribute("Att" + a, VariableDataType.Attribute, (AttributeCodingMethod)a, AttributeRankOrder.None);
                model.AddAttributeLevel(a, "Low" + a, a + 0.5);
                model.AddAttributeLevel(a, "High" + a, 10 * a);
            }
            model.AddInteraction(0, 1);
            model.AddInteraction(2, 4);
            // The filters use two different comparators and a negative value, so each field is
            // checked on reading.
            RespondentFilter[] afilters = { new RespondentFilter(0, RespondentFilterComparator.GreaterThanOrEqualTo, 2.5), new RespondentFilter(1, RespondentFilterComparator.NotTo, -1) };
            // The IDs are not numeric, so the reader must take them from the ID section. The
            // second respondent's weight, demographics and first design row differ from the
            // first's, which shows that GetRespondent(1) reads the right record.
            BuildRespondent[] aresps = new[] { "R7", "R8" }.Select((id, r) => new BuildRespondent()
            {
                ID = id,
                Weight = 0.5 + r,
                Demographics = new[] { 3.5, -r },
                Tasks = new[] { new BuildRespondent.Task() { X = new double[,] { { 1, r }, { -1, 0 } }, Y = new double[] { 0, 1 } } }
            }).ToArray();
            byte[] abEngine = { 9, 8, 7, 6, 5 };
            // The call writes V5064 with none option 1, estimate-none set, coding 0, both filters
            // and five engine bytes, so every optional part of the file is present.
            string strFile = BuildFileWriter.Write(BuildFileWriter.V5064, model, aresps, 1, true, 0, afilters, abEngine);
            try
            {
                using (CBCBuildFileReader reader = CBCBuildFileReader.Open(strFile))
                {
                    IAttributeModel read = new AttributeModel();
                    // The list starts with one filter, and the assertion below expects exactly the
                    // two written ones. This shows that reading replaces the list's contents
                    // rather than appending to them.
                    List<RespondentFilter> lstFilters = new List<RespondentFilter>() { afilters[0] };
                    ChoiceTaskNoneOption none = ChoiceTaskNoneOption.None;
                    bool bEstNone = false;
                    VariableCodingMethod coding = VariableCodingMethod.Effects;
                    reader.ReadProjectData(ref read, ref lstFilters, ref none, ref bEstNone, ref coding);

                    Assert.Equal(6, read.AttributeCount);
                    for (int a = 0; a < 6; a++)
                    {
                        Assert.Equal("Att" + a, read.GetAttributeLabel(a));
                        Assert.Equal((AttributeCodingMethod)a, read.GetAttributeCodingMethod(a));
                        Assert.Equal(new[] { "Low" + a, "High" + a }, read.GetAttributeLevelLabels(a));
                        Assert.Equal(new[] { a + 0.5, 10.0 * a }, new[] { read.GetAttributeLevelValue(a, 0, false), read.GetAttributeLevelValue(a, 1, false) });
                    }
                    Assert.Equal(2, read.InteractionCount);
                    Assert.True(read.DoesInteractionExist(0, 1) && read.DoesInteractionExist(2, 4));
                    // The filters are compared through a string made of index, comparator name and
                    // value. This checks all three fields in one equality.
                    Assert.Equal(new[] { "0 GreaterThanOrEqualTo 2.5", "1 NotTo -1" }, lstFilters.Select(f => f.VariableIndex + " " + f.Comparator + " " + f.Value));
                    Assert.Equal(ChoiceTaskNoneOption.Included, none);
                    Assert.True(bEstNone);
                    Assert.Equal(VariableCodingMethod.Dummy, coding);

                    Assert.Equal(2, reader.NumRespondents);
                    Assert.False(reader.NumericRespondentIDs);
                    Assert.Equal(new[] { "R7", "R8" }, new[] { reader.GetRespondentID(0), reader.GetRespondentID(1) });
                    double dWeight = 0;
                    double[] adZ = null;
                    List<double[,]> lstX = new List<double[,]>();
                    List<double[]> lstY = new List<double[]>();
                    reader.GetRespondent(1, ref dWeight, ref adZ, ref lstX, ref lstY);
                    Assert.Equal(1.5, dWeight);
                    Assert.Equal(new[] { 3.5, -1 }, adZ);
                    Assert.Equal(aresps[1].Tasks[0].X, lstX.Single());
                    Assert.Equal(abEngine, reader.EngineSettings);
                }
            }
            finally
            {
                File.Delete(strFile);
            }
        }

        [Theory]
        [InlineData(BuildFileWriter.V4740)]
        [InlineData(BuildFileWriter.V4760)]
        [InlineData(BuildFileWriter.V5000)]
        [InlineData(BuildFileWriter.V5064)]
        public void ReadsRespondentsOfEveryVersion(uint uiVersion)
        {
            // Three respondents on a 3-level and a 2-level attribute. The weight is set from each
            // respondent's first demographic value so that the versions that store weights have
            // data to read back.
            AttributeModel model = TestData.PartWorthModel(3, 2);
            List<BuildRespondent> lstResps = BuildFileWriter.Code(model, TestData.Simulate(3, 3, 2, 3, aadPartWorths));
            lstResps.ForEach(r => r.Weight = 2 + r.Demographics[0]);
            string strFile = BuildFileWriter.Write(uiVersion, model, lstResps);
            try
            {
                // Three readers share the file. One is used for the overload without demographics,
                // and one reads all IDs before any data and then jumps to the last respondent, so
                // the test depends on random access rather than sequential reading.
                using (CBCBuildFileReader reader = CBCBuildFileReader.Open(strFile), reader4 = CBCBuildFileReader.Open(strFile), readerIDs = CBCBuildFileReader.Open(strFile))
                {
                    // every ID before any respondent's data, then the last respondent's data
                    Assert.Equal(lstResps.Select(r => r.ID), Enumerable.Range(0, 3).Select(readerIDs.GetRespondentID));
                    double dLastWeight = 0;
                    List<double[,]> lstLastX = new List<double[,]>();
                    List<double[]> lstLastY = new List<double[]>();
                    readerIDs.GetRespondent(2, ref dLastWeight, ref lstLastX, ref lstLastY);
                    Assert.Equal(lstResps[2].Tasks.Select(t => t.X), lstLastX);

                    Assert.Equal(3, reader.NumRespondents);
                    Assert.Null(reader.EngineSettings);
                    for (int r = 0; r < 3; r++)
                    {
                        double dWeight = 0, dWeight4 = 0;
                        double[] adZ = null;
                        List<double[,]> lstX = new List<double[,]>(), lstX4 = new List<double[,]>();
                        List<double[]> lstY = new List<double[]>(), lstY4 = new List<double[]>();
                        reader.GetRespondent(r, ref dWeight, ref adZ, ref lstX, ref lstY);
                        reader4.GetRespondent(r, ref dWeight4, ref lstX4, ref lstY4);

                        Assert.Equal(lstResps[r].ID, reader.GetRespondentID(r));
                        // Versions before V4760 store no weight, so the reader is expected to
                        // report 1.0. Before V5000 it reports null demographics.
                        Assert.Equal(uiVersion >= BuildFileWriter.V4760 ? lstResps[r].Weight : 1.0, dWeight);
                        Assert.Equal(uiVersion >= BuildFileWriter.V5000 ? lstResps[r].Demographics : null, adZ);
                        Assert.Equal(lstResps[r].Tasks.Select(t => t.X), lstX);
                        Assert.Equal(lstResps[r].Tasks.Select(t => t.Y), lstY);
                        // Both GetRespondent overloads must give the same weight, design matrices
                        // and responses for every respondent.
                        Assert.Equal(new object[] { dWeight, lstX, lstY }, new object[] { dWeight4, lstX4, lstY4 });
                    }
                }
            }
            finally
            {
                File.Delete(strFile);
            }
        }

        [Fact]
        public void RejectsBadHeaderAndUnsupportedVersion()
        {
            AttributeModel model = TestData.PartWorthModel(2);
            // Both files are written with no respondents. The second uses V5000 + 1, a value that
            // is not one of the writer's versions.
            string strBadHeader = BuildFileWriter.Write(BuildFileWriter.V5000, model, new BuildRespondent[0]);
            string strBadVersion = BuildFileWriter.Write(327681, model, new BuildRespondent[0]);
            try
            {
                byte[] abFile = File.ReadAllBytes(strBadHeader);
                // Byte 7 is the last character of the 8-byte header tag, so the tag no longer
                // matches while the rest of the file stays valid.
                abFile[7] = (byte)'X';
                File.WriteAllBytes(strBadHeader, abFile);
                Assert.Equal("The build file contains an invalid header.", Assert.Throws<Exception>(() => CBCBuildFileReader.Open(strBadHeader)).Message);
                Assert.Equal("The build file is an unsupported version.", Assert.Throws<Exception>(() => CBCBuildFileReader.Open(strBadVersion)).Message);
            }
            finally
            {
                File.Delete(strBadHeader);
                File.Delete(strBadVersion);
            }
        }

        [Fact]
        public void DeficiencyTestFindsVariablesThatCannotBeEstimated()
        {
            // 8 variables: rounding leaves a singular information matrix of this size a determinant far above 1e-10
            AttributeModel model = TestData.PartWorthModel(3, 3, 3, 3);
            // Four attributes with three levels each. The assertion at the end expects only the
            // unaltered data to pass.
            double[][] aadFour = { aadPartWorths[0], new[] { 0.5, 0, -0.5 }, new[] { -0.3, 0, 0.3 }, new[] { 0.2, 0.1, -0.3 } };
            List<BuildRespondent> lstSound = BuildFileWriter.Code(model, TestData.Simulate(5, 60, 8, 3, aadFour));
            // level 3 of attribute 1 is never shown
            aadFour[0] = new[] { 1.0, 0 };
            List<BuildRespondent> lstNeverShown = BuildFileWriter.Code(model, TestData.Simulate(5, 60, 8, 3, aadFour));
            // the third variable always 0, or always equal to the first
            List<BuildRespondent> lstZero = lstSound.Select(r => r.Clone()).ToList(), lstConfounded = lstSound.Select(r => r.Clone()).ToList();
            foreach (var pair in lstZero.SelectMany(r => r.Tasks).Zip(lstConfounded.SelectMany(r => r.Tasks), (z, c) => new { z, c }))
            {
                for (int i = 0; i < pair.z.X.GetLength(0); i++)
                {
                    // Setting column 2 to zero leaves that variable with no information. Copying
                    // column 0 into it makes it collinear with the first variable. Either change
                    // makes the information matrix singular.
                    pair.z.X[i, 2] = 0;
                    pair.c.X[i, 2] = pair.c.X[i, 0];
                }
            }
            string[] astrFiles = new[] { lstSound, lstNeverShown, lstZero, lstConfounded }.Select(l => BuildFileWriter.Write(BuildFileWriter.V5064, model, l)).ToArray();
            try
            {
                // DeficiencyTest.Run is given the variable count of 8. Only the sound data is
                // expected to be estimable.
                Assert.Equal(new[] { false, true, true, true }, astrFiles.Select(f => DeficiencyTest.Run(f, 8)));
            }
            finally
            {
                Array.ForEach(astrFiles, File.Delete);
            }
        }
    }
}
