namespace Client.Main.Objects.Effects;

/// <summary>The shape of a bow skill's volley (see ArrowProjectileSpawner.GetVolleyKind).</summary>
public enum ArrowVolleyKind
{
    Normal,
    TripleShot,
    DeepImpact,
    IceArrow,
    Penetration,
    MultiShot,
}
