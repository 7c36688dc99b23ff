// Stand-in for AMP's SDK (ModuleShared): the states, results, tasks, log and users that a module deals in.
using System;
using System.Collections.Generic;

namespace ModuleShared
{
    public enum ApplicationState
    {
        Stopped,
        Updating,
        Starting,
        PreStart,
        Ready,
        Stopping,
        Restarting,
        Failed
    }

    public enum SupportedOS
    {
        Windows,
        Linux
    }

    public enum TaskState
    {
        Running,
        Completed,
        Error
    }

    public class ActionResult
    {
        public bool Succeeded { get; private set; }
        public string Reason { get; private set; }

        public static ActionResult Success => new ActionResult() { Succeeded = true };

        public static ActionResult FailureReason(string reason)
        {
            return new ActionResult() { Reason = reason };
        }
    }

    public class RunningTask
    {
        public RunningTask(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public TaskState State { get; private set; } = TaskState.Running;

        public static RunningTask Success => new RunningTask("") { State = TaskState.Completed };

        public void End(TaskState state)
        {
            State = state;
        }
    }

    public class TaskManager
    {
        public List<RunningTask> Tasks { get; } = new List<RunningTask>();

        public RunningTask CreateTask(string name, string description, bool cancellable, bool indeterminate)
        {
            var task = new RunningTask(name);
            lock (Tasks)
            {
                Tasks.Add(task);
            }
            return task;
        }
    }

    public interface ILogger
    {
        void Info(string message);
        void Warning(string message);
        void Debug(string message);
        void ConsoleOutput(string message);
        void Chat(string user, string message);
    }

    public class ConsoleEntry
    {
        public string Contents { get; set; }
        public string Source { get; set; }
        public string Type { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class SimpleUser
    {
        public DateTime JoinTime { get; set; }
        public string SessionID { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public List<string> Tags { get; set; }
    }

    public class UserEventArgs : EventArgs
    {
        public UserEventArgs(SimpleUser user)
        {
            User = user;
        }

        public SimpleUser User { get; }
    }

    public static class EventHandlerExtensions
    {
        /// <summary>
        /// Calls each handler in turn; one that throws stops neither the others nor the caller
        /// </summary>
        public static void InvokeSafe<T>(this EventHandler<T> handler, object sender, T args)
        {
            foreach (EventHandler<T> each in handler.GetInvocationList())
            {
                try
                {
                    each(sender, args);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Event handler failed: {ex.Message}");
                }
            }
        }
    }
}
