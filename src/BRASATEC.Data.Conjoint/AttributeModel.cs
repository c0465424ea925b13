/*
 * Keeps attributes and their levels in lists, so each index is a position in the order added.
 * Interactions are kept as pairs with the lower attribute first, without duplicates and sorted, so
 * an interaction's index can shift when another pair is added before it. Parameter counts depend
 * on each attribute's coding: part-worth and piecewise attributes count per level, text attributes
 * count nothing, and every other coding counts one. The model total adds the product of the two
 * counts for each interaction and optionally one for none.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRASATEC.Data.Conjoint
{
    public interface IAttributeInfo
    {
        int AttributeCount { get; }
        void AddAttributeLevel(int iAttribute, string strLabel, double dValue);
    }

    /// <summary>
    /// The attributes of a study, their levels and the interactions between them. Indices are 0-based.
    /// </summary>
    public interface IAttributeModel : IAttributeInfo
    {
        int InteractionCount { get; }
        void AddAttribute(string strLabel, VariableDataType type, AttributeCodingMethod coding, AttributeRankOrder order, bool bAlternativeSpecific = false);
        AttributeCodingMethod GetAttributeCodingMethod(int iAttribute);
        string GetAttributeLabel(int iAttribute);
        int GetAttributeLevelCount(int iAttribute);
        string GetAttributeLevelLabel(int iAttribute, int iLevel);
        IEnumerable<string> GetAttributeLevelLabels(int iAttribute);
        double GetAttributeLevelValue(int iAttribute, int iLevel, bool bCentered);
        void AddInteraction(int iAttribute1, int iAttribute2);
        void RemoveInteraction(int iIndex);
        void GetInteraction(int iIndex, ref int iAttribute1, ref int iAttribute2);
        bool DoesInteractionExist(int iAttribute1, int iAttribute2);
        int GetCodedParameterCount(VariableCodingMethod coding, bool bExpanded, bool bIncludeNone);
        int GetCodedParameterCount(int iAttribute, VariableCodingMethod coding, bool bExpanded = false);
    }

    public class AttributeModel : IAttributeModel
    {
        private class Level
        {
            public string Label;
            public double Value;
        }

        private class Attribute
        {
            public string Label;
            public AttributeCodingMethod Coding;
            public List<Level> Levels = new List<Level>();
        }

        /// <summary>
        /// The position in this list is the attribute index used by every method; nothing is ever
        /// removed.
        /// </summary>
        private List<Attribute> lstAttributes = new List<Attribute>();

        // kept in attribute-pair order, the first attribute of each pair below the second
        private List<int[]> lstInteractions = new List<int[]>();

        public int AttributeCount
        {
            get { return lstAttributes.Count; }
        }

        public int InteractionCount
        {
            get { return lstInteractions.Count; }
        }

        public void AddAttribute(string strLabel, VariableDataType type, AttributeCodingMethod coding, AttributeRankOrder order, bool bAlternativeSpecific = false)
        {
            lstAttributes.Add(new Attribute() { Label = strLabel, Coding = coding });
        }

        public void AddAttributeLevel(int iAttribute, string strLabel, double dValue)
        {
            // A level's index is its position in the attribute's list; an index out of range
            // throws from the List indexer.
            lstAttributes[iAttribute].Levels.Add(new Level() { Label = strLabel, Value = dValue });
        }

        public AttributeCodingMethod GetAttributeCodingMethod(int iAttribute)
        {
            return lstAttributes[iAttribute].Coding;
        }

        public string GetAttributeLabel(int iAttribute)
        {
            return lstAttributes[iAttribute].Label;
        }

        public int GetAttributeLevelCount(int iAttribute)
        {
            return lstAttributes[iAttribute].Levels.Count;
        }

        public string GetAttributeLevelLabel(int iAttribute, int iLevel)
        {
            return lstAttributes[iAttribute].Levels[iLevel].Label;
        }

        public IEnumerable<string> GetAttributeLevelLabels(int iAttribute)
        {
            // ToArray returns a copy of the labels as they are at the time of the call.
            return lstAttributes[iAttribute].Levels.Select(l => l.Label).ToArray();
        }

        /// <summary>
        /// The level's value: centred on the mean of the attribute's level values (bCentered), or raw.
        /// </summary>
        public double GetAttributeLevelValue(int iAttribute, int iLevel, bool bCentered)
        {
            List<Level> levels = lstAttributes[iAttribute].Levels;
            double dValue = levels[iLevel].Value;
            // Example: for levels 10, 20 and 30, the mean is 20, so level 0 gives -10 centred and
            // 10 raw.
            return bCentered ? dValue - levels.Average(l => l.Value) : dValue;
        }

        public void AddInteraction(int iAttribute1, int iAttribute2)
        {
            // The pair is normalised, so (2,0) and (0,2) name the same interaction and are stored
            // once.
            int[] aiPair = new int[] { Math.Min(iAttribute1, iAttribute2), Math.Max(iAttribute1, iAttribute2) };
            if (DoesInteractionExist(aiPair[0], aiPair[1]))
            {
                return;
            }
            // Finds the first stored pair that sorts after the new one. For example, with (0,1)
            // and (1,2) stored, adding (0,2) finds index 1, giving (0,1), (0,2), (1,2).
            int iIndex = lstInteractions.FindIndex(p => p[0] > aiPair[0] || (p[0] == aiPair[0] && p[1] > aiPair[1]));
            // -1 means every stored pair sorts before the new one, so it is appended.
            lstInteractions.Insert(iIndex == -1 ? lstInteractions.Count : iIndex, aiPair);
        }

        public void RemoveInteraction(int iIndex)
        {
            // Removing keeps the rest in sorted order, but later indices move down by one.
            lstInteractions.RemoveAt(iIndex);
        }

        public void GetInteraction(int iIndex, ref int iAttribute1, ref int iAttribute2)
        {
            iAttribute1 = lstInteractions[iIndex][0];
            iAttribute2 = lstInteractions[iIndex][1];
        }

        public bool DoesInteractionExist(int iAttribute1, int iAttribute2)
        {
            int iFirst = Math.Min(iAttribute1, iAttribute2);
            int iSecond = Math.Max(iAttribute1, iAttribute2);
            // A linear search over the normalised pairs, so the order of the arguments does not
            // matter.
            return lstInteractions.Any(p => p[0] == iFirst && p[1] == iSecond);
        }

        /// <summary>
        /// The number of coded parameters of the whole model: attributes, interactions and the none option.
        /// </summary>
        public int GetCodedParameterCount(VariableCodingMethod coding, bool bExpanded, bool bIncludeNone)
        {
            // For the example model, Brand gives 2, Color 1 and Price 1 without expansion, so 4 in
            // total. A Brand×Color interaction adds 2×1 = 2, making 6, and the none option makes
            // 7.
            int iCount = 0;
            for (int i = 0; i < AttributeCount; i++)
            {
                iCount += GetCodedParameterCount(i, coding, bExpanded);
            }
            foreach (int[] aiPair in lstInteractions)
            {
                // An interaction has one parameter per combination of its attributes' coded
                // parameters, under the same coding and expansion.
                iCount += GetCodedParameterCount(aiPair[0], coding, bExpanded) * GetCodedParameterCount(aiPair[1], coding, bExpanded);
            }
            return bIncludeNone ? iCount + 1 : iCount;
        }

        /// <summary>
        /// The number of coded parameters of one attribute. Part-worth and piecewise attributes have one per level
        /// when expanded or fully dummy coded, and one fewer otherwise.
        /// </summary>
        public int GetCodedParameterCount(int iAttribute, VariableCodingMethod coding, bool bExpanded = false)
        {
            // The alias names share values, so PartWorth and Nominal land in the DummyCoded case,
            // and Numeric and its aliases fall to the default of one.
            switch (GetAttributeCodingMethod(iAttribute))
            {
                case AttributeCodingMethod.DummyCoded:
                case AttributeCodingMethod.NumericNominal:
                    int iLevels = GetAttributeLevelCount(iAttribute);
                    // Example: three levels give 3 when expanded or fully dummy coded, and 2
                    // otherwise, as with effects coding.
                    return bExpanded || coding == VariableCodingMethod.DummyFull ? iLevels : iLevels - 1;
                case AttributeCodingMethod.Text:
                    return 0;
                default:
                    return 1;
            }
        }
    }
}
