/*
 * Formats values for log text, turning a null object into the literal string "null" instead of
 * throwing.
 */
using System;

namespace Quatetec.Cloud
{
    class LogHelper
    {
        public static string ToStr(object str)
        {
            if (str == null)
                return "null";
            return str.ToString();
        }

        public static string ToStr(DateTime dt)
        {
            return dt.ToString();
        }
    }
}
