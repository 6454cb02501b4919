/*
 * Registers three item classes and one network channel, and implements two held items. Using the
 * token on the client sends a CharselPacket. The server handler then checks that the sender still
 * holds a token in the right hand, runs a console command with the player's name, and removes one
 * token. The role document reads its settings from item JSON attributes: holding use for
 * UseSeconds applies it on the server, while a shorter use opens it for reading on the client.
 * Applying it moves the previous owner to the default role, gives the holder the configured role,
 * and writes owner, title, text and signature into the stack attributes.
 */
using System;
using System.Text;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.GameContent;
using Vintagestory.Server;
using System.Linq;

namespace CharselItem
{
    public class CharselItemModSystem : ModSystem
    {
        /// <summary>
        /// Client and server both register the channel under this name, so the two sides must use
        /// the same string.
        /// </summary>
        public static string ChannelName = "charselchan";

        ICoreAPI _api;

        /// <summary>
        /// Start runs on both sides, so client and server both know the item classes. Item JSON
        /// must use these mod-ID-prefixed class names.
        /// </summary>
        public override void Start(ICoreAPI api)
        {
            _api = api;

            api.RegisterItemClass(Mod.Info.ModID + ".charseltoken", typeof(ItemCharselToken));
            api.RegisterItemClass(Mod.Info.ModID + ".volnya", typeof(ItemVolnya));
            api.RegisterItemClass(Mod.Info.ModID + ".roledoc", typeof(ItemRoleDocument));
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            api.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<CharselPacket>();
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            api.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<CharselPacket>()
                .SetMessageHandler<CharselPacket>(OnServerMessage);
        }

        /// <summary>
        /// The packet's contents are not read. The handler checks the sending player's own right
        /// hand, so a packet from a player who is not holding a token changes nothing.
        /// </summary>
        private void OnServerMessage(IServerPlayer player, CharselPacket packet)
        {
            if (player == null) return;

            var heldSlot = player.Entity?.RightHandItemSlot;
            if (!(heldSlot?.Itemstack?.Collectible is ItemCharselToken)) return;

            var serverApi = _api as ICoreServerAPI;
            if (serverApi == null) return;

            // The name is appended to the command text, so a name with whitespace is rejected: a
            // space would split it into more than one argument.
            if (player.PlayerName != null && player.PlayerName.Any(char.IsWhiteSpace)) return;

            serverApi.InjectConsole("/classonce " + player.PlayerName);

            player.SendMessage(GlobalConstants.GeneralChatGroup, "Теперь вам доступна команда .classsel", EnumChatType.Notification);

            // The token is removed only after the command has run. Every earlier return leaves it
            // in the hand.
            player.Entity?.RightHandItemSlot?.TakeOut(1);
            player.Entity?.RightHandItemSlot?.MarkDirty();
        }

        public class ItemCharselToken : Item
        {
            /// <summary>
            /// Runs on both sides. Only the client sends the packet, and only on the first event of a
            /// press, but both sides set PreventDefault, so no default item use follows.
            /// </summary>
            public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
            {
                if (api.Side == EnumAppSide.Client && firstEvent)
                {
                    var player = byEntity as EntityPlayer;
                    if (player != null)
                    {
                        var clientApi = api as ICoreClientAPI;
                        if (clientApi == null) return;

                        var channel = clientApi.Network.GetChannel(CharselItemModSystem.ChannelName);
                        channel.SendPacket(new CharselPacket { PlayerUid = player.PlayerUID });
                    }
                }

                handling = EnumHandHandling.PreventDefault;
                base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
            }
        }
    }

