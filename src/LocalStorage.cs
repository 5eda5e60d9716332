/*
 * Persists the monitor's output under the common application data folder. It writes a JSON array
 * of all local instrument names, and for each instrument a Signatures\Declaration.json file
 * holding the latest declaration packet, which is overwritten on each save. Both save methods
 * swallow every exception, so callers never see a failed write.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Thermo.Adapt.Health.Contracts.SerializationHelper;
using Thermo.Adapt.Health.Contracts.Signature;

namespace ChromeleonInstrumentConfigurationMonitor
{
    public class LocalStorage
    {
        private static readonly string s_LocalInstrumentsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Mivotor\Chromeleon\Instruments");
        private static readonly string s_InstrumentListPath = Path.Combine(s_LocalInstrumentsPath, "InstrumentList.json");
        private static readonly Lazy<JsonHelper> s_JsonHelper = new Lazy<JsonHelper>();


        public static void SaveInstrumentList()
        {
            try
            {
                var root = new JArray();

                foreach (var instrument in Program.ChromeleonAccess.GetLocalInstruments().ToList())
                {
                    root.Add(instrument.Name);
                }

                // Writes straight into the instruments folder; a missing folder or any other
                // failure leaves the list unwritten.
                File.WriteAllText(s_InstrumentListPath, root.ToString(Newtonsoft.Json.Formatting.Indented));
            }
            catch
            {
                // catch everything
            }
        }

        public static void SaveDeclaration(SignaturePacket signaturePacket)
        {
            try
            {
                // The folder name is the Provider text after its last dot; when no name can be
                // found, nothing is saved.
                string instrumentName = GetInstrumentNameFromProvider(signaturePacket.Provider);
                if (string.IsNullOrWhiteSpace(instrumentName))
                {
                    return;
                }

                // save signature in instrument folder
                string path = GetLocalStorageDeclarationPath(instrumentName);
                if (!string.IsNullOrWhiteSpace(path))
                {
                    File.WriteAllText(path, s_JsonHelper.Value.SearializeJson(signaturePacket, Newtonsoft.Json.Formatting.Indented));
                }
            }
            catch
            {
                // catch everything
            }
        }

        private static string GetInstrumentNameFromProvider(string provider)
        {
            int lastDotIndex = provider.LastIndexOf('.');
            // The dot must not be the first character, and at least two characters must follow it.
            // For example, abc.Pump1 (dot at index 3, length 9) gives Pump1, while abc.X gives an
            // empty name.
            if (lastDotIndex > 0 && lastDotIndex < provider.Length - 2)
            {
                return provider.Substring(lastDotIndex + 1, provider.Length - lastDotIndex - 1).Trim();
            }

            return string.Empty;
        }
        private static string GetLocalStorageDeclarationPath(string instrumentName)
        {
            try
            {
                // Creates the Signatures folder, with any missing parent folders, on the first
                // save, and returns null if that fails.
                string path = Path.Combine(s_LocalInstrumentsPath, instrumentName, "Signatures");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                return Path.Combine(path, "Declaration.json");
            }
            catch
            { }

            return null;
        }
    }
}
