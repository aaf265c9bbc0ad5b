/*
 * Runs a summoner lightning spell in stages from OnTick. While the caster's current action is an
 * orb action, lightning from the shared thunder pool is spawned at a hand bone. Once an
 * accumulated tick counter reaches a limit, one flight orb is launched above the caster. When it
 * comes within 100 units of the target on the ground plane, it can spawn a burst orb. Orbs,
 * particles and per-tick sprites live in fixed arrays with Live flags or a fill count, and OnDraw
 * renders them with additive blending in batches per texture. HasActiveContent keeps the effect
 * alive until casting, release, particles, pooled thunders and orbs are all finished.
 */
namespace Client.Main.Objects.Effects.Summoner;

using System;
using Client.Main;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Threading.Tasks;

/// <summary>
/// Summoner's Lightning Orb: lightning gathers on the caster's hand, then after
/// 15 ticks an orb flies at the target and bursts on contact into sparks,
/// shock waves, lightning and smoke.
/// </summary>
internal sealed partial class LightningOrbEffect : SourceSkillEffectBase
{
/// <summary>
/// MoveParticles switches on this value, and DrawParticles pairs each kind with a texture.
/// </summary>
private enum Kind : byte
{
    Magic,
    Spark13,
    Spark20,
    Shock,
    Smoke40
}

/// <summary>
/// Each value indexes _textures and groups sprites. Count must stay last, because it sizes the
/// texture array and bounds the draw loop.
/// </summary>
private enum Tex
{
    Shiny1,
    Shiny5,
    Magic,
    PinLight,
    Energy,
    Spark,
    Shock,
    Smoke,
    Count
}

/// <summary>
/// A SubType of 0 means a flying orb and any other value means a burst. LifeTime drops by factor
/// each tick, and the orb dies at zero or below.
/// </summary>
private struct Orb
{
    public bool Live;
    public int SubType;
    public Vector3 Position;
    public Vector3 Angle;
    public Vector3 Light;
    public float LifeTime;
}

/// <summary>
/// SmokeLocal and SmokeAngle are used only by Smoke40, and Gravity is used only by Spark20.
/// </summary>
private struct Particle
{
    public bool Live;
    public Kind Kind;
    public Vector3 Position;
    public Vector3 Velocity;
    public Vector3 SmokeLocal;
    public Vector3 SmokeAngle;
    public Vector3 Light;
    public float Scale;
    public float Gravity;
    public float LifeTime;
}

/// <summary>
/// A draw request that lasts one tick; OnTick clears the list and the Move methods refill it.
/// </summary>
private struct Sprite
{
    public Tex Tex;
    public Vector3 Position;
    public Vector3 Light;
    public float Scale;
    public float Rotation;
}

private const string SoundPath = "Sound/SE_Ch_summoner_skill01_lightningof.wav";
private const string Shiny1Path = "Effect/Shiny02.jpg";
private const string Shiny5Path = "Effect/Shiny05.jpg";
private const string MagicPath = "Effect/Magic_Ground1.jpg";
private const string PinLightPath = "Effect/pin_lights.jpg";
private const string EnergyPath = "Effect/Thunder01.jpg";
private const string SparkPath = "Effect/Spark03.jpg";
private const string ShockPath = "Effect/ShockWave.jpg";
private const string SmokePath = "Effect/smoke01.jpg";
/// <summary>
/// _attackTime starts at 1 and gains factor per tick, and release happens when its integer part
/// reaches 15. At factor 1 that is the 14th tick.
/// </summary>
private const float LimitAttackTime = 15f;
private const int MaxOrbs = 4;
/// <summary>
/// These are fixed capacities. When an array is full, new orbs, particles or sprites are dropped
/// without notice.
/// </summary>
private const int MaxParticles = 384;
private const int MaxSprites = 64;
private const int HandBone = 27;
private static readonly Vector3 ThunderLight = new(0.2f, 0.2f, 1f);
private readonly WalkerObject _target;
private readonly Orb[] _orbs = new Orb[MaxOrbs];
private readonly Particle[] _particles = new Particle[MaxParticles];
private readonly Sprite[] _sprites = new Sprite[MaxSprites];
private readonly Texture2D[] _textures = new Texture2D[(int)Tex.Count];
/// <summary>
/// The pool is shared, so every call passes this effect to act only on its own thunders, and
/// DisposeEffect releases them.
/// </summary>
private readonly SourceFenrirThunderPool _thunders = SourceFenrirThunderPool.Shared;
private Texture2D _lightTexture;
private SourceModelRenderer _thunderModel;
private float _attackTime = 1f;
/// <summary>
/// Counts the valid entries at the front of _sprites.
/// </summary>
private int _spriteCount;
/// <summary>
/// Tracks live particles and is decremented by Kill. MoveParticles and OnDraw skip their particle
/// work when it is zero.
/// </summary>
private int _particleCount;
/// <summary>
/// Once this becomes false it is never set true again, because it is only re-evaluated inside the
/// if (_casting) block.
/// </summary>
private bool _casting = true;
/// <summary>
/// Set once at release time, whether or not the target is still present, so the effect can still
/// end.
/// </summary>
private bool _released;

public LightningOrbEffect(WalkerObject caster, WalkerObject target)
: base(caster, 0f, 0f, 1024)
{
    // The target may be null or may be disposed later, which is why IsPresent guards every use.
    this._target = target;
}

protected override async Task LoadEffectContent()
{
    this._textures[(int)Tex.Shiny1] = await LoadTexture(Shiny1Path);
    this._textures[(int)Tex.Shiny5] = await LoadTexture(Shiny5Path);
    this._textures[(int)Tex.Magic] = await LoadTexture(MagicPath);
    this._textures[(int)Tex.PinLight] = await LoadTexture(PinLightPath);
    this._textures[(int)Tex.Energy] = await LoadTexture(EnergyPath);
    this._textures[(int)Tex.Spark] = await LoadTexture(SparkPath);
    this._textures[(int)Tex.Shock] = await LoadTexture(ShockPath);
    this._textures[(int)Tex.Smoke] = await LoadTexture(SmokePath);
    this._lightTexture = await LoadTexture("Effect/flare01.jpg");
    // The model may come back null; DrawModels then receives null.
    this._thunderModel = await LoadModel("Effect/lightning_type01.bmd", -1, -1);
    if (this._thunderModel != null)
    {
        this._thunderModel.UseNormalBlend();
        this._thunderModel.AnimationSpeed = 0f;
    }
}

protected override void OnStart()
{
}

protected override void OnTick(float factor)
{
    // Existing thunders move before this tick's new ones are spawned.
    this._thunders.Move(this, factor);
    // Resets the sprite list so that only sprites queued during this tick are drawn.
    this._spriteCount = 0;

    if (this._casting)
    {
        // This is false if the caster is not a PlayerObject or its action is not an orb action.
        this._casting = this.Caster is PlayerObject { CurrentAction: var action } && IsOrbAction(action);
        if (this._casting)
        {
            var hand = this.GetCasterBonePosition(HandBone, 100f);
            this._thunders.Spawn(this, 2, hand, ThunderLight, factor);
            this._thunders.Spawn(this, 2, hand, ThunderLight, factor);
        }
    }

    if (!this._released)
    {
        this._attackTime += factor;
        if ((int)this._attackTime >= LimitAttackTime)
        {
            this._released = true;
            // If the target is gone at release, no orb is spawned and no sound plays.
            if (IsPresent(this._target))
            {
                var position = this.CasterPosition;
                // The orb starts 100 units above the caster.
                position.Z += 100f;
                // Caster.Angle is converted from radians to degrees, the same degree range (0 to
                // 360) that the spark and smoke spawners write into angles.
                this.SpawnOrb(0, position, ToDegrees(this.Caster.Angle), Vector3.One);
                SoundController.Instance.PlayBuffer(SoundPath);
            }
        }
    }

    // Particles move before the orbs, so particles spawned by the orbs in this tick first move on
    // the next tick.
    this.MoveParticles(factor);

    // The angle grows by 0.216 degrees per unit of WorldTime, which is one full turn every ~1667
    // units. Sprites are drawn in pairs with rot and -rot so they counter-rotate.
    var rot = (float)(FPSCounter.Instance.WorldTime * 0.0006 * 360);
    for (var i = 0; i < this._orbs.Length; i++)
    {
        ref var orb = ref this._orbs[i];
        if (!orb.Live)
        {
            continue;
        }

        if (orb.SubType == 0)
        {
            this.MoveFlight(ref orb, rot, factor);
        }
        else
        {
            this.MoveBurst(ref orb, rot, factor);
        }

        // The decrement comes after the move, so MoveBurst's thresholds test the lifetime from
        // before this tick.
        orb.LifeTime -= factor;
        if (orb.LifeTime <= 0f)
        {
            orb.Live = false;
        }
    }
}

/// <summary>
/// Queues the orb's glow sprites, sometimes spawns magic rings and sparks, checks how close the
/// target is, then advances the orb. Within 100 units on X and Y (Z is ignored), LifeTime is set to
/// 1, so at factor 1 the orb dies after this tick. A burst orb is spawned only when RandFPSCheck(1)
/// passes on that tick.
/// </summary>
private void MoveFlight(ref Orb o, float rot, float factor)
{
    this.AddSprite(Tex.Shiny1, o.Position, 4f, new Vector3(0.1f, 0.7f, 1.5f), rot);
    this.AddSprite(Tex.Shiny1, o.Position, 3f, new Vector3(0.1f, 0.7f, 1.5f), -rot);
    this.AddSprite(Tex.Magic, o.Position, 1f, new Vector3(0.1f, 0.1f, 1.5f), rot);
    this.AddSprite(Tex.Magic, o.Position, 0.5f, new Vector3(0.1f, 0.1f, 1.5f), -rot);
    this.AddSprite(Tex.PinLight, o.Position, 2f, new Vector3(0.5f, 0.5f, 1.5f), MuGame.Random.Next(360));
    this.AddSprite(Tex.PinLight, o.Position, 2f, new Vector3(0.5f, 0.5f, 1.5f), MuGame.Random.Next(360));

    if (FPSCounter.Instance.RandFPSCheck(1))
    {
        this.SpawnMagic(o.Position, new Vector3(0.4f, 0.4f, 1.5f));
    }

    for (var i = 0; i < 3; i++)
    {
        if (FPSCounter.Instance.RandFPSCheck(1))
        {
            this.SpawnSpark13(o.Position, o.Angle, o.Light);
        }
    }

    if (IsPresent(this._target) && this._target.Visible)
    {
        var targetPosition = this._target.WorldPosition.Translation;
        var dx = o.Position.X - targetPosition.X;
        var dy = o.Position.Y - targetPosition.Y;
        if (MathF.Sqrt((dx * dx) + (dy * dy)) <= 100f)
        {
            o.LifeTime = 1f;
            if (FPSCounter.Instance.RandFPSCheck(1))
            {
                this.SpawnOrb(1, o.Position, o.Angle, o.Light);
            }
        }
    }

    // The local offset (0, -60, 0) is rotated by the orb's angle, so at factor 1 the orb moves 60
    // units per tick, or up to about 1200 units over its 20-tick life.
    o.Position += SourceJointMath.Rotate(new Vector3(0f, -60f, 0f), o.Angle) * factor;
}

/// <summary>
/// Stages are keyed on the remaining LifeTime, which starts at 18. At factor 1 the sparks come at
/// 18 to 15, the shock waves at 18 to 14, the glow sprites while 5 or more, the smoke at 5 or less,
/// and the thunder every tick.
/// </summary>
private void MoveBurst(ref Orb o, float rot, float factor)
{
    if (o.LifeTime >= 5f)
    {
        this.AddSprite(Tex.Shiny5, o.Position, 3f, new Vector3(0.1f, 0.5f, 1.5f), rot);
        this.AddSprite(Tex.Shiny5, o.Position, 2f, new Vector3(0.1f, 0.5f, 1.5f), -rot);
        var pin = new Vector3(o.Light.X * 0.3f, o.Light.Y * 0.3f, o.Light.Z);
        this.AddSprite(Tex.PinLight, o.Position, 4f, pin, MuGame.Random.Next(360));
        this.AddSprite(Tex.PinLight, o.Position, 4f, pin, MuGame.Random.Next(360));
        this.AddSprite(Tex.Energy, o.Position, 4f, o.Light, rot);
    }

    if (o.LifeTime >= 15f)
    {
        for (var i = 0; i < 5; i++)
        {
            if (FPSCounter.Instance.RandFPSCheck(1))
            {
                this.SpawnSpark20(o.Position, o.Angle, o.Light);
            }
        }
    }

    if (o.LifeTime >= 14f)
    {
        for (var i = 0; i < 2; i++)
        {
            if (FPSCounter.Instance.RandFPSCheck(1))
            {
                this.SpawnShock(o.Position, new Vector3(0.4f, 0.3f, 1f));
            }
        }
    }

    for (var i = 0; i < 2; i++)
    {
        if (FPSCounter.Instance.RandFPSCheck(1))
        {
            this._thunders.Spawn(this, 3, o.Position, ThunderLight, factor);
        }
    }

    if (o.LifeTime <= 5f)
    {
        for (var i = 0; i < 2; i++)
        {
            if (FPSCounter.Instance.RandFPSCheck(1))
            {
                this.SpawnSmoke40(o.Position, o.Angle, o.Light, factor);
            }
        }
    }

    // The multiplier 0.9259259 equals 1/1.08 per unit of factor, so after 13 ticks the light is
    // about 0.37 of its start. The Energy sprite and the new sparks fade with it.
    o.Light *= MathF.Pow(0.9259259f, factor);
}

/// <summary>
/// Fills the first free slot with a lifetime of 20 for a flight orb or 18 for a burst orb. If all
/// four slots are live, nothing is spawned.
/// </summary>
private void SpawnOrb(int subType, Vector3 position, Vector3 angle, Vector3 light)
{
    for (var i = 0; i < this._orbs.Length; i++)
    {
        if (this._orbs[i].Live)
        {
            continue;
        }

        this._orbs[i] = new Orb
        {
            Live = true,
            SubType = subType,
            Position = position,
            Angle = angle,
            Light = light,
            LifeTime = subType == 0 ? 20f : 18f,
        };
        return;
    }
}

private void AddSprite(Tex tex, Vector3 position, float scale, Vector3 light, float rotation)
{
    // Sprites beyond 64 in one tick are dropped.
    if (this._spriteCount >= this._sprites.Length)
    {
        return;
    }

    this._sprites[this._spriteCount++] = new Sprite
    {
        Tex = tex,
        Position = position,
        Scale = scale,
        Light = light,
        Rotation = rotation,
    };
}

private void SpawnMagic(Vector3 position, Vector3 light)
{
    ref var p = ref this.Allocate(Kind.Magic, position, light, out var ok);
    if (!ok)
    {
        return;
    }

    // The scale shrinks by 0.05 per tick in MoveParticles, so it reaches about 0.5 when the 10
    // ticks run out.
    p.LifeTime = 10f;
    p.Scale = 1f;
}

private void SpawnSpark13(Vector3 position, Vector3 angle, Vector3 light)
{
    ref var p = ref this.Allocate(Kind.Spark13, position, light, out var ok);
    if (!ok)
    {
        return;
    }

    // X is an integer from -4 to 3, and Y and Z are integers from 0 to 3, before rotation by the
    // orb's angle.
    var velocity = new Vector3(-4f + MuGame.Random.Next(8), MuGame.Random.Next(4), MuGame.Random.Next(4));
    p.LifeTime = 30f;
    p.Scale = (MuGame.Random.Next(5) / 10f) + 1f;
    p.Velocity = SourceJointMath.Rotate(velocity, angle);
}

private void SpawnSpark20(Vector3 position, Vector3 angle, Vector3 light)
{
    ref var p = ref this.Allocate(Kind.Spark20, position, light, out var ok);
    if (!ok)
    {
        return;
    }

    // The scale is 1.0 to 1.18, the lifetime is 60 to 69, and the initial upward gravity is 15 to
    // 24.
    p.Scale = 1f + (MuGame.Random.Next(10) * 0.02f);
    p.LifeTime = MuGame.Random.Next(10) + 60;
    // Only the local copy of angle is changed, so the caller's orb angle is untouched.
    angle.Z = MuGame.Random.Next(360);
    p.Gravity = MuGame.Random.Next(10) + 15;
    // X and Y are each (0..39 - 20) * 0.25, which is -5 to 4.75.
    var velocity = new Vector3((((MuGame.Random.Next(40) - 20) * 0.1f) * 2.5f) + 0f, (((MuGame.Random.Next(40) - 20) * 0.1f) * 2.5f) + 0f, 0f);
    p.Velocity = SourceJointMath.Rotate(SourceJointMath.Rotate(velocity, angle), angle);
}

private void SpawnShock(Vector3 position, Vector3 light)
{
    ref var p = ref this.Allocate(Kind.Shock, position, light, out var ok);
    if (!ok)
    {
        return;
    }

    // Over 7 ticks the scale grows from 0.3 by 0.8 per tick while the light shrinks to (2/3)^6,
    // about 0.09.
    p.LifeTime = 7f;
    p.Scale = 0.3f;
}

private void SpawnSmoke40(Vector3 position, Vector3 angle, Vector3 light, float factor)
{
    ref var p = ref this.Allocate(Kind.Smoke40, position, light, out var ok);
    if (!ok)
    {
        return;
    }

    p.LifeTime = 50f;
    p.Scale = (MuGame.Random.Next(32) + 80) * 0.01f;
    // The offsets scale with factor: X and Y shift by -32 to 31, and Z rises by 32 to 95.
    p.Position.X += (MuGame.Random.Next(64) - 32) * factor;
    p.Position.Y += (MuGame.Random.Next(64) - 32) * factor;
    p.Position.Z += ((MuGame.Random.Next(64) + 32) * factor) + 0f;
    angle.X = MuGame.Random.Next(90) - 45;
    angle.Z = MuGame.Random.Next(360);
    p.SmokeAngle = angle;
    // The drift starts at 40 to 47 units along -Y and is multiplied by 0.4 each tick, so after
    // three ticks it is about 6% of that.
    p.SmokeLocal = new Vector3(0f, -(MuGame.Random.Next(8) + 40), 0f);
}

private void MoveParticles(float factor)
{
    if (this._particleCount == 0)
    {
        return;
    }

    for (var i = 0; i < this._particles.Length; i++)
    {
        ref var p = ref this._particles[i];
        if (!p.Live)
        {
            continue;
        }

        // The lifetime is checked before movement, so expired particles are removed without a
        // final move.
        p.LifeTime -= factor;
        if (p.LifeTime <= 0f)
        {
            this.Kill(ref p);
            continue;
        }

        switch (p.Kind)
        {
            case Kind.Magic:
                p.Scale -= 0.05f * factor;
                p.Light -= new Vector3(0.01f * factor);
                break;
            case Kind.Spark13:
                p.Position += p.Velocity * factor;
                p.Light *= MathF.Pow(0.952381f, factor);
                p.Scale -= factor * 0.04f;
                break;
            case Kind.Spark20:
            {
                p.Position += p.Velocity * factor;
                p.Light *= MathF.Pow(0.98039216f, factor);
                // With light near 1, the 1/1.02 decay needs about 150 ticks to reach 0.05, longer
                // than the 60 to 69 tick life, so this cutoff matters only for sparks born dim.
                if (p.Light.X <= 0.05f)
                {
                    this.Kill(ref p);
                    break;
                }

                // Gravity works as a falling upward speed. Below floor + 3, the spark is clamped,
                // bounces back at 30% of its speed (gravity -10 becomes 3), and loses 2 extra
                // ticks of life.
                p.Position.Z += p.Gravity * 0.5f * factor;
                p.Gravity -= 1.5f * factor;
                var floor = this.TerrainHeight(p.Position);
                if (p.Position.Z < floor + 3f)
                {
                    p.Position.Z = floor + 3f;
                    p.Gravity = -p.Gravity * 0.3f;
                    p.LifeTime -= 2f * factor;
                }

                break;
            }

            case Kind.Shock:
                p.Light *= MathF.Pow(0.6666667f, factor);
                p.Scale += factor * 0.8f;
                break;
            case Kind.Smoke40:
            {
                p.Position += SourceJointMath.Rotate(p.SmokeLocal, p.SmokeAngle) * factor;
                // The colour is blue-weighted and fades linearly from the remaining lifetime, for
                // example 25/50 gives (0.25, 0.25, 0.5).
                var fade = p.LifeTime / 50f;
                p.Light = new Vector3(fade * 0.5f, fade * 0.5f, fade);
                p.SmokeLocal *= 0.4f;
                p.Scale += factor * 0.05f;
                break;
            }
        }
    }
}

/// <summary>
/// Must only be called on a live particle, otherwise _particleCount drifts below the real number.
/// </summary>
private void Kill(ref Particle p)
{
    p.Live = false;
    this._particleCount--;
}

protected override bool HasActiveContent()
{
    // These checks hold the effect open through casting and the wait before release, even when
    // nothing is visible.
    if (this._casting || !this._released || this._particleCount > 0 || this._thunders.HasLive(this))
    {
        return true;
    }

    for (var i = 0; i < this._orbs.Length; i++)
    {
        if (this._orbs[i].Live)
        {
            return true;
        }
    }

    return false;
}

protected override void OnDraw()
{
    // Pooled thunder models are drawn first, then the sprites, the pooled thunder light sprites
    // and the particles, all in a fixed order.
    this._thunders.DrawModels(this, this._thunderModel, this.World?.Terrain);

    for (var t = 0; t < (int)Tex.Count; t++)
    {
        // A texture gets a batch only if at least one sprite uses it and Begin succeeds.
        if (!this.HasSprites((Tex)t) || !this.Batch.Begin(this._textures[t], Blendings.OneOneAdditive,
                DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            continue;
        }

        for (var i = 0; i < this._spriteCount; i++)
        {
            ref var s = ref this._sprites[i];
            if (s.Tex == (Tex)t)
            {
                this.Batch.AddSprite(s.Position, s.Scale, s.Light, s.Rotation);
            }
        }

        this.Batch.End();
    }

    this._thunders.DrawSprites(this, this.Batch, this._lightTexture);

    if (this._particleCount == 0)
    {
        return;
    }

    // Spark13 and Spark20 share the Spark texture but are drawn in separate batches.
    this.DrawParticles(Kind.Magic, Tex.Magic);
    this.DrawParticles(Kind.Spark13, Tex.Spark);
    this.DrawParticles(Kind.Spark20, Tex.Spark);
    this.DrawParticles(Kind.Shock, Tex.Shock);
    this.DrawParticles(Kind.Smoke40, Tex.Smoke);
}

/// <summary>
/// A linear scan over this tick's sprites, called once per texture value.
/// </summary>
private bool HasSprites(Tex tex)
{
    for (var i = 0; i < this._spriteCount; i++)
    {
        if (this._sprites[i].Tex == tex)
        {
            return true;
        }
    }

    return false;
}

/// <summary>
/// Scans all 384 slots, because live particles are not kept packed.
/// </summary>
private void DrawParticles(Kind kind, Tex tex)
{
    if (!this.Batch.Begin(this._textures[(int)tex], Blendings.OneOneAdditive, DepthStencilState.DepthRead,
            SamplerState.LinearClamp))
    {
        return;
    }

    for (var i = 0; i < this._particles.Length; i++)
    {
        ref var p = ref this._particles[i];
        if (p.Live && p.Kind == kind)
        {
            this.Batch.AddSprite(p.Position, p.Scale, p.Light, 0f);
        }
    }

    this.Batch.End();
}

private static bool IsOrbAction(PlayerAction action)
{
    return action is PlayerAction.SkillLightningOrb or PlayerAction.ShortLightningOrb1
        or PlayerAction.ShortLightningOrb2 or PlayerAction.Summon2;
}

private static Vector3 ToDegrees(Vector3 angle)
{
    return new Vector3(MathHelper.ToDegrees(angle.X), MathHelper.ToDegrees(angle.Y), MathHelper.ToDegrees(angle.Z));
}

private static bool IsPresent(WalkerObject walker)
{
    // A walker counts as present only if it is non-null, not disposed, and still attached to a
    // world.
    return walker != null && walker.Status != GameControlStatus.Disposed && walker.World != null;
}

protected override void DisposeEffect()
{
    // Releases only this effect's entries from the shared pool.
    this._thunders.Release(this);
}
}
