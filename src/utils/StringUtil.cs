/*
 * Null-safe string checks: isBlank treats whitespace-only text as empty, so " " is blank but not
 * empty, while isEmpty tests only for null or zero length.
 */
using System;

namespace WpfApp.utils
{
    class StringUtil
    {
        public static bool isBlank(string str)
        {
            return str == null || str.Trim().Length == 0;
        }

        public static bool isNotBlank(string str)
        {
           return !isBlank(str);
        }

        public static bool isEmpty(string str)
        {
            return str == null || str.Length == 0;
        }
        
        public static bool isNotEmpty(string str)
        {
            return !isEmpty(str);
        }
    }
}
