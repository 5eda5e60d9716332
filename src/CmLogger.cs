/*
 * Writes each unhandled exception to its own text file in the Thermo_InstrumentAgent\Logs
 * directory under the shared documents folder, and creates that directory on demand.
 */
using System;
using System.IO;

namespace ChromeleonInstrumentConfigurationMonitor
{
    public static class CmLogger
    {
        public static string CloudAgentLogPath()
        {
            return Path.Combine(ICAgentRootFolder, "Logs");
        }
        public static void WriteUnhandledException(Exception ex)
        {
            string exceptionInfo =
              $"[Critial] An unhandled exception was thrown from {source}:\n\n{ex}";
            // The first three hex characters of a new GUID keep two files from colliding when they
            // are written in the same second, giving a name that ends in something like _3f9.log.
            string guid = Guid.NewGuid().ToString().Substring(0, 3);
            Directory.CreateDirectory(CloudAgentLogPath());
            File.WriteAllText(
              Path.Combine(CloudAgentLogPath(), $"_cm_service_{source}_{DateTime.Now:yyyyMMdd_HHmmss}_{guid}.log"),
              exceptionInfo);
        }
        public static string source = "ChromeleonInstrumentConfigurationMonitor";
        public static string ICAgentRootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "Thermo_InstrumentAgent");
    }
}
