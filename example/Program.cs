/*
 * Plays the game's part on the stand-in of stubs/, and no more: loads the mod from its build output
 * as the game does, then lets players hold its items.
 * Usage: dotnet run --project example -- CONFIG NAME:ITEM:SECONDS...
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.Server;

namespace CharselItem.Example
{
    /// <summary>
    /// Runs the mod on both sides of the game API at once: one mod system per side, each item type
    /// built on each side, and players whose held stack is handled by the client item and then by
    /// the server item.
    /// </summary>
    public class GameHost
    {
        public readonly StandInServerApi Server;
        public readonly StandInClientApi Client;

        /// <summary>Item code to the item built on the client and on the server.</summary>
        public readonly Dictionary<string, (Item client, Item server)> Items = new Dictionary<string, (Item, Item)>();

        /// <summary>
        /// Name to the server player and its client view; the client view is built on the server
        /// entity's right-hand slot, so both sides hold the same stack.
        /// </summary>
        readonly Dictionary<string, (IServerPlayer server, StandInPlayer client)> players = new Dictionary<string, (IServerPlayer, StandInPlayer)>();
        /// <summary>
        /// Item code to the one stack of that item, which Act passes from hand to hand.
        /// </summary>
        readonly Dictionary<string, ItemStack> stacks = new Dictionary<string, ItemStack>();

        public GameHost(string configPath)
        {
            string modFolder = Path.GetDirectoryName(typeof(CharselItemModSystem).Assembly.Location);
            var info = JsonConvert.DeserializeObject<ModInfo>(File.ReadAllText(Path.Combine(modFolder, "modinfo.json")));
            Server = new StandInServerApi(configPath);
            Client = new StandInClientApi(Server);

            // Each side's Start runs before its side start, and both sides start before the item
            // loop, because CreateItem throws for a class not registered on that side.
            var serverSystem = new CharselItemModSystem { Mod = new Mod { Info = info } };
            serverSystem.Start(Server);
            serverSystem.StartServerSide(Server);
            var clientSystem = new CharselItemModSystem { Mod = new Mod { Info = info } };
            clientSystem.Start(Client);
            clientSystem.StartClientSide(Client);

            foreach (var file in Directory.GetFiles(Path.Combine(modFolder, "assets", info.ModID, "itemtypes"), "*.json"))
            {
                var type = JObject.Parse(File.ReadAllText(file));
                string code = (string)type["code"], className = (string)type["class"];
                var attributes = type["attributes"] == null ? null : new JsonObject(type["attributes"]);
                // Keyed by the bare JSON code, while the item's Code carries the mod ID: code
                // roledoc in mod charselitem is stored as Items["roledoc"] with Code
                // charselitem:roledoc.
                Items[code] = (Client.CreateItem(className, info.ModID + ":" + code, attributes),
                               Server.CreateItem(className, info.ModID + ":" + code, attributes));
            }
        }

        /// <summary>The player of that name on both sides; one not seen before joins the server.</summary>
        public (IServerPlayer server, StandInPlayer client) Player(string name)
        {
            if (!players.TryGetValue(name, out var player))
            {
                // Join gives a new uid and the server's default role, so the first mention of a
                // name, here or through RoleOf, creates that player.
                var joined = Server.Join(name);
                players[name] = player = (joined, new StandInPlayer(name, joined.PlayerUID, joined.Entity.RightHandItemSlot));
            }
            return player;
        }

        public string RoleOf(string name) => Server.PlayerData.GetPlayerDataByUid(Player(name).server.PlayerUID).RoleCode;

        /// <summary>
        /// NAME takes the one stack of ITEM in the right hand, presses use and holds it SECONDS:
        /// client first, then server, as the game runs them. 0 seconds is a click.
        /// </summary>
        public void Act(string name, string itemCode, float seconds)
        {
            var (serverPlayer, clientPlayer) = Player(name);
            var (clientItem, serverItem) = Items[itemCode];
            // TakeOut nulls the slot but leaves the used stack here with size 0, hence the size
            // check: one click on a token takes it from 1 to 0, and the next Act on it starts a
            // new stack of one.
            if (!stacks.TryGetValue(itemCode, out var stack) || stack.StackSize == 0)
                stacks[itemCode] = stack = new ItemStack(serverItem);
            // Compares by reference: the stack leaves whichever hand holds it, the actor's own
            // included, before it goes into the actor's hand.
            foreach (var other in players.Values.Where(p => p.server.Entity.RightHandItemSlot.Itemstack == stack))
                other.server.Entity.RightHandItemSlot.Itemstack = null;
            var slot = serverPlayer.Entity.RightHandItemSlot;
            slot.Itemstack = stack;
            // Client-side code takes the acting player, and the uid that a client packet is sent
            // under, from the client world.
            Client.World.Player = clientPlayer;
            Console.WriteLine($"-- {name}: {itemCode}, {seconds.ToString(CultureInfo.InvariantCulture)} s");

            var handling = EnumHandHandling.NotHandled;
            clientItem.OnHeldInteractStart(slot, clientPlayer.Entity, null, null, true, ref handling);
            // Reset so the server item does not start from whatever the client item set.
            handling = EnumHandHandling.NotHandled;
            serverItem.OnHeldInteractStart(slot, serverPlayer.Entity, null, null, true, ref handling);

            float used = 0;
            // Steps in 0.1 s ticks, with the last one clamped to seconds: 2.85 steps at 0.1
            // through 2.8 and then at 2.85, while 0 runs no step, so Stop gets 0.
            for (int tick = 1; used < seconds; tick++)
            {
                used = Math.Min(seconds, tick / 10f);
                // The single & runs both sides' step on every tick; the hold ends as soon as
                // either side returns false, and Stop then gets the last time stepped.
                if (!(clientItem.OnHeldInteractStep(used, slot, clientPlayer.Entity, null, null)
                    & serverItem.OnHeldInteractStep(used, slot, serverPlayer.Entity, null, null))) break;
            }
            clientItem.OnHeldInteractStop(used, slot, clientPlayer.Entity, null, null);
            serverItem.OnHeldInteractStop(used, slot, serverPlayer.Entity, null, null);

            if (slot.Itemstack == null)
            {
                Console.WriteLine($"{name} holds nothing");
                return;
            }
            var tooltip = new StringBuilder();
            clientItem.GetHeldItemInfo(slot, tooltip, Client.World, false);
            Console.WriteLine($"{name} holds {slot.Itemstack.Collectible.Code} x{slot.Itemstack.StackSize}{tooltip.ToString().TrimEnd().Replace("\n", "\n    ")}");
        }

        /// <summary>
        /// Each argument after the config path is NAME:ITEM:SECONDS, and SECONDS is read with a dot
        /// as the decimal separator whatever the machine's culture.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: dotnet run --project example -- CONFIG NAME:ITEM:SECONDS...");
                return;
            }
            var host = new GameHost(args[0]);
            foreach (var action in args.Skip(1))
            {
                var parts = action.Split(':');
                host.Act(parts[0], parts[1], float.Parse(parts[2], CultureInfo.InvariantCulture));
            }
            foreach (var name in host.players.Keys)
                Console.WriteLine($"{name}: {host.RoleOf(name)}");
        }
    }
}
