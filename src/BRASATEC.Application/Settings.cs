/*
 * SettingDefaults records a default and inclusive bounds. RangeSetting starts at the default,
 * stores any later value, and checks it only through IsValid. DoubleSetting and IntegerSetting fix
 * the type, and BooleanSetting converts implicitly to its value.
 */
using System;

namespace BRASATEC.Application
{
    /// <summary>
    /// The default, minimum and maximum of a setting.
    /// </summary>
    public class SettingDefaults<T>
    {
        public T Default { get; private set; }
        public T Minimum { get; private set; }
        public T Maximum { get; private set; }

        public SettingDefaults(T defaultValue, T minimum, T maximum)
        {
            Default = defaultValue;
            Minimum = minimum;
            Maximum = maximum;
        }
    }

    /// <summary>
    /// A setting that keeps any value and reports whether it lies in its range.
    /// </summary>
    public class RangeSetting<T> where T : IComparable<T>
    {
        /// <summary>
        /// Assigning does not clamp; a value outside the bounds is kept and IsValid turns false.
        /// </summary>
        public T Value { get; set; }
        public SettingDefaults<T> Defaults { get; private set; }

        public bool IsValid
        {
            // Both bounds are inclusive: with minimum 1 and maximum 10, the value 10 is valid and
            // 11 is not. For doubles, NaN compares below every number, so it is never valid.
            get { return Value.CompareTo(Defaults.Minimum) >= 0 && Value.CompareTo(Defaults.Maximum) <= 0; }
        }

        public RangeSetting(T defaultValue, T minimum, T maximum)
        {
            Defaults = new SettingDefaults<T>(defaultValue, minimum, maximum);
            // The default is not checked against the bounds, so IsValid can be false from the
            // start.
            Value = defaultValue;
        }
    }

    public class DoubleSetting : RangeSetting<double>
    {
        public DoubleSetting(double dDefault, double dMinimum, double dMaximum) : base(dDefault, dMinimum, dMaximum) { }
    }

    public class IntegerSetting : RangeSetting<int>
    {
        public IntegerSetting(int iDefault, int iMinimum, int iMaximum) : base(iDefault, iMinimum, iMaximum) { }
    }

    public class BooleanSetting
    {
        public bool Value { get; set; }
        public bool Default { get; private set; }

        public BooleanSetting(bool bDefault)
        {
            Default = bDefault;
            Value = bDefault;
        }

        public static implicit operator bool(BooleanSetting setting)
        {
            // A null setting throws a NullReferenceException when converted.
            return setting.Value;
        }
    }
}
