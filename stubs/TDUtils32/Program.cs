// Stand-in for TDUtils32.exe, the uninstall-password tool of the TRUST DELETE install: "SET <pass>"
// (CLEAR clears it) is recorded as a line in tdutils32.log in STUBS_DIR.
using System.IO;
using StandIn;

namespace TDUtils32
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2 || args[0] != "SET")
            {
                return 1;
            }
            File.AppendAllText(StubData.PathOf("tdutils32.log"), "SET " + args[1] + "\n");
            return 0;
        }
    }
}
