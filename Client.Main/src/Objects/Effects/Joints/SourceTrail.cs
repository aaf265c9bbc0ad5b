using System;
using Client.Main.Graphics;
using Microsoft.Xna.Framework;

namespace Client.Main.Objects.Effects.Joints;

/// <summary>
/// Ring buffer of quad corner groups. Each pushed point stores four corners: two along the
/// right axis and two along the up axis. Trail ribbons connect matching corners between
/// consecutive points.
/// </summary>
internal sealed class SourceTrail
{
    private readonly Vector3[] _points;
    /// <summary>
    /// -1 marks an empty ring, so the first Push writes slot 0.
    /// </summary>
    private int _head = -1;

    public SourceTrail(int maxTails)
    {
        // At least two points, so a full trail always has a segment.
        MaxTails = maxTails < 2 ? 2 : maxTails;
        _points = new Vector3[MaxTails * 4];
    }

    public int MaxTails { get; private set; }
    public int Count { get; private set; }
    public int SegmentCount => Count <= 1 ? 0 : Count - 1;

    public void Clear()
    {
        Count = 0;
        _head = -1;
    }

    public void Reset(int maxTails)
    {
        // Reset can only shrink the ring within its allocation, because MaxTails is capped at
        // _points.Length / 4.
        MaxTails = Math.Clamp(maxTails, 2, _points.Length / 4);
        Clear();
    }

    public void Push(Vector3 position, Vector3 angleDeg, float scale = 1f)
    {
        SourceJointMath.AngleBasis(angleDeg, out var right, out _, out var up);
        Push(position, right, up, scale);
    }

    /// <summary>Push using the second basis axis in place of the up axis.</summary>
    public void PushAxisY(Vector3 position, Vector3 angleDeg, float scale)
    {
        SourceJointMath.AngleBasis(angleDeg, out var right, out var up, out _);
        Push(position, right, up, scale);
    }

    public void Push(Vector3 position, Vector3 right, Vector3 up, float scale = 1f)
    {
        // Once Count reaches MaxTails, each push overwrites the oldest point.
        _head = (_head + 1) % MaxTails;
        if (Count < MaxTails) Count++;

        var half = scale * 0.5f;
        var index = _head * 4;
        // Corners 0 and 1 lie along right and 2 and 3 along up, each pair scale apart and centred
        // on position.
        _points[index] = position - right * half;
        _points[index + 1] = position + right * half;
        _points[index + 2] = position - up * half;
        _points[index + 3] = position + up * half;
    }

    public void Translate(Vector3 delta)
    {
        if (delta == Vector3.Zero) return;
        // Every slot moves, used or not.
        for (var i = 0; i < _points.Length; i++)
        {
            _points[i] += delta;
        }
    }

    /// <summary>
    /// Tail 0 is the newest point. Valid for tail in [0, Count); for example, head 1, MaxTails 4
    /// and tail 3 read slot -2 + 4 = 2.
    /// </summary>
    public Vector3 Get(int tail, int corner)
    {
        var stored = _head - tail;
        if (stored < 0) stored += MaxTails;
        return _points[stored * 4 + corner];
    }

    public Vector3 GetCenter(int tail)
    {
        var a = Get(tail, 0);
        var b = Get(tail, 1);
        // The centre is taken from the right-axis pair only.
        return (a + b) * 0.5f;
    }
}
