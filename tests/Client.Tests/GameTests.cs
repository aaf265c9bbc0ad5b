using Client.Data.ATT;
using Client.Main;
using Client.Main.Controllers;
using Client.Main.Controls.UI.Ornate;
using Client.Main.Objects;
using Client.Main.Objects.Player;
using Client.Main.Scenes;
using Client.Main.Controls.UI.Game;
using Client.Main.Controls.UI.Game.Friends;
using Client.Main.Controls.UI.Game.Inventory;
using Client.Main.Core.Utilities;
using System.Reflection;
using Client.Main.Controls;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Client.Tests;

/// <summary>
/// The jobs of the one running client, in the order a user meets them: the start, the character
/// select, the game and its world (they run in declaration order).
/// </summary>
[Collection(GameCollection.Name)]
[TestCaseOrderer(DeclarationOrderer.TypeName, DeclarationOrderer.AssemblyName)]
public class GameTests(GameFixture fixture)
{
    [Fact]
    public void StartShowsTheLoginSceneAndDrawsFrames()
    {
        double before = FPSCounter.Instance.WorldTime;
        fixture.Game.RunOneFrame();

        Assert.IsType<LoginScene>(fixture.FirstScene);
        Assert.Equal(1280, fixture.Game.GraphicsDevice.PresentationParameters.BackBufferWidth);
        Assert.True(FPSCounter.Instance.WorldTime > before, "no frame was drawn");
    }

    [Fact]
    public void CharactersAreCreatedAndDeletedThroughTheSelectScene()
    {
        var scene = fixture.LogIn("selector");

        scene.DiagnosticsOpenCreation();
        fixture.Type("Tester1\r");
        Assert.True(fixture.RunUntil(() => scene.Characters.Any(c => c.Name == "Tester1")), "Tester1 was not created");
        Assert.Contains(scene.World.Objects.OfType<PlayerObject>(), p => p.Name == "Tester1");

        // The same name again is refused by the server; the character list stays as it is.
        int count = scene.Characters.Count;
        scene.DiagnosticsOpenCreation();
        fixture.Type("tester1\r");
        Assert.True(fixture.RunUntil(() => scene.Controls.OfType<OrnateMenuWindow>().Any(w => w.Title == "NOTICE")), "no refusal shown");
        Assert.Equal(count, scene.Characters.Count);
        scene.DiagnosticsCloseDeletion();
        scene.DiagnosticsCloseCreation();

        scene.Select(scene.Characters.ToList().FindIndex(c => c.Name == "Tester1"));
        scene.DiagnosticsOpenDeletion();
        fixture.Click(scene.Controls.OfType<OrnateMenuWindow>().Single(), 10);
        Assert.True(fixture.RunUntil(() => scene.Characters.All(c => c.Name != "Tester1")), "Tester1 was not deleted");
        Assert.DoesNotContain(scene.World.Objects.OfType<PlayerObject>(), p => p.Name == "Tester1");
    }

    [Fact]
    public void LoginCharacterListAndEnterGameShowTheServersMonstersAndFireworks()
    {
        var scene = fixture.EnterGame("flow");
        Assert.True(fixture.RunUntil(() => scene.World.Objects.OfType<MonsterObject>().Count() >= 5), "the server's monsters did not appear");

        // The fireworks come with the enter-game answer, before the world is ready: they wait for it.
        Assert.True(fixture.RunUntil(() => scene.World.Objects.Any(o => o.GetType().Name == "FireworksEffect")), "no fireworks");
    }

    [Fact]
    public void HeroWalksAroundABlockedTileAndStopsAtOne()
    {
        var scene = fixture.EnterGame("walker");
        var hero = scene.Hero;
        var terrain = scene.World.Terrain;
        hero.Location = new Vector2(100, 100);
        terrain.SetTerrainFlag(102, 100, TWFlags.NoMove);

        var visited = new List<Vector2>();
        hero.MoveTo(new Vector2(104, 100), sendToServer: false, usePathfinding: true);
        Assert.True(fixture.RunUntil(() => { visited.Add(hero.Location); return !hero.IsMoving; }));
        Assert.Equal(new Vector2(104, 100), hero.Location);
        Assert.DoesNotContain(new Vector2(102, 100), visited);
        Assert.Contains(visited, tile => tile.Y != 100);

        // Straight toward the goal, the walk ends in front of the blocked tile.
        hero.Location = new Vector2(100, 100);
        hero.MoveTo(new Vector2(104, 100), sendToServer: false, usePathfinding: false);
        Assert.True(fixture.RunUntil(() => !hero.IsMoving));
        Assert.Equal(new Vector2(101, 100), hero.Location);
        terrain.SetTerrainFlag(102, 100, TWFlags.None);
    }

