/*
 * Draws a brief flash at the caster's weapon hands when a critical-damage skill starts. OnStart
 * fills up to two slots with world positions taken from the player's hand bones, or one slot at
 * the caster position for a non-player caster, and plays the sound. Positions are captured once
 * and do not follow the caster afterwards. OnTick advances the model frame and counts _life down
 * from 10, and the effect stays active while _life is above zero. OnDraw renders the model once
 * per active slot.
 */
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Client.Main.Controllers;
using Microsoft.Xna.Framework;
namespace Client.Main.Objects.Effects
{
internal sealed class DarkLordCriticalDamageEffect : SourceSkillEffectBase
{
    private const string ModelPath = "Skill/DarkLordSkill.bmd";
    private const string SoundPath = "Sound/sDarkCritical.wav";

    private SourceModelRenderer _renderer;
    private float _frame;
    private static readonly Vector3 FlashLight = new(1, 0.6f, 0.3f);
    /// <summary>
    /// Slot 0 is the left hand (Weapon1) and slot 1 the right hand (Weapon2); the same index is
    /// used in both arrays.
    /// </summary>
    private readonly Vector3[] _positions = new Vector3[2];
    private readonly bool[] _active = new bool[2];
    /// <summary>
    /// Measured in tick factor units, so at a factor of 1 per tick the flash lasts 10 ticks.
    /// </summary>
    private float _life = 10f;

    public DarkLordCriticalDamageEffect(WalkerObject caster) : base(caster, 5f, 0.56f, 1) { }

    protected override async Task LoadEffectContent()
    {
        _renderer = await LoadModel(ModelPath);
        if (_renderer != null)
        {
            // With speed zero the renderer does not advance on its own; OnDraw drives the pose
            // through SetAnimationTime(_frame).
            _renderer.AnimationSpeed = 0f;
            _renderer.UseNormalBlend();
        }
    }

    protected override void OnStart()
    {
        if (Caster is PlayerObject player)
        {
            WeaponObject leftHand = player.Weapon1, rightHand = player.Weapon2;
            // A hand holding one of these specific group/index items gets no flash, and because of
            // the short-circuit its bone is never looked up.
            bool hasLeftHandAttachment = leftHand?.Model != null && leftHand.MaterialItemGroup == 4 && leftHand.MaterialItemIndex == 15;
            bool hasRightHandAttachment = rightHand?.Model != null && (rightHand.MaterialItemGroup == 6 || rightHand.MaterialItemGroup == 4 && rightHand.MaterialItemIndex == 7);
            // A slot stays inactive when the bone matrix cannot be read, so that hand is skipped
            // while the other can still draw.
            _active[0] = !hasLeftHandAttachment && TryLinkBone(player, leftHand, defaultBone: 42, out _positions[0]);
            _active[1] = !hasRightHandAttachment && TryLinkBone(player, rightHand, defaultBone: 33, out _positions[1]);
        }
        else
        {
            _active[0] = true;
            _positions[0] = CasterPosition;
        }

        SoundController.Instance.PlayBuffer(SoundPath);
    }

    private static bool TryLinkBone(PlayerObject player, WeaponObject weapon, int defaultBone, out Vector3 position)
    {
        position = default;
        // A weapon's own ParentBoneLink wins when it is zero or more; a null weapon or a negative
        // link falls back to the default bone.
        int bone = weapon is not null && weapon.ParentBoneLink >= 0 ? weapon.ParentBoneLink : defaultBone;
        if (!player.TryGetBoneWorldMatrix(bone, out Matrix matrix))
            return false;
        position = matrix.Translation;
        return true;
    }

    protected override void OnTick(float factor)
    {
        // The frame advances at a tenth of the life decrease, so over the 10-unit life it goes
        // from 0 to about 1.
        _frame += 0.1f * factor;
        _life -= factor;
    }

    protected override bool HasActiveContent() => _life > 0f;

    protected override void OnDraw()
    {
        if (_renderer == null)
            return;

        _renderer.SetAnimationTime(_frame);
        _renderer.Update(LastGameTime);

        for (int index = 0; index < 2; index++)
        {
            if (!_active[index])
                continue;

            // Both slots are pitched 45°; slot 0 gets yaw 45° and slot 1 gets 45 − 90 = −45°, so
            // the two flashes mirror each other.
            Vector3 angle = new(MathHelper.ToRadians(45f), MathHelper.ToRadians(45f - 90f * index), 0f);
            _renderer.DrawInstance(_positions[index], angle, scale: 0.2f, FlashLight, 1f, 1f);
        }
    }

    protected override void DisposeEffect()
    {
        _renderer?.Dispose();
        _renderer = null;
    }
}
}
