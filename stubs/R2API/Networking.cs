// Stand-in for R2API.Networking (NetworkingAPI, NetworkDestination, INetMessage, NetMessageExtensions): not the real R2API; written for the TobiramaSenju plugin's host example.
// The single process is the host (server + local client): a message is really written with Serialize, read back into a fresh
// instance with Deserialize, and that instance's OnReceived runs once per receiving side on this machine.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static partial class NetworkingAPI
    {
        internal static readonly ManualLogSource Logger = new ManualLogSource("R2API.Networking");
        internal static readonly HashSet<Type> messageTypes = new HashSet<Type>();
        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new()
        {
            if (!messageTypes.Add(typeof(TMessage))) { Logger.LogError("Message type " + typeof(TMessage).FullName + " is already registered"); return false; }
            return true;
        }
        internal static bool IsRegistered(Type t) => messageTypes.Contains(t);
    }
}

namespace R2API.Networking.Interfaces
{
    public interface INetMessage
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
        void OnReceived();
    }

    public static partial class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            var type = message.GetType();
            if (!NetworkingAPI.IsRegistered(type)) { NetworkingAPI.Logger.LogError("Message type " + type.FullName + " is not registered; message not sent"); return; }
            // Clients from the server reaches the host's local client; Server from the host is handled by its own server.
            bool toClients = (destination & NetworkDestination.Clients) != 0 && NetworkServer.active && NetworkClient.active;
            bool toServer = (destination & NetworkDestination.Server) != 0 && NetworkServer.active;
            if (toClients) Deliver(message, type);
            if (toServer) Deliver(message, type);
        }
        private static void Deliver(INetMessage message, Type type)
        {
            var writer = new NetworkWriter();
            message.Serialize(writer);
            var copy = (INetMessage)Activator.CreateInstance(type);
            copy.Deserialize(new NetworkReader(writer.ToArray()));
            copy.OnReceived();
        }
    }
}