    [Fact]
    public void InjectedSpawnPlayerAndRemovePacketsAddAndRemoveWalkers()
    {
        var scene = fixture.EnterGame("inject");
        var world = scene.World;

        // The stress mode's layouts: C2 13 (count, then 10 bytes a monster, ids high byte first),
        // C2 12 (one player, id low byte first, name at 16, class at 26) and C1 14 (count, ids).
        var monsters = new byte[] { 0xC2, 0, 25, 0x13, 2, 0x02, 0x00, 0, 3, 130, 130, 130, 130, 0x20, 0, 0x02, 0x01, 0, 3, 131, 130, 133, 130, 0x00, 0 };
        var player = new byte[54];
        player[0] = 0xC2; player[2] = 54; player[3] = 0x12;
        player[4] = 0x01; player[5] = 0x04; player[6] = player[8] = 128; player[7] = player[9] = 129;
        "Visitor"u8.CopyTo(player.AsSpan(16));
        player[26] = 0x08;
        var remove = new byte[] { 0xC1, 6, 0x14, 1, 0x02, 0x00 };

        _ = MuGame.Network.InjectPacketForDiagnosticsAsync(monsters);
        _ = MuGame.Network.InjectPacketForDiagnosticsAsync(player);
        Assert.True(fixture.RunUntil(() => world.TryGetWalkerById(0x0200, out _) && world.TryGetWalkerById(0x0201, out _) && world.TryGetWalkerById(0x0401, out _)));
        world.TryGetWalkerById(0x0401, out var visitor);
        Assert.Equal("Visitor", Assert.IsType<PlayerObject>(visitor).Name);
        world.TryGetWalkerById(0x0201, out var walking);
        Assert.True(fixture.RunUntil(() => walking.Location == new Microsoft.Xna.Framework.Vector2(133, 130)), "the second monster did not walk to its target");

        _ = MuGame.Network.InjectPacketForDiagnosticsAsync(remove);
        Assert.True(fixture.RunUntil(() => !world.TryGetWalkerById(0x0200, out _)));
        Assert.True(world.TryGetWalkerById(0x0201, out _));
    }

    [Fact]
    public void ASkillAnimationPacketAddsItsEffectWhichRunsAndLeaves()
    {
        var scene = fixture.EnterGame("caster");
        var world = scene.World;
        int before = world.Objects.Count;

        // C1 19: skill 8 (Twister) cast by the hero on no target.
        var id = scene.Hero.NetworkId;
        _ = MuGame.Network.InjectPacketForDiagnosticsAsync(new byte[] { 0xC1, 9, 0x19, 0, 8, (byte)(id >> 8), (byte)id, 0, 0 });
        Assert.True(fixture.RunUntil(() => world.Objects.Any(o => o.GetType().Name == "TwisterEffect")), "no twister");
        Assert.True(fixture.RunUntil(() => world.Objects.Count == before, 2000), "the twister did not leave");

        // A target with the high bit set, an unknown target and an unknown caster do not break the game.
        foreach (var packet in new[]
        {
            new byte[] { 0xC1, 9, 0x19, 0, 43, (byte)(id >> 8), (byte)id, 0x80, 0x64 },
            new byte[] { 0xC1, 9, 0x19, 0, 214, (byte)(id >> 8), (byte)id, 0x12, 0x34 },
            new byte[] { 0xC1, 9, 0x19, 0, 43, 0x7F, 0x7F, 0, 0 },
        })
        {
            _ = MuGame.Network.InjectPacketForDiagnosticsAsync(packet);
        }

        Assert.True(fixture.RunUntil(() => world.Objects.Count == before, 2000), "an effect stayed");
    }

    [Fact]
    public void TheSoulBarrierShowsUntilItsBuffEnds()
    {
        var scene = fixture.EnterGame("barrier");
        var world = scene.World;
        byte high = (byte)(scene.Hero.NetworkId >> 8), low = (byte)scene.Hero.NetworkId;
        bool Shown(string effect) => world.Objects.Any(o => o.GetType().Name == effect);

        // C1 19: the hero casts skill 16 on itself; C1 07: buff 8 starts on the hero. The cast's release, gone
        // after its start, leaves the barrier on; the buff's end (C1 07 with 0) takes it off.
        _ = MuGame.Network.InjectPacketForDiagnosticsAsync(new byte[] { 0xC1, 9, 0x19, 0, 16, high, low, high, low });
        _ = MuGame.Network.InjectPacketForDiagnosticsAsync(new byte[] { 0xC1, 7, 0x07, 1, high, low, 8 });
        Assert.True(fixture.RunUntil(() => Shown("SpearSkillOrbitEffect") && !Shown("ReleaseEffect")), "the release did not pass");
        _ = MuGame.Network.InjectPacketForDiagnosticsAsync(new byte[] { 0xC1, 7, 0x07, 0, high, low, 8 });
        Assert.True(fixture.RunUntil(() => !Shown("SpearSkillOrbitEffect")), "the barrier outlived its buff");
    }

