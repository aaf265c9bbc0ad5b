/*
 * Keeps a fixed pool of lightning strikes, each walking toward a target while recording its path
 * into a SourceTrail that is drawn as a ribbon. Spawn takes the first free slot and clears the
 * slot's trail, rebuilding it only when the required capacity differs. Move steers each live
 * strike through several jittered steps per call and pushes a trail point at each step. Draw
 * renders the ribbons and DrawSprites renders the sparks. Move sets HasSprite afresh on every
 * call, so DrawSprites reflects the latest Move.
 */
using System;
using Client.Main.Content;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.Joints;

/// <summary>
/// Lightning trails, ported 1:1 from Super Custom v13.
///
/// Each strike owns a trail (ring buffer of 4 quad corners per point) that the emitter walks
/// towards its target with random jitter, then draws as a ribbon. Sub-4 strikes also show a
/// spark sprite at the target.
/// </summary>
internal sealed class SourceThunderPool
{
    public const string TexturePath = "Effect/JointThunder01.jpg";
    public const string ShinyTexturePath = "Effect/Shiny02.jpg";

    private struct Thunder
    {
        public bool Live;
        public int SubType;
        public Vector3 Position;
        public Vector3 Angle;      // deg
        public Vector3 TargetPosition;
        public Vector3 Light;
        public float Velocity;
        public float Scale;
        public float LifeTime;
        /// <summary>
        /// Kept across reuses of a slot so the buffer is reallocated only when its capacity
        /// changes.
        /// </summary>
        public SourceTrail Trail;
        /// <summary>
        /// Reset on every Move and set again only for sub 4.
        /// </summary>
        public bool HasSprite;
        public Vector3 SpritePosition;
        public float SpriteScale;
        public float SpriteRotation;
    }

    private readonly Thunder[] _thunders;

    public SourceThunderPool(int capacity) => _thunders = new Thunder[capacity];

