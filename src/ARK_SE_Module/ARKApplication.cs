/*
 * Installs, launches, watches and stops a dedicated game server process, and talks to it over
 * RCON. Start installs the server through the steamcmd helper when its executable is missing,
 * builds the command line from the config, and starts the process; SetupRCON then waits, connects,
 * and begins a five-second polling loop that reads the player list and game log. Output lines from
 * RCON events and from polling are passed to ProcessOutput, and the MessageHandler-tagged methods
 * at the end each take a regex Match of one line. The shared State property gates every path:
 * SetupRCON proceeds only from PreStart, polling runs only in Ready, and the exit handler reads
 * Stopping or Restarting to decide whether an exit was expected and whether to start again.
 * PostInit must run before Start, because the install check and SetupProcess read currentApp.
 */
using ModuleShared;
using steamcmdplugin;
using RCONPlugin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Net;

namespace ARKModule
{
    /// <summary>
    /// A collection of methods for managing an ARK dedicated server
    /// </summary>
    public class ARKApplication : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList
    {
        /// <summary>
        /// Every path, password, port and flag is read from this module's config at the moment of
        /// use, so config changes take effect on the next Start.
        /// </summary>
        private readonly ModuleMain module; //Reference to the master module
        /// <summary>
        /// Stays null until PostInit; IsGameServerInstalled and SetupProcess dereference
        /// currentApp.ID, so calling Start before PostInit throws a NullReferenceException.
        /// </summary>
        private Steamcmdhelper.AppInfo currentApp = null;
        /// <summary>
        /// One client is created in the constructor and reused for every launch; it is disconnected
        /// on stop or exit and connected again in SetupRCON.
        /// </summary>
        private SourceRconClient rcon;
        /// <summary>
        /// Created in Start and ended either by SetupRCON or by the exit handler; it is null until
        /// the first Start, which is why the exit handler uses ?. on it.
        /// </summary>
        RunningTask CurrentTask;

        /// <summary>
        /// Paths are relative to SteamCMDPath/&lt;app id&gt;; an OS value missing from this
        /// dictionary makes the lookup throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<SupportedOS, string> ServerExecutablePath = new Dictionary<SupportedOS, string> {
            { SupportedOS.Windows, @"ShooterGame\Binaries\Win64\ShooterGameServer.exe" },
            { SupportedOS.Linux, @"ShooterGame/Binaries/Linux/ShooterGameServer" },
        };
        /// <summary>
        /// Set anew in SetupProcess for each launch, then used in three places: the
        /// ServerAdminPassword launch option, the RCON login, and the enablecheats command. All
        /// three therefore match within one launch.
        /// </summary>
        string RCONPassword = "";

        CancellationToken updateCancelToken;
        /// <summary>
        /// Created when startup completes, then cancelled and disposed by the exit handler, which
        /// stops the StartUpdateInterval loop.
        /// </summary>
        CancellationTokenSource tokenSource;

        public string ApplicationName => "ARK: Survival Evolved";
        /// <summary>
        /// Maps to the same SteamCMDPath setting that the install check and SetupProcess combine
        /// with the app id.
        /// </summary>
        public string BaseDirectory {
            get => module.ARKConfig.Server.SteamCMDPath;
            set => module.ARKConfig.Server.SteamCMDPath = value;
        }

        public string ModuleName => "ARKModule";
        public int MaxUsers => module.ARKConfig.Server.PlayerLimit;


        /// <summary>
        /// RCON returns this body when a command produces no output; Rcon_DataReceived and
        /// GetUpdates drop it so it never shows as console text.
        /// </summary>
        private const string NoResponseText = "Server received, But no response!!";

        #region SimpleUserList
        //IUserList
        public List<SimpleUser> Users { get; set; }

        #region Events

        public event EventHandler<UserEventArgs> UserJoins;
        public event EventHandler<UserEventArgs> UserLeaves;
        #endregion
        #endregion