    /// <summary>
    /// protobuf-net serializes every public field as an implicit member, so no per-field attributes
    /// are needed.
    /// </summary>
    [ProtoBuf.ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
    public class CharselPacket
    {
        public string PlayerUid;
    }

    [ProtoBuf.ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
    public class CharselPacketResponse
    {
    }

    /// <summary>
    /// Extends ItemBook so that a short click can reuse the read-only book dialog. Subclasses
    /// change only the fallback role code and the consume flag.
    /// </summary>
    public class ItemRoleDocument : ItemBook
    {
        // Длительность удерживания в секундах если в JSON не указано "useSeconds".
        private const int DefaultUseSeconds = 3;

        // Цвет имени текущего владельца в подсказе предмета.
        private const string OwnerColor = "ffafcc";

        // Цвет имени предыдущего владельца (только если владелец сменился).
        private const string PrevOwnerColor = "E1D6E7";

        // Небольшой допуск на округление таймера предмета при применении.
        private const float ApplyToleranceSeconds = 0.2f;


        // Код роли по умолчанию, если в JSON нет attributes.roleCode.
        protected virtual string FallbackRoleCode { get { return null; } }

        // Одноразовость по умолчанию, если в JSON нет attributes.consumeOnUse.
        protected virtual bool FallbackConsumeOnUse { get { return false; } }

        // JSON-атрибуты предмета с понятными совместимыми значениями по умолчанию.
        private string RoleCode { get { return AttrString("roleCode", FallbackRoleCode); } }
        private bool ConsumeOnUse { get { return AttrBool("consumeOnUse", FallbackConsumeOnUse); } }
        private bool RevokePrevOwner { get { return AttrBool("revokePrevOwner", true); } }
        /// <summary>
        /// Read from JSON on every access. It is the hold limit in OnHeldInteractStep and also the
        /// apply threshold in OnHeldInteractStop.
        /// </summary>
        private int UseSeconds { get { return AttrInt("useSeconds", DefaultUseSeconds); } }
        private string StatusName { get { return AttrString("statusName", null); } }
        private string DocumentName { get { return AttrString("documentName", null); } }
        private string Description { get { return AttrString("description", null); } }



        // --- Подсказка предмета ---------------------------------------------
        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);

            dsc.Append('\n');

            if (!string.IsNullOrEmpty(Description))
            {
                dsc.Append(Description);
                dsc.Append('\n');
            }

            var status = StatusName;
            if (!string.IsNullOrEmpty(status))
            {
                dsc.Append("Выдаёт статус: ");
                dsc.Append(status);
                dsc.Append('\n');
            }

            if (ConsumeOnUse)
            {
                dsc.Append("Документ исчезает после применения.");
                dsc.Append('\n');
            }

            dsc.Append('\n');

            // The static description above is shown even without a stack; the owner lines need the
            // stack attributes.
            var stack = inSlot.Itemstack;
            if (stack == null) return;

            string owner = stack.Attributes.GetString("owner");
            if (string.IsNullOrEmpty(owner))
            {
                dsc.Append("Владелец отсутствует");
                return;
            }

            dsc.Append("Владелец: ");
            dsc.Append($"<font color=\"#{OwnerColor}\" size=\"18\">{owner}</font>");

            // Only RevokeRoleFromOldOwner writes prevOwner, when ownership passes to another
            // player, so a document's first owner gets no second line.
            string prevOwner = stack.Attributes.GetString("prevOwner");
            if (string.IsNullOrEmpty(prevOwner)) return;

            dsc.Append('\n');
            
            dsc.Append("Прошлый владелец: ");
            dsc.Append($"<font color=\"#{PrevOwnerColor}\" size=\"18\">{prevOwner}</font>");
        }



        // --- Взаимодействие -------------------------------------------------
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            if (slot.Itemstack == null) return;

            var player = byEntity as EntityPlayer;
            // Entities that are not players get the ordinary book behaviour from ItemBook.
            if (player == null)
            {
                base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
                return;
            }

            // PreventDefault отменяет стандартное открытие книги.
            handling = EnumHandHandling.PreventDefault;

            // On the server the handler ends here, after PreventDefault; the rest only shows chat
            // hints to the local player.
            var clientApi = api as ICoreClientAPI;
            if (clientApi == null) return;

            string owner = slot.Itemstack.Attributes.GetString("owner");
            string playerName = player.Player?.PlayerName;

            string documentName = GetDocumentName(slot.Itemstack);
            int seconds = UseSeconds;

            // Ownership is compared by player name, because owner stores the name, not the UID.
            if (!string.IsNullOrEmpty(owner) && owner == playerName)
            {
                clientApi.ShowChatMessage("Вы уже владелец этого документа. Короткий клик - прочитать.");
                return;
            }

            clientApi.ShowChatMessage(string.IsNullOrEmpty(owner)
                ? $"{documentName}: владельца нет. Удерживайте {seconds} сек., чтобы получить статус «{StatusName}»."
                : $"{documentName}: владелец {owner}. Удерживайте {seconds} сек., чтобы стать новым владельцем.");
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            // Returns true while the hold is shorter than UseSeconds, which keeps the interaction
            // going. Once it returns false the hold ends and OnHeldInteractStop follows.
            return secondsUsed < UseSeconds;
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            var player = byEntity as EntityPlayer;
            if (player == null || slot.Itemstack == null) return;

            // The tolerance absorbs timer rounding. With UseSeconds 3, a release at 2.85 s gives
            // 3.05, which is not below 3, so the document is applied; a release at 2.7 s gives
            // 2.9, so it is only opened for reading.
            if (secondsUsed + ApplyToleranceSeconds < UseSeconds)
            {
                OpenBookOnClient(slot);
                return;
            }

            // Runs on both sides. ApplyDocument returns at once without the server API, so only
            // the server changes roles and writes the stack.
            ApplyDocument(player, slot);
        }