    public bool HasLive
    {
        get
        {
            for (var i = 0; i < _thunders.Length; i++)
            {
                if (_thunders[i].Live) return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Trail strike: `subType` 3 ends when the emitter strays more than 150 units from its
    /// target, 4 aims below the target and shows a spark there.
    /// </summary>
    public void Spawn(Vector3 from, Vector3 target, Vector3 angleDeg, int subType,
        float scale, float lifeTime, float velocity, int maxTails, Vector3 light)
    {
        // The first free slot is used; with none free the strike is dropped.
        for (var i = 0; i < _thunders.Length; i++)
        {
            ref var thunder = ref _thunders[i];
            if (thunder.Live) continue;
            thunder.Live = true;
            thunder.SubType = subType;
            thunder.Position = from;
            thunder.TargetPosition = target;
            thunder.Angle = angleDeg;
            thunder.Light = light;
            thunder.Velocity = velocity;
            thunder.Scale = scale;
            thunder.LifeTime = lifeTime;
            var capacity = SourceJointMath.ScaledMaxTails(maxTails);
            if (thunder.Trail == null || thunder.Trail.MaxTails != capacity) thunder.Trail = new SourceTrail(capacity);
            else thunder.Trail.Clear();
            // The first trail point sits at the origin of the strike.
            thunder.Trail.Push(from, angleDeg, scale);
            return;
        }
    }

    public void Move(float factor)
    {
        for (var i = 0; i < _thunders.Length; i++)
        {
            ref var thunder = ref _thunders[i];
            if (!thunder.Live) continue;
            // This basis comes from the heading before steering; its right and up axes shape the
            // final point pushed after the loop.
            SourceJointMath.AngleBasis(thunder.Angle, out var right, out var forward, out var up);
            thunder.Position += -forward * (thunder.Velocity * factor);
            thunder.HasSprite = false;

            if (thunder.SubType == 4)
            {
                // a sub-4 thunder jumps right onto its target
                thunder.Position = thunder.TargetPosition;
                thunder.HasSprite = true;
                // The spark sits 30 above the target at scale (8..15)*0.2 = 1.6..3.0.
                thunder.SpritePosition = thunder.TargetPosition + Vector3.UnitZ * 30f;
                thunder.SpriteScale = (MuGame.Random.Next(8) + 8) * 0.2f;
                thunder.SpriteRotation = MuGame.Random.Next(360);
            }

            var maxTails = thunder.Trail.MaxTails;
            // Up to MaxTails steps run per call, each pushing a point, so a single Move can refill
            // the whole trail.
            for (var tail = 0; tail < maxTails; tail++)
            {
                float distance;
                Vector3 steerAngle, moveRight, moveForward, moveUp;
                if (thunder.SubType == 4)
                {
                    // Sub 4 homes on a point 300 below the target.
                    var point = new Vector3(thunder.TargetPosition.X, thunder.TargetPosition.Y, thunder.TargetPosition.Z - 300f);
                    distance = SourceJointMath.MoveHoming(ref thunder.Position, ref thunder.Angle, point, -10f, factor);
                    // The pitch wobbles by -32..31 degrees per unit of factor.
                    steerAngle = new Vector3(thunder.Angle.X + (MuGame.Random.Next(64) - 32) * factor, thunder.Angle.Y, thunder.Angle.Z);
                }
                else
                {
                    distance = SourceJointMath.MoveHoming(ref thunder.Position, ref thunder.Angle, thunder.TargetPosition, 50f, factor);
                    // The jitter is divided by Scale, so wider strikes wander less: at scale 64
                    // the swing is at most ±8 degrees per unit of factor.
                    steerAngle = new Vector3(
                        thunder.Angle.X + (MuGame.Random.Next(1024) - 512) / thunder.Scale * factor,
                        thunder.Angle.Y,
                        thunder.Angle.Z + (MuGame.Random.Next(1024) - 512) / thunder.Scale * factor);
                }

                SourceJointMath.AngleBasis(steerAngle, out moveRight, out moveForward, out moveUp);
                thunder.Trail.Push(thunder.Position, moveRight, moveUp, thunder.Scale);
                if (thunder.SubType == 3)
                {
                    // Sub 3 keeps stepping after straying, but a lifetime of 0 falls below zero
                    // after the decrement below, which ends the strike this call.
                    if (distance > 150f) thunder.LifeTime = 0f;
                }
                else if (distance < thunder.Velocity * 1.5f)
                {
                    break; // reached the target: only the emitter step remains
                }

                // This step is scaled by factor squared, unlike the emitter move above.
                thunder.Position += -moveForward * (thunder.Velocity * factor * factor);
            }

            // The closing point uses the unjittered basis, so the ribbon ends square to the
            // heading.
            thunder.Trail.Push(thunder.Position, right, up, thunder.Scale);
            thunder.LifeTime -= factor;
            // The test is strict, so a lifetime of exactly 0 survives one more call.
            if (thunder.LifeTime < 0f) thunder.Live = false;
        }
    }

    /// <summary>The spark at the end of a sub-4 thunder.</summary>
    public void DrawSprites(SourceQuadBatch batch, Texture2D shinyTexture)
    {
        // Sparks are skipped entirely if the batch does not begin.
        if (!batch.Begin(shinyTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp)) return;
        for (var i = 0; i < _thunders.Length; i++)
        {
            ref var thunder = ref _thunders[i];
            if (!thunder.Live || !thunder.HasSprite) continue;
            batch.AddSprite(thunder.SpritePosition, thunder.SpriteScale, thunder.Light, thunder.SpriteRotation);
        }

        batch.End();
    }

    /// <summary>
    /// Draws the trail ribbons of all live strikes.
    /// </summary>
    public void Draw(SourceQuadBatch batch, Texture2D texture)
    {
        if (!batch.Begin(texture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearWrap)) return;
        // The texture scroll offset runs from 0 to 0.999 and repeats every 1000 units of world
        // time. The second texture coordinate scrolls twice as fast.
        var uv = (long)FPSCounter.Instance.WorldTime % 1000L * 0.001f;
        var frameFactor = MathF.Pow(2f, SourceJointMath.FrameFactor);
        for (var i = 0; i < _thunders.Length; i++)
        {
            ref var thunder = ref _thunders[i];
            if (!thunder.Live) continue;

            // For example, with 9 tails and a FrameFactor of 1 this gives (9-1)/2 = 4.
            var currentFactor = (thunder.Trail.MaxTails - 1) / frameFactor;
            batch.AddTrail(thunder.Trail, SourceQuadBatch.TrailFaces.Both, thunder.Light,
                SourceQuadBatch.TrailShade.Flat, currentFactor, uv, false, uv * 2f, 0);
        }

        batch.End();
    }
}
