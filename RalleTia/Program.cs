/*
 * Launcher entry point: reads JSON parameters from the file named by the first argument, logs them
 * without their null properties, and then publishes them through the interop.
 */
using System.IO;
using System.Web.Script.Serialization;
using CalraVex;

namespace RalleTia {
    public class Program {
        public static void Main(string[] args) {
            Logger.Init();
            var parameters = new JavaScriptSerializer().Deserialize<RemoteControlParameters>(File.ReadAllText(args[0]));
            var logSerializer = new JavaScriptSerializer();
            logSerializer.RegisterConverters(new JavaScriptConverter[] { new NullPropertiesConverter() });
            Logger.WriteInfo("Parameters: {0}", logSerializer.Serialize(parameters));
            // The empty block constructs the interop, which writes the shared block, and then
            // disposes it at once.
            using(new RemoteControlInterop(parameters)) {
            }
        }
    }
}
