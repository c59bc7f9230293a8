using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WpfApp.Tests
{
    static class TestSetup
    {
        /// <summary>
        /// On Linux the system folder is empty, so ConfigUtil keeps SkyUserImsi.txt in the working
        /// directory, and its static constructor throws unless the file is already there.
        /// </summary>
        [ModuleInitializer]
        internal static void WriteImsiFile()
        {
            if (!File.Exists("SkyUserImsi.txt"))
            {
                File.WriteAllText("SkyUserImsi.txt", Guid.NewGuid().ToString("N"));
            }
        }
    }
}
