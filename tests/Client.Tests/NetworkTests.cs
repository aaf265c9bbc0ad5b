using Client.Main;
using Client.Main.Objects;
using Client.Main.Objects.Player;

namespace Client.Tests;

[Collection(GameCollection.Name)]
public class NetworkTests(GameFixture fixture)
{
    [Fact]
    public void LoginCharacterListAndEnterGameShowTheServersMonsters()
    {
        var scene = fixture.EnterGame("flow");
        Assert.True(fixture.RunUntil(() => scene.World.Objects.OfType<MonsterObject>().Count() >= 5), "the server's monsters did not appear");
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
}
