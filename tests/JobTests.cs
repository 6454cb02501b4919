/*
 * Checks the mod's three item types from end to end, loading it from its build output as the
 * example host does. Each test acts as named players through the host's Act, then asserts on the
 * captured console output and on the roles, hands and stack attributes left afterwards. The
 * document stack moves between players' hands within a test, so an owner written by one action is
 * seen by the next. A test that needs another setup builds a second host from its own config file.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using CharselItem.Example;
using Xunit;

namespace CharselItem.Tests
{
    /// <summary>Each job of the mod, loaded and played as the example does; one class, so the console is not shared.</summary>
    public class JobTests
    {
        static readonly string Config = Path.Combine(AppContext.BaseDirectory, "serverconfig.json");

        /// <summary>
        /// Built anew for each test, because xUnit makes a new instance of the class for each test,
        /// so players, stacks and roles never carry over between tests.
        /// </summary>
        readonly GameHost host = new GameHost(Config);

        /// <summary>
        /// Console.Out is swapped for the whole process and put back in finally, even when the
        /// action throws.
        /// </summary>
        static string Capture(Action action)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        /// <summary>
        /// Static, so that a second host can be driven as well.
        /// </summary>
        static string Act(GameHost game, string name, string item, float seconds) => Capture(() => game.Act(name, item, seconds));

        string Act(string name, string item, float seconds) => Act(host, name, item, seconds);

        ItemSlot Hand(string name) => host.Player(name).server.Entity.RightHandItemSlot;

        string Tooltip(string name)
        {
            var tooltip = new StringBuilder();
            // Asks the held stack's own item, which is the server-side item that Act builds stacks
            // from, not the client item that Act prints with; an empty hand throws here.
            Hand(name).Itemstack.Collectible.GetHeldItemInfo(Hand(name), tooltip, host.Client.World, false);
            return tooltip.ToString();
        }

        [Fact]
        public void LoadingBuildsEachItemTypeOnBothSidesAsItsRegisteredClass()
        {
            foreach (var (code, type) in new[] { ("charseltoken", typeof(CharselItemModSystem.ItemCharselToken)), ("volnya", typeof(ItemVolnya)), ("roledoc", typeof(ItemRoleDocument)) })
            {
                Assert.IsType(type, host.Items[code].client);
                Assert.IsType(type, host.Items[code].server);
                Assert.Equal("charselitem:" + code, host.Items[code].server.Code.ToString());
            }
            Assert.NotNull(host.Client.Network.GetChannel(CharselItemModSystem.ChannelName));
        }

        [Fact]
        public void TokenRunsClassonceTellsThePlayerAndIsUsedUp()
        {
            string output = Act("alice", "charseltoken", 0);
            Assert.Contains("[Server] console: /classonce alice", output);
            Assert.Contains("[Server] message to alice: Теперь вам доступна команда .classsel", output);
            Assert.Null(Hand("alice").Itemstack);

            // Holding use on a stack restarts the interaction with firstEvent false; only the first press uses a token.
            Hand("alice").Itemstack = new ItemStack(host.Items["charseltoken"].server, 3);
            var handling = EnumHandHandling.NotHandled;
            host.Items["charseltoken"].client.OnHeldInteractStart(Hand("alice"), host.Player("alice").client.Entity, null, null, false, ref handling);
            Assert.Equal(3, Hand("alice").Itemstack.StackSize);
        }

        [Fact]
        public void TokenChangesNothingForANameWithWhiteSpaceOrAPlayerNotHoldingIt()
        {
            Assert.DoesNotContain("console", Act("bad name", "charseltoken", 0));
            Assert.Equal(1, Hand("bad name").Itemstack.StackSize);

            // Bob now holds the document rather than a token and is the client's current player,
            // so the bare packet below comes from a player holding no token; the server prints
            // nothing for it, and the first player's token is left untouched.
            Act("bob", "roledoc", 0);
            Assert.Equal("", Capture(() => host.Client.Network.GetChannel(CharselItemModSystem.ChannelName).SendPacket(new CharselPacket())));
            Assert.Equal(1, Hand("bad name").Itemstack.StackSize);
        }

        [Fact]
        public void TooltipShowsDescriptionStatusConsumeLineAndNoOwner()
        {
            Act("alice", "roledoc", 0);
            string tooltip = Tooltip("alice");
            Assert.Contains("Назначает владельца старостой поселения.\nВыдаёт статус: Староста\n", tooltip);
            // The document carries no consume line, unlike the freedom document, which the last
            // test shows is used up when applied.
            Assert.DoesNotContain("Документ исчезает", tooltip);
            Assert.EndsWith("Владелец отсутствует", tooltip);

            Act("alice", "volnya", 0);
            Assert.Contains("Выдаёт статус: Вольный\nДокумент исчезает после применения.\n", Tooltip("alice"));
        }

        [Fact]
        public void ClickHintsTellOfNoOwnerAnotherOwnerOrTheHolderAsOwner()
        {
            Assert.Contains("Грамота старосты: владельца нет. Удерживайте 3 сек., чтобы получить статус «Староста».", Act("alice", "roledoc", 0));
            // After three seconds alice owns the document; bob's click then moves that same stack,
            // owner attribute and all, into his hand, and alice's click takes it back.
            Act("alice", "roledoc", 3);
            Assert.Contains("Грамота старосты: владелец alice. Удерживайте 3 сек., чтобы стать новым владельцем.", Act("bob", "roledoc", 0));
            Assert.Contains("Вы уже владелец этого документа.", Act("alice", "roledoc", 0));
        }

        [Fact]
        public void ShortUseOpensTheWrittenBookAndAnUnwrittenOneNothing()
        {
            Assert.DoesNotContain("book opened", Act("alice", "roledoc", 1));
            Act("alice", "roledoc", 3);
            // ReplaceLineEndings turns the newline that Console.WriteLine writes into \n, so the
            // expected text matches on any platform.
            Assert.Contains("[Client] book opened by alice: Грамота старосты\n    Владелец: alice\n    Статус: Староста\n    Выдан: 1 год, 1 день", Act("alice", "roledoc", 1).ReplaceLineEndings("\n"));
        }

        [Fact]
        public void HoldingAppliesTheDocument()
        {
            string output = Act("alice", "roledoc", 3);
            Assert.Equal("starosta", host.RoleOf("alice"));
            Assert.Contains("[Server] message to alice: Ваш статус: «Староста»", output);
            Assert.Contains("Документ применил игрок alice, роль starosta, статус изменён: True", output);
            var attributes = Hand("alice").Itemstack.Attributes;
            Assert.Equal("alice", attributes.GetString("owner"));
            Assert.Equal("Грамота старосты", attributes.GetString("title"));
            Assert.Equal("alice", attributes.GetString("signedby"));
            Assert.Equal(host.Player("alice").server.PlayerUID, attributes.GetString("signedbyuid"));
            Assert.Equal(1, Hand("alice").Itemstack.StackSize);
        }

        [Fact]
        public void ChangeOfOwnerSendsThePreviousOwnerToTheDefaultRole()
        {
            Act("alice", "roledoc", 3);
            Act("bob", "roledoc", 3);
            // suplayer is the default role that the test config gives on joining, and alice falls
            // back to it.
            Assert.Equal("suplayer", host.RoleOf("alice"));
            Assert.Equal("starosta", host.RoleOf("bob"));
            Assert.Contains("Владелец: <font color=\"#ffafcc\" size=\"18\">bob</font>\nПрошлый владелец: <font color=\"#E1D6E7\" size=\"18\">alice</font>", Tooltip("bob"));
        }

        [Fact]
        public void UnequalPrivilegeLevelWritesTheDocumentButKeepsTheRole()
        {
            // The role is written straight into the player data; according to the test's name,
            // admin's privilege level in the test config differs from starosta's, so the document
            // records the owner but leaves the role as it is.
            host.Server.PlayerData.GetPlayerDataByUid(host.Player("alice").server.PlayerUID).RoleCode = "admin";
            Assert.Contains("статус не изменён", Act("alice", "roledoc", 3));
            Assert.Equal("admin", host.RoleOf("alice"));
            Assert.Equal("alice", Hand("alice").Itemstack.Attributes.GetString("owner"));
        }

        [Fact]
        public void MissingRoleCodeOrRoleStopsWithAnErrorAndWritesNothing()
        {
            // An extra item of the document class whose attributes have no role code, added under
            // its own key so that Act can build a stack of it.
            var attributes = new JsonObject(JObject.Parse("{\"statusName\": \"Староста\"}"));
            host.Items["norole"] = (host.Client.CreateItem("charselitem.roledoc", "charselitem:norole", attributes),
                                    host.Server.CreateItem("charselitem.roledoc", "charselitem:norole", attributes));
            Assert.Contains("[Server] error to alice (charselitem-norolecode)", Act("alice", "norole", 3));
            Assert.False(Hand("alice").Itemstack.Attributes.HasAttribute("owner"));

            string config = Path.GetTempFileName();
            // Renaming every starosta in the config leaves the document's role code with no
            // matching role, while the default role stays as it was.
            File.WriteAllText(config, File.ReadAllText(Config).Replace("starosta", "elder"));
            var game = new GameHost(config);
            Assert.Contains("Роль starosta не найдена в serverconfig.json", Act(game, "alice", "roledoc", 3));
            Assert.False(game.Player("alice").server.Entity.RightHandItemSlot.Itemstack.Attributes.HasAttribute("owner"));
            Assert.Equal("suplayer", game.RoleOf("alice"));
            File.Delete(config);
        }

        [Fact]
        public void ReleaseJustUnderUseSecondsAppliesWithinTheToleranceAndOnlyOpensOutsideIt()
        {
            // Held for 2.85 s, the document gives alice the role; held for 2.7 s, it only opens
            // the book for bob and alice stays the owner. So with these holds the role is given
            // somewhere above 2.7 s and at or below 2.85 s.
            Act("alice", "roledoc", 2.85f);
            Assert.Equal("starosta", host.RoleOf("alice"));
            Assert.Contains("book opened by bob", Act("bob", "roledoc", 2.7f));
            Assert.Equal("suplayer", host.RoleOf("bob"));
            Assert.Equal("alice", Hand("bob").Itemstack.Attributes.GetString("owner"));
        }

        [Fact]
        public void FreedomDocumentGivesVolAndIsUsedUp()
        {
            // The freedom document is used up, which leaves the hand empty.
            Assert.Contains("[Server] message to carol: Ваш статус: «Вольный»", Act("carol", "volnya", 3));
            Assert.Equal("vol", host.RoleOf("carol"));
            Assert.Null(Hand("carol").Itemstack);
        }
    }
}
