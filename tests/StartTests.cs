using System;
using Xunit;

namespace QueryServer.Tests
{
    public class StartTests
    {
        [Fact]
        public void BadCommandLinePrintsUsageNamingEveryOption()
        {
            using (var server = new ServerProcess("mono", ServerProcess.Exe + " --bogus", ServerProcess.Settings))
            {
                Int32 code;
                Assert.True(server.WaitForExit(30000, out code));
                Assert.Contains("Error parsing command line", server.Output);
                Assert.Contains("--xmlpath", server.Output);
                Assert.Contains("--interactive", server.Output);
                Assert.Contains("--serviceName", server.Output);
            }
        }

        [Fact]
        public void ServiceExitsWithOneWhenTheDatabaseCannotBeReached()
        {
            using (var server = ServerProcess.Service(ServerProcess.SettingsWith("10012", "1")))
            {
                Int32 code;
                Assert.True(server.WaitForExit(30000, out code), server.Output);
                Assert.Equal(1, code);
                Assert.Contains("Error Reading DataBase", server.Output);
            }
        }
    }
}
