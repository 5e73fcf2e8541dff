using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

using Example;
using Xunit;
using DSI = JB_TradeStation_DSI.JB_TradeStation_DSI;

namespace Tests
{
    // Before the library first runs: points its data folder at a fresh one (so that no test touches a real one),
    // starts the DSI service stand-in and writes its config.json there as the setting.
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Static, so it is fixed once per process and the tests can build paths with it without
        /// holding the fixture.
        /// </summary>
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "JB_TradeStation");
        private readonly HttpListener m_service;

        public ServiceFixture()
        {
            // Gets the parent of DataFolder, whose last part is JB_TradeStation; it is set before
            // any library call, as the class comment requires.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.GetDirectoryName(DataFolder));
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            m_service = DsiService.Program.start(port);
            Directory.CreateDirectory(DataFolder);
            string config = new WebClient().DownloadString(String.Format("http://127.0.0.1:{0}/jb/dsi/config.json", port));
            File.WriteAllText(Path.Combine(DataFolder, "JB_TradeStation_DSI.json"), config);
        }

        public void Dispose()
        {
            m_service.Stop();
        }
    }

    // The library keeps its state in statics for the whole process: every test runs as customer 3503221.
    public class JB_TradeStation_DSITests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// Every test gets this customer ID; BarDate stays at its default.
        /// </summary>
        private readonly ScriptObject m_elObj = new ScriptObject(3503221);

        /// <summary>
        /// Creates any missing parent folders, so "DSI/RUT/1999.csv" can be written directly.
        /// </summary>
        private static string dataFile(string name)
        {
            string path = Path.Combine(ServiceFixture.DataFolder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        private static void runStep(string step)
        {
            // Calls a private static parameterless method by name; a wrong name gives null here
            // and Invoke then throws.
            typeof(DSI).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        [Fact]
        public void getDSIReadsTheStoredValueOfTheMappedSymbol()
        {
            File.WriteAllText(dataFile(".symbols"), "@RTY,RUT\n");
            File.WriteAllText(dataFile("DSI/RUT/1999.csv"), "19990105,61.5\n19990106,58\n");
            // A file with the same name at the folder root holds 99; the expected 61.5 shows the
            // lookup reads DSI/RUT/1999.csv.
            File.WriteAllText(dataFile("1999.csv"), "19990105,99\n");

            // 990105 is 1999-01-05, which gives the key 19990105.
            Assert.Equal(61.5, DSI.getDSI(m_elObj, "@RTY", 990105));
            Assert.Equal(0, DSI.getDSI(m_elObj, "@RTY", 990107));
            // Unknown symbols pass through; one that leaves the DSI folder reads nothing.
            Assert.Equal(58, DSI.getDSI(m_elObj, "RUT", 990106));
            Assert.Equal(0, DSI.getDSI(m_elObj, "..", 990105));

            // A failure that can't be logged, the log being held by another write, is skipped.
            File.WriteAllText(dataFile("DSI/RUT/1998.csv"), "19980105,40\n\n");
            using (File.Open(dataFile("JB_TradeStation_DSI.log"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.Equal(40, DSI.getDSI(m_elObj, "@RTY", 980105));
            }
        }

        [Fact]
        public void theSubscriptionCheckRefusesAndNoUpdateRuns()
        {
            Assert.False(DSI.isAuthorized(m_elObj));
            Assert.False(DSI.isAllowed());
            Assert.Equal(0, DSI.updDSI(m_elObj, "@ES", 1240105));
        }

        [Fact]
        public void dbgDSIReturnsTheTokenLastSent()
        {
            // Called first so that a token has been sent before dbgDSI reads it back.
            DSI.isAuthorized(m_elObj);
            string token = DSI.dbgDSI(m_elObj, "@ES", 1240105);

            // Undoes the URL escaping, then Base64, then UTF-8, leaving the customer ID, a bar and
            // 32 lowercase hex digits.
            string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(Uri.UnescapeDataString(token)));
            Assert.Matches(new Regex("^3503221\\|[0-9a-f]{32}$"), decoded);
        }

        [Fact]
        public void theUpdateSyncsTheServiceDataIntoTheCsvFiles()
        {
            string symbolsFile = dataFile(".symbols");
            File.WriteAllText(symbolsFile, "@RTY,RUT\n");
            // Aged eight days before the steps run; the check below expects the file to be
            // replaced by the service's list.
            File.SetLastWriteTime(symbolsFile, DateTime.Now.AddDays(-8));
            File.WriteAllText(dataFile("DSI/NDX/2024.csv"), "20240105,1\n");
            string serviceFolder = AppDomain.CurrentDomain.BaseDirectory;
            string[] synced = File.ReadAllLines(Path.Combine(serviceFolder, "dsi.csv"));

            // Access is refused, so the private steps are run directly.
            Assert.False(DSI.isAllowed());
            runStep("updateConfigFile");
            runStep("updateSymbolsFile");
            runStep("updateDSIFiles");

            // Empty lines in the written file are dropped before the comparison.
            Assert.Equal(File.ReadAllLines(Path.Combine(serviceFolder, "symbols.csv")), File.ReadAllLines(symbolsFile).Where(line => line.Length > 0));
            foreach (string line in synced.Where(line => !line.StartsWith("NDX20240105")))
            {
                string key = line.Split(',')[0];
                // For a key such as ABC20240112, symbol is ABC and year is 2024, so the check
                // looks for "20240112,<value>" in DSI/ABC/2024.csv.
                string symbol = key.Substring(0, key.Length - 8);
                string year = key.Substring(symbol.Length, 4);
                Assert.Contains(line.Substring(symbol.Length), File.ReadAllLines(dataFile("DSI/" + symbol + "/" + year + ".csv")));
            }
            Assert.Equal("20240112", File.ReadAllText(dataFile(".updated")).Trim());
            Assert.Equal(19, DSI.getDSI(m_elObj, "@ES", 1240112));

            // A line already stored with another value is kept and logged.
            Assert.Equal(new[] { "20240105,1" }, File.ReadAllLines(dataFile("DSI/NDX/2024.csv")).Where(line => line.StartsWith("20240105,")));
            Assert.Contains("DUP_!MATCH: NDX20240105", File.ReadAllText(dataFile("JB_TradeStation_DSI.log")));
        }
    }
}
