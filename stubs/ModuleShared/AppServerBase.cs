// Stand-in for AMP's SDK (ModuleShared): the base of an application server and the interfaces through which
// AMP drives it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ModuleShared
{
    public class AMPProcess : Process
    {
    }

    public abstract class AppServerBase
    {
        private readonly List<ConsoleEntry> consoleEntries = new List<ConsoleEntry>();
        private List<(Regex Pattern, MethodInfo Method)> messageHandlers;

        public ApplicationState State { get; set; } = ApplicationState.Stopped;
        public AMPProcess ApplicationProcess { get; set; }

        public ConsoleEntry[] GetConsoleEntries()
        {
            lock (consoleEntries)
            {
                return consoleEntries.ToArray();
            }
        }

        protected void AddConsoleEntry(ConsoleEntry entry)
        {
            lock (consoleEntries)
            {
                consoleEntries.Add(entry);
            }
        }

        /// <summary>
        /// Offers each line of the text to the [MessageHandler] methods, lowest Priority first, until one returns true
        /// </summary>
        public void ProcessOutput(string text)
        {
            messageHandlers ??= GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(m => (Method: m, Handler: m.GetCustomAttribute<MessageHandlerAttribute>()))
                .Where(m => m.Handler != null)
                .OrderBy(m => m.Handler.Priority)
                .Select(m => (new Regex(m.Handler.Pattern), m.Method))
                .ToList();

            foreach (var line in text.Split('\n').Select(l => l.TrimEnd('\r')))
            {
                foreach (var (pattern, method) in messageHandlers)
                {
                    var match = pattern.Match(line);
                    if (match.Success && (bool)method.Invoke(this, new object[] { match }))
                        break;
                }
            }
        }
    }

    public interface IApplicationWrapper
    {
        ApplicationState State { get; }
        ActionResult Start();
        void Stop();
        void Restart();
        void Kill();
        RunningTask Update();
    }

    public interface IHasReadableConsole
    {
        ConsoleEntry[] GetConsoleEntries();
    }

    public interface IHasWriteableConsole
    {
        void SendConsole(string Input);
    }

    public interface IHasSimpleUserList
    {
        List<SimpleUser> Users { get; }
        int MaxUsers { get; }
        event EventHandler<UserEventArgs> UserJoins;
        event EventHandler<UserEventArgs> UserLeaves;
    }
}
