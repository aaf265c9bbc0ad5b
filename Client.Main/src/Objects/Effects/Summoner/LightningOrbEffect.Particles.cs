namespace Client.Main.Objects.Effects.Summoner;

using Microsoft.Xna.Framework;

/// <summary>The particle pool of <see cref="LightningOrbEffect"/>.</summary>
internal sealed partial class LightningOrbEffect
{
    /// <summary>
    /// Claims the first free particle slot, clears it and marks it live with the given kind,
    /// position and light. When all slots are live, ok is false and the returned ref points at
    /// slot 0, which the caller must not write.
    /// </summary>
    private ref Particle Allocate(Kind kind, Vector3 position, Vector3 light, out bool ok)
    {
        for (var i = 0; i < this._particles.Length; i++)
        {
            ref var p = ref this._particles[i];
            if (p.Live)
            {
                continue;
            }

            p = default;
            p.Live = true;
            p.Kind = kind;
            p.Position = position;
            p.Light = light;
            this._particleCount++;
            ok = true;
            return ref p;
        }

        ok = false;
        return ref this._particles[0];
    }
}