        /// <summary>
        /// The DataReceived handler is attached once here, so reusing the same rcon client across
        /// restarts never attaches it twice.
        /// </summary>
        public ARKApplication(ModuleMain module) : base()
        {
            this.module = module;
            Users = new List<SimpleUser>();
            this.rcon = new SourceRconClient();
            rcon.DataReceived += Rcon_DataReceived;
        }

        
        /// <summary>
        /// Subscribes to steamcmd progress and resolves the app info; a second call would subscribe
        /// the progress handler a second time.
        /// </summary>
        internal void PostInit() {

            module.steamcmd.UpdateProgressChange += Steamcmd_UpdateProgressChange;
            currentApp = module.steamcmd.GetAppInfo(376030);
        }

        /// <summary>
        /// Moves the state out of Updating: Finished gives Stopped and Error gives Failed, and
        /// Finished wins if both are set because it is checked first.
        /// </summary>
        private void Steamcmd_UpdateProgressChange(object sender, Steamcmdhelper.UpdateProgressChangedEventArgs e)
        {
            if (e.Finished)
            {
                State = ApplicationState.Stopped;
            }else if (e.Error)
            {
                State = ApplicationState.Failed;
            }
        }

        /// <summary>
        /// Goes through the same StopServer logic as Stop: a save-and-exit when Ready, otherwise a
        /// process kill.
        /// </summary>
        public void Kill() {
            Stop();
        }

        [ScheduleableTask("Restart the ARK server")]
        public void Restart() {
            // Setting Restarting rather than Stopping is what makes the exit handler call Start
            // again once the process exits.
            StopServer(andRestart: true);
        }

        /// <summary>
        /// Flattens every config section's tagged values plus Server.CustomSettings, drops pairs
        /// whose value prints blank, and joins the rest as key=value with '?'. For example, pairs
        /// (SessionName,"X"), (Foo,"") and (Bar,"1") become "SessionName=X?Bar=1".
        /// </summary>
        private string GenerateStartupArguments()
        {
            return string.Join("?", module.ARKConfig.Sections
                .SelectMany(s => s.Value.GetTaggedValues())
                .Concat(module.ARKConfig.Server.CustomSettings.Select(kvp => { return new KeyValuePair<string, object>(kvp.Key, kvp.Value); }))
                .Where(kvp => !string.IsNullOrWhiteSpace(kvp.Value.ToString()))
                .Select(kvp => $"{kvp.Key}={kvp.Value}"));
        }

        public ActionResult Sleep()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Starts the ARK server
        /// </summary>
        /// <returns>An ActionResult object that indicates if the action completed</returns>
        [ScheduleableTask("Start the ARK Server")]
        public ActionResult Start()
        {
            // Update only starts an install when the state is Stopped or Failed; any exception it
            // throws marks the server Failed and aborts Start.
            if (!IsGameServerInstalled())
            {
                try
                {
                    Update();
                }
                catch
                {
                    State = ApplicationState.Failed;
                    return ActionResult.FailureReason("ARK could not be installed");
                }
            }
            State = ApplicationState.Starting;

            // The check is repeated after Update returns, so Start fails instead of launching when
            // the executable is still absent.
            if (!IsGameServerInstalled())
            {
                State = ApplicationState.Failed;
                module.log.Warning($"ARK:SE is not installed!");
                return ActionResult.FailureReason("ARK could not be installed");
            }

            // Builds ApplicationProcess and picks the RCON password; this must happen before
            // ApplicationProcess.Start below.
            SetupProcess();

            CurrentTask = module.taskmgr.CreateTask("Starting ARK:SE Server...", "This may take several minutes", false, true);
            ApplicationProcess.Start();
            // SetupRCON continues only if the state is still PreStart after its delay, so a stop
            // issued meanwhile cancels the RCON setup.
            State = ApplicationState.PreStart;

            // SetupRCON is async void and not awaited, so Start returns Success while the server
            // is still loading.
            SetupRCON();

            return ActionResult.Success;
        }

