/*
 * Tests how the ARK app turns raw server output into console entries, log lines and join events,
 * and how it fails when its files are absent. Each test builds its own Host, drives App directly,
 * then checks its state.
 */
using ModuleShared;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ARKModule.Tests
{
    public class OutputTests
    {
        [Fact]
        public void EachLineOfOutputReachesItsHandler()
        {
            var host = new Host(27100);
            var joined = new List<SimpleUser>();
            host.App.UserJoins += (sender, e) => joined.Add(e.User);

            // Four lines in one string, split on newlines; the timestamps are expected to be
            // stripped from the resulting entries.
            host.App.ProcessOutput("2026.12.10_20.00.00: Alice (Alice): hello there\n0. Bob, 76561198000000002\n2026.12.10_20.00.01: Bob joined this ARK!\nWorld Saved");

            Assert.Collection(host.App.GetConsoleEntries(),
                e => Assert.Equal(("Chat", "Alice", "hello there"), (e.Type, e.Source, e.Contents)),
                e => Assert.Equal(("Console", "Bob joined this ARK!"), (e.Type, e.Contents)),
                e => Assert.Equal(("Console", "World Saved"), (e.Type, e.Contents)));
            Assert.Contains("Chat Alice: hello there", host.Log);
            // The numbered line yields no console entry, only a user whose SessionID is its
            // leading index, 0 here.
            Assert.Equal(("Bob", "76561198000000002", "0"), (joined.Single().Name, joined.Single().Id, joined.Single().SessionID));
            Assert.Same(joined.Single(), host.App.Users.Single());
        }

        [Fact]
        public void AMissingAppFailsUpdateAndStart()
        {
            // A fresh empty temporary directory means the app is not there.
            var host = new Host(27100, Directory.CreateTempSubdirectory().FullName);

            host.App.Update();
            Assert.Equal(ApplicationState.Failed, host.App.State);

            Assert.Equal("ARK could not be installed", host.App.Start().Reason);
            Assert.Equal(ApplicationState.Failed, host.App.State);
        }
    }
}
