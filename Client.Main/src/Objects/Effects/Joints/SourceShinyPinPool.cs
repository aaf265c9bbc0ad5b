/*
 * Keeps a fixed-size pool of short-lived glitter particles of two kinds, shiny and pin, advanced
 * by Move and drawn by Draw through a SourceQuadBatch. Spawn takes the first free slot and does
 * nothing when every slot is live. The live count lets Move and Draw return early when it is zero.
 * Draw runs three batches: shiny particles with the shiny texture, the same particles again with
 * the light texture sized from the shiny texture, and then pins.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Client.Main.Graphics;

namespace Client.Main.Objects.Effects.Joints;

internal sealed class SourceShinyPinPool
{
    public const string ShinyTexturePath = "Effect/shiny05.jpg";
    public const string PinTexturePath = "Effect/pin_lights.jpg";
    public const string LightTexturePath = "Effect/flare01.jpg";

    private readonly Particle[] _particles;
    /// <summary>
    /// Number of live slots, raised in Spawn and lowered in Move when a particle expires.
    /// </summary>
    private int _count;

    public SourceShinyPinPool(int capacity)
    {
        _particles = new Particle[capacity];
    }

    public bool HasLive => _count > 0;

    public void SpawnShiny(Vector3 position, Vector3 light, float scale, float factor)
        => Spawn(false, position, light, scale, factor);

    public void SpawnPin(Vector3 position, Vector3 light, float scale, float factor)
        => Spawn(true, position, light, scale, factor);

    private void Spawn(bool pin, Vector3 position, Vector3 light, float scale, float factor)
    {
        for (var i = 0; i < _particles.Length; i++)
        {
            ref var p = ref _particles[i];
            if (p.Live)
            {
                continue;
            }

            var randomScale = pin ? 5 : 3;
            p.Live = true;
            p.Pin = pin;
            p.Alpha = 1f;
            // Random.Next(10) yields 0..9, so each axis is offset by -5..4 times factor.
            p.Position = position + new Vector3(
                (-5 + MuGame.Random.Next(10)) * factor,
                (-5 + MuGame.Random.Next(10)) * factor,
                (-5 + MuGame.Random.Next(10)) * factor);
            p.Light = light;
            p.LifeTime = 30f;
            p.Rotation = 0f;
            p.Gravity = pin ? 10f : 1.3f;
            // Pins get 0 to 0.4 times factor of extra scale; shiny particles get 0 to 0.2.
            p.Scale = scale + MuGame.Random.Next(randomScale) / 10f * factor;
            _count++;
            return;
        }
    }

    public void Move(float factor)
    {
        if (_count == 0)
        {
            return;
        }

        for (var i = 0; i < _particles.Length; i++)
        {
            ref var p = ref _particles[i];
            if (!p.Live)
            {
                continue;
            }

            // Lifetime runs out after 30 factor units, when alpha has lost only 0.03, so expiry
            // comes from LifeTime.
            p.LifeTime -= factor;
            p.Alpha -= factor * 0.001f;
            if (p.LifeTime <= 0f || p.Alpha <= 0f)
            {
                p.Live = false;
                _count--;
                continue;
            }

            if (!p.Pin)
            {
                p.Rotation += 5f * factor;
            }

            // Scale can reach zero or below; the batch's sprite methods skip such sizes.
            p.Scale -= factor * 0.02f;
            p.Position.Z -= p.Gravity * factor;
            // Random flicker of -0.05 to +0.04 per factor unit on all three channels; ToColor
            // clamps the result at draw time.
            var brightness = (MuGame.Random.Next(10) / 100f - 0.05f) * factor;
            p.Light += new Vector3(brightness);
        }
    }

    public void Draw(SourceQuadBatch batch, Texture2D? shiny, Texture2D? light, Texture2D? pin)
    {
        if (_count == 0)
        {
            return;
        }

        // Begin fails on a null or disposed texture, so a missing texture skips only that pass.
        if (batch.Begin(shiny!, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < _particles.Length; i++)
            {
                ref var p = ref _particles[i];
                if (p.Live && !p.Pin)
                {
                    batch.AddSprite(p.Position, p.Scale, p.Light, p.Rotation);
                }
            }

            batch.End();
        }

        if (shiny != null &&
            batch.Begin(light!, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < _particles.Length; i++)
            {
                ref var p = ref _particles[i];
                if (p.Live && !p.Pin)
                {
                    // Sized from the shiny texture's pixel dimensions, so the light overlay
                    // matches the shiny sprite even if the light texture has a different size.
                    batch.AddSpriteRegion(
                        p.Position,
                        shiny.Width * p.Scale,
                        shiny.Height * p.Scale,
                        p.Light,
                        p.Rotation,
                        0f,
                        0f,
                        1f,
                        1f);
                }
            }

            batch.End();
        }

        if (batch.Begin(pin!, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < _particles.Length; i++)
            {
                ref var p = ref _particles[i];
                if (p.Live && p.Pin)
                {
                    // Pins are drawn unrotated.
                    batch.AddSprite(p.Position, p.Scale, p.Light, 0f);
                }
            }

            batch.End();
        }
    }

    /// <summary>
    /// Per-slot state: Live marks the slot in use, and Pin selects the kind, gravity and draw pass.
    /// </summary>
    private struct Particle
    {
        public bool Live;
        public bool Pin;
        public Vector3 Position;
        public Vector3 Light;
        public float Scale;
        public float Rotation;
        public float Gravity;
        public float Alpha;
        public float LifeTime;
    }
}
