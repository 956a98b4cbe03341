// Stand-in for the loader's acceptable-value limits of config entries (a range or a list).
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract partial class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds pass this check and give a range with one value. BepInEx throws here
            // unless the minimum is strictly lower than the maximum.
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("maxValue must be greater than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            if (MaxValue.CompareTo(value) < 0)
                return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigValues.ToText(MinValue, typeof(T)) + " to " + ConfigValues.ToText(MaxValue, typeof(T));
    }

    public partial class AcceptableValueList<T> where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            // A null list throws ArgumentException in this stub, where BepInEx throws
            // ArgumentNullException for null.
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => ConfigValues.ToText(a, typeof(T))));
    }
}
