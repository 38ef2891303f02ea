// Stand-in for the CuttingEdge.Conditions library, which is not served here.
// Only the members the project calls: Condition.Requires, the Requires() extension,
// and the checks that follow them. Each check throws the usual argument exception
// naming the argument.
using System;
using System.Collections;

namespace CuttingEdge.Conditions
{
    public class ConditionValidator<T>
    {
        public readonly T Value;
        public readonly string ArgumentName;

        public ConditionValidator(T value, string argumentName)
        {
            Value = value;
            ArgumentName = argumentName ?? "value";
        }
    }

    public static class Condition
    {
        public static ConditionValidator<T> Requires<T>(T value)
        {
            return new ConditionValidator<T>(value, "value");
        }

        public static ConditionValidator<T> Requires<T>(T value, string argumentName)
        {
            return new ConditionValidator<T>(value, argumentName);
        }
    }

    public static class ValidatorExtensions
    {
        public static ConditionValidator<T> Requires<T>(this T value)
        {
            return new ConditionValidator<T>(value, "value");
        }

        public static ConditionValidator<T> Requires<T>(this T value, string argumentName)
        {
            return new ConditionValidator<T>(value, argumentName);
        }

        public static ConditionValidator<T> IsNotNull<T>(this ConditionValidator<T> validator)
        {
            if (validator.Value == null)
                throw new ArgumentNullException(validator.ArgumentName, validator.ArgumentName + " should not be null.");
            return validator;
        }

        public static ConditionValidator<string> IsNotNullOrEmpty(this ConditionValidator<string> validator)
        {
            if (validator.Value == null)
                throw new ArgumentNullException(validator.ArgumentName, validator.ArgumentName + " should not be null or empty.");
            if (validator.Value.Length == 0)
                throw new ArgumentException(validator.ArgumentName + " should not be null or empty.", validator.ArgumentName);
            return validator;
        }

        public static ConditionValidator<string> IsNotNullOrWhiteSpace(this ConditionValidator<string> validator)
        {
            if (validator.Value == null)
                throw new ArgumentNullException(validator.ArgumentName, validator.ArgumentName + " should not be null or white space.");
            if (validator.Value.Trim().Length == 0)
                throw new ArgumentException(validator.ArgumentName + " should not be null or white space.", validator.ArgumentName);
            return validator;
        }

        public static ConditionValidator<string> IsNotEmpty(this ConditionValidator<string> validator)
        {
            if (validator.Value != null && validator.Value.Length == 0)
                throw new ArgumentException(validator.ArgumentName + " should not be empty.", validator.ArgumentName);
            return validator;
        }

        public static ConditionValidator<T> IsNotEmpty<T>(this ConditionValidator<T> validator) where T : IEnumerable
        {
            if (validator.Value != null && !validator.Value.GetEnumerator().MoveNext())
                throw new ArgumentException(validator.ArgumentName + " should not be empty.", validator.ArgumentName);
            return validator;
        }

        public static ConditionValidator<T> IsNotEqualTo<T>(this ConditionValidator<T> validator, T value)
        {
            if (Equals(validator.Value, value))
                throw new ArgumentException(validator.ArgumentName + " should not be equal to " + value + ".", validator.ArgumentName);
            return validator;
        }

        public static ConditionValidator<T> IsGreaterOrEqual<T>(this ConditionValidator<T> validator, T minValue) where T : IComparable
        {
            // A null Value throws NullReferenceException here. The library compares through
            // Comparer<T>.Default, where null counts as smaller than any value.
            if (validator.Value.CompareTo(minValue) < 0)
                throw new ArgumentOutOfRangeException(validator.ArgumentName, validator.ArgumentName + " should be greater or equal to " + minValue + ".");
            return validator;
        }

        public static ConditionValidator<T> IsNotLessThan<T>(this ConditionValidator<T> validator, T minValue) where T : IComparable
        {
            return validator.IsGreaterOrEqual(minValue);
        }

        public static ConditionValidator<T> IsGreaterThan<T>(this ConditionValidator<T> validator, T minValue) where T : IComparable
        {
            if (validator.Value.CompareTo(minValue) <= 0)
                throw new ArgumentOutOfRangeException(validator.ArgumentName, validator.ArgumentName + " should be greater than " + minValue + ".");
            return validator;
        }
    }
}
