using Client.Main.Controls;
using Client.Main.Effects;
using Microsoft.Extensions.Logging;
using Microsoft.Xna.Framework;

namespace Client.Main.Objects.Effects;

/// <summary>
/// The lasting visuals of buffs and debuffs: started on a walker when the server says an effect
/// begins on it, stopped when it ends (or the walker leaves). Each effect number has its visual.
/// </summary>
public sealed class BuffEffectManager
{
    private const byte SoulBarrier = 8;

    private readonly Func<WalkableWorldControl> _world;
    private readonly Dictionary<(ushort PlayerId, byte EffectId), WorldObject> _active = new();
    private readonly ILogger _logger = MuGame.AppLoggerFactory.CreateLogger<BuffEffectManager>();

    public BuffEffectManager(Func<WalkableWorldControl> world) => _world = world;

    /// <summary>The visual of an effect number on a walker; null for a number without one.</summary>
    private static WorldObject Create(byte effectId, WalkerObject owner) => effectId switch
    {
        1 or 2 => new AttackBuffSparkEffect(owner),
        4 => new SpearSkillOrbitEffect(owner, 1f, new Vector3(0.4f, 1f, 0.5f)),
        SoulBarrier => new SpearSkillOrbitEffect(owner, 1f, Vector3.One),
        18 => new InvisibilityCastEffect(owner),
        55 => new AliceDebuffEffect(owner, AliceDebuffEffect.Kind.Sleep),
        56 => new AliceDebuffEffect(owner, AliceDebuffEffect.Kind.Blind),
        57 => new AliceDebuffEffect(owner, AliceDebuffEffect.Kind.AttackDown),
        58 => new AliceDebuffEffect(owner, AliceDebuffEffect.Kind.DefenseDown),
        81 => new BerserkerBuffEffect(owner),
        82 => new RageBuffAuraEffect(owner, RageBuffAuraEffect.Kind.Attack),
        83 => new RageBuffAuraEffect(owner, RageBuffAuraEffect.Kind.Health),
        84 => new RageBuffAuraEffect(owner, RageBuffAuraEffect.Kind.Defense),
        85 => new SummonDotEffect(owner, neil: false),
        86 => new SummonDotEffect(owner, neil: true),
        _ => null,
    };

    /// <summary>Starts or stops the visual of <paramref name="effectId"/> on the walker with that id.</summary>
    public void Apply(ushort playerId, byte effectId, bool active)
    {
        var world = _world();
        var key = (playerId, effectId);
        if (!active)
        {
            Stop(key);
            return;
        }

        if (_active.ContainsKey(key) || world == null || !world.TryGetWalkerById(playerId, out var owner))
            return;
        var effect = Create(effectId, owner);
        if (effect == null)
            return;
        _active[key] = effect;
        world.Objects.Add(effect);
        _logger.LogInformation("Buff {Effect} starts {Visual} on {Target}.", effectId, effect.GetType().Name, playerId);
    }

    /// <summary>The soul barrier's release on the player (its skill's cast): the barrier shows until its buff ends.</summary>
    public void ReleaseSoulBarrier(ushort playerId) => Apply(playerId, SoulBarrier, true);

    private void Stop((ushort PlayerId, byte EffectId) key)
    {
        if (!_active.Remove(key, out var effect))
            return;
        _logger.LogInformation("Buff {Effect} stops {Visual} on {Target}.", key.EffectId, effect.GetType().Name, key.PlayerId);
        switch (effect)
        {
            case AttackBuffSparkEffect e: e.Stop(); break;
            case SpearSkillOrbitEffect e: e.Stop(); break;
            case AliceDebuffEffect e: e.Stop(); break;
            case BerserkerBuffEffect e: e.Stop(); break;
            case RageBuffAuraEffect e: e.Stop(); break;
            case SummonDotEffect e: e.Stop(); break;
            default:
                _world()?.RemoveObject(effect);
                effect.Dispose();
                break;
        }
    }
}
