// Plays AMP's part: loads the module with the settings given as Section.Field=value, then drives it from typed
// commands. Run it from the repository's root: dotnet run --project example -- [Section.Field=value ...]
using ARKModule;
using ModuleShared;
using steamcmdplugin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Applies the arguments to the settings and creates and initialises the module as AMP
        /// would. It then subscribes to player events and maps each typed line to an application
        /// call until quit or the end of input.
        /// </summary>
        public static void Main(string[] args)
        {
            var config = new ARKConfigStore();
            // The two defaults come first, so an argument naming the same field is applied later
            // and wins: Server.MapName=TheIsland leaves MapName as TheIsland.
            foreach (var setting in new[] { "Server.MapName=Ragnarok", "Server.RCONConnectDelay=1" }.Concat(args))
            {
                // Split at the first '=' only, so a value may itself hold '='.
                var value = setting.Split('=', 2);
                var name = value[0].Split('.');
                var section = config.Sections[name[0]];
                // GetField finds public fields only, by their exact name.
                var field = section.GetType().GetField(name[1]);
                // A dictionary field takes key=value: Server.CustomSettings=DifficultyOffset=0.5
                // splits into CustomSettings and DifficultyOffset=0.5, then sets
                // CustomSettings["DifficultyOffset"] to "0.5". Any other field gets the text
                // through Convert.ChangeType, so "1" becomes the field's own type.
                if (field.GetValue(section) is Dictionary<string, string> customSettings)
                {
                    var custom = value[1].Split('=', 2);
                    customSettings[custom[0]] = custom[1];
                }
                else
                    field.SetValue(section, Convert.ChangeType(value[1], field.FieldType));
            }

            // The depot path is relative to the working directory, so it resolves only when the
            // program runs from the repository's root.
            var module = new ModuleMain(config, new ConsoleLogger(), new TaskManager(), new Steamcmdhelper("stubs/depot"),
                OperatingSystem.IsWindows() ? SupportedOS.Windows : SupportedOS.Linux);
            // Init must come first, because PostInit works on the application that Init created.
            module.Init(out var application);
            module.PostInit();
            var users = (IHasSimpleUserList)application;
            users.UserJoins += (sender, e) => Console.WriteLine($"{e.User.Name} joined");
            users.UserLeaves += (sender, e) => Console.WriteLine($"{e.User.Name} left");

            Console.WriteLine("Commands: start, stop, restart, kill, update, status, quit; anything else goes to the server's console");
            string line;
            // ReadLine gives null at the end of input, which ends the loop just as quit does.
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                switch (line)
                {
                    case "start":
                        // Start reports a refusal in its result rather than by throwing, and this
                        // prints the reason.
                        var result = application.Start();
                        if (!result.Succeeded)
                            Console.WriteLine(result.Reason);
                        break;
                    case "stop":
                        application.Stop();
                        break;
                    case "restart":
                        application.Restart();
                        break;
                    case "kill":
                        application.Kill();
                        break;
                    case "update":
                        application.Update();
                        break;
                    case "status":
                        Console.WriteLine($"{application.State}, players {users.Users.Count}/{users.MaxUsers}");
                        break;
                    default:
                        ((IHasWriteableConsole)application).SendConsole(line);
                        break;
                }
            }

            // AMP stops the server before it goes
            application.Stop();
            // Polls every 100 ms until the state is Stopped, so the process doesn't end while the
            // server is still shutting down.
            while (application.State != ApplicationState.Stopped)
                Thread.Sleep(100);
        }

        /// <summary>
        /// Prefixes each message with its kind: Chat("Alice", "hi") prints [Chat] Alice: hi.
        /// </summary>
        private class ConsoleLogger : ILogger
        {
            public void Info(string message) => Console.WriteLine($"[Info] {message}");
            public void Warning(string message) => Console.WriteLine($"[Warning] {message}");
            public void Debug(string message) => Console.WriteLine($"[Debug] {message}");
            public void ConsoleOutput(string message) => Console.WriteLine($"[Console] {message}");
            public void Chat(string user, string message) => Console.WriteLine($"[Chat] {user}: {message}");
        }
    }
}
