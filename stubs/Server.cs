/*
 * A stand-in for the game, not the game: the server side of the game API that the mod calls. Roles
 * and the default role come from a serverconfig.json; players, their role data, chat, console
 * commands and log lines are kept or printed here, and packets from the client reach the handler
 * registered for their type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : ICoreAPI
    {
        Vintagestory.Server.ServerNetwork Network { get; }
        StandInWorld World { get; }
        Vintagestory.Server.ServerLogger Logger { get; }
        Vintagestory.Server.GameServer Server { get; }
        Vintagestory.Server.PlayerDataManager PlayerData { get; }
        void InjectConsole(string command);
    }

    public interface IServerPlayer : IPlayer
    {
        void SendMessage(int groupId, string message, EnumChatType chatType);
        void SendIngameError(string code, string message);
    }
}

namespace Vintagestory.Common
{
    public class PlayerRole
    {
        public string Code;
        public int PrivilegeLevel;

        public bool EqualLevel(PlayerRole other) => other != null && PrivilegeLevel == other.PrivilegeLevel;
    }
}

namespace Vintagestory.Server
{
    public class ServerConfig
    {
        public List<PlayerRole> Roles = new List<PlayerRole>();
        public string DefaultRoleCode;
    }

    public class GameServer
    {
        public ServerConfig Config;
    }

    public class ServerPlayerData
    {
        public string LastKnownPlayername;
        public string RoleCode;

        public void SetRole(PlayerRole role) { RoleCode = role.Code; }
    }

    public class PlayerDataManager
    {
        public readonly Dictionary<string, ServerPlayerData> PlayerDataByUid = new Dictionary<string, ServerPlayerData>();

        public ServerPlayerData GetPlayerDataByUid(string uid) => PlayerDataByUid.GetValueOrDefault(uid);

        public ServerPlayerData GetPlayerDataByLastKnownName(string name) => PlayerDataByUid.Values.FirstOrDefault(data => data.LastKnownPlayername == name);
    }

    public class ServerLogger
    {
        public void Error(string format, params object[] args) => Console.WriteLine("[Server] log error: " + string.Format(format, args));

        public void Audit(string message) => Console.WriteLine("[Server] log audit: " + message);
    }

    public class StandInServerPlayer : StandInPlayer, IServerPlayer
    {
        public StandInServerPlayer(string name, string uid) : base(name, uid, new ItemSlot()) { }

        public void SendMessage(int groupId, string message, EnumChatType chatType)
        {
            Console.WriteLine($"[Server] message to {PlayerName}: {message}");
        }

        public void SendIngameError(string code, string message)
        {
            Console.WriteLine($"[Server] error to {PlayerName} ({code}): {message}");
        }
    }

    public class StandInServerApi : StandInApi, ICoreServerAPI
    {
        readonly Dictionary<string, IServerPlayer> players = new Dictionary<string, IServerPlayer>();

        /// <summary>Reads the roles and the default role code from a serverconfig.json.</summary>
        public StandInServerApi(string configPath) : base(EnumAppSide.Server)
        {
            Server = new GameServer { Config = JsonConvert.DeserializeObject<ServerConfig>(File.ReadAllText(configPath)) };
            Network = new ServerNetwork(this);
        }

        public ServerNetwork Network { get; }
        public ServerLogger Logger { get; } = new ServerLogger();
        public GameServer Server { get; }
        public PlayerDataManager PlayerData { get; } = new PlayerDataManager();

        /// <summary>A player joins with the server's default role.</summary>
        public IServerPlayer Join(string name)
        {
            var player = new StandInServerPlayer(name, Guid.NewGuid().ToString());
            players[player.PlayerUID] = player;
            PlayerData.PlayerDataByUid[player.PlayerUID] = new ServerPlayerData { LastKnownPlayername = name, RoleCode = Server.Config.DefaultRoleCode };
            return player;
        }

        public IServerPlayer GetPlayer(string uid) => players.GetValueOrDefault(uid);

        /// <summary>
        /// The game runs this as a command typed at the server console; this stub only prints it,
        /// so the command changes no player, role or data here.
        /// </summary>
        public void InjectConsole(string command)
        {
            Console.WriteLine($"[Server] console: {command}");
        }
    }

    public class ServerNetwork
    {
        readonly Dictionary<string, ServerChannel> channels = new Dictionary<string, ServerChannel>();
        readonly StandInServerApi api;

        public ServerNetwork(StandInServerApi api) { this.api = api; }

        public ServerChannel RegisterChannel(string name) => channels[name] = new ServerChannel(name);

        /// <summary>A packet from a client, handed to the channel of the same name with its sender.</summary>
        public void Receive(string channelName, Type type, byte[] data, string fromPlayerUid)
        {
            if (!channels.TryGetValue(channelName, out var channel))
                throw new InvalidOperationException($"[Server] no channel {channelName}");
            channel.Handle(type, data, api.GetPlayer(fromPlayerUid));
        }
    }

    public class ServerChannel
    {
        readonly HashSet<Type> messageTypes = new HashSet<Type>();
        readonly Dictionary<Type, Action<IServerPlayer, byte[]>> handlers = new Dictionary<Type, Action<IServerPlayer, byte[]>>();
        readonly string name;

        public ServerChannel(string name) { this.name = name; }

        public ServerChannel RegisterMessageType<T>()
        {
            messageTypes.Add(typeof(T));
            return this;
        }

        public ServerChannel SetMessageHandler<T>(Action<IServerPlayer, T> handler)
        {
            handlers[typeof(T)] = (player, data) => handler(player, Serializer.Deserialize<T>(new MemoryStream(data)));
            return this;
        }

        internal void Handle(Type type, byte[] data, IServerPlayer fromPlayer)
        {
            if (!messageTypes.Contains(type))
                throw new InvalidOperationException($"[Server] {type.Name} is not registered on channel {name}");
            if (handlers.TryGetValue(type, out var handler)) handler(fromPlayer, data);
        }
    }
}
