/*
 * Draws a flickering additive sparkle on a player's arm bones every frame until Stop is called.
 * The texture loads through the base class, OnStart and OnTick do nothing, and HasActiveContent
 * turns false after Stop.
 */
using System.Threading.Tasks;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects;

/// <summary>
/// Continuous arm-bone sparkle paired with the "Increases character's Attack/Defense"
/// buff-state icon.
/// </summary>
internal sealed class AttackBuffSparkEffect : SourceSkillEffectBase
{
    private const string ShinyTexturePath = "Effect/Shiny02.jpg";
    private Texture2D? _texture;
    private bool _stopped;

    /// <summary>
    /// Each entry also lights the bones 6 and 7 below it, so sprites go on bones 33, 27, 26, 42, 36
    /// and 35.
    /// </summary>
    private static readonly int[] LinkBones = { 33, 42 };

    public AttackBuffSparkEffect(WalkerObject owner)
        : base(owner, 0f, 0f, 16)
    {
    }

    /// <summary>Stops the effect and removes it.</summary>
    public void Stop()
    {
        _stopped = true;
        RemoveSelf();
    }

    protected override async Task LoadEffectContent()
    {
        _texture = await LoadTexture(ShinyTexturePath);
    }

    protected override void OnStart()
    {
    }

    protected override void OnTick(float factor)
    {
    }

    protected override bool HasActiveContent() => !_stopped;

    protected override void OnDraw()
    {
        // Non-player casters and hidden players draw nothing.
        if (Caster is not PlayerObject player || player.Hidden)
        {
            return;
        }

        // When Begin fails, End is skipped too.
        if (!Batch.Begin(_texture!, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            return;
        }

        for (var i = 0; i < LinkBones.Length; i++)
        {
            // A roll of 10 gives intensity 0.80 and light (0.80, 0.24, 0.16), so red always
            // dominates.
            var intensity = (MuGame.Random.Next(30) + 70) * 0.01f;
            var light = new Vector3(intensity, intensity * 0.3f, intensity * 0.2f);
            AddBone(player, LinkBones[i], light);
            AddBone(player, LinkBones[i] - 6, light);
            AddBone(player, LinkBones[i] - 7, light);
        }

        Batch.End();
    }

    /// <summary>
    /// Bones with no world matrix are skipped.
    /// </summary>
    private void AddBone(PlayerObject player, int bone, Vector3 light)
    {
        if (player.TryGetBoneWorldMatrix(bone, out var matrix))
        {
            Batch.AddSprite(matrix.Translation, scale: 1.5f, light: light);
        }
    }
}