        private async void SetupRCON()
        {
            // The setting is in seconds; the default of 30 gives a 30000 ms wait.
            await Task.Delay(module.ARKConfig.Server.RCONConnectDelay * 1000); // configured delay to allow ARK to start

            if (State != ApplicationState.PreStart)
            {
                module.log.Warning($"Tried to start RCON but server is not in the correct state (Server is in {State} state, expected 'Starting')");
                return;
            }

            var startTime = DateTime.UtcNow;
            TimeSpan serverStartupTime = new TimeSpan();
            try
            {
                // First test connection to see if server has fully loaded
                IPAddress targetIp;
                if (IPAddress.Parse(module.ARKConfig.Network.IPBinding).Equals(IPAddress.Any))
                    targetIp = IPAddress.Loopback;
                else
                    targetIp = IPAddress.Parse(module.ARKConfig.Network.IPBinding);

                CancellationTokenSource currentStartupCancel = new CancellationTokenSource();

                await rcon.Connect(targetIp, module.ARKConfig.Network.RCONPort, RCONPassword, currentStartupCancel.Token);

                await Task.Delay(500);

                int connectionChecks = 0;

                // Checks StartupCheck every 5 s, up to 1440 times, which is 1440 × 5 s = 7200 s
                // after connecting.
                while (!rcon.StartupCheck && connectionChecks < 1440)
                {
                    await Task.Delay(5000);
                    if (currentStartupCancel.IsCancellationRequested)
                    {
                        module.log.Debug("Cancelled RCON setup due to cancellation.");
                        return;
                    }
                    connectionChecks++;
                }
                    

                // After the limit the state becomes Ready, and execution still goes on to start
                // polling and send enablecheats.
                if (connectionChecks >= 1440)
                {
                    module.log.Warning($"RCON connection failed, console write unavailable.");
                    State = ApplicationState.Ready;
                }

                serverStartupTime = DateTime.UtcNow.Subtract(startTime);
                // Begin update loop
                tokenSource = new CancellationTokenSource();
                updateCancelToken = tokenSource.Token;

                StartUpdateInterval(updateCancelToken);

                SendCommand("enablecheats " + RCONPassword);

                module.log.Info($"Startup completed in {serverStartupTime}");
                module.log.Info($"RCON connection successful.");
                // Ready is the state that enables GetUpdates polling and the graceful
                // save-and-exit path in StopServer.
                State = ApplicationState.Ready;

            }catch
            {
                // Only PreStart is promoted to Ready, so a Stopping or Restarting state set in the
                // meantime is not overwritten.
                module.log.Warning($"RCON connection failed, console write unavailable.");
                if(State == ApplicationState.PreStart)
                    State = ApplicationState.Ready;
            }

            // Reached after success or after the catch; the early returns above skip it and leave
            // the task open.
            CurrentTask.End(TaskState.Completed);
        }

        private void Rcon_DataReceived(object sender, SourceRconPacket e)
        {
            var body = e.Body.Trim();
            if (body == NoResponseText) { return; }
            if (!string.IsNullOrWhiteSpace(body))
            {
                ProcessOutput(body);
            }
        }

        /// <summary>
        /// Format "N" gives 32 hex digits with no dashes; the first 12 are kept, so the password is
        /// 12 hex characters.
        /// </summary>
        private string GenerateRandomPassword()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// Checks if the ARK Server is installed or not
        /// </summary>
        /// <returns>True if the ARK Server is installed, false otherwise</returns>
        public bool IsGameServerInstalled()
        {
            // With the default "./arkSE/" on Linux, this checks "./arkSE/<app
            // id>/ShooterGame/Binaries/Linux/ShooterGameServer".
            var location = System.IO.Path.Combine(module.ARKConfig.Server.SteamCMDPath, currentApp.ID.ToString(), ServerExecutablePath[module.os]);
            return System.IO.File.Exists(location);

        }

