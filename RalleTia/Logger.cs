/*
 * Sets up logging through System.Diagnostics.Trace to a text file, and offers info and error
 * writers that add a timestamp. Init writes to the machine-wide application data folder when
 * IsAdmin is true, otherwise to the per-user one. Until Init adds its file listener, the writers
 * reach only the listeners Trace already had.
 */
using System;
using System.Diagnostics;

namespace RalleTia {
    public class Logger {
        public static void Init() {
            var logFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\SOTI\DratavoRCLauncher.txt";
            bool useCommonAppDir = false;
            if(UACHelper.IsAdmin()) {
                logFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\SOTI\DratavoRCLauncher.txt";
                useCommonAppDir = true;
            }
            // AutoFlush writes each entry to the file at once, so lines already logged survive an
            // abrupt exit.
            Trace.AutoFlush = true;
            Trace.Listeners.Add(new TextWriterTraceListener(logFile, "myListener"));
            if(useCommonAppDir) {
                WriteInfo("Running as admin");
            }
            else {
                WriteInfo("Running as current user");
            }
        }

        public static void WriteInfo(string line) {
            Trace.TraceInformation(DateTime.Now + " " + line);
        }

        public static void WriteInfo(string line, params object[] variableArgs) {
            // These overloads go through string.Format, so a placeholder index beyond the supplied
            // arguments throws FormatException and nothing is logged.
            WriteInfo(string.Format(line, variableArgs));
        }

        public static void WriteError(string line) {
            Trace.TraceError(DateTime.Now + " " + line);
        }

        public static void WriteError(string line, params object[] variableArgs) {
            WriteError(string.Format(line, variableArgs));
        }
    }
}
