/*
 * Draws a short strike from the caster's hand to a target. OnStart fixes the hit point 100 units
 * above the target, or at the caster when the target is gone, and scatters 12 sparks there. OnTick
 * follows a living target, spawns bolts while the 14-tick life counts down, and advances bolts and
 * sparks. OnDraw layers the bolts, a shrinking flare pair and a growing shock ring on the hit
 * point. HasActiveContent keeps the effect alive until the life, the bolts and the sparks are all
 * spent.
 */
using System;
using System.Threading.Tasks;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects;

/// <summary>
/// A flash that strikes from the caster's hand into the target (cancel-magic and lightning-shock
/// casts): flickering white-blue bolts join the two for a moment, a bright flare and an expanding
/// shock ring burst on the target, and sparks scatter from it.
/// </summary>
internal sealed class FlashStrikeEffect : SourceSkillEffectBase
{
    private const string BoltTexturePath = "Effect/JointThunder01.jpg";
    private const string FlareTexturePath = "Effect/flare01.jpg";
    private const string ShockTexturePath = "Effect/ShockWave.jpg";
    private const int HandBone = 33;
    /// <summary>
    /// Strike length in ticks. _life counts down from it, and the flare's strength and the ring's
    /// age are both derived from it.
    /// </summary>
    private const float StrikeFrames = 14f;
    /// <summary>
    /// Height above the target's origin where the strike lands.
    /// </summary>
    private const float TargetHeight = 100f;
    private static readonly Vector3 FlashLight = new(0.6f, 0.8f, 1f);

    private readonly WalkerObject _target;
    private readonly SourceBoltPool _bolts = new(12);
    private readonly SourceSparkPool _sparks = new(0, 32);
    private Texture2D _boltTexture = null!;
    private Texture2D _flareTexture = null!;
    private Texture2D _shockTexture = null!;
    private Texture2D _sparkTexture = null!;
    private Vector3 _hit;
    private float _life;

    public FlashStrikeEffect(WalkerObject caster, WalkerObject target)
        : base(caster, 3f, 0.3f, 512)
    {
        _target = target;
    }

    protected override async Task LoadEffectContent()
    {
        _boltTexture = await LoadTexture(BoltTexturePath);
        _flareTexture = await LoadTexture(FlareTexturePath);
        _shockTexture = await LoadTexture(ShockTexturePath);
        _sparkTexture = await LoadTexture(SourceSparkPool.ParticleTexturePath);
    }

    /// <summary>
    /// A target counts as alive only while it is non-null, not disposed and still in a world.
    /// Otherwise the last hit point is kept.
    /// </summary>
    private bool TargetAlive => _target != null && _target.Status != GameControlStatus.Disposed && _target.World != null;

    protected override void OnStart()
    {
        _life = StrikeFrames;
        // Seeded here so the sparks and the first draw have a point even when the target is
        // already gone.
        _hit = TargetAlive ? _target.WorldPosition.Translation + new Vector3(0f, 0f, TargetHeight) : CasterPosition;
        for (var i = 0; i < 12; i++)
        {
            // Each spark gets a random yaw of 0 to 359, so the 12 scatter in all directions.
            _sparks.SpawnSpark(_hit, new Vector3(0f, 0f, MuGame.Random.Next(360)));
        }
    }

    protected override void OnTick(float factor)
    {
        if (_life > 0f)
        {
            if (TargetAlive)
            {
                // Re-read every tick so the bolts and the flare follow a moving target.
                _hit = _target.WorldPosition.Translation + new Vector3(0f, 0f, TargetHeight);
            }

            // A fresh bolt every other tick keeps the strike flickering while it lasts.
            if (FpsCheck(2, factor))
            {
                // The hand is read again for each bolt, so new bolts start wherever the caster's
                // hand is now.
                var hand = GetCasterBonePosition(HandBone, 120f);
                _bolts.Spawn(hand, _hit, 24f + MuGame.Random.Next(16), 3f, FlashLight, segments: 10);
            }

            _life -= factor;
        }

        // Bolts and sparks advance even after _life runs out, so the ones already spawned finish
        // rather than freeze.
        _bolts.Tick(factor);
        _sparks.Move(factor, World?.Terrain);
    }

    protected override bool HasActiveContent() => _life > 0f || _bolts.HasActive || _sparks.HasLive;

    protected override void OnDraw()
    {
        if (_bolts.HasActive && Batch.Begin(_boltTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            _bolts.Draw(Batch);
            Batch.End();
        }

        if (_life > 0f)
        {
            // The flare shrinks and fades as the strike ends; the shock ring grows from it.
            var strength = _life / StrikeFrames;
            // Example: with _life at 7, strength is 0.5 and age is 7. The outer flare is then 2.75
            // and spun 140, and the ring is 2.05.
            var age = StrikeFrames - _life;
            if (Batch.Begin(_flareTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                Batch.AddSprite(_hit, 1.5f + 2.5f * strength, FlashLight * strength, age * 20f);
                // The inner white flare spins the opposite way to the outer blue one.
                Batch.AddSprite(_hit, 1f + 1.5f * strength, Vector3.One * strength, -age * 20f);
                Batch.End();
            }

            if (Batch.Begin(_shockTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                Batch.AddSprite(_hit, 0.3f + age * 0.25f, FlashLight * strength, 0f);
                Batch.End();
            }
        }

        // Sparks are drawn outside the _life check, so they show until they die.
        _sparks.DrawSparks(Batch, _sparkTexture);
    }
}
