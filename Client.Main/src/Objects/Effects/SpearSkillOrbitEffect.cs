/*
 * Draws five glowing trails that circle above a walking caster for as long as the effect is alive.
 * CreateJoints starts every trail at the caster. Each OnTick then shifts all trail points by the
 * caster's movement and pushes one new point per trail, on a path around an ellipsoid above the
 * caster driven by world time. OnDraw turns each trail into two textured quad strips with a sprite
 * at its middle, dimming points that climb above a floor height. Restart rebuilds the trails with
 * a new scale, and Stop ends the effect by making HasActiveContent report false.
 */
using Client.Data;
using Client.Data.ATT;
using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects;

internal sealed class SpearSkillOrbitEffect(WalkerObject owner, float scale, Vector3 light)
    : SourceSkillEffectBase(owner, 0f, 0f, 2000)
{
    private const string TexturePath = "Effect/flareBlue.jpg";
    private const int JointCount = 5;

    /// <summary>
    /// Any light other than white marks this as the elf support orbit, which is the only kind that
    /// checks the Fenrir riding state each tick.
    /// </summary>
    private readonly bool _elfSupport = light != Vector3.One;
    private float _scale = scale;
    private readonly Vector3 _light = light;

    private Texture2D _texture;
    private Vector3 _right;
    private Vector3 _up;
    private Vector3 _lastTarget;
    private bool _stopped;
    private bool _fenrir;

    internal bool IsElfSupportOrbit => _elfSupport;
    internal bool IsOwnedBy(WalkerObject owner) => ReferenceEquals(Caster, owner);

    private readonly Joint[] _joints = new Joint[JointCount];

    public void Restart(float scale)
    {
        _scale = scale;
        // Before the effect starts, OnStart builds the trails with the new scale anyway, so only a
        // running effect rebuilds here.
        if (Started) CreateJoints();
    }

    public void Stop()
    {
        // From here on HasActiveContent reports false.
        _stopped = true;
        RemoveSelf();
    }

    protected override async Task LoadEffectContent()
    {
        _texture = await LoadTexture(TexturePath);
    }

    protected override void OnStart() => CreateJoints();

    private void CreateJoints()
    {
        // Only the right and up axes of the caster's yaw basis are kept, and they orient every
        // trail point pushed later, even after the caster turns.
        SourceJointMath.AngleBasis(new Vector3(0, 0, CasterYawDegrees), out _right, out _, out _up);
        // Seeding the last target at the caster's current point makes the first tick's delta only
        // the movement since this call.
        _lastTarget = CasterPosition + new Vector3(0, 0, 10);
        var maxTails = SourceJointMath.ScaledMaxTails(30);
        for (int i = 0; i < JointCount; i++)
        {
            // The upper bound of Random.Next is exclusive, so Index is 1 to 499; it fixes the
            // trail's phase on the path, and its parity picks the direction of travel.
            _joints[i].Index = MuGame.Random.Next(1, 500);
            // Trails are created once and reused across restarts, then cleared and restarted from
            // the caster.
            _joints[i].Trail ??= new SourceTrail(maxTails);
            _joints[i].Trail.Reset(maxTails);
            _joints[i].Trail.Push(CasterPosition, _right, _up, _scale);
        }
    }

    protected override void OnTick(float factor)
    {
        if (_elfSupport)
            _fenrir = Caster is PlayerObject { IsRidingFenrir: true } player && !IsInSafeZone(player);

        var orbitHeight = _fenrir ? 140f : 110f;
        var target = CasterPosition + new Vector3(0, 0, 10);
        // Shifting the whole trail by the caster's movement keeps the orbit attached as the caster
        // walks.
        var delta = target - _lastTarget;
        _lastTarget = target;

        // World time in steps of 40; trails with an odd Index advance with it, and trails with an
        // even Index run backwards.
        var wt = (int)(FPSCounter.Instance.WorldTime / 40);
        for (int i = 0; i < JointCount; i++)
        {
            ref var joint = ref _joints[i];
            joint.Trail.Translate(delta);

            // For Index 3 and wt 100, index is 100 + 3 * 53731 = 161293; the large multiplier
            // spreads the five trails far apart in phase.
            var index = ((joint.Index % 2 != 0) ? wt : -wt) + joint.Index * 53731;
            var theta = (index + 55555) * 0.048f;
            var rad = (index + 11111) * 0.1113f;
            var scanRate = index * 0.0613f;

            var sinTheta = MathF.Sin(theta);
            // A unit vector in spherical coordinates, with theta as the polar angle and scanRate
            // as the azimuth.
            var scan = new Vector3(
                sinTheta * MathF.Cos(scanRate),
                sinTheta * MathF.Sin(scanRate),
                MathF.Cos(theta));

            var sinRad = MathF.Sin(rad);
            var cosRad = MathF.Cos(rad);
            // Rotates scan by rad in its Y-Z plane and moves X to the vertical, which keeps unit
            // length.
            var arc = new Vector3(
                cosRad * scan.Y - sinRad * scan.Z,
                sinRad * scan.Y + cosRad * scan.Z,
                scan.X);

            // Maps onto an ellipsoid 80 in radius across and 120 up and down, centred orbitHeight
            // above the target, so points lie between orbitHeight - 120 and orbitHeight + 120
            // above it.
            var point = new Vector3(
                target.X + arc.X * 80f,
                target.Y + arc.Y * 80f,
                orbitHeight + target.Z + arc.Z * 120f);

            joint.Trail.Push(point, _right, _up, _scale);
        }
    }

    private bool IsInSafeZone(PlayerObject player)
    {
        var terrain = World?.Terrain;
        // A missing terrain counts as not in a safe zone, and the position is truncated to ints
        // for the lookup.
        return terrain != null && terrain.RequestTerrainFlag((int)player.Location.X, (int)player.Location.Y).HasFlag(TWFlags.SafeZone);
    }

    protected override bool HasActiveContent() => !_stopped;

    protected override void OnDraw()
    {
        if (_texture is null || !Batch.Begin(_texture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            return;

        // Points above this floor lose 0.01 of brightness per unit in every channel; for example,
        // a point 100 above it gets _light minus 1.
        var floor = CasterPosition.Z + (_fenrir ? 180f : 50f);
        for (int i = 0; i < JointCount; i++)
        {
            var trail = _joints[i].Trail;
            var segmentCount = trail.SegmentCount;
            // Max keeps the divisor at least 1; texture u falls from segmentCount / span at
            // segment 0 toward 0, so with MaxTails 30 and 29 segments, segment 0 runs from u 1 to
            // 28/29.
            var span = MathF.Max(trail.MaxTails - 1, 1);
            for (int j = 0; j < segmentCount; j++)
            {
                var height = (trail.Get(j, 0).Z - floor) * 0.01f;
                var color = height > 0 ? _light - new Vector3(height) : _light;
                var drawColor = SourceQuadBatch.ToColor(color);
                var left = (segmentCount - j) / span;
                var right = (segmentCount - (j + 1)) / span;

                // Each segment gets two ribbons, one through trail points 2 and 3 and one through
                // points 0 and 1, sharing the same color and u range.
                Batch.AddQuad(
                    trail.Get(j, 2), new Vector2(left, 1f),
                    trail.Get(j, 3), new Vector2(left, 0f),
                    trail.Get(j + 1, 3), new Vector2(right, 0f),
                    trail.Get(j + 1, 2), new Vector2(right, 1f),
                    drawColor);

                Batch.AddQuad(
                    trail.Get(j, 0), new Vector2(left, 0f),
                    trail.Get(j, 1), new Vector2(left, 1f),
                    trail.Get(j + 1, 1), new Vector2(right, 1f),
                    trail.Get(j + 1, 0), new Vector2(right, 0f),
                    drawColor);

                // One sprite per trail, at its middle segment.
                if (j == segmentCount / 2)
                {
                    Batch.AddSprite(trail.GetCenter(j), 0.7f, color, 0f);
                }
            }
        }

        Batch.End();
    }

    /// <summary>
    /// A struct, so OnTick takes a ref to update the array element in place, while Trail is a
    /// reference shared by any copies.
    /// </summary>
    private struct Joint
    {
        public int Index;
        public SourceTrail Trail;
    }
}
