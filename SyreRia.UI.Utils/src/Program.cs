/*
 * Command-line tool that opens a log, runs the command named by its first argument, and closes the
 * log even if the command throws.
 */
using SyreRia.UI;

using Microsoft.Win32;

namespace SyreRia.UI.Utils
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                Utils.InitializeLog("SyreRia.UI.Utils.log");

                // Only args[0] is examined; any further arguments are ignored.
                if (args.Length > 0)
                {
                    switch (args[0])
                    {
                        case "/CheckStopUI":
                            {
                                Utils.CheckStopUI();
                                break;
                            }
                        default:
                            {
                                // An unknown command is logged rather than treated as an error, so
                                // the process still ends normally.
                                Utils.AddToLog("Unsupported command line argument: {0}", args[0]);
                                break;
                            }
                    }
                }
                else
                {
                    Utils.AddToLog("Invalid syntax: SyreRia.UI.Utils.exe <command>");
                    Utils.AddToLog("  <command>:");
                    Utils.AddToLog("    /CheckStopUI");
                }
            }
            finally
            {
                // Runs on every path so buffered log lines reach the file before the process
                // exits.
                Utils.FinalizeLog();
            }
        }
    }
}
