/*
 * Drives one player's weapon trail. Update reads the owner's current action and animation frame
 * position, picks a trail shape, thickness and color from the action and the equipped weapon's
 * material group and index, adds segments to a SourceBlur, and then moves the live segments. Draw
 * renders them through a quad batch and does nothing until Initialize has readied that batch with
 * a graphics device. The last action and frame position are kept between Update calls, so each
 * frame's segments only cover the animation span since the previous frame.
 */
namespace Client.Main.Objects.Player;

using Client.Main.Models;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>Weapon blur for one player: picks trail kind/thickness per weapon group and
/// material, creates trail parts while swinging and moves them each frame.</summary>
internal sealed class PlayerWeaponBlur
{
    /// <summary>
    /// Samples taken per Update between the previous and current frame position; for example, start
    /// 4.0 and frame 5.0 give a step of 0.1 and samples at 4.0 through 4.9.
    /// </summary>
    private const int Interpolations = 10;
    private const int RightHandBone = 33, LeftHandBone = 42;
    private const int GroupSword = 0, GroupAxe = 1, GroupMace = 2, GroupSpear = 3;
    private readonly SourceBlur _blur = new();
    private readonly SourceQuadBatch _batch = new(30);
    private readonly PlayerObject _owner;
    /// <summary>
    /// Starts at -1 so the first Update counts as a new action and interpolation starts at the
    /// current frame.
    /// </summary>
    private int _lastAction = -1;
    private double _lastFramePos;

    public PlayerWeaponBlur(PlayerObject owner) => _owner = owner;

    /// <summary>Initializes the quad batch and starts blur-texture loading.</summary>
    public void Initialize(GraphicsDevice device)
    {
        // Repeated calls do nothing, so the batch is set up and the preload is started only once
        // per instance.
        if (_batch.IsReady)
            return;
        _batch.Initialize(device);
        SourceBlur.PreloadAsync();
    }

    /// <summary>Per-frame: creates new trail parts for the current swing and moves the live ones.</summary>
    public void Update()
    {
        var action = (int)_owner.CurrentAction;
        var frame = _owner.AnimationFramePosition;
        // Interpolation continues from the stored position only while the action is unchanged and
        // the frame moved forward. A new action, or a frame that wrapped (say 7.5 back to 0.2),
        // restarts at the current frame, so the span is zero and all samples land at one pose.
        var start = action == _lastAction && frame >= _lastFramePos ? _lastFramePos : frame;
        _lastAction = action;
        _lastFramePos = frame;
        // The stored action and frame are updated even while trails are disabled, and Move still
        // runs, so existing parts keep moving.
        if (Constants.ENABLE_WEAPON_TRAIL)
            CreateWeaponBlur((PlayerAction)action, frame, start);
        _blur.Move();
    }

    /// <summary>Draws the live trail.</summary>
    public void Draw()
    {
        if (!_blur.Live || !_batch.IsReady)
            return;
        _blur.Render(_batch, 0);
    }

    /// <summary>Drops all live blur parts.</summary>
    public void Clear() => _blur.Clear();

    /// <summary>Releases the quad batch's GPU resources.</summary>
    public void Dispose() => _batch.Dispose();

