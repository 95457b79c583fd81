// Stand-in for the TwitchLib chat client library and for Twitch chat itself, written from the mod's
// calls. TwitchChat is an in-process chat service: no network, nothing connects to the host name given.
using System;
using System.Collections.Generic;
using System.Linq;
using TwitchLib.Client.Events;
using TwitchLib.Client.Models;

namespace TwitchLib
{
    /// <summary>Host side: the chat service with its connected clients.</summary>
    public static class TwitchChat
    {
        internal static readonly List<Unity.Client> Clients = new List<Unity.Client>();

        public static void Reset() => Clients.Clear();

        /// <summary>A viewer's line reaches every client joined to the channel; the viewer named as the channel is its broadcaster.</summary>
        public static void Say(string channel, string viewer, string text, bool isSubscriber)
        {
            Console.WriteLine($"[chat] #{channel} {viewer}: {text}");
            bool isBroadcaster = string.Equals(viewer, channel, StringComparison.OrdinalIgnoreCase);
            foreach (Unity.Client client in Clients.Where(c => c.JoinedChannels.Any(j => string.Equals(j.Channel, channel, StringComparison.OrdinalIgnoreCase))).ToList())
                client.Receive(new ChatMessage(viewer, channel, text, isSubscriber, isBroadcaster));
        }
    }
}

namespace TwitchLib.Unity
{
    public class Client
    {
        private ConnectionCredentials m_Credentials;
        private string m_Channel;

        public bool IsInitialized { get; private set; }
        public bool IsConnected { get; private set; }
        public List<JoinedChannel> JoinedChannels { get; } = new List<JoinedChannel>();
        public string TwitchUsername => m_Credentials?.TwitchUsername;

        public event EventHandler<OnMessageReceivedArgs> OnMessageReceived;
        public event EventHandler<OnJoinedChannelArgs> OnJoinedChannel;
        public event EventHandler<OnConnectionErrorArgs> OnConnectionError;
        public event EventHandler<OnLogArgs> OnLog;

        /// <summary>
        /// This stub ignores the chat and whisper command identifiers and the re-listen flag; it
        /// keeps only the credentials and the channel.
        /// </summary>
        public void Initialize(ConnectionCredentials credentials, string channel = null, char chatCommandIdentifier = '!', char whisperCommandIdentifier = '!', bool autoReListenOnExceptions = true)
        {
            m_Credentials = credentials;
            m_Channel = channel;
            IsInitialized = true;
        }

        /// <summary>Logs in and joins the channel; a login with an empty user or token is refused.</summary>
        public void Connect()
        {
            // Here Connect runs synchronously: the login check, the join and their events all
            // happen before it returns, while TwitchLib connects over the network and raises them
            // later.
            if (string.IsNullOrEmpty(m_Credentials.TwitchUsername) || string.IsNullOrEmpty(m_Credentials.TwitchOAuth))
            {
                Log("Login authentication failed");
                OnConnectionError?.Invoke(this, new OnConnectionErrorArgs { Error = new ErrorEvent { Message = "Login authentication failed" } });
                return;
            }
            IsConnected = true;
            TwitchChat.Clients.Add(this);
            Log("Connected as " + m_Credentials.TwitchUsername);
            if (!string.IsNullOrEmpty(m_Channel))
            {
                JoinedChannels.Add(new JoinedChannel(m_Channel));
                Log("Joined " + m_Channel);
                OnJoinedChannel?.Invoke(this, new OnJoinedChannelArgs { Channel = m_Channel });
            }
        }

        public void Reconnect()
        {
            Disconnect();
            Connect();
        }

        public void Disconnect()
        {
            IsConnected = false;
            JoinedChannels.Clear();
            if (TwitchChat.Clients.Remove(this))
                Log("Disconnected");
        }

        /// <summary>What the client sends reaches the host.</summary>
        public void SendMessage(string channel, string message)
        {
            // The line only goes to the console and the log; unlike TwitchLib, it reaches no
            // channel, so no other client ever receives it.
            Console.WriteLine($"[chat] #{channel} {TwitchUsername} (bot): {message}");
            Log("Sent: " + message);
        }

        internal void Receive(ChatMessage message)
        {
            Log("Received: " + message.DisplayName + ": " + message.Message);
            OnMessageReceived?.Invoke(this, new OnMessageReceivedArgs { ChatMessage = message });
        }

        private void Log(string line) => OnLog?.Invoke(this, new OnLogArgs { Data = line });
    }
}

namespace TwitchLib.Client.Models
{
    public class ConnectionCredentials
    {
        /// <summary>
        /// This stub drops the websocket URI, the port and the username-check flag.
        /// </summary>
        public ConnectionCredentials(string twitchUsername, string twitchOAuth, string twitchWebsocketURI, int port, bool disableUsernameCheck)
        {
            TwitchUsername = twitchUsername;
            TwitchOAuth = twitchOAuth;
        }

        public string TwitchUsername { get; }
        public string TwitchOAuth { get; }
    }

    public class JoinedChannel
    {
        public JoinedChannel(string channel)
        {
            Channel = channel;
        }

        public string Channel { get; }
    }

    public class ChatMessage
    {
        public ChatMessage(string displayName, string channel, string message, bool isSubscriber, bool isBroadcaster)
        {
            DisplayName = displayName;
            Channel = channel;
            Message = message;
            IsSubscriber = isSubscriber;
            IsBroadcaster = isBroadcaster;
        }

        public string DisplayName { get; }
        public string Channel { get; }
        public string Message { get; }
        public bool IsSubscriber { get; }
        public bool IsBroadcaster { get; }
    }
}

namespace TwitchLib.Client.Events
{
    public class OnMessageReceivedArgs : EventArgs
    {
        public ChatMessage ChatMessage;
    }

    public class OnJoinedChannelArgs : EventArgs
    {
        public string Channel;
    }

    public class OnConnectionErrorArgs : EventArgs
    {
        public ErrorEvent Error;
    }

    public class ErrorEvent
    {
        public string Message;
    }

    public class OnLogArgs : EventArgs
    {
        public string Data;
    }
}
