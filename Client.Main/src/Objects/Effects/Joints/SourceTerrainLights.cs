using Client.Main.Controls;
using Microsoft.Xna.Framework;

namespace Client.Main.Objects.Effects.Joints;

/// <summary>
/// Emitter "terrain lights": effects that drop stationary dynamic lights onto the ground
/// below them. Each slot holds one dynamic light that is registered with the terrain while
/// in use.
/// </summary>
internal sealed class SourceTerrainLights
{
    private readonly WorldObject _owner;
    private readonly DynamicLight[] _lights;
    /// <summary>
    /// The terrain each slot's light is registered with; null while the slot is free.
    /// </summary>
    private readonly TerrainControl[] _terrains;

    public SourceTerrainLights(WorldObject owner, int slots)
    {
        _owner = owner;
        _lights = new DynamicLight[slots];
        _terrains = new TerrainControl[slots];
    }

    /// <summary>
    /// Places the slot's dynamic light (creating it if needed): position, color and a radius of
    /// the given range times 100.
    /// </summary>
    public void Set(int slot, TerrainControl terrain, Vector3 position, Vector3 light, int range)
    {
        // The uint cast also rejects negative slots. A null terrain is ignored.
        if (terrain == null || (uint)slot >= (uint)_lights.Length) return;
        var dynamicLight = _lights[slot] ??= new DynamicLight { Owner = _owner };
        dynamicLight.Position = position;
        dynamicLight.Color = light;
        // For example, range 3 gives a radius of 300.
        dynamicLight.Radius = range * 100f;
        dynamicLight.Intensity = 1f;
        // The light is re-added only when it is unregistered or the terrain changed, so calling
        // Set every frame adds no duplicate entries.
        if (!ReferenceEquals(_terrains[slot], terrain))
        {
            // The light is taken off the old terrain before it moves to the new one.
            _terrains[slot]?.RemoveDynamicLight(dynamicLight);
            _terrains[slot] = terrain;
            terrain.AddDynamicLight(dynamicLight);
        }
    }

    /// <summary>Frees the slot: the light is removed from the terrain.</summary>
    public void Clear(int slot)
    {
        // The DynamicLight object is kept so the next Set can reuse it.
        if ((uint)slot >= (uint)_lights.Length || _terrains[slot] == null) return;
        _terrains[slot].RemoveDynamicLight(_lights[slot]);
        _terrains[slot] = null;
    }

    public void Dispose()
    {
        for (var i = 0; i < _lights.Length; i++) Clear(i);
    }
}
