/*
 * Holds the ornate palette's shared geometry and colours: fractional constants, two integer sizes,
 * opaque colours, and PlateLayout records that set each plate variant's band, cap, stretch and
 * centre ranges. Every value is a constant or static readonly, so callers can read them without
 * any setup. Each PlateLayout works out its right cap and whether it has a centre segment from its
 * own fields.
 */
using Microsoft.Xna.Framework;

namespace Client.Main.Controls.UI.Ornate;

/// <summary>
/// Describes how the plate's separate texture slices map onto the actual widget geometry.
/// </summary>
public readonly record struct PlateLayout(float BandTop, float BandBottom, float Cap, float StretchFrom, float StretchTo, float CenterFrom, float CenterTo, float CapRight = -1f)
{
    /// <summary>
    /// A negative CapRight, including the default of -1, falls back to Cap. Card sets 0.06, so its
    /// RightCap is 0.06, while Button leaves the default and gets 0.125.
    /// </summary>
    public float RightCap => this.CapRight < 0 ? this.Cap : this.CapRight;

    /// <summary>
    /// A centre segment exists only when its range is non-empty. Card and CardSelected pass 0 and
    /// 0, so HasCenter is false for them, while Button's 0.465 to 0.535 gives true.
    /// </summary>
    public bool HasCenter => this.CenterTo > this.CenterFrom;
}

/// <summary>
/// Native geometry of the ornate palette.
/// </summary>
public static class OrnateStyle
{
    public const float CornerBarX = 0.15625f;

    public const float CornerBarY = 0.20253165f;

    public const float DividerCenterFrom = 0.36f;

    public const float DividerCenterTo = 0.64f;

    public const float EquipFrameMargin = 0.2f;
    /// <summary>
    /// The three-component Color constructor makes each of these colours fully opaque.
    /// </summary>
    public static readonly Color Gold = new(255, 214, 128);
    public static readonly Color GoldDim = new(196, 160, 92);
    public static readonly Color Bronze = new(132, 100, 54);
    public static readonly Color BronzeDark = new(110, 84, 46);
    public static readonly Color TextLight = new(236, 230, 214);
    public static readonly Color TextMuted = new(158, 150, 136);
    public static readonly Color TextDisabled = new(98, 92, 84);
    public static readonly Color Danger = new(240, 128, 112);
    public static readonly Color DangerHover = new(255, 170, 150);

    public const float ProgressChannelInset = 0.0605f;

    /// <summary>
    /// TitleBandTop and TitleBandBottom repeat the Title layout's BandTop and BandBottom, so
    /// changing one without the other makes them disagree.
    /// </summary>
    public const float TitleBandTop = 0.32f;

    public const float TitleBandBottom = 0.716f;

    /// <summary>
    /// Share of the panel the title text gets, measured from the left inside edge.
    /// </summary>
    public const float TitleTextWidth = 0.56f;

    /// <summary>
    /// This and BackgroundTile are whole numbers, unlike the fractions around them.
    /// </summary>
    public const int CornerSize = 76;

    public const int BackgroundTile = 192;
    /// <summary>
    /// Each layout with a centre keeps its ranges ascending: Cap, then StretchFrom to StretchTo,
    /// then CenterFrom to CenterTo. For example, Button runs 0.125, then 0.15 to 0.44, then 0.465
    /// to 0.535.
    /// </summary>
    public static readonly PlateLayout Button = new(
        BandTop: 0.089f,
        BandBottom: 0.911f,
        Cap: 0.125f,
        StretchFrom: 0.15f,
        StretchTo: 0.44f,
        CenterFrom: 0.465f,
        CenterTo: 0.535f);
    public static readonly PlateLayout ButtonHover = new(
        BandTop: 0.245f,
        BandBottom: 0.755f,
        Cap: 0.125f,
        StretchFrom: 0.14f,
        StretchTo: 0.3f,
        CenterFrom: 0.335f,
        CenterTo: 0.665f);
    public static readonly PlateLayout ButtonPrimary = new(
        BandTop: 0.231f,
        BandBottom: 0.776f,
        Cap: 0.16f,
        StretchFrom: 0.2f,
        StretchTo: 0.38f,
        CenterFrom: 0.4f,
        CenterTo: 0.6f);

    /// <summary>
    /// The socket opening within the whole card plate, as fractions.
    /// </summary>
    public static readonly Vector3 CardSocket = new(0.134f, 0.497f, 0.16f);

    public static readonly Vector3 CardSelectedSocket = new(0.122f, 0.518f, 0.152f);
    public static readonly PlateLayout ButtonPrimaryHover = new(
        BandTop: 0.236f,
        BandBottom: 0.758f,
        Cap: 0.17f,
        StretchFrom: 0.2f,
        StretchTo: 0.33f,
        CenterFrom: 0.34f,
        CenterTo: 0.66f);

    /// <summary>
    /// Card plate: stretches along its length without a centre segment and uses its own right cap.
    /// </summary>
    public static readonly PlateLayout Card = new(
        BandTop: 0.226f,
        BandBottom: 0.774f,
        Cap: 0.25f,
        StretchFrom: 0.3f,
        StretchTo: 0.85f,
        CenterFrom: 0f,
        CenterTo: 0f,
        CapRight: 0.06f);
    /// <summary>
    /// CardSelected matches Card except for its band, 0.221 to 0.84. It therefore also has no
    /// centre segment and keeps the 0.06 right cap.
    /// </summary>
    public static readonly PlateLayout CardSelected = new(
        BandTop: 0.221f,
        BandBottom: 0.84f,
        Cap: 0.25f,
        StretchFrom: 0.3f,
        StretchTo: 0.85f,
        CenterFrom: 0f,
        CenterTo: 0f,
        CapRight: 0.06f);
    public static readonly PlateLayout ProgressFrame = new(
        BandTop: 0.423f,
        BandBottom: 0.756f,
        Cap: 0.125f,
        StretchFrom: 0.15f,
        StretchTo: 0.37f,
        CenterFrom: 0.4f,
        CenterTo: 0.6f);
    public static readonly PlateLayout Title = new(
        BandTop: 0.32f,
        BandBottom: 0.716f,
        Cap: 0.21f,
        StretchFrom: 0.23f,
        StretchTo: 0.35f,
        CenterFrom: 0.37f,
        CenterTo: 0.63f);
}
