/*
 * Tests the launcher end to end, and the null-property converter that formats its log line. The
 * first test writes a parameters file and runs Main while the viewer's named event is already set.
 * It then reads the shared log file back and checks the logged JSON. The second test serializes a
 * small class directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using CalraVex;
using Xunit;

namespace RalleTia.Tests {
    public class LauncherTests {
        [Fact]
        public void MainLogsTheParametersAndPublishesThem() {
            string deviceId = Guid.NewGuid().ToString();
            string parametersFile = Path.GetTempFileName();
            // Only three properties are given; SkinName stays null and must not appear in the log.
            File.WriteAllText(parametersFile, "{\"Host\":\"localhost\",\"DeviceId\":\"" + deviceId + "\",\"ConnectionTimeout\":45}");

            // The viewer's part: its event is set, so that Dispose does not wait.
            using(var viewerEvent = new EventWaitHandle(true, EventResetMode.AutoReset, RemoteControlInterop.EventName)) {
                Program.Main(new[] { parametersFile });
            }

            // Logger.Init's path as admin: tests run as root.
            var logFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\SOTI\DratavoRCLauncher.txt";
            string[] log;
            // FileShare.ReadWrite allows opening the log while the logger may still hold it open
            // for writing.
            using(var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
                log = reader.ReadToEnd().Split('\n');
            }
            Assert.Contains(log, line => line.Contains("Running as admin"));
            // The fresh GUID picks out this run's line, even if the log holds earlier runs; Single
            // also fails if the line was logged twice.
            string parametersLine = log.Single(line => line.Contains(deviceId));
            Assert.Contains("\"Host\":\"localhost\"", parametersLine);
            Assert.Contains("\"ConnectionTimeout\":45", parametersLine);
            Assert.DoesNotContain("SkinName", parametersLine);
        }

        class Message {
            public string Empty { get; set; }
            [ScriptIgnore]
            public string Ignored { get; set; }
            public string Text { get; set; }
        }

        [Fact]
        public void ConverterKeepsOnlySetPropertiesThatAreNotIgnored() {
            var message = new Message { Ignored = "hidden", Text = "shown" };
            var serialized = new NullPropertiesConverter().Serialize(message, new JavaScriptSerializer());
            // Empty is null and Ignored carries ScriptIgnore, so Text is the only key left.
            Assert.Equal(new[] { "Text" }, serialized.Keys);
        }
    }
}