        // Короткий клик открывает документ для чтения на клиенте.
        // Серверные пакеты загрузки страниц не используются, книга рендерится готовыми данными из стака.
        private void OpenBookOnClient(ItemSlot slot)
        {
            var clientApi = api as ICoreClientAPI;
            if (clientApi == null) return;

            var stack = slot.Itemstack;
            if (stack == null) return;

            var attributes = stack.Attributes;
            // A document with no text written (no status configured and none preset) cannot be
            // opened.
            if (!attributes.HasAttribute("text") && !attributes.HasAttribute("textCodes")) return;

            var clientPlayer = clientApi.World.Player;
            if (clientPlayer?.Entity != null)
            {
                clientApi.World.PlaySoundAt(new AssetLocation("sounds/held/bookturn*"), clientPlayer.Entity, null, true);
            }

            new GuiDialogReadonlyBook(stack, clientApi, null).TryOpen();
        }



        // --- Применение документа --------------------------------------
        private void ApplyDocument(EntityPlayer player, ItemSlot slot)
        {
            var sapi = api as ICoreServerAPI;
            if (sapi == null) return;

            var stack = slot.Itemstack;
            if (stack == null) return;

            var playerObject = player.Player;
            if (playerObject == null) return;

            var serverPlayer = playerObject as IServerPlayer;
            string currPlayerName = playerObject.PlayerName;

            string owner = stack.Attributes.GetString("owner");

            // Re-applying by the current owner does nothing, which also keeps
            // RevokeRoleFromOldOwner from acting on the holder.
            if (!string.IsNullOrEmpty(owner) && owner == currPlayerName)
            {
                return;
            }

            string roleCode = RoleCode;
            // RoleCode falls back to FallbackRoleCode, which is null in this base class, so the
            // JSON must set roleCode unless a subclass overrides the fallback.
            if (string.IsNullOrEmpty(roleCode))
            {
                sapi.Logger.Error("[charselitem] [{0}] В JSON предмета нет attributes.roleCode", Code);
                serverPlayer?.SendIngameError("charselitem-norolecode", "В JSON предмета не задан roleCode");
                return; 
            }

            // The role is matched by Code against the server config roles; a code that is absent
            // there stops here, before anything is revoked or written.
            var role = sapi.Server.Config.Roles.FirstOrDefault(r => r.Code == roleCode);
            if (role == null)
            {
                sapi.Logger.Error("[charselitem] [{0}] Роль {1} не найдена в serverconfig.json", Code, roleCode);
                serverPlayer?.SendIngameError("charselitem-rolenotfound", $"Роль {roleCode} не найдена в serverconfig.json");
                return;
            }



            // This must run before WriteDocument, because it reads the old owner from the stack
            // before that value is overwritten.
            if (RevokePrevOwner)
            {
                RevokeRoleFromOldOwner(sapi, currPlayerName, slot);
            }


            var playerData = sapi.PlayerData.GetPlayerDataByUid(playerObject.PlayerUID) as ServerPlayerData;
            if (playerData == null) return;

            // If the cast gives null, GiveRoleIfEqualLevelPrivilege returns false and no role
            // changes.
            bool roleChanged = GiveRoleIfEqualLevelPrivilege(sapi, playerData, role as PlayerRole);

            // The document is written even when the role did not change, so ownership moves
            // regardless of the level check. The stored name is LastKnownPlayername, the same name
            // RevokeRoleFromOldOwner later looks up.
            WriteDocument(sapi, slot, playerData.LastKnownPlayername, playerObject.PlayerUID);
            NotifyStatus(serverPlayer, roleChanged);

            sapi.World.PlaySoundAt(new AssetLocation("sounds/effect/writing"), player, null, true);

            sapi.Logger.Audit($"[charselitem] [{Code}] Документ применил игрок {currPlayerName}, " +
                              $"роль {roleCode}, статус изменён: {roleChanged}");

            // Consumption comes last, so the stack still exists while WriteDocument and the
            // logging use it.
            if (ConsumeOnUse) ConsumeDocument(slot);
        }

