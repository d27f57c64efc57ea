using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace GRT.Tests
{
    // Exposes the calls that the service host makes.
    public class HostedService : GRT
    {
        public void CallOnStart() { OnStart(new string[0]); }
        public void CallOnStop() { OnStop(); }
    }

    // Every test listens as Graphite on the port of the test's App.config, so they run one at a time.
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder and sees
        /// only its own events.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly TcpListener graphite = new TcpListener(IPAddress.Loopback, 42003);

        public ServiceTests()
        {
            Directory.CreateDirectory(folder);
            // Mono's local event log type stores entries as files under this folder.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(folder, "repository.txt"));
            // The report lines that the tests expect, such as test.cpu0 12 and test.freememory
            // 2048, carry the values written here.
            File.WriteAllLines(Path.Combine(folder, "repository.txt"), new[] {
                "Win32_PerfFormattedData_PerfOS_Processor;Name=0;PercentProcessorTime=12",
                "Win32_PerfFormattedData_PerfOS_Processor;Name=1;PercentProcessorTime=7",
                "Win32_OperatingSystem;FreePhysicalMemory=2048" });
        }

        public void Dispose()
        {
            // The listener is stopped first so the port is free for the next test.
            graphite.Stop();
            Directory.Delete(folder, true);
        }

        // Listens and hands back what the first connection sends.
        Task<string> Receive()
        {
            // Starting before the service connects lets the connection wait in the backlog;
            // ReadToEnd returns only once the sender closes, so the task yields the whole report.
            graphite.Start();
            return Task.Run(() =>
            {
                using (var client = graphite.AcceptTcpClient())
                {
                    return new StreamReader(client.GetStream()).ReadToEnd();
                }
            });
        }

        static List<EventLogEntry> Events()
        {
            return new EventLog("Application").Entries.Cast<EventLogEntry>().ToList();
        }

        static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        [Fact]
        public async Task StartReportsWithinTheIntervalAndStopIsLogged()
        {
            var report = Receive();
            var service = new HostedService();
            service.CallOnStart();
            // The five-second delay bounds the wait, and the service is stopped either way before
            // any assertion can fail.
            var first = await Task.WhenAny(report, Task.Delay(5000));
            service.CallOnStop();

            Assert.True(first == report, "no report within the interval");
            Assert.Contains("test.freememory 2048 ", await report);
            var stopped = Events().Single(e => e.InstanceId == 230);
            Assert.Equal("Service stopped successfully", stopped.Message);
            Assert.Equal(EventLogEntryType.Information, stopped.EntryType);
        }

        [Fact]
        public async Task ReportSendsALinePerResultAndLogsAFailingQuery()
        {
            var report = Receive();
            long before = Now();
            new GRT().reportToGraphite(null, null);
            long after = Now();

            // Every line ends in a newline, so splitting leaves one trailing empty element, which
            // is checked and then dropped.
            var lines = (await report).Split('\n');
            Assert.Equal("", lines.Last());
            lines = lines.Take(lines.Length - 1).ToArray();
            Assert.Equal(new[] { "test.cpu0 12", "test.cpu1 7", "test.freememory 2048" },
                         lines.Select(line => line.Substring(0, line.LastIndexOf(' '))));
            // Each line ends in a timestamp in Unix seconds, taken between the two readings of the
            // clock.
            Assert.All(lines, line => Assert.InRange(long.Parse(line.Substring(line.LastIndexOf(' ') + 1)), before, after));
            var logged = Events().Single(e => e.InstanceId == 231);
            Assert.StartsWith("Queryextender: ", logged.Message);
            Assert.Equal(EventLogEntryType.Error, logged.EntryType);
        }

        [Fact]
        public async Task AFailedReportIsSentWithTheNext()
        {
            var service = new GRT();
            // The listener is not started yet, so the connection is refused.
            Assert.ThrowsAny<SocketException>(() => service.reportToGraphite(null, null));

            var report = Receive();
            service.reportToGraphite(null, null);
            // The second report must carry the failed report's lines as well as its own, so the
            // freememory line appears twice.
            Assert.Equal(2, (await report).Split('\n').Count(line => line.StartsWith("test.freememory 2048 ")));
        }

        [Fact]
        public void SeverityGivesTheEntryTypeUnderTheFixedSource()
        {
            // Severities 1, 2 and 3 should map to Information, Warning and Error.
            eventlogwriter.wrevt("one", 1, 1);
            eventlogwriter.wrevt("two", 2, 2);
            eventlogwriter.wrevt("three", 3, 3);

            var events = Events();
            Assert.Equal(new[] { EventLogEntryType.Information, EventLogEntryType.Warning, EventLogEntryType.Error },
                         events.Select(e => e.EntryType).ToArray());
            Assert.All(events, e => Assert.Equal("Graphite Reporting Tool (GRT)", e.Source));
        }
    }
}
