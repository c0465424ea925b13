namespace BRASATEC.Data.Conjoint
{
    /// <summary>
    /// How an attribute enters the utility model. The files of several versions call the same coding by
    /// different names; those names are one value. The values follow the build file's codes 0-5.
    /// </summary>
    public enum AttributeCodingMethod
    {
        // part-worth: one utility per level
        DummyCoded = 0,
        PartWorth = DummyCoded,
        Nominal = DummyCoded,
        Piecewise = DummyCoded,
        Categorical = DummyCoded,
        CategoricalCoded = DummyCoded,
        NonCodedCategorical = DummyCoded,

        // log-linear: one utility, times the log of the level value
        EffectsCoded = 1,
        NumericLog = EffectsCoded,
        NumericLinearNonStandard = EffectsCoded,
        LinearBWProducts = EffectsCoded,
        ConditionallyPiecewise = EffectsCoded,
        ContinuousSpline = EffectsCoded,
        EffectsCodeQuadratic = EffectsCoded,

        // linear: one utility, times the centred level value
        Numeric = 2,
        Continuous = Numeric,
        NumericLinear = Numeric,
        LinearAE = Numeric,
        Stacked = Numeric,
        ContinuousValue = Numeric,
        EffectsCodeLinear = Numeric,
        PartialRank = Numeric,

        // excluded from the utility model
        Text = 3,
        Constant = Text,
        ConjointExclude = Text,
        Bridge = Text,
        AdditivityConstant = Text,
        ZeroCentered = Text,

        // user-specified: one utility, times the value in the design
        Custom = 4,
        UserSpecified = Custom,
        StaticNumeric = Custom,
        FixedLinear = Custom,
        Vector = Custom,
        PiecewiseLinearSplineFixedOrigin = Custom,
        Random = Custom,

        // piecewise: one utility per level
        NumericNominal = 5,
        Contextual = NumericNominal,
        FixedQuadratic = NumericNominal,
        Competitive = NumericNominal,
        IdealPoint = NumericNominal,
        PiecewiseLinearSpline = NumericNominal,
        Randomx_1x = NumericNominal
    }

    public enum AttributeRankOrder
    {
        None,
        Ascending,
        Descending
    }

    public enum VariableDataType
    {
        Attribute,
        Numeric,
        Numeric_Nominal,
        Categorical
    }
}
