/*
 * A stand-in for the game, not the game: the common part of the game API that the mod calls. Item
 * classes are kept by name, items are built from them, and slots hold stacks with attributes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server, Client }

    public enum EnumHandHandling { NotHandled, Handled, PreventDefault }

    public enum EnumChatType { Notification }

    public class ModInfo
    {
        public string ModID;
    }

    public class Mod
    {
        public ModInfo Info;
    }

    public abstract class ModSystem
    {
        public Mod Mod { get; set; }

        public virtual void Start(ICoreAPI api) { }
        public virtual void StartClientSide(Client.ICoreClientAPI api) { }
        public virtual void StartServerSide(Server.ICoreServerAPI api) { }
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        void RegisterItemClass(string className, Type itemType);
    }

    /// <summary>
    /// What both sides of the stand-in share: the item classes registered on that side and the
    /// items built from them.
    /// </summary>
    public abstract class StandInApi : ICoreAPI
    {
        readonly Dictionary<string, Type> itemClasses = new Dictionary<string, Type>();

        protected StandInApi(EnumAppSide side)
        {
            Side = side;
            World = new StandInWorld(side);
        }

        public EnumAppSide Side { get; }

        public StandInWorld World { get; }

        public void RegisterItemClass(string className, Type itemType)
        {
            itemClasses[className] = itemType;
        }

        /// <summary>Builds an item of a registered class, as the game does for item JSON.</summary>
        public Item CreateItem(string className, string code, JsonObject attributes)
        {
            if (!itemClasses.TryGetValue(className, out var type))
                throw new InvalidOperationException($"[{Side}] item class {className} is not registered");
            var item = (Item)Activator.CreateInstance(type);
            item.Code = new AssetLocation(code);
            item.Attributes = attributes;
            item.api = this;
            return item;
        }
    }

    public interface IWorldAccessor
    {
        void PlaySoundAt(AssetLocation sound, EntityPlayer atEntity, IPlayer ignorePlayer, bool randomizePitch);
    }

    public class GameCalendar
    {
        public int Year = 1;
        public int DayOfYear;
    }

    public class StandInWorld : IWorldAccessor
    {
        readonly EnumAppSide side;

        public StandInWorld(EnumAppSide side) { this.side = side; }

        /// <summary>On the client, the player at this machine.</summary>
        public IPlayer Player { get; set; }

        public GameCalendar Calendar { get; } = new GameCalendar();

        public void PlaySoundAt(AssetLocation sound, EntityPlayer atEntity, IPlayer ignorePlayer, bool randomizePitch)
        {
            Console.WriteLine($"[{side}] sound {sound} at {atEntity.Player?.PlayerName}");
        }
    }

    public class AssetLocation
    {
        readonly string code;

        public AssetLocation(string code) { this.code = code; }

        public override string ToString() => code;
    }

    public interface IPlayer
    {
        string PlayerName { get; }
        string PlayerUID { get; }
        EntityPlayer Entity { get; }
    }

    /// <summary>
    /// A player as one side sees it. The game syncs a player's slots between the sides; here both
    /// sides' entities share the one slot.
    /// </summary>
    public class StandInPlayer : IPlayer
    {
        public StandInPlayer(string name, string uid, ItemSlot rightHand)
        {
            PlayerName = name;
            PlayerUID = uid;
            Entity = new EntityPlayer { Player = this, RightHandItemSlot = rightHand };
        }

        public string PlayerName { get; }
        public string PlayerUID { get; }
        public EntityPlayer Entity { get; }
    }

    public class EntityAgent
    {
        public ItemSlot RightHandItemSlot;
    }

    public class EntityPlayer : EntityAgent
    {
        public IPlayer Player;
        public string PlayerUID => Player?.PlayerUID;
    }

    public class BlockSelection { }

    public class ItemStack
    {
        public ItemStack(Item item, int stackSize = 1)
        {
            Collectible = item;
            StackSize = stackSize;
        }

        public Item Collectible { get; }
        public int StackSize;
        public TreeAttribute Attributes { get; } = new TreeAttribute();
    }

    public class ItemSlot
    {
        public ItemStack Itemstack;

        /// <summary>Lowers the stack by up to quantity; a stack that reaches 0 leaves the slot.</summary>
        public void TakeOut(int quantity)
        {
            if (Itemstack == null) return;
            Itemstack.StackSize -= Math.Min(quantity, Itemstack.StackSize);
            if (Itemstack.StackSize == 0) Itemstack = null;
        }

        /// <summary>The game sends a dirty slot to the client; here both sides share the slot.</summary>
        public void MarkDirty() { }
    }

    public class Item
    {
        protected internal ICoreAPI api;

        public AssetLocation Code { get; set; }
        public JsonObject Attributes { get; set; }

        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling) { }

        public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) => false;

        public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) { }

        public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }

        /// <summary>The game takes the name from its language files; the stand-in has none.</summary>
        public virtual string GetHeldItemName(ItemStack stack) => Code.ToString();
    }
}

namespace Vintagestory.API.Common.Entities
{
    public class EntitySelection { }
}

namespace Vintagestory.API.Config
{
    public static class GlobalConstants
    {
        public const int GeneralChatGroup = 0;
    }
}
