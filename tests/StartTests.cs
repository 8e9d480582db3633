/*
 * Runs the built program as its own process with a cap of one connection. A second client is
 * refused while the first is connected and accepted once the first has gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Ion.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartedProgramListensAndAcceptsAgainOnceAPlaceIsFree()
        {
            const int port = 37122;
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Ion.dll") + " " + ServerTest.Settings(port, 1)) { RedirectStandardOutput = true };
            using (Process server = Process.Start(start))
            {
                try
                {
                    // The first console line names the port and the cap, so the server is
                    // listening before any client connects.
                    Assert.Contains("Listening on port " + port + " for 1 connections", server.StandardOutput.ReadLine());
                    using (Client first = new Client(port))
                    {
                        first.Expect("HELLO");
                        // The second connection is closed at once, which Next shows as null.
                        using (Client refused = new Client(port))
                            Assert.Null(refused.Next());
                    }
                    // The pause gives the server time to drop the first client before the next one
                    // connects.
                    Thread.Sleep(500);
                    using (Client next = new Client(port))
                        next.Expect("HELLO");
                }
                finally
                {
                    // The process is killed in finally, so a failed assert does not leave it
                    // running.
                    server.Kill();
                }
            }
        }
    }
}
