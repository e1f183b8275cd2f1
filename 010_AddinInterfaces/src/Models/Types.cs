/*
 * Names the data types the server sends as text, and converts that text to a DataType value or to
 * a .NET type. Every check compares case-insensitively against one of the type names.
 */
using DotNetUtils;
using System;

namespace AddinInterfaces.Models
{
    public static class Types
    {
        public static string DATE_TYPE = "Date";
        public static string TIME_TYPE = "Time";
        public static string TEXT_TYPE = "Text";
        public static string NUMBER_TYPE = "Number";
        public static string INTEGER_TYPE = "Integer";
        public static string FLOAT_TYPE = "Float";
        public static string BOOL_TYPE = "Boolean";
        public static string UNSPECIFIED_TYPE = "UNSPECIFIED";

        /// <summary>
        /// Checks run in a fixed order. Text matching none of them, Number included, gives
        /// DataType.None.
        /// </summary>
        public static DataType FromString(string type)
        {
            DataType ret = DataType.None;

            if (IsDate(type))
            {
                ret = DataType.Date;
            }
            else if (IsBoolean(type))
                ret = DataType.Bool;
            else if (IsText(type))
                ret = DataType.Text;
            else if (IsFloat(type))
                ret = DataType.Float;
            else if (IsInteger(type))
                ret = DataType.Integer;
            else if (IsTime(type))
                ret = DataType.Time;
            else if (IsUnspecified(type))
                ret = DataType.Unspecified;

            return ret;
        }

        public static bool IsUnspecified(string Type)
        {
            return StringUtils.CmpNoCase(Type, UNSPECIFIED_TYPE);
        }
        /// <summary>
        /// IsDate and IsFloat are extension methods, so "date".IsDate() is true.
        /// </summary>
        public static bool IsDate(this string Type)
        {
            return StringUtils.CmpNoCase(Type, DATE_TYPE);
        }

        public static bool IsTime(string Type)
        {
            return StringUtils.CmpNoCase(Type, TIME_TYPE);
        }
        public static bool IsText(string Type)
        {
            return StringUtils.CmpNoCase(Type, TEXT_TYPE);
        }

        public static bool IsInteger(string Type)
        {
            return StringUtils.CmpNoCase(Type, INTEGER_TYPE);
        }


        public static bool IsFloat(this string Type)
        {
            return StringUtils.CmpNoCase(Type, FLOAT_TYPE);
        }


        public static bool IsBoolean(string Type)
        {
            return StringUtils.CmpNoCase(Type, BOOL_TYPE);
        }

        /// <summary>
        /// Dates, times and integers map to Int64, floats to Double and booleans to Boolean.
        /// Anything else, Number and Text included, maps to string.
        /// </summary>
        public static Type ToType(this string Type)
        {
            if (IsDate(Type) || IsTime(Type) || IsInteger(Type))
                return typeof(Int64);
            else if (IsFloat(Type))
                return typeof(Double);
            else if (IsBoolean(Type))
                return typeof(Boolean);

            return typeof(string);
        }
    }
}
