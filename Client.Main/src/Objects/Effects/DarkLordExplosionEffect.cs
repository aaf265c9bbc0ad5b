/*
 * Drops three bombs around a target point for a Dark Lord explosion. OnStart spawns them into a
 * three-slot pool, and each tick moves them against the current terrain, if any. The effect stays
 * active until the pool reports no live bomb. Drawing passes the spark and explosion textures to
 * the pool.
 */
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Client.Main.Objects.Effects
{
internal sealed class DarkLordExplosionEffect : SourceSkillEffectBase
{
    private readonly Vector3 _target;
    private readonly SourceBombPool _bombs = new(3);
    private Texture2D _sparkTexture;
    private Texture2D _explosionTexture;

    public DarkLordExplosionEffect(WalkerObject caster, Vector3 target) : base(caster, 0f, 0f, 63)
    {
        _target = target;
    }

    protected override async Task LoadEffectContent()
    {
        _sparkTexture = await LoadTexture("Effect/Spark02.jpg");
        _explosionTexture = await LoadTexture("Effect/Explotion01.jpg");
    }

    protected override void OnStart()
    {
        for (int i = 0; i < 3; i++)
        {
            // Next(160) yields 0–159, and the offsets are never negative, so the bombs land in a
            // square stretching only toward +X and +Y from the target, all at the target's height.
            var offsetX = (float)MuGame.Random.Next(160);
            var offsetY = (float)MuGame.Random.Next(160);
            _bombs.Spawn(new Vector3(_target.X + offsetX, _target.Y + offsetY, _target.Z));
        }
    }

    protected override void OnTick(float factor) => _bombs.Move(factor, World?.Terrain);

    protected override bool HasActiveContent() => _bombs.HasLive;

    protected override void OnDraw() => _bombs.Draw(Batch, _sparkTexture, _explosionTexture);
}
}
