using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WpfApp.Tests
{
    static class TestSetup
    {
        /// <summary>
        /// Each run is a first start with no stored imsi. On Linux the system folder is empty, so
        /// ConfigUtil looks for SkyUserImsi.txt in the working directory and cannot save it.
        /// </summary>
        [ModuleInitializer]
        internal static void RemoveImsiFile()
        {
            File.Delete("SkyUserImsi.txt");
        }
    }
}