        private void WriteDocument(ICoreServerAPI sapi, ItemSlot slot, string ownerName, string ownerUid)
        {

            var stack = slot.Itemstack;
            if (stack == null) return;

            var attrs = stack.Attributes;

            // Стандарные значения
            attrs.SetString("owner", ownerName);

            // The title comes from documentName in JSON or, without it, from the item's held name.
            string documentName = GetDocumentName(stack);
            if (!string.IsNullOrEmpty(documentName))
            {
                attrs.SetString("title", documentName);
            }

            // The readable text is built only when a status is configured; without one, the text
            // attribute is left as it was.
            string status = StatusName;
            if (!string.IsNullOrEmpty(status))
            {
                var text = new StringBuilder();

                text.Append("Владелец: ").Append(ownerName).Append('\n');
                text.Append("Статус: ").Append(status).Append('\n');

                var calendar = sapi.World.Calendar;
                if (calendar != null)
                {
                    // The day is shown shifted by one: DayOfYear 0 prints as "1 день".
                    text.Append("Выдан: ").Append(calendar.Year).Append(" год, ")
                    .Append(calendar.DayOfYear + 1).Append(" день");
                }

                attrs.SetString("text", text.ToString());
            }

            attrs.SetString("signedby", ownerName);
            attrs.SetString("signedbyuid", ownerUid);


            // MarkDirty flags the slot so the changed attributes reach the client, where the
            // tooltip and the reader use them.
            slot.MarkDirty();
        }



        // --- Смена ролей -------------------------------------------
        private void RevokeRoleFromOldOwner(ICoreServerAPI sapi, string currPlayerName, ItemSlot slot)
        {
            var stack = slot.Itemstack;
            if (stack == null) return;

            string owner = stack.Attributes.GetString("owner");
            // There is nothing to revoke when the document had no owner or the holder already owns
            // it.
            if (string.IsNullOrEmpty(owner) || currPlayerName == owner) return;


            // Recorded before the player lookup, so prevOwner is kept even when the old owner's
            // data cannot be found.
            stack.Attributes["prevOwner"] = new StringAttribute(owner);


            // The old owner is looked up by the name stored in owner, which WriteDocument sets
            // from LastKnownPlayername.
            var prevData = sapi.PlayerData.GetPlayerDataByLastKnownName(owner) as ServerPlayerData;
            if (prevData == null) return;
            
            // The old owner is moved to the server's DefaultRoleCode role, under the same level
            // check the new owner gets.
            var defaultRole = sapi.Server.Config.Roles.FirstOrDefault(r => r.Code == sapi.Server.Config.DefaultRoleCode);
            if (defaultRole == null) return;

            GiveRoleIfEqualLevelPrivilege(sapi, prevData, defaultRole as PlayerRole);
        }

        private bool GiveRoleIfEqualLevelPrivilege(ICoreServerAPI sapi, ServerPlayerData playerData, PlayerRole givenRole)
        {
            if (givenRole == null) return false;

            // A player whose current role code is not in the config never has their role changed.
            var currentRole = sapi.Server.Config.Roles.FirstOrDefault(r => r.Code == playerData.RoleCode);

            if (currentRole == null) return false;
            // The role changes only when currentRole.EqualLevel(givenRole) is true; otherwise the
            // player keeps their role and the caller gets false, which NotifyStatus reports.
            if (!currentRole.EqualLevel(givenRole)) return false;

            playerData.SetRole(givenRole);

            sapi.Logger.Audit($"[charselitem] [{Code}] Изменена роль: {givenRole.Code} через документ, " +
                               $"у игрока: {playerData.LastKnownPlayername}, предыдущая роль: {currentRole.Code}");
            return true;
        }



        private void NotifyStatus(IServerPlayer player, bool roleChanged)
        {
            if (player == null) return;

            // StatusName can be null, in which case the quotes enclose nothing.
            string message = roleChanged
                ? "Ваш статус: «" + StatusName + "»"
                : "Документ записан на вас, но статус не изменён: ваша роль отличается по уровню прав";
            
            player.SendMessage(GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);
        }

        /// <summary>
        /// Removes one item from the stack and marks the slot dirty so the removal is synced.
        /// </summary>
        private static void ConsumeDocument(ItemSlot slot)
        {
            slot.TakeOut(1);
            slot.MarkDirty();
        }



        // --- Описание атрибутов ---------------------------------------------
        private string GetDocumentName(ItemStack stack)
        {
            string configured = DocumentName;
            if (!string.IsNullOrEmpty(configured)) return configured;

            // Falls back to the held item name, or to the item code when there is no stack.
            return (stack == null) ? Code.ToString() : GetHeldItemName(stack);
        }

        // ------------- Атрибуты JSON (безопасные аксессоры) -------------
        private string AttrString(string key, string defaultValue)
        {
            if (Attributes == null) return defaultValue;
            // An empty string in JSON counts as unset and gives the default, so empty values
            // cannot blank out fallbacks.
            string value = Attributes[key].AsString(defaultValue);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        private bool AttrBool(string key, bool defaultValue)
        {
            // Yields the default both when the item has no Attributes and when the key is absent.
            return (Attributes != null) ? Attributes[key].AsBool(defaultValue) : defaultValue;
        }

        private int AttrInt(string key, int defaultValue)
        {
            return (Attributes != null) ? Attributes[key].AsInt(defaultValue) : defaultValue;
        }
    }
}
