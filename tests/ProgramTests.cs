using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ChromeleonInstrumentConfigurationMonitor.Tests
{
    /// <summary>
    /// Runs the program as its own process. Every run writes the same InstrumentList.json, so these tests run one after the other.
    /// </summary>
    [Collection("Program")]
    public class ProgramTests
    {
        /// <summary>
        /// Output folder shared by every run, which is why the tests use instrument names of their
        /// own and run in one collection.
        /// </summary>
        private static readonly string s_LocalInstrumentsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Mivotor\Chromeleon\Instruments");
        private static readonly string s_InstrumentListPath = Path.Combine(s_LocalInstrumentsPath, "InstrumentList.json");

        [Fact]
        public void Start_WritesDeclarationsAndInstrumentList()
        {
            // Newtonsoft accepts the unquoted names and single quotes used here. The System device
            // has a serial number but no ModelNo, and the assertions below expect no component for
            // it.
            string instrumentA = "{ Name: 'TestStartA', ApplicationUri: 'http://pc1/TestStartA', Devices: [ { Name: 'System', Symbols: { SerialNumber: 'X' } }, " +
                "{ Name: 'Pump', Symbols: { ModelNo: 'P1', SerialNumber: 'S1' }, Devices: [ { Name: 'Valve', Symbols: { ModelNo: 'V2', SerialNumber: 'S2' } } ] } ] }";
            string instrumentB = "{ Name: 'TestStartB', ApplicationUri: 'http://pc1/TestStartB', Devices: [ { Name: 'Oven', Symbols: { ModelNo: 'O3' } } ] }";
            string directory = Directory.CreateTempSubdirectory().FullName;
            string instrumentsFile = Path.Combine(directory, "instruments.json");
            File.WriteAllText(instrumentsFile, $"[ {instrumentA} ]");
            // Deleted before the start, so a file left by an earlier run cannot satisfy
            // WaitForJson.
            DeleteOutputs("TestStartA", "TestStartB");

            using Process program = StartProgram(instrumentsFile, directory);
            try
            {
                // The condition accepts any declaration that parses; its content is checked by the
                // asserts that follow.
                JToken declaring = WaitForJson(DeclarationPath("TestStartA"), json => true, 30)["Facet"][0]["Declaring"];
                // Each Id is expected to join model and serial with dots, and the Valve's Id to
                // start with its parent Pump's P1.S1.
                Assert.Equal(new[] { "P1.S1", "P1.S1.V2.S2" }, declaring.Select(component => (string)component["Id"]));
                // The Pump component is expected to list its child Valve's Id among its
                // Components.
                Assert.Equal(new[] { "P1.S1.V2.S2" }, declaring[0]["Components"].Values<string>());
                // Compared in unindented form, so indentation in the written file does not matter.
                WaitForJson(s_InstrumentListPath, json => json.ToString(Formatting.None) == "[\"TestStartA\"]", 30);

                // Rewriting the file while the program runs: the stub's watcher reloads it, and
                // the list and a declaration for TestStartB are expected to follow.
                File.WriteAllText(instrumentsFile, $"[ {instrumentA}, {instrumentB} ]");
                WaitForJson(s_InstrumentListPath, json => json.ToString(Formatting.None) == "[\"TestStartA\",\"TestStartB\"]", 30);
                WaitForJson(DeclarationPath("TestStartB"), json => true, 30);
            }
            finally
            {
                // Kill(true) also ends child processes, so no program is left running after a pass
                // or a failure.
                program.Kill(true);
            }
        }

        [Fact]
        public void BrokenInstrumentsFile_IsLoggedAndEndsTheProgram()
        {
            string directory = Directory.CreateTempSubdirectory().FullName;
            string instrumentsFile = Path.Combine(directory, "instruments.json");
            // Not JSON, so the stub's first Load throws when the access object is created, before
            // any watcher exists.
            File.WriteAllText(instrumentsFile, "not json");

            using Process program = StartProgram(instrumentsFile, directory);
            // The program is expected to end on its own; WaitForExit returns false if it is still
            // running after 30 s.
            Assert.True(program.WaitForExit(30000));
            // Each test has a fresh working directory, so exactly one matching log file is
            // expected there.
            string log = Assert.Single(Directory.GetFiles(Path.Combine(directory, "Thermo_InstrumentAgent", "Logs"), "_cm_service_ChromeleonInstrumentConfigurationMonitor_*.log"));
            Assert.Contains("JsonReaderException", File.ReadAllText(log));
        }

        [Fact]
        public void InstrumentInError_IsConnectedAgainWithinTheMinute()
        {
            string good = "{ Name: 'TestGood', ApplicationUri: 'http://pc1/TestGood', Devices: [ { Name: 'Pump', Symbols: { ModelNo: 'P1' } } ] }";
            // ERROR is replaced below, once by an Error property and once by nothing, so the same
            // entry is written in both states.
            string broken = "{ Name: 'TestBroken', ApplicationUri: 'http://pc1/TestBroken', Devices: [ { Name: 'Pump', Symbols: { ModelNo: 'P1' } } ]ERROR }";
            string directory = Directory.CreateTempSubdirectory().FullName;
            string instrumentsFile = Path.Combine(directory, "instruments.json");
            // With an Error, the stub's ConnectAsync sets that text and moves the instrument to
            // CmProgress.Error instead of Busy.
            File.WriteAllText(instrumentsFile, $"[ {good}, {broken.Replace("ERROR", ", Error: 'No connection'")} ]");
            DeleteOutputs("TestGood", "TestBroken");

            using Process program = StartProgram(instrumentsFile, directory);
            try
            {
                WaitForJson(DeclarationPath("TestGood"), json => true, 30);
                // Checked once TestGood's declaration exists: the instrument in error is expected
                // to have none at that moment.
                Assert.False(File.Exists(DeclarationPath("TestBroken")));

                // The stub updates the same instrument object and raises only SymbolTable; it
                // reads Error again only inside ConnectAsync, so this declaration can appear only
                // after the program connects again. The 90 s wait leaves room beyond the minute
                // named by the test.
                File.WriteAllText(instrumentsFile, $"[ {good}, {broken.Replace("ERROR", "")} ]");
                WaitForJson(DeclarationPath("TestBroken"), json => true, 90);
            }
            finally
            {
                program.Kill(true);
            }
        }

        private static Process StartProgram(string instrumentsFile, string workingDirectory)
        {
            // Runs the program's dll from the test output folder through the dotnet host. The
            // variable is set on this start info only, so only the child process sees it.
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ChromeleonInstrumentConfigurationMonitor.dll"));
            // The working directory is the temp folder, which is where the broken-file test looks
            // for the program's logs.
            startInfo.WorkingDirectory = workingDirectory;
            startInfo.Environment["CHROMELEON_INSTRUMENTS"] = instrumentsFile;
            return Process.Start(startInfo);
        }

        private static string DeclarationPath(string instrumentName)
        {
            return Path.Combine(s_LocalInstrumentsPath, instrumentName, "Signatures", "Declaration.json");
        }

        private static void DeleteOutputs(params string[] instrumentNames)
        {
            // Also removes the shared instrument list, so the list checks cannot pass on an old
            // file.
            foreach (string path in instrumentNames.Select(DeclarationPath).Append(s_InstrumentListPath).Where(File.Exists))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Reads and parses the file every 200 ms until the condition holds, for up to the given
        /// number of seconds; 30 s gives at most about 150 tries. IO and JSON errors count as not
        /// yet written, and any other exception ends the test at once.
        /// </summary>
        private static JToken WaitForJson(string path, Func<JToken, bool> condition, int seconds)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (stopwatch.Elapsed < TimeSpan.FromSeconds(seconds))
            {
                try
                {
                    JToken json = JToken.Parse(File.ReadAllText(path));
                    if (condition(json))
                    {
                        return json;
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is JsonException)
                {
                    // not written yet, or half written
                }

                Thread.Sleep(200);
            }

            // Assert.Fail throws, so the return after it is never reached; it is only there so the
            // method compiles.
            Assert.Fail($"{path} was not written as expected within {seconds} s.");
            return null;
        }
    }
}
