using System;
using System.IO;
using System.Linq;
using TDCSLib;
using Xunit;

namespace TDCS.Tests
{
    public class LoggingAndServiceTests
    {
        private static string TodayLog(string prefix) =>
            Path.Combine(Consts.LogPath, prefix + DateTime.Today.ToString("yyyyMMdd") + ".log");

        [Fact]
        public void VerboseWritesTheLineOfItsModulePlainOrEncrypted()
        {
            var message = "plain " + Guid.NewGuid();
            Utils.Verbose(message, TdCsModule.TdCsRegistrationTool, false);
            Assert.EndsWith(" : " + message, File.ReadAllLines(TodayLog("TDCSRegistrationTool_")).Last());

            var secret = "secret " + Guid.NewGuid();
            Utils.Verbose(secret, TdCsModule.TdCsSvc, true);
            var line = File.ReadAllLines(TodayLog("TDCSSvc_")).Last();
            Assert.DoesNotContain("secret", line);
            Assert.Equal(0, Convert.FromBase64String(line).Length % 16);
        }

        [Fact]
        public void CleanupLogDeletesLogsOlderThanTheRetention()
        {
            string LogOf(int daysAgo) => Path.Combine(Consts.LogPath, "TDCSCleanupTest_" + DateTime.Today.AddDays(-daysAgo).ToString("yyyyMMdd") + ".log");
            foreach (var days in new[] { 0, 5, 9 })
            {
                File.WriteAllText(LogOf(days), "log");
            }

            Utils.CleanupLog("TDCSCleanupTest", 7, TdCsModule.TdCsSvc, false);
            Assert.True(File.Exists(LogOf(0)));
            Assert.True(File.Exists(LogOf(5)));
            Assert.False(File.Exists(LogOf(9)));

            // a retention out of 2..30 days keeps two days
            Utils.CleanupLog("TDCSCleanupTest", 31, TdCsModule.TdCsSvc, false);
            Assert.True(File.Exists(LogOf(0)));
            Assert.False(File.Exists(LogOf(5)));
            File.Delete(LogOf(0));
        }

        [Fact]
        public void RestartServicesRestartsTheServicesAndFailsWhenOneIsNotInstalled()
        {
            using (var folder = new StandInFolder())
            {
                var services = folder.FileOf("services.txt");
                File.WriteAllText(services, "[Services]\nTDCSCheckSvc=Stopped\nTDCSCommSvc=Running\n");

                Assert.True(Utils.RestartServices(TdCsModule.TdCsSvc, false));
                Assert.Equal(new[] { "[Services]", "TDCSCheckSvc=Running", "TDCSCommSvc=Running" }, File.ReadAllLines(services));

                File.WriteAllText(services, "[Services]\nTDCSCheckSvc=Running\n");
                Assert.False(Utils.RestartServices(TdCsModule.TdCsSvc, false));
            }
        }
    }
}
