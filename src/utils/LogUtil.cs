/*
 * Collects log lines in a static in-memory list that can be read back as one string or cleared.
 * Synchronized on these static methods locks on the type, so list access from them is serialized.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using WpfApp.model;

namespace WpfApp.utils
{
    class LogUtil
    {
        private static List<string> logs=new List<string>();
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Log(string log) {
            // Also sent to Trace, while Log(Exception) below only fills the list.
            logs.Add(log);
            Trace.TraceInformation(log);
        }

        /// <summary>
        /// Console and Trace only; the line does not go into the list that tickets send.
        /// </summary>
        public static void LogConsole(string log)
        {
            Console.WriteLine(log);
            Trace.WriteLine(log);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static String GetLogString()
        {
            StringBuilder strBuilder = new StringBuilder();
            foreach(string s in logs)
            {
                // Each entry ends with "\n", so two entries "a" and "b" give "a\nb\n".
                strBuilder.Append(s).Append("\n");
            }
            return strBuilder.ToString();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Clear()
        {
            logs.Clear();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static void Log(Exception e)
        {
            // A SkyException adds its code as an extra line before the message and stack trace.
            if (e is SkyException skyException)
            {
                logs.Add("捕获异常：" + skyException.Code);
            }
            logs.Add(e.Message);
            logs.Add(e.StackTrace);
        }
    }
}
