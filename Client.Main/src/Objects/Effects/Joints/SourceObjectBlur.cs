/*
 * Records a trail of paired points in a 600-slot ring buffer and keeps it for 30 ticks. Each Move
 * shortens the trail, and Append turns the stored pairs into quads. SourceOwnerBones turns a
 * bone-relative offset into a world position scaled about the owner's root. SourceParticleWind
 * keeps one shared random 2D wind that any caller can read.
 */
using Client.Data.BMD;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.Joints;

/// <summary>Retail TObject::Blur model-object trail: two sampled primitive
/// points, 600 history capacity, 599 rendered points, 30-frame life. Used for
/// Give/Restore Power on NPCs.</summary>
internal sealed class SourceObjectBlur
{
    private const int Capacity = 600;
    private const int MaxCount = 599;
    private const int InitialLife = 30;

    private readonly Vector3[] _first = new Vector3[Capacity];
    private readonly Vector3[] _second = new Vector3[Capacity];
    private int _head;
    private int _count;
    private int _life;

    public bool IsLive => _life > 0;

    public void Add(Vector3 first, Vector3 second)
    {
        // Adding to an expired trail restarts it with an empty buffer and a full life.
        if (_life <= 0)
        {
            _head = 0;
            _count = 0;
            _life = InitialLife;
        }

        // The head steps backward, so index head+i walks from the newest point (i = 0) to the
        // oldest.
        _head = (_head + Capacity - 1) % Capacity;
        _first[_head] = first;
        _second[_head] = second;
        // The count stops at 599, one below the 600 slots, so a new point never overwrites a slot
        // still being drawn.
        if (_count < MaxCount) _count++;
    }

    public void Move()
    {
        if (_life <= 0)
            return;

        _life--;
        if (_life <= 0)
        {
            _count = 0;
            return;
        }

        // Drops one point from the count, then copies the newest point to a new head. Five points
        // p0 to p4 become p0, p0, p1, p2: the two oldest are lost and the trail starts with a
        // zero-length segment.
        if (_count > 0)
            _count--;
        if (_count > 0)
        {
            int newest = _head;
            _head = (_head + Capacity - 1) % Capacity;
            _first[_head] = _first[newest];
            _second[_head] = _second[newest];
        }
    }

    public void Append(SourceQuadBatch batch) => Append(batch, Vector3.One);

    public void Append(SourceQuadBatch batch, Vector3 light)
    {
        for (int i = 0; i < _count - 1; i++)
        {
            int a = (_head + i) % Capacity;
            int b = (_head + i + 1) % Capacity;
            // V runs from 0 at the newest end toward 1 at the oldest. With 4 points the quads fade
            // 1 to 0.75, 0.75 to 0.5 and 0.5 to 0.25. Fewer than two points append nothing.
            float v0 = i / (float)_count;
            float v1 = (i + 1) / (float)_count;
            float f1 = (_count - i) / (float)_count;
            float f2 = (_count - (i + 1)) / (float)_count;
            batch.AddQuad(
                _first[a], new Vector2(v0, 1f),
                _second[a], new Vector2(v0, 0f),
                _second[b], new Vector2(v1, 0f),
                _first[b], new Vector2(v1, 1f),
                SourceQuadBatch.ToColor(light * f1),
                SourceQuadBatch.ToColor(light * f2));
        }
    }
}

/// <summary>BMD-relative bone state for effects still attached to their owner.</summary>
internal static class SourceOwnerBones
{
    public static int Count(WalkerObject owner) => owner.GetBoneTransforms()?.Length ?? 0;

    public static bool IsDummy(WalkerObject owner, int bone)
    {
        var bones = owner.Model?.Bones;
        // Dummy is matched by reference, not by value. Any bone index outside the array also
        // counts as a dummy.
        return bones == null || bone < 0 || bone >= bones.Length || (object)bones[bone] == BMDTextureBone.Dummy;
    }

    public static bool TryGet(WalkerObject owner, int bone, Vector3 relative, out Vector3 position)
    {
        var transforms = owner.GetBoneTransforms();
        var world = owner.WorldPosition;
        Vector3 root = world.Translation;
        if (transforms == null || bone < 0 || bone >= transforms.Length)
        {
            position = root;
            return false;
        }

        Vector3 local = Vector3.Transform(relative, transforms[bone]);
        Vector3 absolute = Vector3.Transform(local, world);
        // Scales the distance from the root by TotalScale. Root (0,0,0), absolute (10,0,0) and
        // TotalScale 2 give (20,0,0).
        position = root + (absolute - root) * owner.TotalScale;
        return true;
    }
}

/// <summary>Shared priming-body/particle wind: six channels, one 25 FPS sample.</summary>
internal static class SourceParticleWind
{
    private static Vector2 _velocity;
    public static Vector2 Current { get; private set; }

    public static void Update(float factor)
    {
        // Each call adds a random step of up to ±0.6 and clamps to ±0.6. It then multiplies by
        // factor, so with factor below 1 the stored velocity shrinks every call.
        _velocity.X = MathHelper.Clamp(_velocity.X + ((MuGame.Random.Next(2001) - 1000) * 0.0006f), -0.6f, 0.6f) * factor;
        _velocity.Y = MathHelper.Clamp(_velocity.Y + ((MuGame.Random.Next(2001) - 1000) * 0.0006f), -0.6f, 0.6f) * factor;
        Vector2 value = Current;
        // The current value is clamped to ±1.7 and then also multiplied by factor.
        value.X = MathHelper.Clamp(value.X + _velocity.X, -1.7f, 1.7f) * factor;
        value.Y = MathHelper.Clamp(value.Y + _velocity.Y, -1.7f, 1.7f) * factor;
        Current = value;
    }
}
