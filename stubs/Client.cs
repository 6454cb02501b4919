/*
 * A stand-in for the game, not the game: the client side of the game API that the mod calls. A
 * packet is serialized with protobuf-net and handed to the server of the stand-in, as the game's
 * network would carry it; chat and the book dialog are printed, as the renderer is not rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.Server;

namespace Vintagestory.API.Client
{
    public interface ICoreClientAPI : ICoreAPI
    {
        ClientNetwork Network { get; }
        StandInWorld World { get; }
        void ShowChatMessage(string message);
    }

    public class StandInClientApi : StandInApi, ICoreClientAPI
    {
        public StandInClientApi(StandInServerApi server) : base(EnumAppSide.Client)
        {
            Network = new ClientNetwork(this, server);
        }

        public ClientNetwork Network { get; }

        public void ShowChatMessage(string message)
        {
            Console.WriteLine($"[Client] chat to {World.Player?.PlayerName}: {message}");
        }
    }

    public class ClientNetwork
    {
        readonly Dictionary<string, ClientChannel> channels = new Dictionary<string, ClientChannel>();
        readonly StandInClientApi api;
        readonly StandInServerApi server;

        public ClientNetwork(StandInClientApi api, StandInServerApi server)
        {
            this.api = api;
            this.server = server;
        }

        public ClientChannel RegisterChannel(string name) => channels[name] = new ClientChannel(name, api, server);

        public ClientChannel GetChannel(string name) => channels.GetValueOrDefault(name);
    }

    public class ClientChannel
    {
        readonly HashSet<Type> messageTypes = new HashSet<Type>();
        readonly string name;
        readonly StandInClientApi api;
        readonly StandInServerApi server;

        public ClientChannel(string name, StandInClientApi api, StandInServerApi server)
        {
            this.name = name;
            this.api = api;
            this.server = server;
        }

        public ClientChannel RegisterMessageType<T>()
        {
            messageTypes.Add(typeof(T));
            return this;
        }

        /// <summary>Sends the packet to the server, from the player at this client.</summary>
        public void SendPacket<T>(T message)
        {
            if (!messageTypes.Contains(typeof(T)))
                throw new InvalidOperationException($"[Client] {typeof(T).Name} is not registered on channel {name}");
            var stream = new MemoryStream();
            Serializer.Serialize(stream, message);
            server.Network.Receive(name, typeof(T), stream.ToArray(), api.World.Player.PlayerUID);
        }
    }
}

namespace Vintagestory.GameContent
{
    using Vintagestory.API.Client;

    /// <summary>The game's book item; the stand-in gives the mod only the base to extend.</summary>
    public class ItemBook : Item { }

    /// <summary>The game renders the book; the stand-in prints its title and text.</summary>
    public class GuiDialogReadonlyBook
    {
        readonly ItemStack stack;
        readonly ICoreClientAPI capi;

        public GuiDialogReadonlyBook(ItemStack stack, ICoreClientAPI capi, Action onClosed)
        {
            this.stack = stack;
            this.capi = capi;
        }

        public bool TryOpen()
        {
            Console.WriteLine($"[Client] book opened by {capi.World.Player?.PlayerName}: {stack.Attributes.GetString("title")}");
            foreach (var line in (stack.Attributes.GetString("text") ?? "").Split('\n'))
                Console.WriteLine("    " + line);
            return true;
        }
    }
}