    /// <summary>
    /// Chooses the trail for the current weapon and action; per-part interpolation starts at
    /// <paramref name="startPos"/> and takes 10 evenly spaced samples toward <paramref name="framePos"/>.
    /// </summary>
    private void CreateWeaponBlur(PlayerAction action, double framePos, double startPos)
    {
        // Trails begin at frame 3, except the two-hand-sword combo action, which trails from its
        // first frame.
        if (!(framePos >= 3 || action == PlayerAction.PlayerAttackTwoHandSwordTwo))
            return;
        // Left-hand sword swings take the second weapon and, further down, the left-hand bone.
        var leftSide = action == PlayerAction.PlayerAttackSwordLeft1 || action == PlayerAction.PlayerAttackSwordLeft2;
        var weapon = leftSide ? _owner.Weapon2 : _owner.Weapon1;
        var hasModel = weapon?.Model != null;
        // Without a model, group and index stay -1, so every Is check and group branch fails.
        var group = hasModel ? weapon!.MaterialItemGroup : -1;
        var index = hasModel ? weapon!.MaterialItemIndex : -1;
        bool Is(int g, int i) => group == g && index == i;
        var itemLevel = hasModel ? weapon!.ItemLevel : 0;

        var kind = 0; // 0 none, 1 short, 2 long, 3 scythe
        var thickness = 0;
        // The first matching branch wins, so these skill and special actions take precedence over
        // the weapon-group branches below.
        if (action == PlayerAction.PlayerAttackOneFlash || action == PlayerAction.PlayerAttackRush)
        {
            kind = 1; thickness = 2;
        }
        else if (action is PlayerAction.PlayerAttackSkillSword2 or PlayerAction.PlayerAttackSkillSword3 or PlayerAction.PlayerAttackSkillSword4)
        {
            kind = 1; thickness = Is(0, 14) || Is(0, 21) || Is(0, 31) ? 1 : 2;
        }
        else if (action == PlayerAction.PlayerAttackStrike)
        {
            kind = 1; thickness = 2;
        }
        else if (action is PlayerAction.PlayerSkillLightningOrb or PlayerAction.PlayerSkillLightningOrbUni or PlayerAction.PlayerSkillLightningOrbDino or PlayerAction.PlayerSkillLightningOrbFenrir)
        {
            kind = 1; thickness = 1;
        }
        else if (action == PlayerAction.PlayerSkillBlowOfDestruction && framePos >= 2 && framePos <= 8)
        {
            kind = 1; thickness = 2;
        }
        else if (action == PlayerAction.PlayerAttackSkillSword5)
        {
            kind = 1; thickness = Is(2, 5) ? 1 : 2;
        }
        else if (group == GroupSword)
        {
            // This relies on the enum order from SwordRight1 to TowardBlow. Sword actions outside
            // it keep kind 0, and thickness stays 0 unless a case below sets it.
            if ((action >= PlayerAction.PlayerAttackSwordRight1 && action <= PlayerAction.PlayerAttackTowardBlow)
                || action == PlayerAction.PlayerAttackTwoHandSwordTwo)
            {
                kind = 1;
                if (Is(0, 17))
                    thickness = 6;
                else if (action == PlayerAction.PlayerAttackTwoHandSword3 || action == PlayerAction.PlayerAttackTwoHandSwordTwo)
                    thickness = Is(0, 25) ? 2 : 1;
            }
        }
        else if (Is(1, 3) || (group == GroupAxe && index >= 5) || group == GroupMace)
        {
            if (action >= PlayerAction.PlayerAttackSwordRight1 && action <= PlayerAction.PlayerAttackCyclone)
            {
                kind = 1; thickness = 2;
            }
        }
        else if (group == GroupSpear && action >= PlayerAction.PlayerAttackSpear1 && action <= PlayerAction.PlayerAttackSpear4)
        {
            // Spear attacks default to the scythe shape, which makes a 20-unit-wide edge pair, and
            // keep thickness 0 except in the listed cases.
            kind = 3;
            if (Is(3, 10))
            {
                kind = 1; thickness = 0;
            }
            else if (action == PlayerAction.PlayerAttackScythe3)
            {
                thickness = 1;
            }
        }

        if (kind <= 0)
            return;

        // Bone-local offsets of the trail's two edges. Paired with down at -120, kind 1 spans 100
        // units and kind 3 spans 20.
        var up = kind switch
        {
            1 => new Vector3(0f, -20f, 0f),
            2 => new Vector3(0f, -80f, 0f),
            3 => new Vector3(0f, -100f, 0f),
            _ => Vector3.Zero,
        };
        var down = new Vector3(0f, -120f, 0f);

        Vector3 color;
        // These three materials are always red. Otherwise thickness 0 picks a color by item level:
        // level 6, for example, fails the >= 7 check and passes >= 5, giving blue.
        if (Is(0, 13) || Is(2, 6) || Is(3, 9))
            color = new Vector3(1f, 0.2f, 0.2f);
        else if (thickness == 0)
        {
            if (itemLevel >= 7)
                color = new Vector3(1f, 0.6f, 0.2f);
            else if (itemLevel >= 5)
                color = new Vector3(0.2f, 0.4f, 1f);
            else if (itemLevel >= 3)
                color = new Vector3(1f, 0.2f, 0.2f);
            else
                color = new Vector3(0.8f, 0.8f, 0.8f);
        }
        else
            color = Vector3.One;

        var bone = leftSide ? LeftHandBone : RightHandBone;
        var worldPosition = _owner.WorldPosition;

        // For these materials, one segment is taken from the bone's current world matrix, with no
        // interpolation over the frame span.
        if (Is(0, 3) || Is(0, 6) || Is(0, 9) || Is(0, 11) || Is(3, 4))
        {
            if (_owner.TryGetBoneWorldMatrix(bone, out var boneMatrix))
            {
                _blur.Create(
                    Vector3.Transform(up, boneMatrix),
                    Vector3.Transform(down, boneMatrix),
                    color,
                    thickness,
                    false);
            }

            return;
        }

        // Sword indices 32 to 35 use a fixed white, 60-unit-wide horizontal edge at thickness 5.
        // They add nothing once the start position is past 5.5.
        if (group == GroupSword && index >= 32 && index <= 35)
        {
            if (startPos > 5.5)
                return;
            var step = (framePos - startPos) / Interpolations;
            for (var i = 0; i < Interpolations; i++)
            {
                // If a sample's bone cannot be computed, the rest are skipped, but segments
                // already created stay live.
                if (!_owner.TryComputeBoneAt((int)action, startPos + (step * i), bone, out var boneMatrix))
                    return;
                // Combines the bone matrix for the sampled frame with the owner's world transform,
                // which puts the edge points in world space.
                var world = boneMatrix * worldPosition;
                _blur.Create(
                    Vector3.Transform(new Vector3(-30f, 0f, 0f), world),
                    Vector3.Transform(new Vector3(30f, 0f, 0f), world),
                    Vector3.One,
                    5,
                    true);
            }

            return;
        }

        // Goes on even when the swinging hand has no model, as long as the other hand holds one.
        // It returns only when neither weapon has a model.
        if (!hasModel && _owner.Weapon2?.Model == null && _owner.Weapon1?.Model == null)
            return;
        var actionId = (int)action;
        var span = (framePos - startPos) / Interpolations;
        for (var i = 0; i < Interpolations; i++)
        {
            if (!_owner.TryComputeBoneAt(actionId, startPos + (span * i), bone, out var boneMatrix))
                return;
            var world = boneMatrix * worldPosition;
            _blur.Create(
                Vector3.Transform(up, world),
                Vector3.Transform(down, world),
                color,
                thickness,
                true);
        }
    }
}