    [Fact]
    public void AHitLowersTheMonstersHealthAndABowAttackShootsAnArrow()
    {
        var scene = fixture.EnterGame("archer");
        var world = scene.World;
        Assert.True(fixture.RunUntil(() => world.Objects.OfType<MonsterObject>().Any(m => m.Type < 200)), "no monster");
        var monster = world.Objects.OfType<MonsterObject>().First(m => m.Type < 200);

        // The hero's sword swing goes through the server, whose answer lowers the monster's health.
        typeof(GameScene).GetMethod("Attack", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(scene, new object[] { monster.NetworkId });
        Assert.True(fixture.RunUntil(() => monster.HealthFraction < 1f), "the hit did not lower the health");
        Assert.DoesNotContain(world.Objects, o => o.GetType().Name == "ArrowProjectileEffect");

        // C1 18: a bow attack of the hero on the monster shoots an arrow.
        var hero = scene.Hero.NetworkId;
        _ = MuGame.Network.InjectPacketForDiagnosticsAsync(new byte[] { 0xC1, 8, 0x18, (byte)(hero >> 8), (byte)hero,
            (byte)Client.Main.Models.PlayerAction.PlayerAttackBow, (byte)(monster.NetworkId >> 8), (byte)monster.NetworkId });
        Assert.True(fixture.RunUntil(() => world.Objects.Any(o => o.GetType().Name == "ArrowProjectileEffect")), "no arrow");
    }

    [Fact]
    public void EveryRegisteredSkillBuildsItsEffectForACasterAndTargetAndRunsInTheWorld()
    {
        var scene = fixture.EnterGame("registry");
        Assert.True(fixture.RunUntil(() => scene.World.Objects.OfType<MonsterObject>().Any()), "no monster to aim at");
        var target = scene.World.Objects.OfType<MonsterObject>().First();
        var caster = new PlayerObject { NetworkId = 999, Location = scene.Hero.Location };
        scene.World.Objects.Add(caster);
        var effects = new List<WorldObject> { caster };

        foreach (var (skillId, visual) in Client.Main.Objects.Effects.Skills.SkillVisualEffectRegistry.Registered)
        {
            var effect = visual.CreateEffect(new Client.Main.Objects.Effects.Skills.SkillEffectContext
            {
                Caster = caster, World = scene.World, SkillId = skillId, TargetId = target.NetworkId, TargetPosition = target.Position,
            });
            Assert.True(effect != null, $"skill {skillId} ({visual.GetType().Name}) built nothing");
            scene.World.Objects.Add(effect);
            _ = effect.Load();
            effects.Add(effect);
        }

        // Together they play for a few seconds of frames without breaking one; then they and the caster go.
        fixture.RunUntil(() => false, 240);
        foreach (var effect in effects)
        {
            scene.World.RemoveObject(effect);
            effect.Dispose();
        }
    }

    [Fact]
    public void MeteorsExplodeWhereTheyLandAndTheWizardryRingsLightUpAtTheGamesFrameRate()
    {
        // The game draws 60 frames a second, so each tick is under one of the 25 reference frames the effects count in.
        var scene = fixture.EnterGame("meteor");
        var world = scene.World;
        Assert.True(fixture.RunUntil(() => world.Objects.OfType<MonsterObject>().Any()), "no monster");
        var monster = world.Objects.OfType<MonsterObject>().First();
        byte high = (byte)(scene.Hero.NetworkId >> 8), low = (byte)scene.Hero.NetworkId;
        object Field(object owner, string name) => owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;
        List<WorldObject> Effects(string name) => world.Objects.Where(o => o.GetType().Name == name).ToList();

        // C1 19: six meteors (skill 2) of the hero on the monster; each one explodes where it lands.
        for (int i = 0; i < 6; i++)
            _ = MuGame.Network.InjectPacketForDiagnosticsAsync(new byte[] { 0xC1, 9, 0x19, 0, 2, high, low, (byte)(monster.NetworkId >> 8), (byte)monster.NetworkId });
        Assert.True(fixture.RunUntil(() => Effects("FireBallEffect").Count == 6), "no meteors");
        var meteors = Effects("FireBallEffect");
        var exploded = new HashSet<WorldObject>();
        fixture.RunUntil(() => { exploded.UnionWith(meteors.Where(m => (bool)Field(m, "_explosionLive"))); return exploded.Count == 6; });
        Assert.Equal(6, exploded.Count);

        // Skill 233, Expansion of Wizardry: a ring's light key climbs towards 11 in its first ten reference frames.
        _ = MuGame.Network.InjectPacketForDiagnosticsAsync(new byte[] { 0xC1, 9, 0x19, 0, 233, high, low, 0, 0 });
        Assert.True(fixture.RunUntil(() => Effects("ExpansionOfWizardryEffect").Any(e => ((Array)Field(e, "_rings")).Cast<object>()
            .Any(r => (int)r.GetType().GetField("PKKey")!.GetValue(r)! >= 5))), "the rings stayed dark");
    }

    [Fact]
    public void WornItemsDressTheHeroAndThePlayersInView()
    {
        var scene = fixture.EnterGame("dresser");

        // The character list's appearance: the hero holds the +9 Short Sword the stand-in gives him.
        Assert.Equal((0, 1, 9), (scene.Hero.Weapon1.MaterialItemGroup, scene.Hero.Weapon1.MaterialItemIndex, scene.Hero.Weapon1.ItemLevel));

        // The add-player packet dresses another player, an elf with her bow; when she takes it off, her hand is empty.
        var elf = fixture.SecondPlayer("Archer");
        var id = elf.GetCharacterState().Id;
        PlayerObject Elf() => scene.World.TryGetWalkerById(id, out var walker) ? walker as PlayerObject : null;
        Assert.True(fixture.RunUntil(() => Elf() is { Weapon1.MaterialItemGroup: 4 }), "the elf's bow is not shown");
        Assert.True(fixture.Await(elf.GetCharacterService().SendItemMoveAsync(0, 0, 0, 40)));
        Assert.True(fixture.RunUntil(() => Elf() is { Weapon1.Hidden: true }), "the bow stayed in the elf's hand");
        fixture.Await(elf.DisposeAsync().AsTask().ContinueWith(_ => true));
    }

    [Fact]
    public void FriendsSeeEachOtherAndExchangeLetters()
    {
        var scene = fixture.EnterGame("mailer");
        var friends = MuGame.Network.GetFriendManager();
        var other = fixture.SecondPlayer("Penpal");

        // ADD in the friend window: an empty name does nothing, a new one is added online.
        scene.FriendList.Show();
        var field = scene.FriendList.Controls.OfType<Client.Main.Controls.TextFieldControl>().Single();
        field.Focus();
        fixture.Type("\r");
        fixture.Type("Penpal\r");
        Assert.True(fixture.RunUntil(() => friends.GetFriends().Any(f => f.Name == "Penpal" && f.IsOnline)), "the friend was not added online");

        // A letter written in the compose window reaches the other player, who reads and deletes it.
        scene.LetterCompose.ShowFor("Penpal", "Hello");
        fixture.Type("See you in Devias\r");
        var letters = other.GetFriendManager();
        Assert.True(fixture.RunUntil(() => letters.GetLetters().Count == 1), "the letter did not arrive");
        var letter = letters.GetLetters()[0];
        _ = other.GetCharacterService().SendLetterReadRequestAsync(letter.Index);
        Assert.True(fixture.RunUntil(() => letters.GetLetters()[0].Message == "See you in Devias"));
        _ = other.GetCharacterService().SendLetterDeleteRequestAsync(letter.Index);
        Assert.True(fixture.RunUntil(() => letters.GetLetters().Count == 0));

        // The friend leaves the game: it is shown offline.
        fixture.Await(other.DisposeAsync().AsTask().ContinueWith(_ => true));
        Assert.True(fixture.RunUntil(() => friends.GetFriends().Single(f => f.Name == "Penpal").IsOnline == false), "still online");
        scene.FriendList.Hide();
        scene.LetterCompose.Hide();
    }

    [Fact]
    public void AChatRoomCarriesMessagesBothWays()
    {
        var scene = fixture.EnterGame("talker");
        var other = fixture.SecondPlayer("Listener");
        var otherInvite = new TaskCompletionSource<Client.Main.Core.Client.ChatRoomInvite>();
        other.GetFriendManager().ChatRoomOpened += invite => otherInvite.TrySetResult(invite);

        // CHAT on the friend: the game scene joins the room and opens its window.
        _ = MuGame.Network.GetCharacterService().SendChatRoomCreateRequestAsync("Listener");
        Assert.True(fixture.RunUntil(() => scene.Controls.OfType<ChatRoomWindow>().Any()), "no chat window");
        var window = scene.Controls.OfType<ChatRoomWindow>().Single();

        var invite = fixture.Await(otherInvite.Task);
        var session = new Client.Main.Networking.ChatRoomSession(MuGame.AppLoggerFactory, invite.RoomId, invite.Token, invite.FriendName);
        var heard = new List<(string, string)>();
        session.MessageReceived += (sender, text) => { lock (heard) heard.Add((sender, text)); };
        Assert.True(fixture.Await(session.ConnectAsync("127.0.0.1", fixture.Server.ChatPort)));

        window.Controls.OfType<Client.Main.Controls.TextFieldControl>().Single().Focus();
        fixture.Type("hello there\r");
        Assert.True(fixture.RunUntil(() => { lock (heard) return heard.Contains((scene.Hero.Name, "hello there")); }), "the message did not arrive");
        Assert.True(fixture.Await(session.SendMessageAsync("hi back")));
        Assert.True(fixture.RunUntil(() => { lock (heard) return heard.Contains(("Listener", "hi back")); }), "the reply was not relayed");

        fixture.Await(session.LeaveAsync().ContinueWith(_ => true));
        window.Hide();
        fixture.Await(other.DisposeAsync().AsTask().ContinueWith(_ => true));
    }

    [Fact]
    public void TheGuildWindowShowsTheGuildAndAKickByAMemberIsRefused()
    {
        var scene = fixture.EnterGame("guildie");
        var guilds = MuGame.Network.GetGuildManager();

        scene.GuildWindow.Show();
        Assert.True(fixture.RunUntil(() => guilds.HasGuild && guilds.OwnGuild != null && guilds.GetMembers().Count > 0), "no guild shown");
        Assert.Contains(guilds.OwnGuild.Mark, index => index != 0);

        // A member who joined after the hero is not the master: the kick of the hero is refused and he stays.
        var member = fixture.SecondPlayer("Member");
        string notice = null;
        member.Notice += message => notice = message;
        _ = member.GetCharacterService().SendGuildKickPlayerAsync(scene.Hero.Name, "");
        Assert.True(fixture.RunUntil(() => notice != null), "no refusal");
        Assert.Equal("Only the guild master may remove members.", notice);
        fixture.RunUntil(() => false, 10);
        Assert.True(guilds.HasGuild, "the hero was kicked");
        fixture.Await(member.DisposeAsync().AsTask().ContinueWith(_ => true));
        scene.GuildWindow.Hide();
    }

    [Fact]
    public void TheEndOfAMiniGameOpensTheResultWindow()
    {
        var scene = fixture.EnterGame("gamer");
        var results = scene.Controls.OfType<MiniGameScoreWindow>().Single();
        scene.Hero.MoveTo(new Vector2(130, 120), sendToServer: true, usePathfinding: true);
        Assert.True(fixture.RunUntil(() => results.Visible, 3000), "no result window");
        results.Hide();
    }

    private static InventoryItem Item(byte[] data) => PlayerShopUi.CreateItem(data, Point.Zero);

    /// <summary>Talks to the NPC of <paramref name="type"/> and picks the one entry of its menu.</summary>
    private void OpenNpc(Client.Main.Scenes.GameScene scene, ushort type)
    {
        var network = MuGame.Network;
        Assert.True(fixture.RunUntil(() => network.ObjectsInView.Values.Any(o => o.Type == type)), $"NPC {type} is not in view");
        var earlier = scene.Controls.OfType<OrnateMenuWindow>().ToList();
        _ = network.GetCharacterService().SendTalkToNpcAsync(network.ObjectsInView.Values.First(o => o.Type == type).Id);
        OrnateMenuWindow menu = null;
        Assert.True(fixture.RunUntil(() => (menu = scene.Controls.OfType<OrnateMenuWindow>().Except(earlier).FirstOrDefault()) != null), "no NPC menu");
        fixture.Click(menu, 10);
    }

    [Fact]
    public void TheMerchantSellsAndTheVaultKeepsTheItem()
    {
        var scene = fixture.EnterGame("mailer");
        var state = MuGame.Network.GetCharacterState();

        OpenNpc(scene, 253);
        Assert.True(NpcShopControl.Instance.Visible && NpcShopControl.Instance.IsRepairShop && scene.InventoryControl.Visible);
        Assert.True(fixture.RunUntil(() => state.GetShopItems().Count > 0), "the merchant shows no goods");
        var before = state.GetInventoryItems();
        uint zen = state.InventoryZen;
        _ = MuGame.Network.GetCharacterService().SendNpcBuyAsync(state.GetShopItems().Keys.First());
        Assert.True(fixture.RunUntil(() => state.GetInventoryItems().Count == before.Count + 1 && state.InventoryZen < zen), "nothing was bought");
        var bought = state.GetInventoryItems().First(entry => !before.ContainsKey(entry.Key));

        // Dropped on the vault, the item leaves the inventory for the vault.
        OpenNpc(scene, 250);
        Assert.True(VaultControl.Instance.Visible);
        VaultControl.Instance.Store(Item(bought.Value), bought.Key, null);
        Assert.True(fixture.RunUntil(() => state.GetVaultItems().Values.Any(v => v.AsSpan().SequenceEqual(bought.Value))
            && !state.GetInventoryItems().ContainsKey(bought.Key)), "the vault did not take the item");
        VaultControl.Instance.Visible = NpcShopControl.Instance.Visible = false;
    }

    [Fact]
    public void TheVaultOpensWhenItsItemsArriveWithTheirZen()
    {
        fixture.EnterGame("mailer");
        var vault = VaultControl.Instance;
        int Zen() => (int)(long)typeof(VaultControl).GetProperty("Zen", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(vault)!;

        // C2 31: the vault (storage 1) with 123,456 zen and a Jewel of Bless in slot 3.
        _ = MuGame.Network.InjectPacketForDiagnosticsAsync(new byte[] { 0xC2, 0, 23, 0x31, 1, 0x00, 0x01, 0xE2, 0x40, 1, 3, 0xE0, 13, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0 });
        Assert.True(fixture.RunUntil(() => vault.Visible), "the vault did not open");
        Assert.Equal(123456, Zen());

        // Zen set on the window stays when the items change (the stress mode's stocked vault).
        vault.SetVaultZen(123456789);
        MuGame.Network.GetCharacterState().RaiseVaultItemsChanged();
        fixture.RunUntil(() => false, 2);
        Assert.Equal(123456789, Zen());
        vault.Visible = false;
    }

    [Fact]
    public void AClickThroughANoticeOnAnInventoryItemSendsNoRequest()
    {
        var scene = fixture.EnterGame("mender");
        var inventory = scene.InventoryControl;
        foreach (var window in scene.Controls.OfType<OrnateMenuWindow>().ToList())
            scene.Controls.Remove(window);
        inventory.Show();
        typeof(InventoryControl).GetField("_isRepairMode", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(inventory, true);
        fixture.RunUntil(() => false, 2);
        var slots = (Dictionary<InventoryItem, byte>)typeof(InventoryControl).GetField("_slots", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(inventory)!;
        var (item, slot) = slots.First(entry => entry.Value >= 12);
        var at = ((Rectangle)typeof(InventoryControl).GetMethod("ItemRect", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(inventory, new object[] { item, slot })!).Center;
        int Notices() => scene.Controls.OfType<OrnateMenuWindow>().Count(window => window.Title == "NOTICE");

        // In repair mode a click on an item of the bag, which needs no repair, is answered with a notice.
        ClickAt(scene, at);
        Assert.True(fixture.RunUntil(() => Notices() == 1), "the repair was not answered");

        // With the notice open, the same click reaches neither the inventory nor the server.
        ClickAt(scene, at);
        Assert.False(fixture.RunUntil(() => Notices() > 1, 60), "the click went through the notice");
        foreach (var window in scene.Controls.OfType<OrnateMenuWindow>().ToList())
            scene.Controls.Remove(window);
        inventory.Hide();
    }

    /// <summary>A left press at a point of the screen, handed to the scene's update as the mouse's new state.</summary>
    private void ClickAt(GameScene scene, Point point)
    {
        MouseState Mouse(ButtonState left) => new(point.X, point.Y, 0, left, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
        typeof(MuGame).GetProperty(nameof(MuGame.PrevUiMouseState))!.SetValue(fixture.Game, Mouse(ButtonState.Released));
        typeof(MuGame).GetProperty(nameof(MuGame.UiMouseState))!.SetValue(fixture.Game, Mouse(ButtonState.Pressed));
        scene.Update(new GameTime());
    }

    [Fact]
    public void AnItemOfTheOwnShopIsSoldToAnotherPlayer()
    {
        var scene = fixture.EnterGame("mailer");
        var state = MuGame.Network.GetCharacterState();
        var buyer = fixture.SecondPlayer("Shopper");
        var (slot, data) = state.GetInventoryItems().First(entry => entry.Key >= 12 && entry.Key < 76);

        // The item goes into the shop at a typed price: "0" is refused, "5k" (typed on after it) is 5,000 zen.
        scene.OwnPlayerShop.Show();
        scene.OwnPlayerShop.QuickAdd(Item(data), slot);
        fixture.Type("0\r");
        Assert.False(state.IsPlayerShopPricePending);
        fixture.Type("5k\r");
        Assert.True(fixture.RunUntil(() => state.GetInventoryItems().ContainsKey(204) && !state.IsPlayerShopMovePending), "the item did not enter the shop");

        fixture.RunUntil(() => false, 3);
        scene.OwnPlayerShop.Controls.OfType<TextFieldControl>().First().Value = "Gems";
        typeof(OwnPlayerShopControl).GetMethod("OpenShop", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(scene.OwnPlayerShop, null);
        Assert.True(fixture.RunUntil(() => state.IsPlayerShopOpen), "the shop did not open");

        // The other player sees the shop, asks for its items and buys: the zen and the item change hands.
        Assert.True(fixture.RunUntil(() => buyer.PlayerShopsInView.GetValueOrDefault(state.Id) == "Gems"), "the buyer does not see the shop");
        var list = new TaskCompletionSource<IReadOnlyList<(byte Slot, byte[] Content, uint Price)>>();
        buyer.PlayerShopListReceived += (_, _, _, items) => list.TrySetResult(items);
        _ = buyer.GetCharacterService().SendPlayerShopItemListRequestAsync(state.Id);
        var offer = Assert.Single(fixture.Await(list.Task));
        Assert.Equal(5000u, offer.Price);

        var wallet = buyer.GetCharacterState();
        uint sellerZen = state.InventoryZen, buyerZen = wallet.InventoryZen;
        _ = buyer.GetCharacterService().SendPlayerShopBuyAsync(state.Id, offer.Slot);
        Assert.True(fixture.RunUntil(() => !state.GetInventoryItems().ContainsKey(204) && state.InventoryZen == sellerZen + 5000
            && wallet.InventoryZen == buyerZen - 5000 && wallet.GetInventoryItems().Values.Any(v => v.AsSpan().SequenceEqual(data))), "the sale did not go through");
        fixture.Await(buyer.DisposeAsync().AsTask().ContinueWith(_ => true));
        scene.OwnPlayerShop.Hide();
    }

    [Fact]
    public void ChangedHotkeysComeBackFromTheServer()
    {
        fixture.EnterGame("keys");
        var keys = MuGame.Network.KeyConfiguration;
        Assert.Null(Client.Main.Core.Client.KeyConfiguration.Parse(new byte[25]));

        keys.SkillHotkeys[9] = 1234;
        fixture.Await(MuGame.Network.SaveKeyConfigurationAsync(keys).ContinueWith(_ => true));
        keys.SkillHotkeys[9] = 0;

        // A later enter game hands the saved keys back.
        var again = new Client.Main.Networking.NetworkManager(MuGame.AppLoggerFactory);
        fixture.Await(MuGame.Network.DisposeAsync().AsTask().ContinueWith(_ => true));
        var entered = new TaskCompletionSource<bool>();
        again.LoginResult += result => _ = again.GetCharacterService().RequestCharacterListAsync();
        again.CharacterListReceived += () => _ = again.GetCharacterService().SendSelectCharacterAsync(MuGame.Network.GetCharacterState().Name ?? again.Characters[0].Name);
        again.EnteredGame += () => entered.TrySetResult(true);
        Assert.True(fixture.Await(again.ConnectAsync("127.0.0.1", fixture.Server.Port)));
        _ = again.GetCharacterService().SendLoginAsync(fixture.Account, "secret");
        Assert.True(fixture.RunUntil(() => entered.Task.IsCompleted && again.KeyConfiguration.SkillHotkeys[9] == 1234, 1200), "the hotkey was lost");
    }

    [Fact]
    public void EquippedItemsGlowAndItemsOnTheGroundComeAndGo()
    {
        var scene = fixture.EnterGame("items");
        var world = scene.World;

        // C2 12 with a +9 excellent sword (group 0, number 5) in the right hand, nothing else but
        // wings (group 12, number 1); C2 20 with a Jewel of Bless (group 14, number 13) on a tile.
        var player = new byte[54];
        player[0] = 0xC2; player[2] = 54; player[3] = 0x12;
        player[4] = 0x02; player[5] = 0x05; player[6] = player[8] = 127; player[7] = player[9] = 131;
        "Shiny"u8.CopyTo(player.AsSpan(16));
        player.AsSpan(28, 25).Fill(0xFF);
        player[28] = 0x00; player[29] = 5; player[30] = 9 << 4 | 0x08;
        for (int at = 33; at < 49; at += 3)
            player[at] = 0;
        player[49] = 0xC0; player[50] = 1;
        var drop = new byte[] { 0xC2, 0, 21, 0x20, 1, 0x05, 0x03, 128, 131, 0xE0, 13, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0 };

        _ = MuGame.Network.InjectPacketForDiagnosticsAsync(player);
        _ = MuGame.Network.InjectPacketForDiagnosticsAsync(drop);
        ModelObject Dropped() => world.Objects.OfType<ModelObject>().FirstOrDefault(o => o.GetType().Name == "DroppedItemModel" && o.MaterialItemGroup == 14);
        Assert.True(fixture.RunUntil(() => world.TryGetWalkerById(0x0502, out _) && Dropped() is { Status: GameControlStatus.Ready }), "the player or the item did not appear");
        fixture.RunUntil(() => false, 10);

        world.TryGetWalkerById(0x0502, out var walker);
        var shiny = Assert.IsType<PlayerObject>(walker);
        Assert.Equal(9, shiny.Weapon1.ItemLevel);
        Assert.Equal((0, 5), (shiny.Weapon1.MaterialItemGroup, shiny.Weapon1.MaterialItemIndex));
        Assert.True(shiny.Weapon1.IsExcellentItem);
        Assert.IsType<Client.Main.Objects.Effects.ItemLinkEffect>(Assert.Single(shiny.Weapon1.ItemEffects));
        Assert.True(shiny.Weapon2.Hidden, "the empty left hand shows an item");
        var wings = Assert.Single(shiny.Children.OfType<Client.Main.Objects.Wings.WingObject>());
        Assert.Equal((12, 1), (wings.MaterialItemGroup, wings.MaterialItemIndex));
        Assert.NotEmpty(wings.ItemEffects);
        Assert.Equal("Item/Jewel01.bmd", Dropped().ItemModelPath);

        _ = MuGame.Network.InjectPacketForDiagnosticsAsync(new byte[] { 0xC1, 8, 0x14, 2, 0x05, 0x02, 0x05, 0x03 });
        Assert.True(fixture.RunUntil(() => !world.TryGetWalkerById(0x0502, out _) && Dropped() == null), "the player or the item stayed");
    }

    [Fact]
    public void MasterSkillIndexesBecomeTheMasterClassSkills()
    {
        var state = MuGame.Network.GetCharacterState();
        state.Class = MUnique.OpenMU.Network.Packets.CharacterClassNumber.DarkKnight;

        // C2 F3 53 with index 41 (level 3) and index 2, which no master class has.
        fixture.Await(MuGame.Network.InjectPacketForDiagnosticsAsync(new byte[] { 0xC2, 0, 10, 0xF3, 0x53, 2, 41, 3, 2, 1 }).ContinueWith(_ => true));
        Assert.Equal(3, state.GetSkills().Single(skill => skill.SkillId == 326).SkillLevel);
        Assert.DoesNotContain(state.GetSkills(), skill => skill.SkillId == 0);
    }

    [Fact]
    public void AHotbarSlotCastsTheSkillPutOnItThroughTheHud()
    {
        // An earlier test closed the game's connection: log in again through the login scene.
        if (!MuGame.Network.IsConnected)
            fixture.Game.ChangeScene(new LoginScene());
        var scene = fixture.EnterGame("hotbar");
        var hud = scene.ModernHud;
        var twister = MuGame.Network.GetCharacterState().GetSkills().Single(skill => skill.SkillId == 8);

        // Slot F4 opens the picker over the learned skills; the picked skill goes on the slot and into the hotkeys.
        hud.BeginSkillAssignment(3);
        var picker = Assert.Single(scene.Controls.OfType<Client.Main.Controls.UI.Game.Skills.SkillSelectionPanel>(), p => p.Visible);
        hud.SetHotbarSkillAt(3, twister);
        picker.Close();
        Assert.Equal(8, MuGame.Network.KeyConfiguration.SkillHotkeys[3]);

        hud.UseSlot(3);
        Assert.True(fixture.RunUntil(() => scene.World.Objects.Any(o => o.GetType().Name == "TwisterEffect")), "the server's twister did not come back");

        // Poison asks for level 30 and 140 energy, which a new wizard lacks: its icon is drawn locked.
        Assert.False(Client.Main.Core.Client.SkillManager.MeetsDemandConditions(1));
    }

    [Fact]
    public void TheHudShowsAHealthChange()
    {
        var scene = fixture.EnterGame("hud");
        var state = MuGame.Network.GetCharacterState();
        var device = fixture.Game.GraphicsDevice;

        // The HUD drawn alone into a target: the red of the health orb (96 x 96 at 252,602).
        int RedOfTheHealthOrb()
        {
            using var target = new Microsoft.Xna.Framework.Graphics.RenderTarget2D(device, 1280, 720);
            device.SetRenderTarget(target);
            device.Clear(Color.Black);
            GraphicsManager.Instance.Sprite.Begin();
            scene.ModernHud.Draw(new GameTime());
            GraphicsManager.Instance.Sprite.End();
            device.SetRenderTarget(null);
            var pixels = new Color[96 * 96];
            target.GetData(0, new Rectangle(252, 602, 96, 96), pixels, 0, pixels.Length);
            return pixels.Count(p => p.R > 150 && p.G < 80);
        }

        var (current, maximum) = (state.CurrentHealth, state.MaximumHealth);
        (state.CurrentHealth, state.MaximumHealth) = (2400, 2400);
        int full = RedOfTheHealthOrb();
        state.CurrentHealth = 600;
        int quarter = RedOfTheHealthOrb();
        (state.CurrentHealth, state.MaximumHealth) = (current, maximum);
        Assert.True(full > 5000, $"the full orb shows {full} red pixels");
        Assert.InRange(quarter * 4, full * 9 / 10, full * 11 / 10);
    }

    [Fact]
    public void AGateOfTheWarpListChangesTheMapThroughTheLoadingScreen()
    {
        // The hotkey test closed the scene's connection: then the warper logs in anew.
        if (!MuGame.Network.IsConnected)
            fixture.Game.ChangeScene(new LoginScene());
        var scene = fixture.EnterGame("warper");
        var state = MuGame.Network.GetCharacterState();
        var gates = Client.Main.Data.GateDataManager.Instance.Gates;
        var noria = gates.Single(g => g.Name == "Noria");
        uint zen = state.InventoryZen;
        var loading = scene.Controls.OfType<Client.Main.Controls.UI.Loading.LoadingScreenView>().Single();

        // Picked in the warp list, the gate goes to the server, whose answer changes the map behind the loading screen.
        scene.MoveCommandWindow.ToggleVisibility();
        fixture.Click(scene.MoveCommandWindow, 10 + gates.ToList().IndexOf(noria));
        Assert.True(fixture.RunUntil(() => loading.Visible), "no loading screen");
        Assert.Equal("Noria", loading.Title);
        Assert.True(fixture.RunUntil(() => !loading.Visible && scene.World is Client.Main.Worlds.NoriaWorld { Status: GameControlStatus.Ready }), "Noria did not arrive");
        Assert.Equal(new Vector2(noria.X, noria.Y), scene.Hero.Location);
        Assert.Same(scene.World, scene.Hero.World);
        Assert.Single(scene.World.Objects.OfType<Client.Main.Objects.Effects.Scene.SplashMist>());
        Assert.True(fixture.RunUntil(() => state.InventoryZen == zen - noria.Zen), "the gate was not paid");
    }
}
