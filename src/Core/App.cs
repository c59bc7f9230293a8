/*
 * Static application facts: fixed names, whether the process is 64-bit, the OS status from OsUtil,
 * and a settable process type that ExeFileName uses to pick and cache the executable name.
 */
using System;

namespace WpfApp.Core
{
    public static partial class App
    {
        // アプリケーション名
        public static string AppName => "Brateto";

        public static string AppProductName => "Brateto";

        public static string AppCompanyName => "";

        public static string AppSuiteShortName => "RAPTOR";

        /// <summary>
        /// IntPtr is 8 bytes only in a 64-bit process, so this is false for a 32-bit process even
        /// on 64-bit Windows.
        /// </summary>
        public static bool IsWindows64BitEdition => (IntPtr.Size == 8);

        public static OsVersionStatus OsVersion
        {
            get
            {
                return OsUtil.GetOsStatus();
            }
        }

        // 現在動作中のプロセスの種類
        static ProcessType processType;
        public static ProcessType CurrentProcessType
        {
            get
            {
                return processType;
            }

            set
            {
                processType = value;
            }
        }

        public static string VpnClientProgramFilename
        {
            get
            {
                return "vpnclient.exe";
            }
        }

        static string exeFileName = null;
        public static string ExeFileName
        {
            get
            {
                // The name is cached once non-null; for any process type other than VpnClient it
                // stays null and is worked out again on each call.
                if (exeFileName != null)
                {
                    return exeFileName;
                }

                if (App.CurrentProcessType == ProcessType.VpnClient)
                {
                    exeFileName = App.VpnClientProgramFilename;
                }
              

                return exeFileName;
            }
        }

        public static string ExeFileNameWithoutExtension
        {
            get
            {
                try
                {
                    // For vpnclient.exe this gives vpnclient. A name without a dot makes
                    // LastIndexOf return -1, Substring throws, and the whole name is returned; a
                    // null name also ends in the catch and yields null.
                    return ExeFileName.Substring(0, ExeFileName.LastIndexOf('.'));
                }
                catch
                {
                    return ExeFileName;
                }
            }
        }

    }
}
