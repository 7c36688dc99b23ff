using ModuleShared;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ARKModule.Tests
{
    /// <summary>
    /// Each job run against the stand-in ARK server
    /// </summary>
    public class JobTests
    {
        [Fact]
        public async Task StartInstallsAndRunsArkWithItsSettings()
        {
            var host = new Host(27110);
            host.Config.Server.MapName = "Ragnarok";
            host.Config.Server.CustomSettings["DifficultyOffset"] = "0.5";
            host.Config.Server.EnableBattlEye = false;
            host.Config.Server.EnableCrossPlay = true;
            host.Config.Server.CustomArgs = "-NoTransferFromFiltering";

            await host.Run(() =>
            {
                var arguments = host.App.ApplicationProcess.StartInfo.Arguments;
                // The map opens one quoted argument of ?-separated options. MaxPlayers=10 and the
                // session name are defaults, since this test never sets them.
                Assert.StartsWith("\"Ragnarok?listen?RCONEnabled=True?", arguments);
                Assert.Contains("?MaxPlayers=10?SessionName=My ARK Server - Powered by AMP?serverPVE=False?", arguments);
                // The custom setting follows MultiHome inside the quotes. After them,
                // EnableBattlEye=false gives -NoBattlEye, EnableCrossPlay=true gives -crossplay,
                // and CustomArgs comes last.
                Assert.EndsWith("?MultiHome=127.0.0.1?DifficultyOffset=0.5\" -NoBattlEye -crossplay -UseVivox -servergamelog -NoTransferFromFiltering", arguments);
                // No password is set, so no empty ServerPassword option may appear.
                Assert.DoesNotContain("ServerPassword=?", arguments);
                // Single fails unless exactly one task was created through the task manager, and
                // that task must have completed.
                Assert.Equal(TaskState.Completed, host.Tasks.Tasks.Single().State);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public async Task ConsoleInputIsAnswered()
        {
            var host = new Host(27120);
            await host.Run(async () =>
            {
                host.App.SendConsole("saveworld");
                await Host.Until(() => host.App.GetConsoleEntries().Any(e => e.Type == "Console" && e.Contents == "World Saved"));
            });
        }

        [Fact]
        public async Task PlayersJoinChatAndLeave()
        {
            var host = new Host(27130);
            var joined = new List<string>();
            var left = new List<string>();
            host.App.UserJoins += (sender, e) => joined.Add(e.User.Name);
            host.App.UserLeaves += (sender, e) => left.Add(e.User.Name);

            await host.Run(async () =>
            {
                host.Send("join Alice 76561198000000001");
                host.Send("chat 76561198000000001 hello there");
                await Host.Until(() => host.App.GetConsoleEntries().Any(e => e.Type == "Chat" && e.Source == "Alice" && e.Contents == "hello there"));
                // A MaxUsers of 10 matches the MaxPlayers=10 default seen in the first test.
                await Host.Until(() => host.App.Users.Count == 1 && host.App.MaxUsers == 10);

                host.Send("leave 76561198000000001");
                await Host.Until(() => left.Count == 1);
                Assert.Empty(host.App.Users);
                Assert.Equal(new[] { "Alice" }, joined);
                Assert.Equal(new[] { "Alice" }, left);
            });
        }

        [Fact]
        public async Task StopAndRestart()
        {
            var host = new Host(27140);
            await host.Run(async () =>
            {
                var first = host.App.ApplicationProcess;
                host.App.Restart();
                await Host.Until(() => host.App.State == ApplicationState.Ready && host.App.ApplicationProcess != first);
                // Restart has ended the old process, and a World Saved entry shows the world was
                // saved along the way.
                Assert.True(first.HasExited);
                Assert.Contains(host.App.GetConsoleEntries(), e => e.Type == "Console" && e.Contents == "World Saved");
            });
            Assert.True(host.App.ApplicationProcess.HasExited);

            // Stop on a server that is already stopped leaves the state at Stopped straight away.
            host.App.Stop();
            Assert.Equal(ApplicationState.Stopped, host.App.State);
        }

        [Fact]
        public async Task ACrashedServerIsStartedAgain()
        {
            var host = new Host(27150);
            await host.Run(async () =>
            {
                var first = host.App.ApplicationProcess;
                first.Kill();
                await Host.Until(() => host.App.State == ApplicationState.Ready && host.App.ApplicationProcess != first);
                // On Linux, Process.Kill sends SIGKILL, which .NET reports as exit code 137 (128 +
                // 9). The module logs this and starts the server again.
                Assert.Contains("The application stopped unexpectedly. Exit code 137", host.Log);
            });
        }

        [Fact]
        public async Task UpdateInstallsWhenStoppedAndStopsARunningServer()
        {
            var host = new Host(27160);
            // Asserted right after the call: on a stopped server, Update has installed the server
            // by the time it returns and leaves the state at Stopped.
            host.App.Update();
            Assert.Equal(ApplicationState.Stopped, host.App.State);
            Assert.True(host.App.IsGameServerInstalled());

            await host.Run(async () =>
            {
                var process = host.App.ApplicationProcess;
                // On a running server, Update stops it, ending its process, and the state comes
                // back to Stopped.
                host.App.Update();
                await Host.Until(() => host.App.State == ApplicationState.Stopped);
                Assert.True(process.HasExited);
            });
        }
    }
}
