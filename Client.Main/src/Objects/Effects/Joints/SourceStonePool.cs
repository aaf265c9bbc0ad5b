/*
 * Keeps fixed-size pools of rock fragments and small flames, where a slot is reused once its Live
 * flag drops. Spawn and SpawnSub14 fill the first free stone slot. Move advances every live stone
 * and fire by a frame factor, holds stones at terrain height, and lets sub-0 stones drop flames.
 * DrawModels and DrawFires then render what is live. LoadAsync must run first so the fire texture
 * and both stone renderers exist. One animation frame counter, shared by all stones, advances
 * while any stone lives and restarts at zero when a stone spawns into an empty pool.
 */
using System;
using System.Threading.Tasks;
using Client.Main.Content;
using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Objects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.Joints;

/// <summary>
/// Rock dust of a strike, ported 1:1 from Super Custom v13.
///
/// Stone01/Stone02 fragments fly off, fall under gravity until their height crosses the
/// terrain, bounce and keep tumbling until their lifetime runs out. Regular stones leave small
/// flames behind them.
///
/// The sub-14 variant rises from its spawn point, spins on X and Y, and once it touches the
/// ground slows down and fades its alpha.
/// </summary>
internal sealed class SourceStonePool
{
    private const string FireTexturePath = "Effect/Fire01.jpg";
    private static readonly string[] StonePaths = { "Skill/Stone01.bmd", "Skill/Stone02.bmd" };
    /// <summary>
    /// Added to the shared animation frame once per Move call, scaled by factor, while at least one
    /// stone is live.
    /// </summary>
    private const float ModelVelocity = 0.3f; // v13 ModelVelocity

    /// <summary>
    /// Angle is in degrees and is turned into radians only when drawn. Direction is the push for
    /// subs 0, 1 and 10, while sub 14 moves by Velocity. Gravity is vertical speed,
    /// with positive values lifting the stone.
    /// </summary>
    private struct Stone
    {
        public bool Live;
        /// <summary>
        /// Index into StonePaths and _renderers, picked at random as 0 or 1.
        /// </summary>
        public int Model;
        public int SubType;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Direction;
        public Vector3 Light;
        public Vector3 Velocity;
        public float Alpha;
        public float Scale;
        public float Gravity;
        /// <summary>
        /// Counts down by factor each Move; the slot is freed once it reaches zero or below.
        /// </summary>
        public float LifeTime;
    }

    /// <summary>
    /// Flame sprite dropped behind a falling sub-0 stone; SpawnFire gives it sub 1, 2 or 3 and a
    /// fixed lifetime of 24.
    /// </summary>
    private struct Fire
    {
        public bool Live;
        public int SubType;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Velocity;
        public Vector3 Light;
        public float Scale;
        public float Gravity;
        public float LifeTime;
    }

    private readonly Stone[] _stones;
    private readonly Fire[] _fires;
    /// <summary>
    /// Indexed by Stone.Model; an entry stays null if its model fails to load, and DrawModels then
    /// skips those stones.
    /// </summary>
    private readonly SourceModelRenderer[] _renderers = new SourceModelRenderer[2];
    private Texture2D _fireTexture;
    /// <summary>
    /// Animation time shared by every stone of both models.
    /// </summary>
    private float _frame;

    public SourceStonePool(int maxStones, int maxFires)
    {
        _stones = new Stone[maxStones];
        _fires = new Fire[maxFires];
    }

    /// <summary>
    /// Fires are checked as well, so this stays true while flames outlive the stones that dropped
    /// them.
    /// </summary>
    public bool HasLive
    {
        get
        {
            for (var i = 0; i < _stones.Length; i++)
            {
                if (_stones[i].Live) return true;
            }

            for (var i = 0; i < _fires.Length; i++)
            {
                if (_fires[i].Live) return true;
            }

            return false;
        }
    }

    public async Task LoadAsync(WorldControl world)
    {
        await TextureLoader.Instance.Prepare(FireTexturePath);
        _fireTexture = await TextureLoader.Instance.PrepareAndGetTexture(FireTexturePath);
        for (var model = 0; model < 2; model++)
        {
            var renderer = new SourceModelRenderer(StonePaths[model], -1, -1, true);
            // A failed load leaves this model's renderer null instead of aborting the other model.
            if (!await renderer.LoadInto(world)) continue;
            renderer.AnimationSpeed = 0f; // the animation frame is driven by the pool
            renderer.UseNormalBlend();
            _renderers[model] = renderer;
        }
    }

