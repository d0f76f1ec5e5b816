/*
 * Argument checks that return silently when a value meets a rule and otherwise throw an
 * ArgumentException subtype whose message embeds the supplied parameter name. Overloads without a
 * name pass "value" as the name and delegate to the named overload, so each rule lives in one
 * method per type. The numeric-string checks attempt a parse, discard the parsed value and turn
 * the parse exception type into a descriptive ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Assemble.Publisher.Common
{
    public static class Guard
    {
        /// <summary>
        /// Null is rejected first through NotNull. Only Rank is tested: an int[,] has Rank 2 and
        /// throws, while a jagged int[][] has Rank 1 and passes.
        /// </summary>
        public static void NotMultiDimensional(Array array, string name)
        {
            NotNull(array, "array");
            if (array.Rank != 1)
            {
                throw new System.ArgumentException(string.Format("{0} cannot be multi-dimensional.", name), name);
            }
        }

        /// <summary>
        /// Uses the (paramName, message) constructor so ParamName carries the given name.
        /// </summary>
        public static void NotNull(object value, string name)
        {
            if (null == value)
                throw new System.ArgumentNullException(name, string.Format("{0} cannot be null.", name));
        }

        public static void NotNull(object value)
        {
            NotNull(value, "value");
        }

        /// <summary>
        /// Only the exact empty string throws. For null, string.Empty.Equals returns false and the
        /// check passes, and whitespace such as " " also passes.
        /// </summary>
        public static void NotEmpty(string value, string name)
        {
            if (string.Empty.Equals(value))
            {
                throw new System.ArgumentException(string.Format("{0} cannot be empty.", name));
            }
        }

        public static void NotEmpty(string value)
        {
            NotEmpty(value, "value");
        }

        public static void NotNullOrEmpty(string value)
        {
            NotNullOrEmpty(value, "value");
        }

        /// <summary>
        /// Null is tested here before NotEmpty is called, because NotEmpty lets null through.
        /// </summary>
        public static void NotNullOrEmpty(string value, string name)
        {
            if (null == value)
            {
                throw new ArgumentNullException(string.Format("{0} cannot be null.", name));
            }

            NotEmpty(value, name);
        }

        /// <summary>
        /// Parses with NumberStyles.Any and the current culture, so signs, currency symbols,
        /// thousands separators, exponents and parentheses are accepted. For example, "(1.5e3)"
        /// parses as -1500 under a culture that uses '.' for decimals.
        /// </summary>
        public static void IsNumeric(string value, string name)
        {
            try
            {
                decimal.Parse(value, System.Globalization.NumberStyles.Any);
            }
            catch (System.OverflowException)
            {
                // Overflow means the text is well formed but beyond decimal's range of about
                // ±7.9e28.
                throw new System.ArgumentException(string.Format("{0} ({1}) is not a numeric value because it is either too small or too large.", name, value), name);
            }
            catch (System.ArgumentNullException)
            {
                throw new System.ArgumentException(string.Format("{0} is not an integer value because it is null.", name), name);
            }
            catch (System.FormatException)
            {
                throw new System.ArgumentException(string.Format("{0} ({1}) is not a numeric value because it is incorrectly formatted.", name, value));
            }
        }

        public static void IsNumeric(string value)
        {
            IsNumeric(value, "value");
        }

        /// <summary>
        /// int.Parse uses the default integer style, which allows surrounding whitespace and a
        /// leading sign but no decimal point. So " -42 " passes, "1.0" reaches the FormatException
        /// branch and "2147483648" reaches the overflow branch.
        /// </summary>
        public static void IsInteger(string value, string name)
        {
            try
            {
                int.Parse(value);
            }
            catch (OverflowException)
            {
                throw new ArgumentException(string.Format("{0} ({1}) is either too small or too large to be an integer.", name, value), name);
            }
            catch (ArgumentNullException)
            {
                throw new ArgumentException(string.Format("{0} is null when it must be an integer.", name), name);
            }
            catch (FormatException)
            {
                throw new ArgumentException(string.Format("{0} ({1}) is not correctly formatted as an integer value.", name, value), name);
            }
        }

        public static void IsInteger(string value)
        {
            IsInteger(value, "value");
        }

        public static void IsTypeOf(Type type, object value, string name)
        {
            IsTypeOf(type, value, name, false);
        }

        /// <summary>
        /// IsInstanceOfType accepts the exact type, any subclass and any implemented interface, so
        /// a string passes for typeof(object) or typeof(IComparable). With allowNulls true, null
        /// skips both checks. Otherwise null raises ArgumentNullException before the type test
        /// runs.
        /// </summary>
        public static void IsTypeOf(Type type, object value, string name, bool allowNulls)
        {
            if ((!allowNulls) && (null == value))
            {
                throw new ArgumentNullException(name, string.Format("{0} is not an instance of {1} because it is null.", name, type.ToString()));
            }

            if ((null != value) && !type.IsInstanceOfType(value))
            {
                throw new ArgumentException(string.Format("{0} is not an instance of {1}.", name, type.ToString()));
            }
        }

        public static void IsTypeOf(Type type, object value)
        {
            IsTypeOf(type, value, "value", false);
        }

        public static void IsTypeOf(Type type, object value, bool allowNulls)
        {
            IsTypeOf(type, value, "value", allowNulls);
        }

        /// <summary>
        /// Both bounds are inclusive: with min 1 and max 5, the value 5 passes and 6 throws "cannot
        /// be greater than 5". If min exceeds max, no value can pass. The ulong, int, uint, float
        /// and double overloads below repeat the same two comparisons for their own types.
        /// </summary>
        public static void NotOutOfRange(long value, long min, long max, string name)
        {
            if (value < min)
            {
                throw new ArgumentOutOfRangeException(name, string.Format("{0} ({1}) cannot be less than {2}.", name, value, min));
            }

            if (value > max)
            {
                throw new ArgumentOutOfRangeException(name, string.Format("{0} ({1}) cannot be greater than {2}.", name, value, max));
            }
        }

        public static void NotOutOfRange(long value, long min, long max)
        {
            NotOutOfRange(value, min, max, "value");
        }

        public static void NotOutOfRange(ulong value, ulong min, ulong max, string name)
        {
            if (value < min)
            {
                throw new System.ArgumentOutOfRangeException(name, string.Format("{0} ({1}) cannot be less than {2}.", name, value, min));
            }

            if (value > max)
            {
                throw new System.ArgumentOutOfRangeException(name, string.Format("{0} ({1}) cannot be greater than {2}.", name, value, max));
            }
        }

        public static void NotOutOfRange(ulong value, ulong min, ulong max)
        {
            NotOutOfRange(value, min, max, "value");
        }

        public static void NotOutOfRange(int value, int min, int max, string name)
        {
            if (value < min)
            {
                throw new System.ArgumentOutOfRangeException(name, string.Format("{0} ({1}) cannot be less than {2}.", name, value, min));
            }

            if (value > max)
            {
                throw new System.ArgumentOutOfRangeException(name, string.Format("{0} ({1}) cannot be greater than {2}.", name, value, max));
            }
        }

        public static void NotOutOfRange(int value, int min, int max)
        {
            NotOutOfRange(value, min, max, "value");
        }

        public static void NotOutOfRange(uint value, uint min, uint max, string name)
        {
            if (value < min)
            {
                throw new System.ArgumentOutOfRangeException(name, string.Format("{0} ({1}) cannot be less than {2}.", name, value, min));
            }

            if (value > max)
            {
                throw new System.ArgumentOutOfRangeException(name, string.Format("{0} ({1}) cannot be greater than {2}.", name, value, max));
            }
        }

        public static void NotOutOfRange(uint value, uint min, uint max)
        {
            NotOutOfRange(value, min, max, "value");
        }

        public static void NotOutOfRange(float value, float min, float max, string name)
        {
            if (value < min)
            {
                throw new System.ArgumentOutOfRangeException(name, string.Format("{0} ({1}) cannot be less than {2}.", name, value, min));
            }

            if (value > max)
            {
                throw new System.ArgumentOutOfRangeException(name, string.Format("{0} ({1}) cannot be greater than {2}.", name, value, max));
            }
        }

        public static void NotOutOfRange(float value, float min, float max)
        {
            NotOutOfRange(value, min, max, "value");
        }

        public static void NotOutOfRange(double value, double min, double max, string name)
        {
            if (value < min)
            {
                throw new System.ArgumentOutOfRangeException(name, string.Format("{0} ({1}) cannot be less than {2}.", name, value, min));
            }

            if (value > max)
            {
                throw new System.ArgumentOutOfRangeException(name, string.Format("{0} ({1}) cannot be greater than {2}.", name, value, max));
            }
        }

        public static void NotOutOfRange(double value, double min, double max)
        {
            NotOutOfRange(value, min, max, "value");
        }

        /// <summary>
        /// Accepts only zero-based positions from 0 through Count - 1. For a 3-item collection,
        /// index 3 throws and reports a maximum of 2. An empty collection rejects every index and
        /// reports -1 as the maximum. A null collection throws with the parameter name
        /// "collection".
        /// </summary>
        public static void NotOutOfRange(System.Collections.ICollection collection, int index, string name)
        {
            if (null == collection)
                throw new ArgumentNullException("collection");
            if (index < 0)
                throw new ArgumentOutOfRangeException(name, String.Format("{0} ({1}) cannot be less than 0.", name, index));
            if (index >= collection.Count)
                throw new ArgumentOutOfRangeException(name, string.Format("{0} ({1}) cannot be greater than {2}.", name, index, collection.Count - 1));
        }

        public static void NotOutOfRange(System.Collections.ICollection collection, int index)
        {
            NotOutOfRange(collection, index, "value");
        }

        /// <summary>
        /// The caller tracks its own disposed flag and passes it in. The exception names obj's
        /// runtime type, so obj must be non-null whenever disposed is true.
        /// </summary>
        public static void NotDisposed(IDisposable obj, bool disposed)
        {
            if (disposed)
                throw new ObjectDisposedException(obj.GetType().Name);
        }


        /// <summary>
        /// The predicate receives obj and decides whether it counts as disposed, so callers can
        /// test object state without keeping a separate flag.
        /// </summary>
        public static void NotDisposed<T>(T obj, Predicate<T> predicate) where T : IDisposable
        {
            if (predicate(obj))
                throw new ObjectDisposedException(obj.GetType().Name);
        }
    }
}
