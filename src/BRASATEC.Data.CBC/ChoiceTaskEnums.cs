namespace BRASATEC.Data.CBC
{
    /// <summary>
    /// How a study presents the "none" alternative.
    /// </summary>
    public enum ChoiceTaskNoneOption
    {
        None = 0,
        NotPresent = None,
        NoneNotSet = None,
        NoneIsConcept = 1,
        ConceptMemberWithNone = NoneIsConcept,
        Included = NoneIsConcept,
        NoneWithDualResponse = 2,
        TwoResponse = NoneWithDualResponse,
        Excluded = NoneWithDualResponse
    }

    public enum ChoiceTaskResponseType
    {
        SingleChoice = 0,
        BestWorst = 1,
        BestAndWorst = BestWorst
    }

    /// <summary>
    /// The answer to the dual-response "would you choose it" question.
    /// </summary>
    public enum DualNoneResponse
    {
        WouldChoose = 0,
        IWouldChoose = WouldChoose,
        WouldNotChoose = 1,
        IChoseNone = WouldNotChoose,
        Missing = 2,
        IDidNotAnswerDualResponseNone = Missing
    }

    public enum ConstraintType
    {
        Level = 0,
        Normal = Level,
        ConstraintType_LevelLevel = Level,
        Linear = 1,
        Fixed = Linear,
        ConstraintType_LinearZero = Linear,
        TwoLinears = 2,
        Backwater = TwoLinears,
        ConstraintType_TwoLinears = TwoLinears
    }

    /// <summary>
    /// Constraint objects use LessThanEqual, GreaterThan and GreaterThanEqual; IConstraintInfo answers with
    /// ConstraintComparator_Greater and ConstraintComparator_Less (see ConstraintInfo).
    /// </summary>
    public enum ConstraintComparator
    {
        LessThanEqual,
        GreaterThan,
        GreaterThanEqual,
        ConstraintComparator_Greater,
        ConstraintComparator_Less
    }
}
