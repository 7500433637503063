/*
 * Turns the raw string value of a parsed argument into an object of a property's type and assigns
 * it to the definition instance. SetValue takes the target type from the ArgumentMap's
 * PropertyInfo and passes the string to ConvertFromString. ConvertFromString dispatches by type:
 * enums, bools, one-dimensional arrays and IList collections each have their own converter, and
 * every other type goes to Convert.ChangeType. The array and list converters split on commas and
 * send each piece back through ConvertFromString, except that for numeric element types a piece
 * such as "1-3" expands into an inclusive range. Failures surface as exceptions from the framework
 * parse calls, or as the FormatException and NotSupportedException thrown here.
 */
namespace CommonToolLibrary.CommandLineParser
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;

    using Loggers;

    /// <summary>
    /// Class ObjectSerialiser
    /// </summary>
    internal class ObjectSerialiser
    {
        /// <summary>
        /// Supported numeric types.
        /// </summary>
        private static HashSet<Type> m_numericTypes = new HashSet<Type>()
        {
            typeof(byte),
            typeof(sbyte),
            typeof(short),
            typeof(ushort),
            typeof(int),
            typeof(uint),
            typeof(long),
            typeof(ulong),
            typeof(float),
            typeof(double),
            typeof(decimal)
        };

        /// <summary>
        /// Representations of boolean true and false values.
        /// </summary>
        private static Dictionary<string, bool> m_boolStringRepresentation = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            { "TRUE", true  },
            { "FALSE", false },
            { "T", true },
            { "F", false },
            { "YES", true },
            { "NO", false },
            { "Y", true },
            { "N", false },
            { "ON", true },
            { "OFF", false },
            { "ENABLE", true },
            { "DISABLE", false }
        };

        /// <summary>
        /// Sets the value.
        /// </summary>
        /// <param name="map">The map.</param>
        /// <param name="argument">The argument.</param>
        /// <param name="arguments">The arguments.</param>
        //------------------------------------------------------------------------------------
        public static void SetValue(ArgumentMap map, Argument argument, IArgumentDefinition arguments)
        //------------------------------------------------------------------------------------
        {
            EventLogger.Add(
                () => string.Format("Entering ObjectSerialiser:SetValue({0}, {1}, IArgumentDefinition)", map.Property.PropertyType.Name, argument.Name)
                , MsgType.Debug
            );
            var propInfo = map.Property;
            var type = propInfo.PropertyType;

            // Conversion runs before the assignment, so a value that fails to convert throws and
            // leaves the property's current value in place.
            object objValue = ConvertFromString(argument.Value, type);

            propInfo.SetValue(arguments, objValue);
            EventLogger.Add(
                () => string.Format("Exiting ObjectSerialiser:SetValue({0}, {1}, IArgumentDefinition)", map.Property.PropertyType.Name, argument.Name)
                , MsgType.Debug
            );
        } // end of method SetValue

        /// <summary>
        /// Converts from string.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="type">The type.</param>
        /// <returns>Returns an object containing the converted values.</returns>
        //------------------------------------------------------------------------------------
        public static object ConvertFromString(string value, Type type)
        //------------------------------------------------------------------------------------
        {
            EventLogger.Add(
                () => string.Format("Entering ObjectSerialiser:ConvertFromString({0}, {1})", value, type)
                , MsgType.Debug
            );
            // These checks use the exact property type, so a Nullable enum or Nullable<bool> skips
            // the converters and reaches Convert.ChangeType at the end.
            if (type.IsEnum)
            {
                return ConvertToEnum(value, type);
            }

            if (type == typeof(bool))
            {
                return ConvertToBool(value);
            }

            // Arrays must be tested before IList because every array type implements IList.
            // Otherwise ConvertToList would try Activator.CreateInstance on the array type, which
            // has no parameterless constructor.
            if (type.IsArray)
            {
                return ConvertToArray(value, type);
            }

            if (typeof(IList).IsAssignableFrom(type))
            {
                return ConvertToList(value, type);
            }
            EventLogger.Add(
                () => string.Format("Exiting ObjectSerialiser:ConvertFromString({0}, {1})", value, type)
                , MsgType.Debug
            );
            // Anything else, including numbers and strings, goes through Convert.ChangeType with
            // the current culture; a Nullable target type is converted to its underlying type.
            return Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type);
        } // end of method ConvertFromString

        /// <summary>
        /// Converts to enum.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="type">The type.</param>
        /// <returns>Returns an object containing the converted values.</returns>
        //------------------------------------------------------------------------------------
        private static object ConvertToEnum(string value, Type type)
        //------------------------------------------------------------------------------------
        {
            EventLogger.Add(
                () => string.Format("Entering ObjectSerialiser:ConvertToEnum({0}, {1})", value, type)
                , MsgType.Debug
            );
            // A value without '|' goes to Enum.Parse in one step, case-insensitively, so anything
            // Enum.Parse accepts, such as a number or comma-separated names, works here.
            if (!value.Contains("|"))
            {
                EventLogger.Add(
                    () => string.Format("Exiting ObjectSerialiser:ConvertToEnum({0}, {1})", value, type)
                    , MsgType.Debug
                );
                return Enum.Parse(type, value, true);
            }

            int builtValues = 0;

            string[] enumValues = value.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string enumValue in enumValues)
            {
                // Each '|'-separated name is parsed and its numeric value is added to an int
                // total; empty pieces, as in "A||B", are dropped. With Read = 1 and Write = 2,
                // "read|WRITE" gives 1 + 2 = 3. The values are added, not OR-ed, so "read|read"
                // gives 2. Convert.ToInt32 throws OverflowException for a value outside int range.
                builtValues += Convert.ToInt32(Enum.Parse(type, enumValue, true));
            }

            EventLogger.Add(
                () => string.Format("Exiting ObjectSerialiser:ConvertToEnum({0}, {1})", value, type)
                , MsgType.Debug
            );
            // The total is parsed back through Enum.Parse so the result is boxed as the enum type
            // rather than as int. A number with no defined name, such as 3 above, still comes back
            // as that enum value.
            return Enum.Parse(type, builtValues.ToString(), true);
        } // end of method ConvertToEnum

        /// <summary>
        /// Converts to bool.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>Returns an object containing the converted values.</returns>
        /// <exception cref="System.FormatException">
        /// </exception>
        //------------------------------------------------------------------------------------
        private static object ConvertToBool(string value)
        //------------------------------------------------------------------------------------
        {
            EventLogger.Add(
                () => string.Format("Entering ObjectSerialiser:ConvertToBool({0})", value)
                , MsgType.Debug
            );
            // Trimming comes first, so " yes " still matches, and a whitespace-only value becomes
            // empty and yields true below.
            value = value.Trim();
            
            if (String.IsNullOrWhiteSpace(value))
            {
                EventLogger.Add(
                    () => string.Format("Exiting ObjectSerialiser:ConvertToBool({0})", value)
                    , MsgType.Debug
                );
                return true;
            }

            bool boolValue;
            // The dictionary was built with OrdinalIgnoreCase, so "Yes", "y" and "OFF" all match.
            if (m_boolStringRepresentation.TryGetValue(value, out boolValue))
            {
                EventLogger.Add(
                    () => string.Format("Exiting ObjectSerialiser:ConvertToBool({0})", value)
                    , MsgType.Debug
                );
                return boolValue;
            }

            int intValue;
            // After the word table, any integer is accepted: "0" gives false, while "1", "2" or
            // "-1" give true. Int32.TryParse uses the current culture.
            if (Int32.TryParse(value, out intValue))
            {
                EventLogger.Add(
                    () => string.Format("Exiting ObjectSerialiser:ConvertToBool({0})", value)
                    , MsgType.Debug
                );
                return (intValue != 0);
            }

            EventLogger.Add(
                () => "Invalid boolean type. Must be true/false, yes/no, on/off, enable/disable or 1/0."
                , MsgType.Critical
            );
            throw new FormatException("Invalid boolean type. Must be true/false, yes/no, on/off, enable/disable or 1/0.");
        } // end of method ConvertToBool

        /// <summary>
        /// Converts to array.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="type">The type.</param>
        /// <returns>Returns an object containing the converted values.</returns>
        /// <exception cref="System.NotSupportedException">
        /// </exception>
        //------------------------------------------------------------------------------------
        private static object ConvertToArray(string value, Type type)
        //------------------------------------------------------------------------------------
        {
            EventLogger.Add(
                () => string.Format("Entering ObjectSerialiser:ConvertToArray({0}, {1})", value, type)
                , MsgType.Debug
            );
            // GetArrayRank is 1 for int[] and also for a jagged int[][], but 2 for int[,]. Rank
            // alone therefore lets jagged arrays through, and the element-type check below rejects
            // them.
            int rank = type.GetArrayRank();

            if (rank == 1) // Only support 1D arrays (not jagged)
            {
                if (type.GetElementType().IsArray)
                {
                    EventLogger.Add(
                        () => "Jagged arrays are not supported."
                        , MsgType.Critical
                    );
                    throw new NotSupportedException("Jagged arrays are not supported.");
                }

                Type elType = type.GetElementType();

                // The split on commas drops empty entries, so "1,,2" yields two parts and an empty
                // value yields an empty array.
                var parts = value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                bool isNumeric = IsNumeric(elType);

                // Values are first collected in a List of the element type because range parts
                // expand to a count not known in advance, and the array is sized only after the
                // loop.
                var oList = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elType));

                foreach (string part in parts)
                {
                    // A '-' after the first character marks a range, so "-5" stays one negative
                    // number while "2-4" and "-2-1" are ranges. Non-numeric element types never
                    // use range syntax.
                    if (isNumeric && part.LastIndexOf('-') > 0)
                    {
                        // In "3--1" the separator is found at index 1, which gives the endpoints 3
                        // and -1.
                        int index = part.IndexOf('-', 1);// skip if value starts with - sign otherwise parse exception.
                        var rng = new List<decimal>
                        {
                            decimal.Parse(part.Substring(0, index)),
                            decimal.Parse(part.Substring(index + 1))
                        };
                        if (rng[0] > rng[1])
                        {
                            // A descending range counts down and includes both ends: "5-3" adds 5,
                            // 4 and 3, because the loop runs while the value is above 3 - 1 = 2.
                            for (decimal value1 = rng[0]; value1 > rng[1] - 1; value1--)
                            {
                                oList.Add(Convert.ChangeType(value1, Nullable.GetUnderlyingType(elType) ?? elType));
                            }
                        }
                        else
                        {
                            // An ascending range includes both ends: "1-3" adds 1, 2 and 3, and
                            // "4-4" adds only 4.
                            for (decimal value1 = rng[0]; value1 < rng[1] + 1; value1++)
                            {
                                // Each decimal is converted to the element type, or to its
                                // underlying type for Nullable elements. A value that does not
                                // fit, such as 300 for byte, throws OverflowException.
                                oList.Add(Convert.ChangeType(value1, Nullable.GetUnderlyingType(elType) ?? elType));
                            }
                        }
                    }
                    else
                    {
                        // Non-range items and all items of non-numeric element types go through
                        // ConvertFromString, so enum and bool elements are handled the way
                        // single values are.
                        oList.Add(ConvertFromString(part, elType));
                    }
                }
                // Array.CreateInstance builds an array of the exact element type, and CopyTo fills
                // it, so the result matches the property's array type.
                var objValue = Array.CreateInstance(type.GetElementType(), oList.Count);
                oList.CopyTo(objValue, 0);
                EventLogger.Add(
                    () => string.Format("Exiting ObjectSerialiser:ConvertToArray({0}, {1})", value, type)
                    , MsgType.Debug
                );
                return objValue;
            }

            // This is reached only when the rank is greater than one.
            EventLogger.Add(
                () => "Multidimensional arrays are not supported."
                , MsgType.Critical
            );
            throw new NotSupportedException("Multidimensional arrays are not supported.");
        } // end of method ConvertToArray

        /// <summary>
        /// Converts to list.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="type">The type.</param>
        /// <returns>Returns an object containing the converted values.</returns>
        //------------------------------------------------------------------------------------
        private static object ConvertToList(string value, Type type)
        //------------------------------------------------------------------------------------
        {
            EventLogger.Add(
                () => string.Format("Entering ObjectSerialiser:ConvertToList({0}, {1})", value, type)
                , MsgType.Debug
            );
            // The type of the Item indexer gives the element type, for example int for List<int>.
            // A type with no Item property makes GetProperty return null, and reading PropertyType
            // then throws.
            Type elType = type.GetProperty("Item").PropertyType;

            var parts = value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            bool isNumeric = IsNumeric(elType);

            // The property's own type is instantiated, so it must be a concrete class with a
            // public parameterless constructor, such as List<int>.
            var oList = (IList)Activator.CreateInstance(type);

            foreach (string part in parts)
            {
                // The range rule and expansion are the same as in ConvertToArray, but items go
                // straight into the target list, so no copy step follows.
                if (isNumeric && part.LastIndexOf('-') > 0)
                {
                    int index = part.IndexOf('-', 1);// skip if value starts with - sign otherwise parse exception.
                    var rng = new List<decimal>
                        {
                            decimal.Parse(part.Substring(0, index)),
                            decimal.Parse(part.Substring(index + 1))
                        };
                    if (rng[0] > rng[1])
                    {
                        for (decimal value1 = rng[0]; value1 > rng[1] - 1; value1--)
                        {
                            oList.Add(Convert.ChangeType(value1, Nullable.GetUnderlyingType(elType) ?? elType));
                        }
                    }
                    else
                    {
                        for (decimal value1 = rng[0]; value1 < rng[1] + 1; value1++)
                        {
                            oList.Add(Convert.ChangeType(value1, Nullable.GetUnderlyingType(elType) ?? elType));
                        }
                    }
                }
                else
                {
                    oList.Add(ConvertFromString(part, elType));
                }
            }
            EventLogger.Add(
                () => string.Format("Exiting ObjectSerialiser:ConvertToList({0}, {1})", value, type)
                , MsgType.Debug
            );
            return oList;
        } // end of method ConvertToList

        /// <summary>
        /// Determines whether the specified type is numeric.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>Returns a result.</returns>
        //------------------------------------------------------------------------------------
        private static bool IsNumeric(Type type)
        //------------------------------------------------------------------------------------
        {
            // A Nullable<T> counts as numeric when T does, so int? does and string does not. For a
            // non-Nullable type GetUnderlyingType returns null, which the set does not contain.
            return m_numericTypes.Contains(type) || m_numericTypes.Contains(Nullable.GetUnderlyingType(type));
        } // end of method IsNumeric
    } // end of class ObjectSerialiser
} // end of namespace CommonToolLibrary.CommandLineParser
