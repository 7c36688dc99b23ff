/*
 * Builds each test's module the way AMP would: the settings are filled in first, then ModuleMain
 * is created with the host itself as logger, and Init and PostInit run so the application is ready
 * to start. Run brackets a test between Start and Stop and removes the install folder afterwards.
 * Until polls a condition against a time limit, and Send stands in for a game client, so a test
 * needs only a Host and these calls.
 */
using ARKModule;
using ModuleShared;
using steamcmdplugin;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ARKModule.Tests
{
    /// <summary>
    /// Plays AMP's part in a test: ModuleMain on a fresh install folder, with the stand-in server's depot and its
    /// own ports on 127.0.0.1
    /// </summary>
    public class Host : ILogger
    {
        /// <summary>
        /// Five levels up from the test binary's folder is the repository root, assuming the usual
        /// bin/&lt;configuration&gt;/&lt;framework&gt; layout under the test project.
        /// </summary>
        public static readonly string Depot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/depot"));
        public readonly ARKConfigStore Config = new ARKConfigStore();
        public readonly TaskManager Tasks = new TaskManager();
        /// <summary>
        /// A ConcurrentQueue can be written and read from different threads at once.
        /// </summary>
        public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
        public readonly ARKApplication App;

        /// <summary>
        /// Uses three consecutive ports from the given one: 27110 gives game 27110, query 27111 and
        /// RCON 27112. The tests space their bases ten apart so that none overlap.
        /// </summary>
        public Host(int port, string depot = null)
        {
            // A new folder for each host under the temp directory, so every test installs from the
            // depot afresh.
            Config.Server.SteamCMDPath = Path.Combine(Path.GetTempPath(), "arkmodule-" + Guid.NewGuid().ToString("N"));
            Config.Server.RCONConnectDelay = 0;
            Config.Network.IPBinding = "127.0.0.1";
            Config.Network.GamePort = port;
            Config.Network.QueryPort = port + 1;
            Config.Network.RCONPort = port + 2;
            var module = new ModuleMain(Config, this, Tasks, new Steamcmdhelper(depot ?? Depot), SupportedOS.Linux);
            module.Init(out var application);
            module.PostInit();
            // The cast exposes members beyond IApplicationWrapper, such as Users, SendConsole and
            // IsGameServerInstalled.
            App = (ARKApplication)application;
        }

        /// <summary>
        /// Starts the server, waits for Ready, runs the test, then stops the server whatever happened
        /// </summary>
        public async Task Run(Func<Task> test)
        {
            try
            {
                Assert.True(App.Start().Succeeded);
                await Until(() => App.State == ApplicationState.Ready);
                await test();
            }
            finally
            {
                // Runs even when Start, the wait or the test fails; the folder is deleted only
                // once the state has reached Stopped.
                App.Stop();
                await Until(() => App.State == ApplicationState.Stopped);
                Directory.Delete(Config.Server.SteamCMDPath, true);
            }
        }

        /// <summary>
        /// Checks the condition at 0, 100, 200 ms and so on, counting only the delays. If it is
        /// still false at 20000 ms with the default limit, the test fails.
        /// </summary>
        public static async Task Until(Func<bool> condition, int seconds = 20)
        {
            for (var waited = 0; !condition(); waited += 100)
            {
                Assert.True(waited < seconds * 1000, "timed out");
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Plays a game client: sends one datagram to the server's game port
        /// </summary>
        public void Send(string datagram)
        {
            using (var client = new UdpClient())
            {
                var bytes = Encoding.UTF8.GetBytes(datagram);
                client.Send(bytes, bytes.Length, Config.Network.IPBinding, Config.Network.GamePort);
            }
        }

        public void Info(string message) => Log.Enqueue(message);
        public void Warning(string message) => Log.Enqueue(message);
        public void Debug(string message) => Log.Enqueue(message);
        public void ConsoleOutput(string message) => Log.Enqueue(message);
        /// <summary>
        /// Other messages are queued unchanged, so a test can match a log line exactly.
        /// </summary>
        public void Chat(string user, string message) => Log.Enqueue($"Chat {user}: {message}");
    }
}
