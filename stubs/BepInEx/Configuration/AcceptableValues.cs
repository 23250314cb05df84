/* Stand-in for BepInEx's AcceptableValueBase and AcceptableValueRange<T>: the values a setting
 * may take, used to clamp it and to describe it in the .cfg file (not BepInEx's code; written from
 * the mod's calls). */
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    /// <summary>The values a setting of ValueType accepts.</summary>
    public abstract partial class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        /// <summary>The nearest acceptable value to value.</summary>
        public abstract object Clamp(object value);

        /// <summary>The comment line written above the setting.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>Every value from MinValue to MaxValue, both included.</summary>
    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be greater than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
            => "# Acceptable value range: From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture)
               + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
    }
}