    /// <summary>
    /// Regular stone (sub 0), stationary stone (sub 1) or heavier, faster stone (sub 10).
    /// </summary>
    public void Spawn(Vector3 position, Vector3 angleDeg, Vector3 light, int subType = 0)
    {
        // Takes the first free slot; if every slot is live the spawn is dropped silently.
        for (var i = 0; i < _stones.Length; i++)
        {
            ref var stone = ref _stones[i];
            if (stone.Live) continue;
            // When no stone is live, the shared animation restarts so this stone begins at frame
            // 0.
            if (!AnyStone()) _frame = 0f;
            stone.Live = true;
            stone.Model = MuGame.Random.Next(2);
            stone.SubType = subType;
            stone.Position = position;
            stone.Light = light;
            stone.Angle = angleDeg;
            stone.Alpha = 1f;
            stone.Velocity = Vector3.Zero;
            // 32..47 frames of life.
            stone.LifeTime = MuGame.Random.Next(16) + 32;
            // A random yaw replaces the Z angle passed in.
            stone.Angle.Z = MuGame.Random.Next(360);

            if (subType == 10)
            {
                // Heavier stone: scale 0.75..0.90, forward push (64..319)*0.2 = 12.8..63.8 rotated
                // by the angle, and initial upward speed 28..43.
                stone.Scale = (MuGame.Random.Next(4) + 15) * 0.05f;
                stone.Direction = SourceJointMath.Rotate(new Vector3(0f, (MuGame.Random.Next(256) + 64) * 0.2f, 0f), stone.Angle);
                stone.Gravity = MuGame.Random.Next(16) + 28;
            }
            else
            {
                // Regular stone: scale 0.8..1.1, push 6.4..31.9 (zero for sub 1, which does not
                // drift sideways) and upward speed 8..23.
                stone.Scale = (MuGame.Random.Next(4) + 8) * 0.1f;
                var dir = subType == 1 ? Vector3.Zero : new Vector3(0f, (MuGame.Random.Next(256) + 64) * 0.1f, 0f);
                stone.Direction = SourceJointMath.Rotate(dir, stone.Angle);
                stone.Gravity = MuGame.Random.Next(16) + 8;
            }
            return;
        }
    }

    /// <summary>
    /// Sub-14 stone: its velocity is a random forward push rotated by the spawn angle, plus an
    /// upward lift of 15 scaled by the frame factor.
    /// </summary>
    public void SpawnSub14(Vector3 position, Vector3 angleDeg, Vector3 light, float scale, float factor)
    {
        for (var i = 0; i < _stones.Length; i++)
        {
            ref var stone = ref _stones[i];
            if (stone.Live) continue;
            if (!AnyStone()) _frame = 0f;
            stone.Live = true;
            stone.Model = MuGame.Random.Next(2);
            stone.SubType = 14;
            stone.Position = position;
            stone.Light = light;
            stone.Angle = angleDeg;
            stone.Alpha = 1f;
            stone.Direction = Vector3.Zero;
            // Life is 20..35 frames, scale is (3..15)*0.08 = 0.24..1.2 times the caller's scale,
            // and the downward pull is 3..5 per unit of factor.
            stone.LifeTime = MuGame.Random.Next(16) + 20;
            stone.Scale = (MuGame.Random.Next(13) + 3) * 0.08f * scale;
            stone.Gravity = MuGame.Random.Next(3) + 3;
            stone.Angle.Z = MuGame.Random.Next(360);
            // Horizontal speed is (64..191)*0.1 = 6.4..19.1 along the rotated forward axis.
            stone.Velocity = SourceJointMath.Rotate(new Vector3(0f, (MuGame.Random.Next(128) + 64) * 0.1f, 0f), stone.Angle);
            stone.Velocity.Z += 15f * factor;
            return;
        }
    }

    /// <summary>
    /// Checks stones only; live fires do not count.
    /// </summary>
    private bool AnyStone()
    {
        for (var i = 0; i < _stones.Length; i++)
        {
            if (_stones[i].Live) return true;
        }

        return false;
    }

