using System.Collections.Generic;

namespace BRASATEC.Data.CBC
{
    /// <summary>
    /// A utility constraint. Attributes and levels are 1-based.
    /// </summary>
    public abstract class Constraint
    {
        public ConstraintType Type { get; private set; }
        public ConstraintComparator Comparator { get; private set; }

        protected Constraint(ConstraintType type, ConstraintComparator cmp)
        {
            Type = type;
            Comparator = cmp;
        }
    }

    /// <summary>
    /// Level1 of the attribute is preferred at least as much as Level2.
    /// </summary>
    public class LevelConstraint : Constraint
    {
        public int Attribute { get; private set; }
        public int Level1 { get; private set; }
        public int Level2 { get; private set; }

        public LevelConstraint(int iAttribute, int iLevel1, int iLevel2)
            : base(ConstraintType.Level, ConstraintComparator.GreaterThanEqual)
        {
            Attribute = iAttribute;
            Level1 = iLevel1;
            Level2 = iLevel2;
        }
    }

    /// <summary>
    /// The utility of a linear attribute is kept at or above zero (LessThanEqual) or at or below zero (GreaterThan).
    /// </summary>
    public class LinearZeroConstraint : Constraint
    {
        public int Attribute { get; private set; }

        public LinearZeroConstraint(int iAttribute, ConstraintComparator cmp)
            : base(ConstraintType.Linear, cmp)
        {
            Attribute = iAttribute;
        }
    }

    /// <summary>
    /// The utility of Attribute1 is kept at or above (GreaterThanEqual) or at or below (LessThanEqual) that of Attribute2.
    /// </summary>
    public class TwoLinearsConstraint : Constraint
    {
        public int Attribute1 { get; private set; }
        public int Attribute2 { get; private set; }

        public TwoLinearsConstraint(int iAttribute1, ConstraintComparator cmp, int iAttribute2)
            : base(ConstraintType.TwoLinears, cmp)
        {
            Attribute1 = iAttribute1;
            Attribute2 = iAttribute2;
        }
    }

    /// <summary>
    /// A set of constraints, with 0-based attributes and levels.
    /// </summary>
    public interface IConstraintInfo
    {
        int ConstraintCount { get; }
        ConstraintType GetConstraintType(int i);
        void GetLevelConstraint(int i, ref int iAttribute, ref int iLevel1, ref int iLevel2);
        void GetLinearZeroConstraint(int i, ref int iAttribute, ref ConstraintComparator cmp);
        void GetTwoLinearsConstraint(int i, ref int iAttribute1, ref ConstraintComparator cmp, ref int iAttribute2);
    }

    /// <summary>
    /// A list of constraint objects that answers IConstraintInfo: 0-based, with ConstraintComparator_Greater for
    /// "attribute > 0" and "attribute 1 > attribute 2", and ConstraintComparator_Less for the opposite.
    /// </summary>
    public class ConstraintInfo : List<Constraint>, IConstraintInfo
    {
        public ConstraintInfo() { }

        public ConstraintInfo(IEnumerable<Constraint> constraints) : base(constraints) { }

        public int ConstraintCount
        {
            get { return Count; }
        }

        public ConstraintType GetConstraintType(int i)
        {
            return this[i].Type;
        }

        public void GetLevelConstraint(int i, ref int iAttribute, ref int iLevel1, ref int iLevel2)
        {
            LevelConstraint con = (LevelConstraint)this[i];
            iAttribute = con.Attribute - 1;
            iLevel1 = con.Level1 - 1;
            iLevel2 = con.Level2 - 1;
        }

        public void GetLinearZeroConstraint(int i, ref int iAttribute, ref ConstraintComparator cmp)
        {
            LinearZeroConstraint con = (LinearZeroConstraint)this[i];
            iAttribute = con.Attribute - 1;
            cmp = con.Comparator == ConstraintComparator.LessThanEqual ? ConstraintComparator.ConstraintComparator_Greater : ConstraintComparator.ConstraintComparator_Less;
        }

        public void GetTwoLinearsConstraint(int i, ref int iAttribute1, ref ConstraintComparator cmp, ref int iAttribute2)
        {
            TwoLinearsConstraint con = (TwoLinearsConstraint)this[i];
            iAttribute1 = con.Attribute1 - 1;
            iAttribute2 = con.Attribute2 - 1;
            cmp = con.Comparator == ConstraintComparator.GreaterThanEqual ? ConstraintComparator.ConstraintComparator_Greater : ConstraintComparator.ConstraintComparator_Less;
        }
    }
}
