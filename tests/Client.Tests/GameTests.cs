using Client.Data.ATT;
using Client.Main;
using Client.Main.Controllers;
using Client.Main.Controls.UI.Ornate;
using Client.Main.Objects;
using Client.Main.Objects.Player;
using Client.Main.Scenes;
using Microsoft.Xna.Framework;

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
    public void LoginCharacterListAndEnterGameShowTheServersMonsters()
    {
        var scene = fixture.EnterGame("flow");
        Assert.True(fixture.RunUntil(() => scene.World.Objects.OfType<MonsterObject>().Count() >= 5), "the server's monsters did not appear");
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
    public void EveryRegisteredSkillBuildsItsEffectForACasterAndTarget()
    {
        var scene = fixture.EnterGame("registry");
        Assert.True(fixture.RunUntil(() => scene.World.Objects.OfType<MonsterObject>().Any()), "no monster to aim at");
        var target = scene.World.Objects.OfType<MonsterObject>().First();
        var caster = new PlayerObject { NetworkId = 999 };

        foreach (var (skillId, visual) in Client.Main.Objects.Effects.Skills.SkillVisualEffectRegistry.Registered)
        {
            var effect = visual.CreateEffect(new Client.Main.Objects.Effects.Skills.SkillEffectContext
            {
                Caster = caster, World = scene.World, SkillId = skillId, TargetId = target.NetworkId, TargetPosition = target.Position,
            });
            Assert.True(effect != null, $"skill {skillId} ({visual.GetType().Name}) built nothing");
            effect.Dispose();
        }
    }
}
