/*
 * Tests that need no running server. A manager pointed at port 1 must throw DatabaseException.
 * Logging at Information level must drop debug text and write information and errors with their
 * level in brackets.
 */
using System;
using System.IO;
using Ion.Core;
using Ion.Storage;
using Xunit;

namespace Ion.Tests
{
    public class StorageAndLogTests
    {
        [Fact]
        public void UnreachableDatabaseThrowsDatabaseException()
        {
            DatabaseManager manager = new DatabaseManager(new DatabaseServer("127.0.0.1", 1, "ion", "ion"), new Database("ion_test", 0, 1));
            Assert.Throws<DatabaseException>(() => manager.GetClient());
        }

        [Fact]
        public void LogWritesFromTheMinimumLevelUp()
        {
            TextWriter console = Console.Out;
            StringWriter written = new StringWriter();
            // Console output goes to a StringWriter and is restored in finally, so later tests do
            // not keep writing into it if a call fails.
            Console.SetOut(written);
            try
            {
                Logging log = new Logging(LogType.Information);
                log.WriteDebug("hidden");
                log.WriteInformation("shown");
                log.WriteError("failed");
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.DoesNotContain("hidden", written.ToString());
            Assert.Contains("[Information] shown", written.ToString());
            Assert.Contains("[Error] failed", written.ToString());
        }
    }
}
