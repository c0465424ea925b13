/*
 * Reads a CBC build file through a read-only memory-mapped view. Open checks the fixed header, and
 * the public members then read the project definition, the raw engine bytes and per-respondent
 * data on demand from the sections the header points to. Each reader finds where its section ends
 * by taking the nearest later section offset. For version 328192, Open also loads a respondent
 * offset table and an ID list. For older versions, respondent records are found lazily by reading
 * each one to learn its length, and the positions are cached in a shared dictionary. The mapping
 * stays open until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using BRASATEC.Data;
using BRASATEC.Data.Conjoint;
using BRASATEC.Data.CBC;

namespace BRASATEC.Analysis.CBC
{
    /// <summary>
    /// Instances come only from Open, which maps the file and parses its header; the mapping is
    /// released by Dispose or the finalizer.
    /// </summary>
    public class CBCBuildFileReader : IDisposable
    {
        #region Private Fields

        private string strFile = String.Empty;

        /// <summary>
        /// Format version read at byte 8 of the header; only the four values accepted by
        /// ReadBuildFileHeader get past Open, and the members branch on &gt;= comparisons against
        /// it.
        /// </summary>
        private uint uiDataFileVersion = 0;

        /// <summary>
        /// Absolute file offsets of sections, read from the header. A zero engine offset means
        /// there is no engine section; a zero table or ID offset in a version 328192 file is
        /// rejected.
        /// </summary>
        private uint uiProjectDataOffset = 0;
        private uint uiRespondentDataOffset = 0;
        private uint uiEngineDataOffset = 0;
        /// <summary>
        /// Read only for version 328192 and up; left 0 otherwise.
        /// </summary>
        private uint uiRespOffsetOffset = 0;
        private uint uiRespIDOffset = 0;

        /// <summary>
        /// Cache of record position and byte length per respondent index. For version 328192 it is
        /// filled completely by MapRespondentOffsets; for older versions entries are added as
        /// records are first reached, with Length 0 until the record has been walked through.
        /// </summary>
        private Dictionary<int, RespondentOffsetInfo> dicOffsets = new Dictionary<int, RespondentOffsetInfo>();
        /// <summary>
        /// Respondent IDs in offset-table order, filled only for version 328192; empty otherwise,
        /// which makes GetRespondentID fall back to the integer at the start of each record.
        /// </summary>
        private List<string> lstIDs = new List<string>();

        /// <summary>
        /// File size in bytes at open time; bounds the last respondent record and the ID section.
        /// </summary>
        private ulong ulFileLength = 0;

        /// <summary>
        /// Read-only mapping of the whole file, shared by every view; null after Dispose.
        /// </summary>
        private MemoryMappedFile mmf = null;

        /// <summary>
        /// Position and size of one respondent record. Offset is absolute in the file; a Length of
        /// 0 means not yet measured, and a view created with size 0 runs to the end of the file, so
        /// such a record can still be read.
        /// </summary>
        private class RespondentOffsetInfo
        {
            public UInt64 Offset { get; set; }

            public UInt32 Length { get; set; }
        }

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// True unless a loaded ID fails to parse as an unsigned 32-bit integer; older versions
        /// never load IDs, so it stays true for them.
        /// </summary>
        public bool NumericRespondentIDs { get; private set; }

        public int NumRespondents
        {
            get
            {
                // From version 328192 the count is the number of offset-table entries.
                if (uiDataFileVersion >= 328192) // 5.0.64.0
                    return dicOffsets.Count;
                else
                {
                    // Older files keep the count in the respondent section header: an 8-byte
                    // RESPDATA tag, then two Int32 fields, of which the second, at byte 12, is
                    // read.
                    using (MemoryMappedViewAccessor mmva = mmf.CreateViewAccessor(uiRespondentDataOffset, 32, MemoryMappedFileAccess.Read))
                    {
                        byte[] header = new byte[8];
                        mmva.ReadArray(0, header, 0, 8);

                        if (0 != String.Compare(Encoding.ASCII.GetString(header), "RESPDATA"))
                            throw new Exception("The respondent data header was not found at the proper location.");

                        return mmva.ReadInt32(12);
                    }
                }
            }
        }

        /// <summary>
        /// This method returns the raw engine settings for extraction by the caller.  It is the responsibility of the 
        /// caller to deserialize and use the buffer as it sees fit.
        /// </summary>
        public byte[] EngineSettings
        {
            get
            {
                // No engine section, so there is nothing to return.
                if (uiEngineDataOffset == 0)
                    return null;

                // The engine bytes end at the respondent data offset, or earlier at the offset
                // table when it lies between the two; for example engine 1000, table 1400 and
                // respondent 2000 give 400 bytes.
                uint ulDataEnd = uiRespondentDataOffset;

                if (uiRespOffsetOffset < ulDataEnd && uiRespOffsetOffset > uiEngineDataOffset)
                    ulDataEnd = uiRespOffsetOffset;

                uint ulBufLength = ulDataEnd - uiEngineDataOffset;

                using (MemoryMappedViewAccessor va = mmf.CreateViewAccessor(uiEngineDataOffset, ulBufLength, MemoryMappedFileAccess.Read))
                {
                    byte[] buf = new byte[ulBufLength];
                    va.ReadArray(0, buf, 0, Convert.ToInt32(ulBufLength));
                    return buf;
                }
            }
        }

        #endregion Public Properties

        #region Constructors

        /// <summary>
        /// Private so that readers come only from Open, which sets up the mapping and header state
        /// before use.
        /// </summary>
        private CBCBuildFileReader()
        {
            // Starts true; MapRespondentIDs clears it when any ID is not numeric.
            NumericRespondentIDs = true;
        }

        /// <summary>
        /// Releases the mapping if the caller never called Dispose; a second Dispose does nothing
        /// because the first one nulls mmf.
        /// </summary>
        ~CBCBuildFileReader()
        {
            Dispose();
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Maps the whole file read-only under a name from UniqueIdentifier.Generate() and parses
        /// the header, which for version 328192 also loads the offset table and IDs.
        /// </summary>
        public static CBCBuildFileReader Open(string strFile)
        {
            // A missing file is reported before any mapping is created.
            if (!File.Exists(strFile))
                throw new FileNotFoundException("The following file does not exist: " + strFile);

            FileInfo fi = new FileInfo(strFile);

            CBCBuildFileReader bfr = new CBCBuildFileReader();

            bfr.strFile = strFile;
            bfr.ulFileLength = Convert.ToUInt64(fi.Length);
            bfr.mmf = MemoryMappedFile.CreateFromFile(strFile, FileMode.Open, UniqueIdentifier.Generate(), fi.Length, MemoryMappedFileAccess.Read);

            // If the header is rejected, the mapping is released before the exception reaches the
            // caller, so no half-built reader is returned.
            try
            {
                bfr.ReadBuildFileHeader();
            }
            catch
            {
                bfr.Dispose();
                throw;
            }

            return bfr;
        }

        /// <summary>
        /// Parses the PROJDATA section into the caller's model and filters and sets the three
        /// option values. Attributes and interactions are added to model without clearing it, while
        /// filters is cleared first. For an unrecognised none or coding code, the matching ref
        /// argument keeps the value it came in with.
        /// </summary>
        public void ReadProjectData(
            ref IAttributeModel model,
            ref List<RespondentFilter> filters,
            ref ChoiceTaskNoneOption enumNone,
            ref bool bEstimateNone,
            ref VariableCodingMethod varcoding)
        {
            // The section ends at the engine offset, unless there is no engine section or the
            // respondent data starts between the project and engine data; for example project 32,
            // respondent 500 and engine 900 give an end of 500.
            uint ulProjDataEnd = uiEngineDataOffset;

            if (ulProjDataEnd == 0 || (uiRespondentDataOffset < ulProjDataEnd && uiRespondentDataOffset > uiProjectDataOffset))
                ulProjDataEnd = uiRespondentDataOffset;

            // In newer files the offset table may sit right after the project data, so it can cut
            // the section shorter still.
            if (uiDataFileVersion >= 328192) // 5.0.64.0
            {
                if (uiRespOffsetOffset < ulProjDataEnd && uiRespOffsetOffset > uiProjectDataOffset)
                    ulProjDataEnd = uiRespOffsetOffset;
            }

            uint ulProjDataSize = ulProjDataEnd - uiProjectDataOffset;

            using (MemoryMappedViewAccessor va = mmf.CreateViewAccessor(uiProjectDataOffset, ulProjDataSize, MemoryMappedFileAccess.Read))
            {
                byte[] header = new byte[8];
                va.ReadArray(0, header, 0, 8);

                if (0 != String.Compare(Encoding.ASCII.GetString(header), "PROJDATA"))
                    throw new Exception("The project data header was not found at the project data offset.");

                int iOffset = 8;

                uint ulBufLength = va.ReadUInt32(iOffset);
                iOffset += 4;

                // Attributes...
                Int16 iNumAttribs = va.ReadInt16(iOffset);
                iOffset += 2;

                // Each attribute is an Int32 name length, the UTF-8 name, a UInt16 rank code, a
                // UInt16 coding code and an Int16 level count, followed by its levels.
                for (int ii = 0; ii < iNumAttribs; ii++)
                {
                    int iAttNameLength = va.ReadInt32(iOffset);
                    iOffset += 4;

                    // Rejects a negative length, or one longer than the bytes left in the view,
                    // before the array is allocated.
                    CheckLength(va, iOffset, iAttNameLength, 1);
                    byte[] buf = new byte[iAttNameLength];
                    va.ReadArray(iOffset, buf, 0, iAttNameLength);
                    iOffset += iAttNameLength;

                    String strAttName = Encoding.UTF8.GetString(buf);


                    UInt16 uiRank = va.ReadUInt16(iOffset);
                    iOffset += 2;

                    // Rank codes run from 0 to 2; any other value keeps None.
                    AttributeRankOrder attRankOrder = AttributeRankOrder.None;
                    switch (uiRank)
                    {
                        case 0:
                            attRankOrder = AttributeRankOrder.None;
                            break;

                        case 1:
                            attRankOrder = AttributeRankOrder.Ascending;
                            break;

                        case 2:
                            attRankOrder = AttributeRankOrder.Descending;
                            break;
                    }


                    uint uiAttCoding = va.ReadUInt16(iOffset);
                    iOffset += 2;

                    // Each coding code sets both the coding method and the variable data type; an
                    // unknown code keeps dummy coding with the attribute type.
                    AttributeCodingMethod attCodingMethod = AttributeCodingMethod.DummyCoded;
                    VariableDataType varDataType = VariableDataType.Attribute;
                    switch (uiAttCoding)
                    {
                        case 0:
                            attCodingMethod = AttributeCodingMethod.DummyCoded;
                            varDataType = VariableDataType.Attribute;
                            break;

                        case 1:
                            attCodingMethod = AttributeCodingMethod.EffectsCoded;
                            varDataType = VariableDataType.Numeric;
                            break;

                        case 2:
                            attCodingMethod = AttributeCodingMethod.Numeric;
                            varDataType = VariableDataType.Numeric_Nominal;
                            break;

                        case 3:
                            attCodingMethod = AttributeCodingMethod.Text;
                            varDataType = VariableDataType.Attribute;
                            break;

                        case 4:
                            attCodingMethod = AttributeCodingMethod.Custom;
                            varDataType = VariableDataType.Numeric;
                            break;

                        case 5:
                            attCodingMethod = AttributeCodingMethod.NumericNominal;
                            varDataType = VariableDataType.Numeric;
                            break;
                    }

                    model.AddAttribute(strAttName, varDataType, attCodingMethod, attRankOrder, false);

                    Int16 iNumLevels = va.ReadInt16(iOffset);
                    iOffset += 2;

                    // Each level is an Int32 name length, the UTF-8 name and a double value. The
                    // level is attached by loop position ii, so the attribute just added must sit
                    // at index ii in the model.
                    for (int jj = 0; jj < iNumLevels; jj++)
                    {
                        iAttNameLength = va.ReadInt32(iOffset);
                        iOffset += 4;

                        CheckLength(va, iOffset, iAttNameLength, 1);
                        buf = new byte[iAttNameLength];
                        va.ReadArray(iOffset, buf, 0, iAttNameLength);
                        iOffset += iAttNameLength;

                        String strLevelName = Encoding.UTF8.GetString(buf);

                        double dLevelValue = va.ReadDouble(iOffset);
                        iOffset += 8;

                        ((IAttributeInfo)model).AddAttributeLevel(ii, strLevelName, dLevelValue);
                    }
                }

                // Interactions...
                int iNumInteractions = va.ReadInt16(iOffset);
                iOffset += 2;

                // Each interaction is a pair of Int16 attribute indexes, passed to the model as
                // read.
                for (int ii = 0; ii < iNumInteractions; ii++)
                {
                    int iAttXIndex = va.ReadInt16(iOffset);
                    iOffset += 2;

                    int iAttYIndex = va.ReadInt16(iOffset);
                    iOffset += 2;

                    model.AddInteraction(iAttXIndex, iAttYIndex);
                }


                // Filters...
                int iNumFilters = va.ReadInt16(iOffset);
                iOffset += 2;

                // Filters are replaced rather than appended, unlike the model's attributes.
                filters.Clear();

                // Each filter is an Int16 variable index, a UInt16 comparator code and a double
                // value; an unknown comparator code becomes EqualTo.
                for (int ii = 0; ii < iNumFilters; ii++)
                {
                    int iVarIndex = va.ReadInt16(iOffset);
                    iOffset += 2;

                    UInt16 uiComparator = va.ReadUInt16(iOffset);
                    iOffset += 2;

                    RespondentFilterComparator cmp = RespondentFilterComparator.EqualTo;
                    switch (uiComparator)
                    {
                        case 0:
                            cmp = RespondentFilterComparator.EqualTo;
                            break;

                        case 1:
                            cmp = RespondentFilterComparator.LessThan;
                            break;

                        case 2:
                            cmp = RespondentFilterComparator.LessThanOrEqualTo;
                            break;

                        case 3:
                            cmp = RespondentFilterComparator.GreaterThan;
                            break;

                        case 4:
                            cmp = RespondentFilterComparator.GreaterThanOrEqualTo;
                            break;

                        case 5:
                            cmp = RespondentFilterComparator.NotTo;
                            break;
                    }

                    double dFilterValue = va.ReadDouble(iOffset);
                    iOffset += 8;

                    filters.Add(new RespondentFilter(iVarIndex, cmp, dFilterValue));
                }


                // None options...
                UInt16 uiNone = va.ReadUInt16(iOffset);
                iOffset += 2;
                // Codes other than 0 to 2 leave enumNone as the caller passed it.
                switch (uiNone)
                {
                    case 0:
                        enumNone = ChoiceTaskNoneOption.None;
                        break;

                    case 1:
                        enumNone = ChoiceTaskNoneOption.Included;
                        break;

                    case 2:
                        enumNone = ChoiceTaskNoneOption.Excluded;
                        break;

                    default:
                        break;
                }

                Byte estNone = va.ReadByte(iOffset); // 0 or 1
                iOffset++;
                bEstimateNone = estNone == 0 ? false : true;

                UInt16 uiCoding = va.ReadUInt16(iOffset); // 0 = Dummy, 1 = EffectsCodingOld, 2 = EffectsCoding
                iOffset += 2;
                // Code 1 maps to OrthogonalArray; codes above 2 leave varcoding unchanged.
                switch (uiCoding)
                {
                    case 0:
                        varcoding = VariableCodingMethod.Dummy;
                        break;

                    case 1:
                        varcoding = VariableCodingMethod.OrthogonalArray;
                        break;

                    case 2:
                        varcoding = VariableCodingMethod.Effects;
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Reads one respondent record: the weight, the respondent attributes into adZ, and for
        /// each task set an X matrix of tasks by alternatives and a Y vector with one value per
        /// task. X and Y are cleared and refilled. adZ is null when the version has no such values
        /// or the count is 0.
        /// </summary>
        public void GetRespondent(int idx,
                                  ref double dRespWeight,
                                  ref double[] adZ,
                                  ref List<Double[,]> X,
                                  ref List<Double[]> Y)
        {
            // Without a cached entry the record is found by chaining: each record starts where the
            // previous one ends, so MeasureRespondents first walks any earlier records whose
            // lengths are unknown.
            if (!dicOffsets.ContainsKey(idx))
            {
                RespondentOffsetInfo roi = new RespondentOffsetInfo();

                if (idx == 0) // First respondent follows the respondent data header (8) and two 4-byte fields.
                    roi.Offset = uiRespondentDataOffset + 8 + 4 + 4;
                else
                {
                    MeasureRespondents(idx - 1);
                    roi.Offset = dicOffsets[idx - 1].Offset + dicOffsets[idx - 1].Length;
                }

                // Length 0 makes the view below reach to the end of the file, since the record
                // size is not known until the record has been parsed.
                roi.Length = 0;

                dicOffsets[idx] = roi;
            }

            using (MemoryMappedViewAccessor va = mmf.CreateViewAccessor(Convert.ToInt64(dicOffsets[idx].Offset), Convert.ToInt64(dicOffsets[idx].Length), MemoryMappedFileAccess.Read))
            {
                int iOffset = 0;
                Int32 iRespId = va.ReadInt32(0);
                iOffset += 4;

                // Files before 262656 carry no respondent weight, so every respondent counts as
                // 1.0.
                if (uiDataFileVersion >= 262656) // 4.7.6.0
                {
                    dRespWeight = va.ReadDouble(iOffset);
                    iOffset += 8;
                }
                else
                    dRespWeight = 1.0;

                if (uiDataFileVersion >= 327680) // 5.0.0.0
                {
                    // Respondent Attributes...
                    Int32 iNumZs = va.ReadInt32(iOffset);
                    iOffset += 4;

                    if (iNumZs > 0)
                    {
                        // Position 16 is the ID (4), the weight (8) and the count (4); it matches
                        // iOffset because every version that has these values also has the weight.
                        CheckLength(va, 16, iNumZs, 8);
                        adZ = new double[iNumZs];
                        va.ReadArray<double>(16, adZ, 0, iNumZs);

                        iOffset += iNumZs * 8;
                    }
                    else
                        adZ = null;
                }
                else
                    adZ = null;


                // Task sets...
                Int32 iNumTaskSets = va.ReadInt32(iOffset);
                iOffset += 4;

                // Each task set holds at least its two Int32 counts, 8 bytes, so a count larger
                // than the remaining bytes divided by 8 is rejected before looping.
                CheckLength(va, iOffset, iNumTaskSets, 8);

                X.Clear();
                Y.Clear();

                for (int ii = 0; ii < iNumTaskSets; ii++)
                {
                    Int32 iNumTasks = va.ReadInt32(iOffset);
                    iOffset += 4;

                    Int32 iNumAlternatives = va.ReadInt32(iOffset);
                    iOffset += 4;

                    // Checks the Y values as at least 4 bytes each and the X cells as 8 bytes
                    // each; the product is taken in long so that, say, 50000 tasks by 50000
                    // alternatives does not overflow Int32.
                    CheckLength(va, iOffset, iNumTasks, 4);
                    CheckLength(va, iOffset, (long)iNumTasks * iNumAlternatives, 8);
                    if (iNumAlternatives < 0)
                        throw new Exception("The build file contains an invalid length.");

                    X.Add(new Double[iNumTasks, iNumAlternatives]);
                    Y.Add(new Double[iNumTasks]);

                    for (int jj = 0; jj < iNumTasks; jj++)
                    {
                        for (int kk = 0; kk < iNumAlternatives; kk++)
                        {
                            X[ii][jj, kk] = va.ReadDouble(iOffset);
                            iOffset += 8;
                        }

                        // Version 327680 and later store each task's choice as a double; older
                        // files store an Int32.
                        if (uiDataFileVersion >= 327680) // 5.0.0.0
                        {
                            Y[ii][jj] = va.ReadDouble(iOffset);
                            iOffset += 8;
                        }
                        else
                        {
                            Y[ii][jj] = va.ReadInt32(iOffset);
                            iOffset += 4;
                        }
                    }

                    // Older files end each task set with 8 more bytes, which this overload skips;
                    // the overload with adTaskWeights reads them.
                    if (uiDataFileVersion < 327680) // 5.0.0.0 segment weight replaced by TS weight
                        iOffset += 8;
                }

                // Only an unmeasured record gets its length set, as the bytes consumed; this is
                // what lets the next record's offset be derived.
                if (dicOffsets[idx].Length == 0)
                    dicOffsets[idx].Length = Convert.ToUInt32(iOffset);
            }
        }

        /// <summary>
        /// Same record walk as the overload with adZ, but the respondent attributes are skipped,
        /// not returned; MeasureRespondents uses this overload to measure records.
        /// </summary>
        public void GetRespondent(int idx,
                                  ref double dRespWeight,
                                  ref List<Double[,]> X,
                                  ref List<Double[]> Y)
        {
            if (!dicOffsets.ContainsKey(idx))
            {
                RespondentOffsetInfo roi = new RespondentOffsetInfo();

                if (idx == 0) // First respondent follows the respondent data header (8) and two 4-byte fields.
                    roi.Offset = uiRespondentDataOffset + 8 + 4 + 4;
                else
                {
                    MeasureRespondents(idx - 1);
                    roi.Offset = dicOffsets[idx - 1].Offset + dicOffsets[idx - 1].Length;
                }

                roi.Length = 0;

                dicOffsets[idx] = roi;
            }

            using (MemoryMappedViewAccessor va = mmf.CreateViewAccessor(Convert.ToInt64(dicOffsets[idx].Offset), Convert.ToInt64(dicOffsets[idx].Length), MemoryMappedFileAccess.Read))
            {
                int iOffset = 0;
                Int32 iRespId = va.ReadInt32(0);
                iOffset += 4;

                if (uiDataFileVersion >= 262656) // 4.7.6.0
                {
                    dRespWeight = va.ReadDouble(iOffset);
                    iOffset += 8;
                }
                else
                    dRespWeight = 1.0;

                if (uiDataFileVersion >= 327680) // 5.0.0.0
                {
                    // Respondent Attributes...
                    Int32 iNumZs = va.ReadInt32(iOffset);
                    // Checks that the values fit after the count before skipping count times 8
                    // bytes.
                    CheckLength(va, iOffset + 4, iNumZs, 8);
                    iOffset += 4 + (iNumZs * 8);
                }

                Int32 iNumTaskSets = va.ReadInt32(iOffset);
                iOffset += 4;

                CheckLength(va, iOffset, iNumTaskSets, 8);

                X.Clear();
                Y.Clear();

                for (int ii = 0; ii < iNumTaskSets; ii++)
                {
                    Int32 iNumTasks = va.ReadInt32(iOffset);
                    iOffset += 4;

                    Int32 iNumAlternatives = va.ReadInt32(iOffset);
                    iOffset += 4;

                    CheckLength(va, iOffset, iNumTasks, 4);
                    CheckLength(va, iOffset, (long)iNumTasks * iNumAlternatives, 8);
                    if (iNumAlternatives < 0)
                        throw new Exception("The build file contains an invalid length.");

                    X.Add(new Double[iNumTasks, iNumAlternatives]);
                    Y.Add(new Double[iNumTasks]);

                    for (int jj = 0; jj < iNumTasks; jj++)
                    {
                        for (int kk = 0; kk < iNumAlternatives; kk++)
                        {
                            X[ii][jj, kk] = va.ReadDouble(iOffset);
                            iOffset += 8;
                        }

                        if (uiDataFileVersion >= 327680) // 5.0.0.0
                        {
                            Y[ii][jj] = va.ReadDouble(iOffset);
                            iOffset += 8;
                        }
                        else
                        {
                            Y[ii][jj] = va.ReadInt32(iOffset);
                            iOffset += 4;
                        }
                    }

                    if (uiDataFileVersion < 327680) // 5.0.0.0 segment weight replaced by TS weight
                        iOffset += 8;
                }

                if (dicOffsets[idx].Length == 0)
                    dicOffsets[idx].Length = Convert.ToUInt32(iOffset);
            }
        }

        /// <summary>
        /// Same record walk, plus one weight per task set in adTaskWeights, which is replaced by a
        /// new array sized to the task set count.
        /// </summary>
        public void GetRespondent(int idx,
                                  ref double dRespWeight,
                                  ref List<Double[,]> X,
                                  ref List<Double[]> Y,
                                  ref double[] adTaskWeights)
        {
            if (!dicOffsets.ContainsKey(idx))
            {
                RespondentOffsetInfo roi = new RespondentOffsetInfo();

                if (idx == 0) // First respondent follows the respondent data header (8) and two 4-byte fields.
                    roi.Offset = uiRespondentDataOffset + 8 + 4 + 4;
                else
                {
                    MeasureRespondents(idx - 1);
                    roi.Offset = dicOffsets[idx - 1].Offset + dicOffsets[idx - 1].Length;
                }

                roi.Length = 0;

                dicOffsets[idx] = roi;
            }

            using (MemoryMappedViewAccessor va = mmf.CreateViewAccessor(Convert.ToInt64(dicOffsets[idx].Offset), Convert.ToInt64(dicOffsets[idx].Length), MemoryMappedFileAccess.Read))
            {
                int iOffset = 0;
                Int32 iRespId = va.ReadInt32(0);
                iOffset += 4;

                if (uiDataFileVersion >= 262656) // 4.7.6.0
                {
                    dRespWeight = va.ReadDouble(iOffset);
                    iOffset += 8;
                }
                else
                    dRespWeight = 1.0;

                if (uiDataFileVersion >= 327680) // 5.0.0.0
                {
                    // Respondent Attributes...
                    Int32 iNumZs = va.ReadInt32(iOffset);
                    CheckLength(va, iOffset + 4, iNumZs, 8);
                    iOffset += 4 + (iNumZs * 8);
                }

                Int32 iNumTaskSets = va.ReadInt32(iOffset);
                iOffset += 4;

                CheckLength(va, iOffset, iNumTaskSets, 8);

                X.Clear();
                Y.Clear();
                adTaskWeights = new Double[iNumTaskSets];

                for (int ii = 0; ii < iNumTaskSets; ii++)
                {
                    Int32 iNumTasks = va.ReadInt32(iOffset);
                    iOffset += 4;

                    Int32 iNumAlternatives = va.ReadInt32(iOffset);
                    iOffset += 4;

                    CheckLength(va, iOffset, iNumTasks, 4);
                    CheckLength(va, iOffset, (long)iNumTasks * iNumAlternatives, 8);
                    if (iNumAlternatives < 0)
                        throw new Exception("The build file contains an invalid length.");

                    X.Add(new Double[iNumTasks, iNumAlternatives]);
                    Y.Add(new Double[iNumTasks]);

                    for (int jj = 0; jj < iNumTasks; jj++)
                    {
                        for (int kk = 0; kk < iNumAlternatives; kk++)
                        {
                            X[ii][jj, kk] = va.ReadDouble(iOffset);
                            iOffset += 8;
                        }

                        if (uiDataFileVersion >= 327680) // 5.0.0.0
                        {
                            Y[ii][jj] = va.ReadDouble(iOffset);
                            iOffset += 8;
                        }
                        else
                        {
                            Y[ii][jj] = va.ReadInt32(iOffset);
                            iOffset += 4;
                        }
                    }

                    // Older files keep a weight after each task set; newer ones have none, so each
                    // set gets 1.0.
                    if (uiDataFileVersion < 327680) // 5.0.0.0 segment weight replaced by TS weight
                    {
                        adTaskWeights[ii] = va.ReadDouble(iOffset);
                        iOffset += 8;
                    }
                    else
                        adTaskWeights[ii] = 1.0;
                }

                if (dicOffsets[idx].Length == 0)
                    dicOffsets[idx].Length = Convert.ToUInt32(iOffset);
            }
        }

        /// <summary>
        /// Returns the stored ID string when one exists for idx; otherwise returns the Int32 at the
        /// start of the respondent record, as decimal text.
        /// </summary>
        public string GetRespondentID(int idx)
        {
            if (lstIDs.Count > 0)
            {
                if (idx < lstIDs.Count)
                    return lstIDs[idx];
            }

            // Finds the record as GetRespondent does, but reads only its first 4 bytes, so a new
            // entry keeps Length 0; MeasureRespondents treats such entries as still unmeasured.
            if (!dicOffsets.ContainsKey(idx))
            {
                RespondentOffsetInfo roi = new RespondentOffsetInfo();

                if (idx == 0) // First respondent follows the respondent data header (8) and two 4-byte fields.
                    roi.Offset = uiRespondentDataOffset + 8 + 4 + 4;
                else
                {
                    MeasureRespondents(idx - 1);
                    roi.Offset = dicOffsets[idx - 1].Offset + dicOffsets[idx - 1].Length;
                }

                roi.Length = 0;

                dicOffsets[idx] = roi;
            }

            using (MemoryMappedViewAccessor va = mmf.CreateViewAccessor(Convert.ToInt64(dicOffsets[idx].Offset), Convert.ToInt64(dicOffsets[idx].Length), MemoryMappedFileAccess.Read))
            {
                int iRespId = va.ReadInt32(0);
                return iRespId.ToString();
            }
        }
        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Checks the 8-byte CBCBUILD tag and the version, then reads the section offsets at bytes
        /// 12, 16 and 20, and for version 328192 also at 24 and 28.
        /// </summary>
        private void ReadBuildFileHeader()
        {
            using (MemoryMappedViewAccessor mmva = mmf.CreateViewAccessor(0, 32, MemoryMappedFileAccess.Read))
            {
                byte[] header = new byte[8];
                mmva.ReadArray(0, header, 0, 8);

                if (0 != String.Compare(Encoding.ASCII.GetString(header), "CBCBUILD"))
                    throw new Exception("The build file contains an invalid header.");

                uiDataFileVersion = mmva.ReadUInt32(8);

                // Only these four versions are accepted, so the >= checks elsewhere only ever see
                // one of them.
                switch (uiDataFileVersion)
                {
                    case 262144: // 4.7.4.0
                    case 262656: // 4.7.6.0
                    case 327680: // 5.0.0.0
                    case 328192: // 5.0.64.0
                        break;

                    default:
                        throw new Exception("The build file is an unsupported version.");
                }

                uiProjectDataOffset = mmva.ReadUInt32(12);
                uiRespondentDataOffset = mmva.ReadUInt32(16);
                uiEngineDataOffset = mmva.ReadUInt32(20);

                // This one was added version "5.0.64.0".
                if (uiDataFileVersion >= 328192)
                {
                    uiRespOffsetOffset = mmva.ReadUInt32(24);
                    uiRespIDOffset = mmva.ReadUInt32(28);

                    // Order matters: MapRespondentIDs reads one ID per entry that
                    // MapRespondentOffsets put in dicOffsets.
                    MapRespondentOffsets();
                    MapRespondentIDs();
                }
            }
        }

        /// <summary>
        /// Loads the respondent offset table: a RESPOFST tag followed by one UInt32 absolute record
        /// offset per respondent.
        /// </summary>
        private void MapRespondentOffsets()
        {
            if (uiRespOffsetOffset == 0)
                throw new Exception("There is no respondent offset section.");

            // The table ends at the ID section, or at any other section that begins between the
            // table and the ID section.
            uint ulNumBytes = uiRespIDOffset;

            if (uiEngineDataOffset > uiRespOffsetOffset && uiEngineDataOffset < ulNumBytes)
                ulNumBytes = uiEngineDataOffset;

            if (uiRespondentDataOffset > uiRespOffsetOffset && uiRespondentDataOffset < ulNumBytes)
                ulNumBytes = uiRespondentDataOffset;

            if (uiProjectDataOffset > uiRespOffsetOffset && uiProjectDataOffset < ulNumBytes)
                ulNumBytes = uiProjectDataOffset;

            ulNumBytes -= uiRespOffsetOffset;

            using (MemoryMappedViewAccessor mmva = mmf.CreateViewAccessor(uiRespOffsetOffset, ulNumBytes, MemoryMappedFileAccess.Read))
            {
                byte[] header = new byte[8];
                mmva.ReadArray(0, header, 0, 8);

                if (0 != String.Compare(Encoding.ASCII.GetString(header), "RESPOFST"))
                    throw new Exception("The respondent offset header was not found at the proper location.");

                dicOffsets.Clear();

                uint ulCurrPos = 8;
                // Every entry after the 8-byte tag is 4 bytes; for example a 20-byte section
                // yields 3 offsets.
                int cnt = Convert.ToInt32(ulNumBytes - 8) / 4;

                for (int ii = 0; ii < cnt; ii++)
                {
                    dicOffsets[ii] = new RespondentOffsetInfo() { Offset = mmva.ReadUInt32(ulCurrPos) };
                    ulCurrPos += 4;
                }

                // Each length is the gap to the next offset, and the last one runs to the end of
                // the file; for example offsets 100, 160 and 250 in a 400-byte file give lengths
                // 60, 90 and 150.
                for (int ii = 0; ii < (cnt - 1); ii++)
                    dicOffsets[ii].Length = Convert.ToUInt32(dicOffsets[ii + 1].Offset - dicOffsets[ii].Offset);

                dicOffsets[(cnt - 1)].Length = Convert.ToUInt32(ulFileLength - dicOffsets[(cnt - 1)].Offset);
            }
        }

        /// <summary>
        /// Loads the respondent ID section: a RESPDTID tag followed, for each offset-table entry,
        /// by a UInt32 byte length and that many UTF-8 bytes.
        /// </summary>
        private void MapRespondentIDs()
        {
            if (uiRespIDOffset == 0)
                throw new Exception("There is no respondent id section.");

            // The section ends at the end of the file or at the nearest section offset that lies
            // after it.
            ulong ulNumBytes = ulFileLength;

            if (uiEngineDataOffset > uiRespIDOffset && uiEngineDataOffset < ulNumBytes)
                ulNumBytes = uiEngineDataOffset;

            if (uiRespondentDataOffset > uiRespIDOffset && uiRespondentDataOffset < ulNumBytes)
                ulNumBytes = uiRespondentDataOffset;

            if (uiProjectDataOffset > uiRespIDOffset && uiProjectDataOffset < ulNumBytes)
                ulNumBytes = uiProjectDataOffset;

            if (uiRespOffsetOffset > uiRespIDOffset && uiRespOffsetOffset < ulNumBytes)
                ulNumBytes = uiRespOffsetOffset;

            uint ulBytesToRead = Convert.ToUInt32(ulNumBytes - uiRespIDOffset);

            using (MemoryMappedViewAccessor mmva = mmf.CreateViewAccessor(uiRespIDOffset, ulBytesToRead, MemoryMappedFileAccess.Read))
            {
                byte[] header = new byte[8];
                mmva.ReadArray(0, header, 0, 8);

                if (0 != String.Compare(Encoding.ASCII.GetString(header), "RESPDTID"))
                    throw new Exception("The respondent offset header was not found at the proper location.");

                lstIDs.Clear();

                uint ulCurrPos = 8;
                int cnt = dicOffsets.Count;

                for (int ii = 0; ii < cnt; ii++)
                {
                    uint ulIdLen = mmva.ReadUInt32(ulCurrPos);
                    ulCurrPos += 4;

                    // The ID length is checked against the bytes left in the view before the
                    // buffer is made.
                    CheckLength(mmva, ulCurrPos, ulIdLen, 1);
                    byte[] buf = new byte[ulIdLen];
                    mmva.ReadArray(ulCurrPos, buf, 0, Convert.ToInt32(ulIdLen));
                    ulCurrPos += ulIdLen;

                    lstIDs.Add(Encoding.UTF8.GetString(buf));

                    uint uiTestID = 0;
                    // One ID that is not a UInt32, such as one containing letters, is enough to
                    // set NumericRespondentIDs false for the whole file.
                    if (!UInt32.TryParse(lstIDs[ii], out uiTestID))
                        NumericRespondentIDs = false;
                }
            }
        }

        /// <summary>
        /// The older versions store no respondent offsets: a record starts where the one before it ends, and its length is
        /// known once it is read. Reads every record up to idx whose length is not known yet.
        /// </summary>
        private void MeasureRespondents(int idx)
        {
            // Steps back from idx to the nearest record whose length is already known. For
            // example, with records 0 to 2 measured and idx 5, iFirst ends at 2 and records 3, 4
            // and 5 are read. If none is known, iFirst ends at -1 and reading starts at record 0.
            int iFirst = idx;
            while (iFirst >= 0 && (!dicOffsets.ContainsKey(iFirst) || dicOffsets[iFirst].Length == 0))
                iFirst--;

            double dRespWeight = 0;
            List<Double[,]> X = new List<Double[,]>();
            List<Double[]> Y = new List<Double[]>();
            // Each call records its record's length, so the next iteration can chain from it; the
            // weights, X and Y read here are discarded.
            for (int ii = iFirst + 1; ii <= idx; ii++)
                GetRespondent(ii, ref dRespWeight, ref X, ref Y);
        }

        /// <summary>
        /// Throws when a count of items of iItemSize bytes, starting at lPosition, would not fit in
        /// the view. Dividing the remaining bytes avoids overflow: with capacity 100, position 20
        /// and 8-byte items, at most 10 items fit, so a count of 11 throws.
        /// </summary>
        private static void CheckLength(MemoryMappedViewAccessor va, long lPosition, long lCount, int iItemSize)
        {
            if (lCount < 0 || lPosition < 0 || lPosition > va.Capacity || lCount > (va.Capacity - lPosition) / iItemSize)
                throw new Exception("The build file contains an invalid length.");
        }

        #endregion Private Methods

        #region IDisposable Members

        /// <summary>
        /// Releases the mapping and nulls it, so a second call, such as one from the finalizer,
        /// does nothing; reads after this fail because mmf is null.
        /// </summary>
        public void Dispose()
        {
            if (mmf != null)
            {
                mmf.Dispose();
                mmf = null;
            }
        }

        #endregion IDisposable Members
    }
}