    public void Move(float factor, TerrainControl terrain)
    {
        var anyStone = false;

        for (var i = 0; i < _stones.Length; i++)
        {
            ref var stone = ref _stones[i];
            if (!stone.Live) continue;
            anyStone = true;

            if (stone.SubType == 14)
            {
                // For sub 14, Velocity moves the stone and Gravity pulls its Z down every frame.
                stone.Velocity.Z -= stone.Gravity * factor;
                stone.Position += stone.Velocity * factor;
                // With no terrain the stone's own Z is used, so the ground test below passes at
                // once.
                var terrainZ = terrain?.RequestTerrainHeight(stone.Position.X, stone.Position.Y) ?? stone.Position.Z;
                // Spin speed is tied to the remaining life, so the stone tumbles more slowly as it
                // ages.
                stone.Angle.X += 0.5f * stone.LifeTime * factor;
                stone.Angle.Y += 0.5f * stone.LifeTime * factor;
                if (stone.Position.Z <= terrainZ)
                {
                    // Computing 0.6^factor keeps the damping per unit of time the same at any
                    // frame rate: a factor of 1 cuts horizontal speed by 40%, and a factor of 2
                    // leaves 36% of it.
                    var bounce = MathF.Pow(0.6f, factor);
                    stone.Position.Z = terrainZ;
                    stone.Velocity.X *= bounce;
                    stone.Velocity.Y *= bounce;
                    // The bounce adds the remaining life to upward speed, so it weakens with age.
                    // With life 10, factor 1 and Z speed -8, the new speed is 2, so the stone hops
                    // again; any result under 0.5 is zeroed.
                    stone.Velocity.Z += stone.LifeTime * factor;
                    if (stone.Velocity.Z < 0.5f) stone.Velocity.Z = 0f;
                    // Fades only while touching the ground.
                    stone.Alpha -= 0.1f * factor;
                }

                stone.LifeTime -= factor;
                if (stone.LifeTime <= 0f) stone.Live = false;
                continue;
            }

            // For subs 0 and 10 the push was rotated once at spawn. Other subs rotate it again by
            // the current angle each step, and since sub 1 has a zero push only Gravity moves it.
            if (stone.SubType == 0 || stone.SubType == 10) stone.Position += stone.Direction * factor;
            else stone.Position += SourceJointMath.Rotate(stone.Direction, stone.Angle) * factor;
            // The push decays by 10% per call regardless of factor.
            stone.Direction *= 0.9f;
            // Gravity acts as a vertical speed here: positive values lift the stone and negative
            // values drop it.
            stone.Position.Z += stone.Gravity * factor;

            if (stone.SubType == 0 || stone.SubType == 10)
            {
                // Falling stones lose 3 units of upward speed per unit of factor.
                stone.Gravity -= 3f * factor;
                var terrainZ = terrain?.RequestTerrainHeight(stone.Position.X, stone.Position.Y) ?? stone.Position.Z;
                if (stone.Position.Z < terrainZ)
                {
                    stone.Position.Z = terrainZ;
                    // The hit reflects and halves the speed: -20 becomes 10. Each ground contact
                    // also costs 4 extra life and spins the stone four times faster than in
                    // flight.
                    stone.Gravity = -stone.Gravity * 0.5f;
                    stone.LifeTime -= 4f * factor;
                    stone.Angle.X -= stone.Scale * 128f * factor;
                }
                else
                {
                    stone.Angle.X -= stone.Scale * 32f * factor;
                }

                // Two chance rolls are combined. At factor 1 their product is 0.1 × 1, giving
                // about a 10% chance per frame that a flame of sub 1..3 is dropped.
                if (stone.SubType == 0 && FpsCheck(10, factor) && FpsCheck(1, factor))
                {
                    // the rock leaves a flame
                    SpawnFire(stone.Position, stone.Angle, stone.Light, 1 + MuGame.Random.Next(3));
                }
            }
            else if (stone.SubType == 1)
            {
                // Sub 1 only rises, speeding up by 0.5 per unit, and never tests the ground.
                stone.Gravity += 0.5f * factor;
            }
            else
            {
                // Any other sub also spins 20 degrees per unit of factor about Z and rises like
                // sub 1.
                stone.Angle.Z += 20f * factor;
                stone.Gravity += 0.5f * factor;
            }

            stone.LifeTime -= factor;
            if (stone.LifeTime <= 0f) stone.Live = false;
        }

        if (anyStone) _frame += ModelVelocity * factor;

        for (var i = 0; i < _fires.Length; i++)
        {
            ref var fire = ref _fires[i];
            if (!fire.Live) continue;
            // Fires age before they move, so a fire that expires this call is not moved.
            fire.LifeTime -= factor;
            if (fire.LifeTime <= 0f)
            {
                fire.Live = false;
                continue;
            }

            // The drift is rotated by the angle the stone had when the flame was dropped.
            fire.Position += SourceJointMath.Rotate(fire.Velocity, fire.Angle) * factor;
            // Gravity grows slowly and drives both the flame's growth and its rise, the rise being
            // ten times larger.
            fire.Gravity += 0.004f * factor;
            fire.Scale += fire.Gravity * factor;
            fire.Velocity *= 0.98f;
            fire.Position.Z += fire.Gravity * 10f * factor;
        }
    }