        private void SetupProcess()
        {
            var appLocation = System.IO.Path.Combine(module.ARKConfig.Server.SteamCMDPath, currentApp.ID.ToString(), ServerExecutablePath[module.os]);
            var workingDir = System.IO.Path.GetDirectoryName(appLocation);

            var mapName = module.ARKConfig.Server.MapName;
            // Sets Failed and returns before a new process object is built.
            if (!System.IO.File.Exists(appLocation))
            {
                State = ApplicationState.Failed;
                return;
            }

            // A blank admin password is replaced by a new random one on every launch.
            RCONPassword = String.IsNullOrWhiteSpace(module.ARKConfig.Server.ServerAdminPassword) ?
                GenerateRandomPassword() :
                module.ARKConfig.Server.ServerAdminPassword;

            List<string> startupArgs = new List<string>();
            // The map and all ?-joined options form one quoted argument, e.g.
            // "TheIsland?listen?RCONEnabled=True?RCONServerGameLogBuffer=600?ServerAdminPassword=p?A=1".
            // When GenerateStartupArguments returns an empty string, the argument ends in '?'.
            startupArgs.Add($"\"{mapName}?listen?RCONEnabled=True?RCONServerGameLogBuffer=600?ServerAdminPassword={RCONPassword}?{GenerateStartupArguments()}\"");
            startupArgs.Add(module.ARKConfig.Server.EnableBattlEye ? "-UseBattlEye" : "-NoBattlEye");
            if (module.ARKConfig.Server.EnableCrossPlay) { startupArgs.Add("-crossplay"); }
            if (module.ARKConfig.Server.EpicOnly) { startupArgs.Add("-epiconly"); }
            if (module.ARKConfig.Server.EnableVivox) { startupArgs.Add("-UseVivox"); }
            startupArgs.Add("-servergamelog");
            // CustomArgs is appended verbatim as the last token.
            if(!string.IsNullOrWhiteSpace(module.ARKConfig.Server.CustomArgs))
                startupArgs.Add(module.ARKConfig.Server.CustomArgs);

            var startupArgsString = string.Join(" ", startupArgs);

            module.log.Info("EXEC: " + appLocation);
            // EnableRaisingEvents is required for the Exited event, and UseShellExecute = false
            // starts the executable directly with this working directory.
            ApplicationProcess = new AMPProcess()
            {
                StartInfo = new ProcessStartInfo()
                {
                    ErrorDialog = false,
                    UseShellExecute = false,
                    WorkingDirectory = workingDir,
                    FileName = appLocation,
                    Arguments = startupArgsString
                },
                EnableRaisingEvents = true
            };

            // Attached for each new process; the handler detaches itself when it runs.
            ApplicationProcess.Exited += ApplicationProcess_Exited;

        }

        private void ApplicationProcess_Exited(object sender, EventArgs e)
        {
            var process = sender as Process;
            if (process == null)
                return;
            rcon?.Disconnect();
            ApplicationProcess.Exited -= ApplicationProcess_Exited;
            // Any exit while not Stopping or Restarting, for example while Ready or PreStart,
            // counts as unexpected.
            var nonExpected = (State != ApplicationState.Stopping && State != ApplicationState.Restarting);
            var wasRestarting = State == ApplicationState.Restarting;
            // Stops the polling loop for this launch; the field is nulled so a later exit does not
            // cancel it again.
            if (tokenSource != null)
            {
                tokenSource.Cancel();
                Thread.Yield();
                tokenSource.Dispose();
                tokenSource = null;
            }

            State = ApplicationState.Stopped;
            if (nonExpected)
            {
                module.log.Warning($"The application stopped unexpectedly. Exit code {process.ExitCode}");
                CurrentTask?.End(TaskState.Error);
            }
            else
            {
                CurrentTask?.End(TaskState.Completed);
            }
            // No players can remain connected once the process is gone.
            Users.Clear();
            // Both a requested restart and an unexpected exit launch the server again.
            if (wasRestarting || nonExpected)
            {
                Start();
            }
        }

