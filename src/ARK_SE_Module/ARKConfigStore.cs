/*
 * Persisted settings for the game server, split into Server, Game and Network sections. Public
 * fields hold the defaults, and attributes describe how each setting is shown and provisioned.
 * ARKApplication reads these fields when it builds a launch: Server gives paths, passwords, flags
 * and the RCON delay, Network gives the RCON port and IP binding, and each section's
 * GetTaggedValues output feeds the '?'-joined startup string.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace ARKModule
{
    public class ARKConfigStore : SettingStore
    {
        /// <summary>
        /// Some fields here reach the server through tagged values in the startup string, while
        /// SetupProcess reads others by name to build flags and the password.
        /// </summary>
        public class ServerSettings : SettingSectionStore
        {
            /// <summary>
            /// Also exposed to the host as ARKApplication.MaxUsers.
            /// </summary>
            [WebSetting("Player Limit", "The maxmimum number of players that can join the server", friendlyNameKey: "MaxPlayers")]
            [ProvisionSetting("Player Limit", Default = 10)]
            public int PlayerLimit = 10;

            [WebSetting("Server Name", "Your servers session name, as it appears in the server list.", friendlyNameKey: "SessionName")]
            public string SessionName = "My ARK Server - Powered by AMP";

            [WebSetting("Map", "Which map the ARK server should start by default")]
            public string MapName = "TheIsland";

            [WebSetting("Server Password", "A password that users must supply to join the server. Leave blank for none.", friendlyNameKey: "ServerPassword")]
            public string ServerPassword = "";

            [WebSetting("Spectator Password", "A password that users must supply to spectate the server. Leave blank for none.", friendlyNameKey: "SpectatorPassword")]
            public string SpectatorPassword = "";

            /// <summary>
            /// When left blank, SetupProcess generates a new 12-character password on every launch;
            /// the value used also serves as the RCON login and the enablecheats argument.
            /// </summary>
            [WebSetting("Server Admin Password", "If required - you can specify a custom password to be used for RCON to administer the server", dataTypeOverride: "RandomPassword"), StoreEncrypted(false)]
            public string ServerAdminPassword = "";

            [WebSetting("Enable Crossplay", "Allow players from different platforms to connect together.")]
            public bool EnableCrossPlay = false;

            [WebSetting("Only allow Epic store players", "Allows connections from users who purchased ARK via the Epic store, and prevents those who purchased on Steam from connecting.")]
            public bool EpicOnly = false;

            /// <summary>
            /// Has no WebSetting attribute; it is the install root, to which the app id folder and
            /// the OS-specific executable path are appended, and ARKApplication.BaseDirectory reads
            /// and writes it.
            /// </summary>
            public string SteamCMDPath = "./arkSE/";

            [WebSetting("Custom Settings", "Additional settings not specified via the game settings")]
            public Dictionary<string, string> CustomSettings = new Dictionary<string, string>();

            [WebSetting("Custom Flags", "For additional flags to be specified after the main settings in the command line arguments")]
            public string CustomArgs = "";

            [WebSetting("Enable Battleye", "Enable Anticheat")]
            public bool EnableBattlEye = true;

            [WebSetting("Enable Vivox", "Enable Vivox on Steam-only servers")]
            public bool EnableVivox = true;

            /// <summary>
            /// Given in seconds and multiplied by 1000 before Task.Delay, so the default of 30
            /// means 30 s before the first RCON connection attempt.
            /// </summary>
            [WebSetting("RCON Connection Delay", "How many seconds to wait before attempting to connect to RCON.")]
            public int RCONConnectDelay = 30;

        }
        public ServerSettings Server = new ServerSettings();


        /// <summary>
        /// No field here is read by name in ARKApplication; these values reach the server only
        /// through GenerateStartupArguments, if GetTaggedValues returns them.
        /// </summary>
        public class GameSettings : SettingSectionStore
        {
            [WebSetting("PvE Only", "Switch to PvE play, disabling PvP combat.", friendlyNameKey: "serverPVE")]
            public bool EnablePVE = false;

            [WebSetting("Enable Hardcore Mode", "Reverts players to level 1 upon death", friendlyNameKey: "serverHardcore")]
            public bool EnableHardcore = false;

            [WebSetting("PvP structure decay", "Decay structures over time in PvP mode", friendlyNameKey: "PvPStructureDecay")]
            public bool PvPStructureDecat = false;

            [WebSetting("Force no HUD", "Disables the HUD for connected clients", friendlyNameKey: "serverForceNoHud")]
            public bool ForceNoHUD = false;

            [WebSetting("Allow 3rd Person View", "Letting players use 3rd person gives them a visibility advantage.", friendlyNameKey: "allowThirdPersonPlayer")]
            public bool AllowThirdPerson = false;

            [WebSetting("Proximity Voice Chat", "Only allow players to chat with those who are nearby", friendlyNameKey: "proximityChat")]
            public bool ProximityVoice = false;

            [WebSetting("Show player map location", "Allow players to see exactly where they are on the map", friendlyNameKey: "ShowMapPlayerLocation")]
            public bool ShowMapPlayerLocation = false;

            [WebSetting("Ban list URL", "Where to obtain a global banlist from for banned players.", friendlyNameKey: "BanListURL")]
            public string BanListURL = "http://playark.com/banlist.txt";

        }
        public GameSettings Game = new GameSettings();

        public class NetworkSettings : SettingSectionStore
        {
            [WebSetting("Game Port", "", friendlyNameKey: "Port", dataTypeOverride: "UDPPort", fieldTag: "UDP")]
            [ProvisionSetting("Game Port", ProvisionFieldTag = "UDPPort", Default = 7777)]
            [RelatedSetting("IPBinding")]
            public int GamePort = 7777;

            /// <summary>
            /// Not read by name in ARKApplication; the IPBinding display format below refers to it.
            /// </summary>
            [WebSetting("Query Port", "", friendlyNameKey: "QueryPort", dataTypeOverride: "UDPPort", fieldTag: "UDP")]
            [ProvisionSetting("Query Port", ProvisionFieldTag = "UDPPort", Default = 27015)]
            public int QueryPort = 27015;

            /// <summary>
            /// SetupRCON connects to this port with the launch's RCON password.
            /// </summary>
            [WebSetting("RCON Port", "", friendlyNameKey: "RCONPort", dataTypeOverride: "TCPPort", fieldTag: "TCP")]
            [ProvisionSetting("RCON Port", ProvisionFieldTag = "TCPPort", Default = 32330)]
            public int RCONPort = 32330;


            [WebSetting("IP Binding", "", friendlyNameKey: "MultiHome", dataTypeOverride: "IPAddress")]
            [ProvisionSetting("IP Binding", ProvisionFieldTag = "IPAddress", Default = "0.0.0.0", RetrievalStringFormat = "ARK Server Address", DisplayStringFormat = "steam://connect/{ARKModule.Network.QueryPort}")]
            [StringSelectionSource(typeof(SelectionSources), nameof(SelectionSources.IPSelectionSource))]
            public string IPBinding = IPAddress.Any.ToString();
        }
        public NetworkSettings Network = new NetworkSettings();
    }
}
