/*
 * Starts the server three ways and checks how it behaves: with an unknown option, as a service
 * whose database port cannot be reached, and interactively. Each test runs its own process, and
 * settings copies with distinct ports keep the runs from clashing.
 */
using System;
using System.Net.Sockets;
using xEngine.Connector.ServerSocket;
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
            // Database port 1 makes the database check fail, so the service is expected to exit on
            // its own with code 1.
            using (var server = ServerProcess.Service(ServerProcess.SettingsWith("10012", "1")))
            {
                Int32 code;
                Assert.True(server.WaitForExit(30000, out code), server.Output);
                Assert.Equal(1, code);
                Assert.Contains("Error Reading DataBase", server.Output);
            }
        }

        [Fact]
        public void InteractiveStartAnswersClientsWhileItsWindowIsOpen()
        {
            String settings = ServerProcess.SettingsWith("10011", "3306");
            // The nested using statements dispose the client before the server is stopped.
            using (var server = new ServerProcess("mono", ServerProcess.Exe + " --interactive --xmlpath " + settings, settings))
            using (TcpClient client = server.Connect())
            {
                Object result;
                ServerProcess.Send(client, ServerProcess.Request(kvQueryType.SCALARSTRING_QUERY, "SELECT 'shown'"), out result);
                // The scalar string query comes back as a string deserialized from the response
                // blob.
                Assert.Equal("shown", result);
            }
        }
    }
}