        /// <summary>
        /// Stops the ARK Server
        /// </summary>
        [ScheduleableTask("Stop the ARK Server")]
        public void Stop()
        {
            StopServer();
        }

        /// <summary>
        /// Stops the server via rcon command, with an option to restart the ARK server afterwards
        /// </summary>
        /// <param name="andRestart">If the server should restart after shutdown</param>
        public async void StopServer(bool andRestart = false)
        {
            // When Ready, the server is asked to save, given 500 ms, and then told to exit. The
            // Stopping or Restarting state set here is what the exit handler later reads.
            if (State == ApplicationState.Ready)
            {
                rcon?.Disconnect();
                WriteLine("saveworld");
                await Task.Delay(500);
                WriteLine("doexit");
                State = andRestart ? ApplicationState.Restarting : ApplicationState.Stopping;
            }
            else if (ApplicationProcess == null || ApplicationProcess.HasExited)
            {
                State = ApplicationState.Stopped;
                return;
            }
            else
            {
                // The state is set before Kill, so the Exited handler sees an expected exit.
                State = andRestart ? ApplicationState.Restarting : ApplicationState.Stopping;
                ApplicationProcess.Kill();
            }
        }

        /// <summary>
        /// Initiates an update on the ARK server
        /// </summary>
        [ScheduleableTask("Update the ARK server")]
        public RunningTask Update()
        {
            // Installs only from Stopped or Failed. Otherwise it stops the server and returns
            // RunningTask.Success without updating, so the update has to be requested again after
            // the stop.
            if (State == ApplicationState.Stopped || State == ApplicationState.Failed)
            {
                State = ApplicationState.Updating;
                return module.steamcmd.UpdateAndInstallApplication(ApplicationName);
            }
            else
            {
                Stop();
                return RunningTask.Success;
            }
        }

        /// <summary>
        /// Records the sent command as an RCON console entry, so it appears in the console even
        /// when the server sends no reply.
        /// </summary>
        public void WriteLine(string message)
        {
            SendCommand(message);
            ConsoleEntry ce = new ConsoleEntry()
            {
                Contents = message,
                Source = "RCON",
                Type = "RCON",
                Timestamp = DateTime.UtcNow
            };
            AddConsoleEntry(ce);
        }

        [ScheduleableTask("Send RCON input to the ARK server")]
        public void SendConsole(string Input)
        {
            WriteLine(Input);
        }

        /// <summary>
        /// Fire-and-forget on the thread pool; neither the reply nor any exception from SendMessage
        /// is observed here.
        /// </summary>
        private void SendCommand(string Data)
        {
            Task.Run(() => rcon.SendMessage(Data));
        }

