// Stand-in for AMP's SteamCMD plug-in: Steam's content servers can't be reached, so an app is installed by
// copying its folder from a local depot, a folder that the host names.
using ModuleShared;
using System;
using System.IO;

namespace steamcmdplugin
{
    public class Steamcmdhelper
    {
        private readonly string depotPath;
        private AppInfo app;

        public Steamcmdhelper(string depotPath)
        {
            this.depotPath = depotPath;
        }

        /// <summary>
        /// Where apps are installed, each in a folder named after its ID
        /// </summary>
        public string WorkingDirectory { get; set; }

        public event EventHandler<UpdateProgressChangedEventArgs> UpdateProgressChange;

        /// <summary>
        /// Gives the app's info and makes it the app that UpdateAndInstallApplication installs
        /// </summary>
        public AppInfo GetAppInfo(int id)
        {
            app = new AppInfo() { ID = id };
            return app;
        }

        public RunningTask UpdateAndInstallApplication(string name)
        {
            var task = new RunningTask($"Updating {name}");
            var source = Path.Combine(depotPath, app.ID.ToString());
            var found = Directory.Exists(source);
            if (found)
            {
                foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(WorkingDirectory, app.ID.ToString(), Path.GetRelativePath(source, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                }
            }
            task.End(found ? TaskState.Completed : TaskState.Error);
            UpdateProgressChange?.Invoke(this, new UpdateProgressChangedEventArgs() { Finished = found, Error = !found });
            return task;
        }

        public class AppInfo
        {
            public int ID { get; set; }
        }

        public class UpdateProgressChangedEventArgs : EventArgs
        {
            public bool Finished { get; set; }
            public bool Error { get; set; }
        }
    }
}
