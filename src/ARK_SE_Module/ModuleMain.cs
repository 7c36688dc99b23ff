/*
 * Keeps what the host hands in as internal fields and passes itself to the ARKApplication it
 * creates, which gives that application access to them. Init creates the application and hands it
 * out. PostInit needs Init to have run first: it points the SteamCMD helper at the configured
 * SteamCMDPath and then lets the application finish its own setup.
 */
using ModuleShared;
using steamcmdplugin;

namespace ARKModule
{
    /// <summary>
    /// The module's start: AMP creates it with what it hands in, then calls Init and PostInit
    /// </summary>
    public class ModuleMain
    {
        internal readonly ARKConfigStore ARKConfig;
        internal readonly ILogger log;
        internal readonly TaskManager taskmgr;
        internal readonly Steamcmdhelper steamcmd;
        internal readonly SupportedOS os;
        private ARKApplication application;

        public ModuleMain(ARKConfigStore config, ILogger log, TaskManager taskmgr, Steamcmdhelper steamcmd, SupportedOS os)
        {
            ARKConfig = config;
            this.log = log;
            this.taskmgr = taskmgr;
            this.steamcmd = steamcmd;
            this.os = os;
        }

        public void Init(out IApplicationWrapper Application)
        {
            application = new ARKApplication(this);
            Application = application;
        }

        public void PostInit()
        {
            steamcmd.WorkingDirectory = ARKConfig.Server.SteamCMDPath;
            application.PostInit();
        }
    }
}