        /// <summary>
        /// Cancelling during the delay throws TaskCanceledException and ends the loop at once;
        /// cancelling during GetUpdates ends it at the next while check.
        /// </summary>
        public async void StartUpdateInterval(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await GetUpdates();
                try
                {
                    await Task.Delay(5000, cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }

        private async Task GetUpdates()
        {
            if (State != ApplicationState.Ready || rcon == null)
                return;


            // The reply is handled directly here rather than through DataReceived.
            var packet = await rcon.SendMessage(new SourceRconPacket(SourceRconPacket.PacketType.Auth2, "listplayers"), false).ConfigureAwait(false);
            if (packet == null)
                return;
            var Lines = packet.Body.Split('\n').Select(n => n.TrimEnd()).ToArray();
            if (Lines.Length == 0 || Lines[0] == NoResponseText)
                return;

            // Mark-and-sweep pass: every known user is tagged, PlayerEntry clears the tags of
            // users who appear in this listing, and users still tagged afterwards have left. For
            // example, if Users holds A and B and the listing shows only A, B is removed and
            // UserLeaves fires for B.
            foreach (var user in Users)
            {
                user.Tags.Add("REMOVE");
            }

            foreach (string newLine in Lines)
            {
                if (newLine == "No Players Connected")
                    continue;
                if (String.IsNullOrEmpty(newLine)) continue;
                ProcessOutput(newLine);
            }
            // Any remaining tag marks a user for removal, not only "REMOVE".
            var removed = Users.Where(u => u.Tags?.Any() == true).ToList();
            foreach (var user in removed)
            {

                Users.Remove(user);
                UserLeaves?.InvokeSafe(this, new UserEventArgs(user));
            }

            // Game log lines are passed to ProcessOutput one by one, after trimming trailing
            // whitespace.
            packet = await rcon.SendMessage(new SourceRconPacket(SourceRconPacket.PacketType.Auth2, "GetGameLog"), false);
            if (packet == null)
                return;
            Lines = packet.Body.Split('\n');
            if (Lines.Length == 0 || Lines[0] == NoResponseText)
                return;
            foreach (var line in Lines)
            {
                ProcessOutput(line.TrimEnd());
            }
        }

        /// <summary>
        /// Stores only the text after the first ": ", so "Server: hello" becomes the entry "hello",
        /// while the log receives the whole line.
        /// </summary>
        [MessageHandler(@".+?: (.+)", Priority = 1000)]
        internal bool FormattedConsoleOutput(Match match)
        {
            var line = match.Groups[1].Value;
            ConsoleEntry ce = new ConsoleEntry()
            {
                Contents = line,
                Source = "Console",
                Type = "Console",
                Timestamp = DateTime.UtcNow
            };
            AddConsoleEntry(ce);

            module.log.ConsoleOutput(match.Value);
            return true;
        }

        /// <summary>
        /// Matches any non-empty line and stores it unchanged as a console entry.
        /// </summary>
        [MessageHandler(@"^.+$", Priority = 10000)]
        internal bool RawConsoleOutput(Match match)
        {
            ConsoleEntry ce = new ConsoleEntry()
            {
                Contents = match.Value,
                Source = "Console",
                Type = "Console",
                Timestamp = DateTime.UtcNow
            };
            AddConsoleEntry(ce);
            module.log.ConsoleOutput(match.Value);
            return true;
        }

        /// <summary>
        /// For "X: Bob (bob1): hi", group 1 gives the source Bob and group 3 gives the contents
        /// "hi"; group 2 is not used.
        /// </summary>
        [MessageHandler(@"^.+?: (.+?) \((.+?)\): (.+)$")]
        internal bool ChatMessage(Match match)
        {
            string playerName = match.Groups[1].Value;
            string contents = match.Groups[3].Value;

            ConsoleEntry ce = new ConsoleEntry()
            {
                Contents = contents,
                Source = playerName,
                Type = "Chat",
                Timestamp = DateTime.UtcNow
            };
            AddConsoleEntry(ce);
            module.log.Chat(playerName, contents);
            return true;
        }

        /// <summary>
        /// Parses listplayers rows such as "3. Bob, 12345" into session 3, name Bob and Id 12345.
        /// Users are matched by Id, so a renamed player stays the same user. A new Id is added with
        /// an empty tag list and raises UserJoins; a known Id has its tags cleared, so the sweep in
        /// GetUpdates keeps it.
        /// </summary>
        [MessageHandler(@"^(\d+)\. (.+?), (\d+)$")]
        internal bool PlayerEntry(Match match)
        {
            var sessionId = match.Groups[1].Value;
            var playerName = match.Groups[2].Value;
            var playerSteamID = match.Groups[3].Value;

            var currentuser = Users.FirstOrDefault(u => u.Id == playerSteamID);
            if (currentuser == null)
            {
                var p = new SimpleUser()
                {
                    JoinTime = DateTime.UtcNow,
                    SessionID = sessionId,
                    Id = playerSteamID,
                    Name = playerName,
                    Tags = new List<string>()

                };
                Users.Add(p);
                UserJoins?.InvokeSafe(this, new UserEventArgs(p));
            }
            else
                currentuser.Tags.Clear();
            return true;
        }
    }
}
