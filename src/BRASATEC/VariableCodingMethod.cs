namespace BRASATEC
{
    /// <summary>
    /// How the levels of a categorical attribute are coded into design variables.
    /// The files of several versions call the same coding by different names; those names are one value.
    /// </summary>
    public enum VariableCodingMethod
    {
        Effects = 0,
        Effect = Effects,
        Natural = Effects,
        Unary = Effects,
        Integer = Effects,
        VariableCodingMethod_Coded = Effects,
        OrthogonalArray = Effects,
        Dummy = 1,
        DummyFull = 2
    }
}
