using Microsoft.Xna.Framework;

namespace Client.Main.Objects;

/// <summary>
/// A model rendered for a dropped item.
/// </summary>
internal class DroppedItemModel : ModelObject
{
    /// <inheritdoc />
    protected override bool FreezeDynamicBuffersAfterFirstBuild => true;

    /// <inheritdoc />
    protected override bool AllowAnimationUpdates => false;

    /// <inheritdoc />
    protected override bool AllowLightingUpdates => false;

    /// <inheritdoc />
    protected override bool AllowDynamicLightingShader => false;

    /// <summary>
    /// Creates a new instance of <see cref="DroppedItemModel"/>.
    /// </summary>
    public DroppedItemModel()
    {
        // Dropped items are drawn without a shadow.
        this.RenderShadow = false;
        this.AddItemEffect(new Effects.ItemLinkEffect { StandaloneItem = true });
    }

    /// <inheritdoc />
    public override void Update(GameTime gameTime)
    {
        // Runs before the base update so that update already sees this frame's attribute; it takes
        // total game time, not elapsed time.
        this.ApplyItemObjectAttribute(gameTime.TotalGameTime.TotalMilliseconds);

        base.Update(gameTime);
    }

    /// <inheritdoc />
    protected override bool IsOverlayOnlyMesh(int mesh) => this.IsSpecialItemOverlayOnlyMesh(mesh);

    /// <inheritdoc />
    public override void Draw(GameTime gameTime)
    {
        base.Draw(gameTime);
        // Runs after the base draw so the special item passes are drawn over the finished model.
        this.DrawSpecialItemPasses(gameTime);
    }
}