    private void SpawnFire(Vector3 position, Vector3 angle, Vector3 light, int subType)
    {
        // The first free slot is used; with none free the flame is dropped.
        for (var i = 0; i < _fires.Length; i++)
        {
            ref var fire = ref _fires[i];
            if (fire.Live) continue;
            // Assigning a new struct clears every field left over from the slot's previous fire.
            fire = new Fire
            {
                Live = true,
                SubType = subType,
                Position = position,
                Angle = angle,
                Light = light,
                LifeTime = 24f,
            };
            if (subType == 1)
            {
                // Sub 1 is small (scale 0.10..0.13) and drifts backwards at 3.2..4.7. Subs 2 and 3
                // keep scale 1 and drift between -1.5 and 1.6.
                fire.Velocity = new Vector3(0f, -(MuGame.Random.Next(16) + 32) * 0.1f, 0f);
                fire.Scale = (MuGame.Random.Next(4) + 10) * 0.01f;
            }
            else
            {
                fire.Velocity = new Vector3(0f, -(MuGame.Random.Next(32) - 16) * 0.1f, 0f);
                fire.Scale = 1f;
            }

            return;
        }
    }

    public void DrawModels(GameTime gameTime, TerrainControl terrain)
    {
        for (var model = 0; model < 2; model++)
        {
            var renderer = _renderers[model];
            if (renderer == null) continue;
            var animated = false;
            for (var i = 0; i < _stones.Length; i++)
            {
                ref var stone = ref _stones[i];
                if (!stone.Live || stone.Model != model) continue;
                // Each model's animation time is set and advanced once per draw, and only if a
                // live stone uses that model.
                if (!animated)
                {
                    renderer.SetAnimationTime(_frame);
                    renderer.Update(gameTime);
                    animated = true;
                }

                // Without terrain, full white light is used.
                var terrainLight = terrain?.EvaluateTerrainLight(stone.Position.X, stone.Position.Y) ?? Vector3.One;
                // Sub-14 stones add their light to the terrain's light and so brighten, while the
                // others are tinted by multiplying.
                var light = stone.SubType == 14 ? terrainLight + stone.Light : terrainLight * stone.Light;
                renderer.DrawInstance(
                    stone.Position,
                    new Vector3(
                        MathHelper.ToRadians(stone.Angle.X),
                        MathHelper.ToRadians(stone.Angle.Y),
                        MathHelper.ToRadians(stone.Angle.Z)),
                    stone.Scale,
                    light,
                    1f,
                    stone.Alpha);
            }
        }
    }

    public void DrawFires(SourceQuadBatch batch)
    {
        // Nothing is drawn before the texture has loaded or if the batch does not begin.
        if (_fires.Length == 0 || _fireTexture == null) return;
        if (!batch.Begin(_fireTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp)) return;
        for (var i = 0; i < _fires.Length; i++)
        {
            ref var fire = ref _fires[i];
            if (!fire.Live) continue;
            // The texture holds four frames side by side. With lifetime 24 the index is (23-24)/6
            // = -0.17, which truncates to 0. With lifetime 17 it is 1, and near zero it is 3. Each
            // frame is a quarter of the texture's width.
            var index = (int)((23f - fire.LifeTime) / 6f);
            batch.AddSpriteRegion(
                fire.Position,
                _fireTexture.Width * fire.Scale * 0.25f,
                _fireTexture.Height * fire.Scale,
                fire.Light,
                fire.Angle.X,
                (index % 4) * 0.25f,
                0f,
                0.25f,
                1f);
        }

        batch.End();
    }

    /// <summary>
    /// Only the two model renderers are released here.
    /// </summary>
    public void Dispose()
    {
        _renderers[0]?.Dispose();
        _renderers[1]?.Dispose();
    }

    /// <summary>
    /// Returns true with probability factor/referenceFrames, clamped to 0..1. For example, factor
    /// 0.5 with reference 10 gives 5%.
    /// </summary>
    private static bool FpsCheck(int referenceFrames, float factor) =>
        MuGame.Random.NextDouble() < MathHelper.Clamp(factor / referenceFrames, 0f, 1f);
}
