// Stand-in for AMP's RCON plug-in: a Source RCON client that hands on to the CoreRCON package.
using CoreRCON;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace RCONPlugin
{
    public class SourceRconPacket
    {
        public enum PacketType
        {
            Response = 0,
            Auth2 = 2
        }

        public SourceRconPacket(PacketType type, string body)
        {
            Body = body;
        }

        public string Body { get; }
    }

    public class SourceRconClient
    {
        private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(10);
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        private CancellationTokenSource disconnected = new CancellationTokenSource();
        private IPEndPoint endpoint;
        private string password;
        private RCON connection;

        public event EventHandler<SourceRconPacket> DataReceived;

        /// <summary>
        /// True once the server has accepted the password
        /// </summary>
        public bool StartupCheck { get; private set; }

        /// <summary>
        /// Keeps trying to log in until the password is accepted; throws when the token is cancelled or Disconnect is called
        /// </summary>
        public async Task Connect(IPAddress ip, int port, string password, CancellationToken token)
        {
            endpoint = new IPEndPoint(ip, port);
            this.password = password;
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(token, disconnected.Token))
            {
                while (!await Open())
                    await Task.Delay(1000, stop.Token);
                stop.Token.ThrowIfCancellationRequested();
            }
            StartupCheck = true;
        }

        public void Disconnect()
        {
            var cancel = Interlocked.Exchange(ref disconnected, new CancellationTokenSource());
            cancel.Cancel();
            Close(Interlocked.Exchange(ref connection, null));
        }

        public Task<SourceRconPacket> SendMessage(string message)
        {
            return SendMessage(new SourceRconPacket(SourceRconPacket.PacketType.Auth2, message), true);
        }

        /// <summary>
        /// Sends a command, logging in again first when not connected, and gives the reply, or null when none can be had
        /// </summary>
        public async Task<SourceRconPacket> SendMessage(SourceRconPacket packet, bool raiseEvent)
        {
            SourceRconPacket reply = null;
            var cancel = disconnected.Token;
            await sending.WaitAsync();
            try
            {
                if (connection != null || (endpoint != null && await Open()))
                    reply = new SourceRconPacket(SourceRconPacket.PacketType.Response, await connection.SendCommandAsync(packet.Body).WaitAsync(ReplyTimeout, cancel));
            }
            catch
            {
                // CoreRCON can't send again once its connection is lost: the next send makes a new one
                Close(Interlocked.Exchange(ref connection, null));
            }
            finally
            {
                sending.Release();
            }
            if (reply != null && raiseEvent)
                DataReceived?.Invoke(this, reply);
            return reply;
        }

        private async Task<bool> Open()
        {
            var rcon = new RCON(endpoint, password);
            try
            {
                await rcon.ConnectAsync();
            }
            catch
            {
                Close(rcon);
                return false;
            }
            Close(Interlocked.Exchange(ref connection, rcon));
            return true;
        }

        private static void Close(RCON rcon)
        {
            try
            {
                rcon?.Dispose();
            }
            catch
            {
                // CoreRCON throws when disposing a connection that was never made
            }
        }
    }
}
