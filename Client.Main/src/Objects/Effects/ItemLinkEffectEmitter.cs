/*
 * Draws glow sprites, beams and particles for items and character sets through the ItemLinkEffect
 * it is given, which supplies the clock, random numbers, bone positions and every drawing call.
 * Emit takes an item group and index and hands them to one group emitter, whose switch on index
 * draws one look; an index with no case draws nothing. Most sizes and colours follow sine waves of
 * WorldTime, so calling the same method again later draws the next step of the animation, while
 * Rand and Chance add jitter. EmitAncientSet and EmitElfOrbit keep their timing in ref values that
 * the caller owns and must pass back on each call. EmitNextGrade checks each weapon and armor slot
 * before drawing anything for it.
 */
namespace Client.Main.Objects.Effects;

using System;
using Microsoft.Xna.Framework;
using Client.Main.Objects.Player;
using Client.Main.Objects.Wings;

/// <summary>
/// Glow and particle effects attached to items, picked by item group and index.
/// </summary>
public static class ItemLinkEffectEmitter
{
    // Item groups.
    private const int Sword = 0, Mace = 2, Spear = 3, Bow = 4, Staff = 5, Shield = 6;

    /// <summary>
    /// Builds an RGB colour. Nothing here clamps the channels, so values above 1, such as lum * 3f
    /// in the bow effects, reach Sprite as given.
    /// </summary>
    private static Vector3 V(float r, float g, float b) => new(r, g, b);
    /// <summary>
    /// Takes the phase as a double, so a large product such as t * 0.7 keeps double precision until
    /// the result is converted to float.
    /// </summary>
    private static float Sin(double x) => (float)Math.Sin(x);
    /// <summary>
    /// Folds the negative half of the wave up, which gives a range of 0..1 and two bumps per 2π of
    /// phase instead of one.
    /// </summary>
    private static float AbsSin(double x) => MathF.Abs((float)Math.Sin(x));

    /// <summary>
    /// The lum drawn here is shared by the group emitters that take it. The spear emitter gets no
    /// time, and the wing and potion emitters get no lum. Any group without a case, such as 1,
    /// draws nothing.
    /// </summary>
    public static void Emit(ItemLinkEffect e, int group, int index, bool standalone = false)
    {
        // Standalone calls draw only wings (12) and potions (14). Every other group returns here,
        // before any random number is drawn.
        if (standalone && group != 12 && group != 14)
            return;
        // Time is read once, so all sprites drawn in this call share one phase.
        double t = e.WorldTime;
        // Worked example: if Rand(30) returns 10, lum is (10 + 70) * 0.005 = 0.4. Bow index 4 then
        // gets the colour (0.4, 0.24, 0.08).
        float lum = (e.Rand(30) + 70) * 0.005f;
        switch (group)
        {
            case Bow: EmitBow(e, index, t, lum); break;
            case Staff: EmitStaff(e, index, t, lum); break;
            case Mace: EmitMace(e, index, t, lum); break;
            case Sword: EmitSword(e, index, t, lum); break;
            case Spear: EmitSpear(e, index, lum); break;
            case Shield: EmitShield(e, index, t, lum); break;
            case 12: EmitWing(e, index, t); break;
            case 14: EmitPotion(e, index, t); break;
        }
    }

    /// <summary>
    /// Potion effects. These use only time and bones and never read lum.
    /// </summary>
    private static void EmitPotion(ItemLinkEffect e, int index, double t)
    {
        switch (index)
        {
            // Indexes 18 and 19 share this code and differ only in their bones: 18 uses bones 1
            // and 2, and 19 uses bones 9 and 10.
            case 18:
            case 19:
                {
                    // v spans 0.3..1.0. At v = 1 the colour is (2.0, 0.32, 0.32), so the red
                    // channel goes past 1. The sprite size v * 0.8 pulses in step with the colour.
                    float v = Sin(t * 0.002) * 0.35f + 0.65f;
                    Vector3 color = V(v * 2f, v * 0.32f, v * 0.32f);
                    int bone1 = index == 18 ? 1 : 9;
                    e.Sprite(ItemLinkEffect.Fx.Spark1, e.Bone(bone1, 0, 0, 0), v * 0.8f, color);
                    e.Sprite(ItemLinkEffect.Fx.Spark1, e.Bone(bone1 + 1, 0, 0, 0), v * 0.8f, color);
                }
                break;
            case 21:
                {
                    float v = Sin(t * 0.002) * 0.25f + 0.75f;
                    // Draws one spark at the object's origin after ToWorld converts it. v spans
                    // 0.5..1.0, so green is always half of red and blue stays 0.
                    e.Sprite(ItemLinkEffect.Fx.Spark1, e.ToWorld(Vector3.Zero), 2.5f, V(v, v * 0.5f, 0));
                }
                break;
        }
    }

    /// <summary>
    /// Wing effects, picked by index. Index 6 draws beams, and the others build mostly from sprite
    /// loops over fixed bone lists.
    /// </summary>
    private static void EmitWing(ItemLinkEffect e, int index, double t)
    {
        switch (index)
        {
            case 6:
                {
                    // The inner term spans 0..0.6, which makes scale span 20..26. DarknessArc uses
                    // it for beam width and flare size.
                    float scale = (Sin(t * 0.004) * 0.3f + 0.3f) * 10f + 20f;
                    Vector3 light = V(0.6f, 0.3f, 0.8f);
                    // Five passes, each drawing two arcs. The first pairs bones 22..18 with 30..26
                    // and the second pairs 7..3 with 11..15, so i = 0 joins 22 with 30 and 7 with
                    // 11.
                    for (int i = 0; i < 5; i++)
                    {
                        DarknessArc(e, e.Bone(22 - i, 0, 0, 0), e.Bone(30 - i, 0, 0, 0), scale, light);
                        DarknessArc(e, e.Bone(7 - i, 0, 0, 0), e.Bone(11 + i, 0, 0, 0), scale, light);
                    }
                }
                break;

            case 36:
                {
                    // lum spans 0..0.4, so the grey used for the dark clouds moves between 0.5 and
                    // 0.9 on every channel.
                    float lum = AbsSin(t * 0.0004) * 0.4f;
                    Vector3 dark = V(0.5f + lum, 0.5f + lum, 0.5f + lum);
                    // All 25 cloud sprites get the same rotation t * 0.01, so they turn together.
                    foreach (int bone in new[] { 9, 20, 19, 10, 18, 28, 27, 36, 35, 38, 37, 53, 48, 62, 70, 72, 71, 78, 79, 80, 87, 90, 91, 106, 102 })
                        e.DarkSprite(ItemLinkEffect.Fx.Clud64, e.Bone(bone, 0, 0, 0), 0.5f, dark, (float)(t * 0.01));

                    // Lightning needs the owner to be a WingObject and a passed Chance(2). Each of
                    // the six bones then gets its own Chance(20) check, so the number of bolts
                    // changes from call to call.
                    if (e.Owner is WingObject wing && e.Chance(2))
                    {
                        foreach (int bone in new[] { 11, 21, 29, 63, 81, 89 })
                        {
                            if (!e.Chance(20))
                                continue;
                            // The position comes from BoneLocal plus a random offset; Rand values
                            // of 5, 30 and 20 give (-15, 10, 0). SpawnLightning gets this position
                            // unchanged, while the light sprite gets it through ToWorld.
                            Vector3 pos = e.BoneLocal(bone, 0, 0, 0) + new Vector3(e.Rand(40) - 20, e.Rand(40) - 20, e.Rand(40) - 20);
                            wing.SpawnLightning(pos, 0.3f + e.Rand(100) * 0.002f);
                            e.Sprite(ItemLinkEffect.Fx.Light, e.ToWorld(pos), 2, V(0.3f, 0.3f, 0.6f));
                        }
                    }

                    // light spans 0..0.2 and is added to both size bases below.
                    float light = AbsSin(t * 0.003) * 0.2f;
                    foreach (int bone in new[] { 64, 61, 69, 77, 86, 98, 97, 99, 104, 103, 105, 12, 8, 17, 26, 34, 52, 44, 51, 50, 49, 45 })
                    {
                        // Four of the 22 bones (12, 52, 64 and 98) are drawn larger, at light +
                        // 1.4, in pure red. The rest use light + 0.3 in an orange tone.
                        bool hot = bone == 12 || bone == 52 || bone == 64 || bone == 98;
                        e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(bone, 0, 0, 0), hot ? light + 1.4f : light + 0.3f, hot ? V(0.9f, 0, 0) : V(0.8f, 0.5f, 0.2f));
                    }
                }
                break;

            case 37:
                {
                    // flare and color use the same phase, so size and whiteness rise and fall
                    // together: flare spans 0..0.2 and color spans 0..0.3.
                    float flare = AbsSin(t * 0.003) * 0.2f;
                    float color = AbsSin(t * 0.003) * 0.3f;
                    Vector3 white = V(0.5f + color, 0.5f + color, 0.6f + color);
                    foreach (int b in new[] { 24, 31, 15, 8, 53, 35 })
                        e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(b, 0, 0, 0), flare + 1.3f, white);

                    // white is reassigned to a blue. Both loops below use that blue, including the
                    // four smaller sprites at flare + 0.5.
                    white = V(0.1f, 0.1f, 0.9f);
                    foreach (int b in new[] { 22, 23, 25, 29, 30, 28, 32, 13, 16, 14, 12, 9, 7, 6, 57, 58, 40, 39 })
                        e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(b, 0, 0, 0), flare + 1.5f, white);

                    foreach (int b in new[] { 56, 38, 51, 45 })
                        e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(b, 0, 0, 0), flare + 0.5f, white);
                }
                break;

            case 38:
                {
                    // flare and yellow share one phase. The Flare colour runs from (0.5, 0, 0) up
                    // to (0.9, 0.4, 0.4).
                    float flare = AbsSin(t * 0.002) * 0.2f;
                    float yellow = AbsSin(t * 0.002) * 0.4f;
                    foreach (int b in new[] { 5, 6, 7, 8, 18, 19, 23, 24, 25, 27, 37, 38 })
                        e.Sprite(ItemLinkEffect.Fx.Flare, e.Bone(b, 0, 0, 0), flare + 0.6f, V(0.5f + yellow, yellow, yellow));

                    // When the loop ends, pos holds the last bone in the list, 33. The shimmer
                    // sprite drawn after the loop therefore sits on bone 33.
                    Vector3 pos = Vector3.Zero;
                    foreach (int b in new[] { 4, 9, 13, 14, 26, 32, 31, 33 })
                    {
                        pos = e.Bone(b, 0, 0, 0);
                        e.Sprite(ItemLinkEffect.Fx.Light, pos, 1.3f, V(yellow, 0.5f + yellow, yellow));
                    }

                    // shimmer spans 0..0.1 and brightens all three channels of the shiny colour
                    // equally.
                    float shimmer = (Sin(t * 0.004) + 1f) * 0.05f;
                    Vector3 shiny = V(0.8f + shimmer, 0.8f + shimmer, 0.3f + shimmer);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 0.4f, shiny, 0.5f);
                    // Shiny particles appear on bones 13 and 31 only when Chance(2) passes. The
                    // sprites above draw on every call.
                    if (e.Chance(2))
                    {
                        e.ShinyParticle(e.Bone(13, 0, 0, 0), shiny, 0.5f);
                        e.ShinyParticle(e.Bone(31, 0, 0, 0), shiny, 0.5f);
                    }
                }
                break;

            case 39:
                {
                    // flare and g share one phase. The six lights run from (0.7, 0.5, 0.8) to
                    // (1.0, 0.8, 1.1).
                    float flare = AbsSin(t * 0.003) * 0.2f;
                    float g = AbsSin(t * 0.003) * 0.3f;
                    foreach (int b in new[] { 6, 15, 24, 56, 47, 38 })
                        e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(b, 0, 0, 0), flare + 1.5f, V(0.7f + g, 0.5f + g, 0.8f + g));

                    // Energy particles are added only when ticks passed this frame. A frame with
                    // zero ticks still draws the sprites above but spawns no particles.
                    if (e.TicksThisFrame > 0)
                    {
                        Vector3 purple1 = V(0.6f, 0.4f, 0.7f);
                        // The 38 bones are grouped so that position in the array sets the twinkle
                        // tier below. Reordering them changes which bones twinkle more.
                        int[] bones = { 7, 16, 25, 57, 48, 39, 11, 22, 31, 63, 54, 40, 10, 21, 30, 62, 53, 41, 9, 20, 29, 61, 52, 42, 8, 19, 28, 60, 51, 43, 18, 27, 59, 50, 17, 26, 58, 49 };
                        for (int i = 0; i < bones.Length; i++)
                        {
                            // Indexes 0–5 get 0.1, 6–17 get 0.3, 18–29 get 0.5 and 30–37 get 0.7.
                            float twinkle = i < 6 ? 0.1f : i < 18 ? 0.3f : i < 30 ? 0.5f : 0.7f;
                            e.EnergyParticle(e.Bone(bones[i], 0, 0, 0), purple1, twinkle);
                        }
                    }
                }
                break;

            case 43:
                {
                    float flare = AbsSin(t * 0.002) * 0.2f;
                    float yellow = AbsSin(t * 0.002) * 0.4f;
                    // The first two bones, 7 and 30, are drawn at size flare + 2 with their colour
                    // halved. The other four use flare + 0.5 and a quarter of the colour.
                    int[] boneBoss = { 7, 30, 31, 43, 8, 20 };
                    for (int i = 0; i < boneBoss.Length; i++)
                    {
                        // Worked example: with yellow = 0.4 and i = 0, the colour is ((1 + 0.4) /
                        // 2, (0.7 + 0.4) / 2, (0.2 + 0.4) / 2) = (0.7, 0.55, 0.3).
                        float divisor = i < 2 ? 2f : 4f;
                        e.Sprite(ItemLinkEffect.Fx.Flare, e.Bone(boneBoss[i], 0, 0, 0), flare + (i < 2 ? 2f : 0.5f), V((1f + yellow) / divisor, (0.7f + yellow) / divisor, (0.2f + yellow) / divisor));
                    }
                    foreach (int b in new[] { 29, 38, 42, 19, 15, 6 })
                        e.Sprite(ItemLinkEffect.Fx.Flare, e.Bone(b, 0, 0, 0), flare + 2f, V((0.5f + yellow) / 2f, (0.1f + yellow) / 2f, (0.4f + yellow) / 2f));
                }
                break;
        }
    }

    /// <summary>
    /// Draws two beams between the same two points with their order swapped. The thunder beam is
    /// given tip then center at the given scale, and the spirit beam center then tip at scale + 5.
    /// A blue flare is then drawn at the center.
    /// </summary>
    private static void DarknessArc(ItemLinkEffect e, Vector3 center, Vector3 tip, float scale, Vector3 light)
    {
        Vector3 darkBlue = V(0.3f, 0.3f, 1f);
        e.BeamBetween(ItemLinkEffect.Fx.JointThunder, tip, center, scale, darkBlue);
        e.BeamBetween(ItemLinkEffect.Fx.JointSpirit, center, tip, scale + 5f, darkBlue);
        // The flare size is scale / 28, so the wing scale range of 20..26 gives about 0.71..0.93.
        e.Sprite(ItemLinkEffect.Fx.FlareBlue, center, scale / 28f, light, 0f);
    }

    /// <summary>
    /// Bow effects. Several cases scale their colour by the lum drawn in Emit, so those glows
    /// flicker from call to call.
    /// </summary>
    private static void EmitBow(ItemLinkEffect e, int index, double t, float lum)
    {
        switch (index)
        {
            // Indexes 4 and 5 draw exactly the same thing.
            case 4:
            case 5:
                {
                    Vector3 color = V(lum * 1f, lum * 0.6f, lum * 0.2f);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, e.Bone(2, 0, 0, 0), 1f, color);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, e.Bone(6, 0, 0, 0), 1f, color);
                }
                break;

            case 6:
                {
                    Vector3 color = V(lum * 0.6f, lum * 1f, lum * 0.8f);
                    // Draws one sprite on each of bones 13 through 18, six in all.
                    for (int b = 13; b <= 18; b++)
                        e.Sprite(ItemLinkEffect.Fx.Shiny1, e.Bone(b, 0, 0, 0), 1f, color);
                }
                break;

            case 17:
                {
                    Vector3 color = V(lum * 0.5f, lum * 0.5f, lum * 0.8f);
                    for (int b = 13; b <= 18; b++)
                        e.Sprite(ItemLinkEffect.Fx.Shiny1, e.Bone(b, 0, 0, 0), 1f, color);
                    // Index 17 adds bones 5 through 8 to the six bones of index 6, all in one
                    // colour.
                    for (int b = 5; b <= 8; b++)
                        e.Sprite(ItemLinkEffect.Fx.Shiny1, e.Bone(b, 0, 0, 0), 1f, color);
                }
                break;

            case 21:
                {
                    Vector3 color = V(0.8f, 0.8f, 0.2f);
                    // Sparks on bones 4 and 12 appear only when Chance(2) passes. The lights below
                    // draw on every call.
                    if (e.Chance(2))
                    {
                        e.SparkParticle(e.Bone(4, 0, 0, 0), color, 11, 0.8f);
                        e.SparkParticle(e.Bone(12, 0, 0, 0), color, 11, 0.8f);
                    }
                    color = V(0.5f, 0.5f, 0.1f);
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(7, 0, 0, 0), 2f, color);
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(15, 0, 0, 0), 2f, color);

                    // The tip point is bone 0 moved 20 along the first offset. Three lights of
                    // sizes 0.8, 1.3 and 2 are stacked on it in one colour.
                    Vector3 tip = e.Bone(0, 20f, 0, 0);
                    color = V(1f, 1f, 0.4f);
                    e.Sprite(ItemLinkEffect.Fx.Light, tip, 0.8f, color);
                    e.Sprite(ItemLinkEffect.Fx.Light, tip, 1.3f, color);
                    e.Sprite(ItemLinkEffect.Fx.Light, tip, 2f, color);
                }
                break;

            case 22:
                {
                    Vector3 green = V(0f, 0.7f, 0f);
                    // The same four bones carry both the steady lights and the occasional sparks,
                    // so the sparks always start where a light is.
                    int[] bones = { 10, 28, 34, 16 };
                    foreach (int b in bones)
                        e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(b, 0, 0, 0), 1.2f, green);
                    if (e.Chance(2))
                    {
                        green = V(0.3f, 0.9f, 0.2f);
                        foreach (int b in bones)
                            e.SparkParticle(e.Bone(b, 0, 0, 0), green, 14, 0.05f);
                    }
                }
                break;

            case 19:
                // Walks bones 1 to 5, each offset 10 on the last axis. Only bone 5's light is pure
                // white; the others use the lum colour.
                for (int b = 1; b < 6; b++)
                {
                    Vector3 pos = e.Bone(b, 0, 0, 10);
                    Vector3 color = V(lum * 0.5f, lum * 0.5f, lum * 0.8f);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, 1f, color);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 2f, b == 5 ? Vector3.One : color);
                }
                break;

            case 20:
                {
                    // size spans 0..2, so the two end lights can shrink to nothing.
                    float size = Sin(t * 0.001) + 1;
                    // Red is three times lum; lum = 0.4 gives (1.2, 0.4, 0.4), with red above 1.
                    Vector3 color = V(lum * 3f, lum, lum);
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(6, 0, 0, 0), size * 0.8f, color);
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(2, 0, 0, 0), size * 0.8f, color);

                    // rotation spans -360 to 360, and the two sprites at rotation and 360-rotation
                    // turn against each other.
                    float rotation = Sin(t * 0.01) * 360;
                    // brightness spans 0..0.6. The two shiny sprites use triple that on red.
                    float brightness = Sin(t * 0.001) * 0.3f + 0.3f;
                    Vector3 pos = e.Bone(9, 10f, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, size * 0.8f, V(brightness, brightness, brightness));
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, 0.8f, V(brightness * 3, brightness, brightness), 360 - rotation);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, 0.8f, V(brightness * 3, brightness, brightness), rotation);
                }
                break;

            case 23:
                {
                    Vector3 color = V(0.2f, 0.25f, 0.3f);
                    // Draws on bones 0 through 43 except bone 1, which makes 43 sprites.
                    for (int b = 0; b <= 43; b++)
                        if (b != 1) e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(b, 0, 0, 0), 0.8f, color);
                }
                break;

            case 24:
                {
                    Vector3 green = V(0.2f, 0.8f, 0.5f);
                    // Bones 7 and 11 each get two identical stacked lights and two rings. The
                    // first ring runs at time t * 0.02 over 90 degrees, and the second at t * 0.05
                    // over 60 degrees starting at 30.
                    foreach (int b in new[] { 7, 11 })
                    {
                        Vector3 pos = e.Bone(b, 0, 0, 0);
                        e.Sprite(ItemLinkEffect.Fx.Light, pos, 0.8f, green);
                        e.Sprite(ItemLinkEffect.Fx.Light, pos, 0.8f, green);
                        PulseRing(e, pos, ItemLinkEffect.Fx.ShockWave, t * 0.02, 90, 0, 0.3f, V(0.2f, 0.8f, 0.5f));
                        PulseRing(e, pos, ItemLinkEffect.Fx.ShockWave, t * 0.05, 60, 30, 0.3f, V(0.2f, 0.8f, 0.5f));
                    }
                    // Flares on bones 22..29 appear only while the action number lies in the
                    // inclusive range between FirePetDarkHorse1 and FireSkill9, which relies on
                    // the order of the PlayerAction values.
                    int action = e.CharacterAction;
                    if (action >= (int)PlayerAction.FirePetDarkHorse1 && action <= (int)PlayerAction.FireSkill9)
                        for (int i = 0; i < 8; i++)
                            e.Sprite(ItemLinkEffect.Fx.Flare, e.Bone(22 + i, 0, 0, 0), 0.4f, green);
                }
                break;
        }
    }

    /// <summary>
    /// A ring sprite pulsing on a <c>|sin|</c> envelope.
    /// </summary>
    private static void PulseRing(ItemLinkEffect e, Vector3 position, ItemLinkEffect.Fx texture, double time, int period, int offset, float maxSize, Vector3 color)
    {
        // Maps time to an angle in degrees: the integer part of time modulo period, plus offset.
        // With time 1234, period 90 and offset 0, 1234 % 90 = 64, so the angle is 64°.
        float angle = MathHelper.ToRadians(((int)time % period) + offset);
        // Adding π/2 turns the sine into a cosine, so alpha equals |cos(angle)| and fades as the
        // size grows. At 64°, alpha is about 0.44.
        float alpha = MathF.Abs(MathF.Sin(angle + MathHelper.PiOver2));
        // At 64° with maxSize 0.3, size is about 0.899 * 0.3 ≈ 0.27.
        float size = MathF.Abs(MathF.Sin(angle)) * maxSize;
        // The fade comes from multiplying the colour by alpha, which darkens the ring rather than
        // passing a separate opacity.
        e.Sprite(texture, position, size, color * alpha);
    }

    /// <summary>
    /// Staff effects. Index 12 and index 31 both draw a shiny pair with a spark chance and an
    /// energy trail at one point.
    /// </summary>
    private static void EmitStaff(ItemLinkEffect e, int index, double t, float lum)
    {
        switch (index)
        {
            case 10:
                {
                    Vector3 color = V(lum * 1f, lum * 0.3f, lum * 0.1f);
                    // Ten points along bone 0, at first offsets i * 30 - 180, from -180 for i = 0
                    // to 90 for i = 9, all at -40 on the second axis.
                    for (int i = 0; i < 10; i++)
                    {
                        Vector3 ring = e.Bone(0, i * 30 - 180, -40, 0);
                        if (e.Chance(3))
                            e.Sprite(ItemLinkEffect.Fx.Shiny1, ring, 0.6f, V(0.4f, 0.4f, 0.4f), e.Rand(360));
                        e.Sprite(ItemLinkEffect.Fx.Light, ring, 2, color);
                    }
                }
                break;

            case 12:
                {
                    // jitter is Rand(60) / 20 - 1.5; a Rand of 30 gives 0 and a Rand of 0 gives
                    // -1.5. The same value shifts two axes, so the point moves diagonally.
                    float jitter = e.Rand(60) / 20f - 1.5f;
                    float size = e.Rand(15) / 20f + 1.8f;
                    Vector3 position = e.Bone(0, 0, -170 + jitter, jitter);
                    e.Sprite(ItemLinkEffect.Fx.Spark1, position, size, V(0.4f, 0.4f, 0.4f));

                    // size is drawn again for the coloured sprites, so they do not share the
                    // spark's size. The crossed Shiny1 is 0.3 smaller and turned 90.
                    size = e.Rand(15) / 20f + 1f;
                    Vector3 color = V(1f, 0.4f, 1f);
                    e.Sprite(ItemLinkEffect.Fx.Light, position, size, color);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, position, size, color);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, position, size - 0.3f, color, 90f);
                    if (e.Chance(1))
                        e.SparkParticle(position, color, 0xB, 2f);

                    e.EnergyTrail(0, position, V(0.8f, 0.2f, 1f), 30f);
                    // pulse spans 0.3..0.7, so red and blue run from 0.2 to 0.6 over a fixed green
                    // of 0.1.
                    float pulse = Sin(t * 0.7) * 0.2f + 0.5f;
                    // rotation grows without bound at 0.216 degrees per time unit; t = 1000 gives
                    // 216. Each point below gets a pair of sprites 90 degrees apart.
                    float rotation = (float)(t * 0.0006 * 360);
                    color = V(pulse - 0.1f, 0.1f, pulse - 0.1f);
                    position = e.Bone(2, 0f, 10f, 0f);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, position, 1.5f, color, rotation);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, position, 1.2f, color, 90 + rotation);
                    position = e.Bone(1, -40, -10, 0);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, position, 1f, color, rotation);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, position, 0.7f, color, 90 + rotation);
                    position = e.Bone(1, -160, -5, 0);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, position, 1.2f, color, rotation);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, position, 1f, color, 90 + rotation);
                }
                break;

            case 13:
                {
                    // pulse spans 0.1..0.5, so the green channel of the big light moves between
                    // 0.7 and 1.1.
                    float pulse = Sin(t * 0.7) * 0.2f + 0.3f;
                    Vector3 pos = e.Bone(9, 0, 0, 0);
                    // Each sprite draws a fresh jitter before it is used. Rand(10) = 5 gives 0.01.
                    float sizeJitter = e.Rand(10) / 500f;
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 0.3f + sizeJitter, V(0.7f, 0.7f, 0.7f));
                    sizeJitter = e.Rand(10) / 500f;
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 4f + sizeJitter, V(0.2f, 0.6f + pulse, 0.2f));
                    // The Shiny1 jitter is larger: Rand(30) / 60 can add up to about half a unit.
                    sizeJitter = e.Rand(30) / 60f;
                    float rotation = (float)(t * 0.0004 * 360);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, 1.2f + sizeJitter, V(0.4f, 0.5f + pulse, 0.4f), -rotation);
                    sizeJitter = e.Rand(10) / 500f;
                    // rotation is reassigned to the faster rate, and every sprite after this,
                    // including those on bone 4 and bone 2, uses it.
                    rotation = (float)(t * 0.0006 * 360);
                    e.Sprite(ItemLinkEffect.Fx.Magic, pos, 0.25f + sizeJitter, V(0.6f, 1f, 0.6f), rotation);

                    // Four passes draw small green lights on bones 5..8 and grey lights on bones
                    // 10..13.
                    for (int i = 0; i < 4; i++)
                    {
                        e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(5 + i, 0, 0, 0), 0.2f, V(0.1f, 0.8f, 0.1f));
                        e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(10 + i, 0, 0, 0), 0.3f, V(0.5f, 0.5f, 0.5f));
                    }
                    // This reuses the jitter drawn before the Magic sprite above. No new value is
                    // drawn for bone 4.
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, e.Bone(4, 0, 0, 0), 0.6f + sizeJitter, V(0.1f, 0.8f, 0.1f), rotation);

                    Vector3 pos2 = e.Bone(2, 0, 0, 0);
                    sizeJitter = e.Rand(10) / 500f;
                    e.Sprite(ItemLinkEffect.Fx.Magic, pos2, 0.15f + sizeJitter, V(0.6f, 1f, 0.6f), rotation);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos2, 0.7f + sizeJitter, V(0.8f, 0.8f, 0.8f), -rotation);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos2, 0.5f + sizeJitter, V(0.1f, 1f, 0.1f), rotation);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos2, 2f + sizeJitter, V(0.2f, 0.6f + pulse, 0.2f));
                }
                break;

            case 11:
                {
                    float pulse = Sin(t * 0.002) * 0.3f + 0.7f;
                    // One random angle per call is shared by all three bones. Each bone's two
                    // Shiny1 sprites sit at seed and 360 - seed, which mirrors them.
                    float seed = e.Rand(360);
                    Vector3 color = V(0, pulse * 0.5f, pulse);
                    // Each tuple holds a bone, its light size and its shiny size. Bone 8 is drawn
                    // twice as large as bones 5 and 6.
                    foreach (var (bone, scale, shinyScale) in new[] {
                                 (5, 1f, 0.5f),
                                 (6, 1f, 0.5f),
                                 (8, 2f, 1f) })
                    {
                        Vector3 pos = e.Bone(bone, 0f);
                        e.Sprite(ItemLinkEffect.Fx.Light, pos, scale, color);
                        e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, shinyScale, V(0.5f, 0.5f, 0.5f), seed);
                        e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, shinyScale, V(0.5f, 0.5f, 0.5f), 360f - seed);
                    }
                }
                break;

            case 30:
                {
                    Vector3 red = V(0.8f, 0.3f, 0.1f);
                    // Bone 8 gets the largest light, at 2; bone 5 is the smallest, at 0.4.
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(4, 0, 0, 0), 0.8f, red);
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(5, 0, 0, 0), 0.4f, red);
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(6, 0, 0, 0), 0.8f, red);
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(7, 0, 0, 0), 0.8f, red);
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(8, 0, 0, 0), 2f, red);
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(9, 0, 0, 0), 0.8f, red);

                    // pulse spans 0.2..1.0, so this glow never goes fully dark.
                    float pulse = AbsSin(t * 0.001) * 0.8f + 0.2f;
                    Vector3 glow = V(pulse * 0.8f, pulse * 0.1f, pulse * 0.3f);
                    // shine is Rand(10) / 20 + 0.8; a Rand of 4 gives 1.0. One value sizes the
                    // Shiny6 on both bones.
                    float shine = e.Rand(10) / 20f + 0.8f;
                    red = V(0.8f, 0.2f, 0.4f);
                    // Bones 2 and 3 each get the pulsing glow and a Shiny6. The trail below
                    // follows bone 3.
                    for (int i = 2; i < 4; i++)
                    {
                        Vector3 pos = e.Bone(i, 0, 0, 0);
                        e.Sprite(ItemLinkEffect.Fx.Light, pos, 2f, glow);
                        e.Sprite(ItemLinkEffect.Fx.Shiny6, pos, shine, red);
                    }
                    e.EnergyTrail(0, e.Bone(3, 0, 0, 0), V(0.9f, 0f, 0f), 25f);
                }
                break;

            case 31:
                {
                    Vector3 blue = V(0.3f, 0.3f, 0.9f);
                    // Bones 2 and 3 each get two identical lights stacked for extra brightness.
                    Vector3 pos = e.Bone(2, 0, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 2f, blue);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 2f, blue);
                    pos = e.Bone(3, 0, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 2.5f, blue);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 2.5f, blue);
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(4, 0, 0, 0), 3f, blue);
                    pos = e.Bone(5, 0, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 2f, V(0.7f, 0.1f, 0.2f));
                    // blue is reassigned to a pink-red and used for every sprite on bone 5 from
                    // here on.
                    blue = V(0.9f, 0.3f, 0.5f);
                    e.Sprite(ItemLinkEffect.Fx.Shiny6, pos, 0.8f, blue);
                    // size spans 1 to about 1.7; the crossed copy is 0.3 smaller and turned 90°.
                    float size = e.Rand(15) / 20f + 1f;
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, size, blue);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, size - 0.3f, blue, 90f);
                    if (e.Chance(1))
                        e.SparkParticle(pos, blue, 0xB, 2f);
                    e.EnergyTrail(0, pos, V(0.8f, 0.2f, 1f), 30f);
                    e.Sprite(ItemLinkEffect.Fx.Shiny2, pos, 2f, V(0.7f, 0.7f, 0.7f));
                }
                break;

            case 32:
                {
                    Vector3 red = V(1f, 0.1f, 0.2f);
                    Vector3 pos = e.Bone(1, 0, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Shiny6, pos, 0.7f, red);
                    e.Sprite(ItemLinkEffect.Fx.LightMarks, pos, 0.6f, red);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 2f, red);
                    // The ring turns backwards by whole degrees. t = 10000 gives (int)500 % 360 =
                    // 140, so the rotation is -140.
                    e.Sprite(ItemLinkEffect.Fx.ShockWave, pos, 0.65f, V(0.7f, 0.1f, 0.6f), -((int)(t * 0.05) % 360));
                    // t / 40 modulo 75 lies in 0..75, which puts alpha in 0.15..0.9. The value is
                    // used as the sprite size, so the ring grows in a loop.
                    float alpha = (float)(t / 40 % 75) * 0.01f + 0.15f;
                    // Past 0.5 the colour decays as 0.95 raised to the excess times 100. At alpha
                    // 0.7 that is 0.95^20 ≈ 0.36, so the ring fades as it nears full size.
                    float falloff = alpha > 0.5f ? MathF.Pow(0.95f, (alpha - 0.5f) * 100f) : 1f;
                    e.Sprite(ItemLinkEffect.Fx.ShockWave, pos, alpha, V(0.7f, 0.1f, 0.6f) * falloff);
                    // A second LightMarks on bone 1 gets a random size from Rand(5) / 25 + 0.3, in
                    // orange.
                    e.Sprite(ItemLinkEffect.Fx.LightMarks, pos, e.Rand(5) / 25f + 0.3f, V(0.9f, 0.5f, 0.2f));

                    Vector3 glow = V(0.9f, 0.7f, 0.4f);
                    Vector3 star = V(0.9f, 0.1f, 0.3f);
                    pos = e.Bone(2, 0, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Shiny6, pos, 0.3f, glow);
                    e.Sprite(ItemLinkEffect.Fx.LightMarks, pos, 0.4f, star);
                    pos = e.Bone(3, 0, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Shiny6, pos, 0.2f, glow);
                    e.Sprite(ItemLinkEffect.Fx.LightMarks, pos, 0.3f, star);
                }
                break;

            case 33:
                {
                    Vector3 pos = e.Bone(8, 0, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 3.5f, V(0.9f, 0.1f, 0.4f));
                    // pulse spans 0..1, moving the Magic colour from (0.1, 0, 0.1) to (0.9, 0.1,
                    // 0.5).
                    float pulse = AbsSin(t * 0.0008);
                    e.Sprite(ItemLinkEffect.Fx.Magic, pos, 0.3f, V(0.1f + 0.8f * pulse, 0.1f * pulse, 0.1f + 0.4f * pulse));
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, 1f, V(0.8f, 0.8f, 0.2f));

                    // Bones 1 through 7 each get the same three small sprites.
                    for (int i = 1; i < 8; i++)
                    {
                        pos = e.Bone(i, 0, 0, 0);
                        Vector3 pink = V(0.8f, 0.1f, 0.4f);
                        e.Sprite(ItemLinkEffect.Fx.Light, pos, 0.6f, pink);
                        e.Sprite(ItemLinkEffect.Fx.Magic, pos, 0.12f, pink);
                        e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, 0.3f, V(0.8f, 0.8f, 0.2f));
                    }
                }
                break;

            case 34:
                {
                    Vector3 pos = e.Bone(1, 0, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Shiny6, pos, 1.4f, V(0.4f, 0.2f, 1f));
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 1.5f, V(0.7f, 0.1f, 0.9f));
                    e.Sprite(ItemLinkEffect.Fx.Shiny2, pos, 1.5f, V(0f, 0f, 1f));

                    Vector3 blue = V(0.4f, 0.4f, 1f);
                    // Two PinLights turn backwards at different rates, 0.04 and 0.03 of t, so
                    // their pattern keeps shifting.
                    e.Sprite(ItemLinkEffect.Fx.PinLight, pos, 0.7f, blue, -((int)(t * 0.04) % 360));
                    e.Sprite(ItemLinkEffect.Fx.PinLight, pos, 0.8f, blue, -((int)(t * 0.03) % 360));

                    // This ring runs over 90 degrees. The block below repeats the same math over
                    // 60 degrees from 30, at a faster time rate.
                    PulseRing(e, pos, ItemLinkEffect.Fx.Magic, t * 0.02, 90, 0, 0.5f, V(0.7f, 0.1f, 0.9f));
                    // The angle spans 30..89 degrees. At 30°, alpha = cos 30° ≈ 0.87 and size =
                    // 0.5 * sin 30° = 0.25.
                    float angle = MathHelper.ToRadians(((int)(t * 0.05) % 60) + 30);
                    float alpha = MathF.Abs(MathF.Sin(angle + MathHelper.PiOver2));
                    float size = MathF.Abs(MathF.Sin(angle)) * 0.5f;
                    // Each channel is scaled by alpha on its own, leaving a base of 0.1 on red and
                    // blue, so the sprite never goes fully black.
                    e.Sprite(ItemLinkEffect.Fx.Magic, pos, size, V(0.1f + 0.7f * alpha, 0.1f * alpha, 0.1f + 0.3f * alpha));

                    e.Sprite(ItemLinkEffect.Fx.Shiny6, e.Bone(2, 0, 0, 0), 0.8f, V(0.9f, 0f, 0.1f));
                    e.Sprite(ItemLinkEffect.Fx.Shiny6, e.Bone(3, 0, 0, 0), 0.6f, V(0.9f, 0.4f, 0.7f));
                }
                break;
        }
    }

    /// <summary>
    /// Mace effects. Index 17 steps through three Mega textures by time.
    /// </summary>
    private static void EmitMace(ItemLinkEffect e, int index, double t, float lum)
    {
        switch (index)
        {
            case 14:
                {
                    Vector3 red = V(1f, 0.3f, 0f);
                    // Each of the three groups draws its own jitter and size. The first two sit
                    // near -100 on bone 0's second axis and the third near +100.
                    float jitter = e.Rand(60) / 20f - 1.5f;
                    float size = e.Rand(10) / 20f + 1.4f;
                    Vector3 pos = e.Bone(0, 0, -100 + jitter, jitter);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, size, red);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, size - 0.3f, red, 20);

                    jitter = e.Rand(60) / 20f - 1.5f;
                    size = e.Rand(10) / 20f + 1f;
                    pos = e.Bone(0, 0, -100 + jitter, jitter);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, size + 0.3f, red);

                    // The third group's jitter is smaller: Rand(40) / 20 - 1 gives -1 for 0 and 0
                    // for 20.
                    jitter = e.Rand(40) / 20f - 1f;
                    size = e.Rand(8) / 20f + 0.4f;
                    pos = e.Bone(0, 0, 100 + jitter, jitter);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, size, red);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, size - 0.2f, red, 90);
                }
                break;

            case 15:
                {
                    float pulse = Sin(t * 0.002) * 0.3f + 0.1f;
                    // size is 1.7 + Rand(10) / 30; Rand 3 gives 1.8.
                    float size = e.Rand(10) / 30f + 1.7f;
                    Vector3 pos = e.Bone(1, 0, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, size, V(0.8f + pulse, 0.5f + pulse, 0.1f + pulse));
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 3, V(0.7f, 0.5f, 0.3f));
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(2, 0, 0, 0), 1.5f, V(0.8f, 0.6f, 0.4f));
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(3, 0, 0, 0), 1.2f, V(0.8f, 0.6f, 0.4f));
                }
                break;

            case 12:
                {
                    // One random angle per call; the two Shiny1 at rotation and 360 - rotation
                    // mirror each other.
                    float rotation = e.Rand(360);
                    float pulse = Sin(t * 0.002) * 0.3f + 0.7f;
                    Vector3 pos = e.Bone(1, 0, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 2, V(0, pulse * 0.5f, pulse));
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, 1, V(0.5f, 0.5f, 0.5f), rotation);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, 1, V(0.5f, 0.5f, 0.5f), 360 - rotation);
                }
                break;

            case 7:
                {
                    Vector3 pos = e.Bone(1, 0, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 2, V(lum, lum * 0.9f, 0));
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, Sin(t * 0.002) + 0.5f, V(0.5f, 0.5f, 0.5f));
                }
                break;

            case 8:
                {
                    // sin spans 0..2 and sizes both blue lights on bone 1 at offsets -15 and 10.
                    float sin = Sin(t * 0.001) + 1f;
                    Vector3 blue = V(lum * 0.2f, lum * 0.1f, lum * 3f);
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(1, -15, 0, 0), sin, blue);
                    Vector3 pos = e.Bone(1, 10, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, sin, blue);

                    // rotation swings between -360 and 360. The pair at rotation and 360 -
                    // rotation turn against each other.
                    float rotation = Sin(t * 0.01) * 360;
                    float w = Sin(t * 0.001) * 0.5f + 0.5f;
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, 0.6f, V(w, w, w), 360 - rotation);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, 0.6f, V(w, w, w), rotation);
                }
                break;

            case 9:
                // Passes i = 1..4 draw on bones 2..5, offset -10. Only i = 3, bone 4, adds a
                // randomly turned Shiny1.
                for (int i = 1; i < 5; i++)
                {
                    float w = Sin(t * 0.002) * 0.35f + 0.65f;
                    Vector3 pos = e.Bone(i + 1, -10, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 1f, V(w * 0.6f, w * 0.8f, w));
                    if (i == 3)
                        e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, 0.6f, V(0.5f, 0.5f, 0.5f), e.Rand(360));
                }
                break;

            case 10:
                {
                    // w spans 0.2..1.2 and drives both the colour and the Shiny1 size on bone 2.
                    float w = Sin(t * 0.001) * 0.5f + 0.7f;
                    Vector3 blue = V(w, w * 0.8f, w * 0.6f);
                    Vector3 pos = e.Bone(2, 0, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 1.5f, blue);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, w * 0.5f, blue);

                    // The second point moves with the pulse along bone 1's first axis: w = 1.2
                    // gives an offset of -12.
                    pos = e.Bone(1, w * -10f, 0, 0);
                    blue = V(0.6f, 0.8f, 1f);
                    float rotation = e.Rand(360);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 0.7f, blue);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, 0.5f, blue, rotation);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, 0.4f, blue, 360 - rotation);
                }
                break;

            case 11:
                {
                    Vector3 orange = V(1f, 0.6f, 0.3f);
                    Vector3 pos = e.Bone(1, 0, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 1.3f, orange);
                    for (int i = 0; i < 3; i++)
                    {
                        // Three points on bone 2 at offsets -10, 5 and 20, each with its own
                        // random Shiny1 angle.
                        pos = e.Bone(2, i * 15 - 10, 0, 0);
                        e.Sprite(ItemLinkEffect.Fx.Light, pos, 1.3f, orange);
                        e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, 0.4f, orange, e.Rand(360));
                    }
                }
                break;

            case 13:
                {
                    Vector3 pos = e.Bone(0, 0, 0, 0);
                    // A randomly turned Shiny1 appears only when Chance(3) passes. The lum-tinted
                    // light below draws on every call.
                    if (e.Chance(3))
                        e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, 0.6f, V(0.4f, 0.4f, 0.4f), e.Rand(360));
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 2f, V(lum, lum * 0.3f, lum * 0.1f));
                }
                break;

            case 16:
                {
                    Vector3 green = V(0.5f, 0.8f, 0.5f);
                    e.Sprite(ItemLinkEffect.Fx.Shiny6, e.Bone(11, 0f, 0f, 0f), 0.2f, green);
                    e.Sprite(ItemLinkEffect.Fx.Shiny6, e.Bone(10, 0f, 0f, 0f), 0.2f, green);
                    Vector3 red = V(0.9f, 0.1f, 0.3f);
                    e.Sprite(ItemLinkEffect.Fx.Shiny6, e.Bone(9, 0f, 0f, 0f), 0.2f, red);
                    e.Sprite(ItemLinkEffect.Fx.Shiny6, e.Bone(8, 0f, 0f, 0f), 0.2f, red);

                    Vector3 center = e.Bone(1, 0f, 0f, 0f);
                    e.Sprite(ItemLinkEffect.Fx.Shiny6, center, 0.2f, red);
                    e.Sprite(ItemLinkEffect.Fx.Light, center, 0.8f, red);

                    green = V(0.5f, 0.8f, 0.6f);
                    center = e.Bone(24, 0f, 0f, 0f);
                    e.Sprite(ItemLinkEffect.Fx.Shiny6, center, 0.3f, green);
                    e.Sprite(ItemLinkEffect.Fx.Light, center, 2f, green);
                    // Three PinLights on bone 24 turn at rates 0.04, -0.03 and 0.02 of t, in
                    // alternating directions.
                    e.Sprite(ItemLinkEffect.Fx.PinLight, center, 0.5f, green, (int)(t * 0.04) % 360);
                    e.Sprite(ItemLinkEffect.Fx.PinLight, center, 0.7f, green, -((int)(t * 0.03) % 360));
                    e.Sprite(ItemLinkEffect.Fx.PinLight, center, 0.9f, green, (int)(t * 0.02) % 360);

                    // A star appears only when Chance(10) passes. Each scatter component is
                    // (Rand(20) - 10) * 3, so a Rand of 0 moves that axis -30.
                    if (e.Chance(10))
                    {
                        Vector3 scatter = new Vector3(e.Rand(20) - 10, e.Rand(20) - 10, e.Rand(20) - 10) * 3f;
                        e.StarShine(center + scatter, V(0.5f, 0.8f, 0.6f), 0.22f);
                    }
                    for (int b = 12; b <= 23; b++)
                    {
                        // Bones 12..15 get size 0.2, 16..20 get 0.3 and 21..23 get 0.4.
                        float light = b <= 15 ? 0.2f : b <= 20 ? 0.3f : 0.4f;
                        e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(b, 0f, 0f, 0f), light, green);
                    }
                }
                break;

            case 17:
                {
                    // pulse spans 0.2..1.0 and scales the Shiny1 colour on both bones.
                    float pulse = AbsSin(t * 0.0008) * 0.8f + 0.2f;
                    Vector3 color = V(pulse * 0.6f, pulse * 0.5f, pulse * 0.8f);
                    Vector3 darkPurple = V(0.6f, 0.5f, 0.8f);
                    Vector3 white = V(0.8f, 0.8f, 0.8f);
                    Vector3 pos = e.Bone(3, 0, 0, 0);
                    Vector3 pos2 = e.Bone(4, 0, 0, 0);
                    // This cast steps through the three consecutive Fx values from Mega1, changing
                    // every 1000 time units. It depends on those enum members keeping their
                    // relative positions.
                    ItemLinkEffect.Fx megaTexture = (ItemLinkEffect.Fx)((int)ItemLinkEffect.Fx.Mega1 + ((int)(t / 1000) % 3));
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, e.Rand(10) / 10f + 1f, darkPurple);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, 0.5f, color);
                    Vector3 scatter = new Vector3(e.Rand(10) - 5, e.Rand(10) - 5, e.Rand(10) - 5);
                    // The size is (Rand(11) - 20) / 100 + 0.5; Rand values of 0 and 10 give 0.3
                    // and 0.4.
                    e.Sprite(megaTexture, pos + scatter, (e.Rand(11) - 20) / 100f + 0.5f, white, e.Rand(380));
                    e.Sprite(ItemLinkEffect.Fx.Light, pos2, e.Rand(10) / 5f + 1.5f, darkPurple);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos2, 1f, color);
                    Vector3 scatter2 = new Vector3(e.Rand(10) - 5, e.Rand(10) - 5, e.Rand(10) - 5) * 1.2f;
                    // The second Mega sprite is larger and more widely spread. Its size is
                    // (Rand(11) - 20) / 50 + 0.8, so a Rand of 0 gives 0.4, and the scatter is
                    // scaled by 1.2.
                    e.Sprite(megaTexture, pos2 + scatter2, (e.Rand(11) - 20) / 50f + 0.8f, white, e.Rand(380));
                }
                break;

            case 18:
                {
                    Vector3 pos = e.Bone(5, 0, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, 0.5f, V(0.5f, 0.8f, 0.9f));
                    e.Sprite(ItemLinkEffect.Fx.LightMarks, pos, 1f, V(0.4f, 0.7f, 0.9f));
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, e.Bone(6, 0, 0, 0), 1.1f, V(0.5f, 0.6f, 0.9f));
                    Vector3 orange = V(0.8f, 0.5f, 0.2f);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, e.Bone(2, 0, 0, 0), 0.5f, orange);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, e.Bone(3, 0, 0, 0), 0.5f, orange);
                    // The white flare on bone 4 grows and shrinks between 0 and 0.5.
                    e.Sprite(ItemLinkEffect.Fx.Flare, e.Bone(4, 0, 0, 0), 0.5f * AbsSin(t * 0.0015), Vector3.One);
                }
                break;
        }
    }

    /// <summary>
    /// Sword effects. Indexes 25, 21 and 31 add run sparks through EmitRunSparks.
    /// </summary>
    private static void EmitSword(ItemLinkEffect e, int index, double t, float lum)
    {
        switch (index)
        {
            case 22:
                {
                    float pulse = Sin(t * 0.4) * 0.25f + 0.7f;
                    Vector3 color = V(pulse, pulse - 0.5f, pulse - 0.5f);
                    // Two Light1 sprites mirror each other at +5 and -5 on bone 0's first axis,
                    // both at -22 and -10 on the others.
                    e.Sprite(ItemLinkEffect.Fx.Light1, e.Bone(0, 5f, -22f, -10f), 0.75f, color);
                    e.Sprite(ItemLinkEffect.Fx.Light1, e.Bone(0, -5f, -22f, -10f), 0.75f, color);
                }
                break;

            case 23:
                {
                    // One jitter moves both the second and third offsets of bone 4. Rand(60) = 0
                    // gives -1.5 on both.
                    float jitter = e.Rand(60) / 20f - 1.5f;
                    float size = e.Rand(30) / 20f + 1.5f;
                    float pulse = Sin(t * 0.7) * 0.2f + 0.5f;
                    float rotation = (float)(t * 0.0006 * 360);
                    Vector3 color = V(0.2f, 0.2f, pulse);
                    Vector3 pos = e.Bone(4, 0f, jitter, jitter);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, size, color, rotation);
                    // The crossed Shiny1 is 0.4 smaller and turned 90 from the first.
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, size - 0.4f, color, 90 + rotation);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 2.3f, color);
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(4, 30, 0, 0), 2f, color);
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(6, 0, 0, 0), 2f, color);
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(7, 0, 0, 0), 2f, color);
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(8, 0, 0, 0), 1f, color);
                }
                break;

            case 24:
                {
                    Vector3 white = V(0.6f, 0.6f, 0.6f);
                    // Two Light1 sprites sit at +3 and -3 on bone 2's last axis.
                    e.Sprite(ItemLinkEffect.Fx.Light1, e.Bone(2, 0, 0, 3), 0.45f, white);
                    e.Sprite(ItemLinkEffect.Fx.Light1, e.Bone(2, 0, 0, -3), 0.45f, white);
                    Vector3 pos = e.Bone(2, 0, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, 0.7f, white);
                    // size is 0.5 + Rand(100) / 180; a Rand of 90 gives 1.0.
                    float size = 0.5f + e.Rand(100) / 180f;
                    float rotation = (float)(t * 0.0006 * 360);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, size, white, rotation);
                    // sin spans 0.35..0.85 and sets the grey of the large light on bone 2.
                    float sin = Sin(t * 0.4) * 0.25f + 0.6f;
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 3f, V(sin, sin, sin));
                }
                break;

            case 25:
                {
                    Vector3 glowPos = e.Bone(1, 0, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Light, glowPos, 1, V(1f, 0.1f, 0));

                    // size is 0.2 + Rand(30) / 60, and pulse spans 0.1..0.5.
                    float size = e.Rand(30) / 60f + 0.2f;
                    float pulse = Sin(t * 0.7) * 0.2f + 0.3f;
                    float rotation = (float)(t * 0.0006 * 360);
                    e.Sprite(ItemLinkEffect.Fx.Light3, glowPos, size, V(0.1f + pulse, 0.2f, 0), rotation);

                    // Waterfall4 blade-tip whirl; a bone chosen every 14 frames.
                    int mS = (int)(t / 40);
                    // The block index mS / 14 is multiplied by 2654435761, Knuth's multiplicative
                    // hashing constant, and the cast to uint keeps the low 32 bits. Modulo 5 then
                    // gives a bone from 2 to 6 that stays fixed for the whole block. offset climbs
                    // 0, 1.5 … 19.5 along the bone within the block, so mS = 30 gives block 2, step
                    // 2 and an offset of 3.
                    int chosen = (int)(2 + ((uint)(mS / 14 * 2654435761L) % 5));
                    float offset = (mS % 14) * 1.5f;
                    Vector3 pos = e.Bone(chosen, 0f, offset, 0f);
                    // The Waterfall4 red is 1 - pulse, so it dims as the Light3 glow above
                    // brightens: 0.9 at pulse 0.1 and 0.5 at pulse 0.5.
                    e.Sprite(ItemLinkEffect.Fx.Waterfall4, pos, 0.7f, V(1f - pulse, 0f, 0f));
                    e.Sprite(ItemLinkEffect.Fx.Waterfall2, pos, 0.3f, V(0.1f, 0.1f, 0.1f));

                    // pulse is reused with a new range, -0.05..0.45, for the five lights on bones
                    // 2..6.
                    pulse = Sin(t * 0.4) * 0.25f + 0.2f;
                    for (int i = 0; i < 5; i++)
                        e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(2 + i, 0, 0, 0), 1.1f, V(0.8f + pulse, 0.1f, 0));
                    // Run sparks for this sword come from bone 6.
                    EmitRunSparks(e, 6);
                }
                break;

            case 19:
                {
                    Vector3 color = V(lum, lum * 0.3f, lum * 0.1f);
                    // Bones 2 through 8 each get a lum-tinted light. A random Shiny1 appears only
                    // when Chance(3) passes.
                    for (int i = 0; i < 7; i++)
                    {
                        Vector3 pos = e.Bone(i + 2, 0, 0, 0);
                        if (e.Chance(3))
                            e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, 0.6f, V(0.4f, 0.4f, 0.4f), e.Rand(360));
                        e.Sprite(ItemLinkEffect.Fx.Light, pos, 2f, color);
                    }
                }
                break;

            case 20:
                // Bones 1 and 2 each get a pulsing light and a grey light on the same wave.
                for (int i = 0; i < 2; i++)
                {
                    Vector3 pos = e.Bone(i + 1, 0, 0, 0);
                    float pulse = Sin(t * 0.002) * 0.35f + 0.65f;
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, pulse * 0.9f, V(pulse * 0.43f, pulse * 0.14f, pulse * 0.6f));
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, (Sin(t * 0.002) * 0.5f) + 0.4f, V(0.3f, 0.3f, 0.3f));
                }
                break;

            case 21:
            case 31:
                // Indexes 21 and 31 draw nothing except run sparks from bone 1.
                EmitRunSparks(e, 1);
                break;

            case 26:
                {
                    Vector3 color = V(0.8f, 0.6f, 0.2f);
                    Vector3 pos = e.Bone(11, 0, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 0.6f, color);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 0.6f, color);

                    color = V(0.3f, 0.8f, 0.7f);
                    // Bones 12 and 13 each get two stacked lights of sizes 0.5 and 0.3.
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(12, 0, 0, 0), 0.5f, color);
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(13, 0, 0, 0), 0.5f, color);
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(12, 0, 0, 0), 0.3f, color);
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(13, 0, 0, 0), 0.3f, color);

                    color = V(0.9f, 0.1f, 0.1f);
                    // markSizes holds the LightMarks sizes for bones 1 to 7, tapering toward the
                    // tip.
                    float[] markSizes = new[] { 0.8f, 0.7f, 0.7f, 0.7f, 0.6f, 0.5f, 0.5f };
                    for (int i = 0; i < markSizes.Length; i++)
                        e.Sprite(ItemLinkEffect.Fx.LightMarks, e.Bone(i + 1, 0, 0, 0), markSizes[i], color);
                }
                break;

            case 27:
                {
                    Vector3 green = V(0.1f, 0.9f, 0.1f);
                    // Same pattern as index 26's marks, on bones 1..7 in green, each 0.2 smaller.
                    float[] markSizes = new[] { 0.6f, 0.5f, 0.5f, 0.5f, 0.4f, 0.3f, 0.3f };
                    for (int i = 0; i < markSizes.Length; i++)
                        e.Sprite(ItemLinkEffect.Fx.LightMarks, e.Bone(i + 1, 0, 0, 0), markSizes[i], green);
                }
                break;
            case 28:
                {
                    // pulse is 0.5 + Rand(15) / 30 and sizes the Shiny6 only on bones 8 and 9;
                    // bones 10 and 11 keep 0.4.
                    float pulse = (e.Rand(15) / 30f) + 0.5f;
                    Vector3 teal = V(0.1f, 0.4f, 0.9f);
                    Vector3 grey = V(0.6f, 0.6f, 0.6f);
                    for (int i = 8; i <= 11; i++)
                    {
                        Vector3 pos = e.Bone(i, 0, 0, 0);
                        e.Sprite(ItemLinkEffect.Fx.FlareBlue, pos, 0.4f, grey);
                        e.Sprite(ItemLinkEffect.Fx.Shiny6, pos, i <= 9 ? pulse : 0.4f, teal);
                    }

                    e.EnergyTrail(0, e.Bone(8, 0, 0, 0), V(0.8f, 0.2f, 1f), 25f);

                    teal = V(0, 0.3f, 0.7f);
                    // Six LightMarks on bones 2 through 7, shrinking from 1 to 0.1.
                    float[] scales = { 1f, 0.8f, 0.6f, 0.4f, 0.2f, 0.1f };
                    for (int i = 0; i < scales.Length; i++)
                        e.Sprite(ItemLinkEffect.Fx.LightMarks, e.Bone(i + 2, 0, 0, 0), scales[i], teal);
                }
                break;
        }
    }

    /// <summary>
    /// Ancient set helix effect.
    /// </summary>
    public static void EmitAncientSet(ItemLinkEffect e, PlayerObject player, ref float extendStateTime)
    {
        // Without a full ancient set the timer goes back to 0. After the set is completed, the
        // first helix therefore waits until the timer reaches 100 again.
        if (!player.Appearance.FullAncientSet && !player.AncientSetCompleteFromEquipment)
        {
            extendStateTime = 0f;
            return;
        }
        var action = player.CurrentAction;
        // A helix needs an action ordered before WalkMale or one of the three listed actions, and
        // a timer of at least 100. This relies on the order of the PlayerAction values.
        if ((action < PlayerAction.WalkMale ||
             action == PlayerAction.SkillVitality || action == PlayerAction.SkillAbility ||
             action == PlayerAction.DanceMale) &&
            extendStateTime >= 100)
        {
            // The yaw in degrees comes from Angle.Z. The two helices are spawned 180 degrees
            // apart.
            float yaw = MathHelper.ToDegrees(player.Angle.Z);
            e.SpawnAncientHelix(yaw + 180f);
            e.SpawnAncientHelix(yaw + 360f);
            extendStateTime = 0f;
        }
        // The timer grows on every call that gets past the set check, whatever the action. With
        // one tick per call, the first helix comes on the 101st call and each later one 100 calls
        // after the last.
        extendStateTime += e.TicksThisFrame;
    }

    public static void EmitElfOrbit(ItemLinkEffect e, ref float angle)
    {
        // Steps once per elapsed tick, so frames with more ticks advance the orbit further and can
        // spawn more ribbons.
        for (int i = 0; i < e.TicksThisFrame; i++)
        {
            // The angle moves 15 degrees per tick and wraps at 360. The caller's value carries the
            // position across calls.
            angle = (angle + 15f) % 360f;
            // Eight spawn points around the character, ~50% chance per ribbon angle.
            if ((int)angle % 45 != 0 || e.Rand(100) > 50) continue;
            float radians = MathHelper.ToRadians(angle);
            // The point lies on a radius-50 circle around the character in the X/Y plane. Angle 0
            // gives an offset of (0, -50, 0) and angle 90 gives (50, 0, 0).
            Vector3 point = e.CharacterPosition + new Vector3(MathF.Sin(radians) * 50f, -MathF.Cos(radians) * 50f, 0f);
            // Red and green are each lowered by up to about 0.3 on their own while blue stays 1.
            // Rand(300) = 150 gives 0.85.
            Vector3 color = new(1f - (e.Rand(300) / 1000f), 1f - (e.Rand(300) / 1000f), 1f);
            e.SpawnRisingRibbon(point, color, 15f);
        }
    }

    /// <summary>
    /// Draws two lights on bone 0: a fixed wide one and a smaller one that pulses.
    /// </summary>
    public static void EmitPcRoomPlate(ItemLinkEffect e)
    {
        Vector3 center = e.Bone(0, 0f, 0f, 0f);
        e.Sprite(ItemLinkEffect.Fx.Light, center, 6f, V(0.4f, 0.6f, 0.8f), 0.5f);
        // pulse spans 0.5..1.3, so the blue channel of the second light reaches about 1.04.
        float pulse = Sin(e.WorldTime * 0.05) * 0.4f + 0.9f;
        e.Sprite(ItemLinkEffect.Fx.Light, center, 2f, V(pulse * 0.3f, pulse * 0.5f, pulse * 0.8f));
    }

    /// <summary>
    /// Each entry is a bone and the three offsets passed to Bone for one armor ornament. The helm
    /// has one point and the other parts have two.
    /// </summary>
    private static readonly (int Bone, Vector3 Offset)[] HelmOrnaments = { (20, new Vector3(28f, 20f, 0f)) };
    private static readonly (int Bone, Vector3 Offset)[] ArmorOrnaments = { (35, new Vector3(5f, -20f, 0f)), (26, new Vector3(5f, -20f, 0f)) };
    private static readonly (int Bone, Vector3 Offset)[] PantsOrnaments = { (3, new Vector3(25f, 5f, -5f)), (10, new Vector3(25f, 5f, 5f)) };
    private static readonly (int Bone, Vector3 Offset)[] GlovesOrnaments = { (36, new Vector3(30f, 0f, 20f)), (27, new Vector3(30f, 0f, -20f)) };
    /// <summary>
    /// The pants, gloves and boots pairs differ only in their bone and the sign of the Z offset.
    /// The two armor entries share one offset.
    /// </summary>
    private static readonly (int Bone, Vector3 Offset)[] BootsOrnaments = { (4, new Vector3(20f, 15f, -10f)), (11, new Vector3(20f, 15f, 10f)) };

    /// <remarks>
    /// Glow on weapons and armor parts, shown once the item is past +14.
    /// </remarks>
    public static void EmitNextGrade(ItemLinkEffect e, PlayerObject player)
    {
        // One time value is used for both weapons and all armor parts.
        double t = e.WorldTime;
        // The first weapon always uses bones 27 and 28.
        EmitNextGradeWeapon(e, player.Weapon1, 27, 28, t);
        // The second weapon uses bones 36 and 37 unless it is a bow, when it uses 27 and 28.
        // EmitNextGradeWeapon also forces 27 and 28 for bows, so the two checks agree.
        bool weapon2IsBow = player.Weapon2?.MaterialItemGroup == Bow;
        EmitNextGradeWeapon(e, player.Weapon2, weapon2IsBow ? 27 : 36, weapon2IsBow ? 28 : 37, t);

        // One pulse is shared by all five armor parts, so their glows beat together.
        float pulse = AbsSin(t * 0.01);
        EmitNextGradeArmor(e, player.Helm, HelmOrnaments, pulse);
        EmitNextGradeArmor(e, player.Armor, ArmorOrnaments, pulse);
        EmitNextGradeArmor(e, player.Pants, PantsOrnaments, pulse);
        EmitNextGradeArmor(e, player.Gloves, GlovesOrnaments, pulse);
        EmitNextGradeArmor(e, player.Boots, BootsOrnaments, pulse);
    }

    private static void EmitNextGradeWeapon(ItemLinkEffect e, ModelObject weapon, int bone, int bone2, double t)
    {
        // Draws nothing unless the weapon exists, is not hidden, has a model and has an ItemLevel
        // of at least 15.
        if (weapon == null || weapon.Hidden || weapon.Model == null || weapon.ItemLevel < 15)
            return;

        // A bow always uses bones 27 and 28, whichever bones the caller passed.
        if (weapon.MaterialItemGroup == Bow)
        {
            bone = 27;
            bone2 = 28;
        }

        Vector3 orange = V(1f, 0.6f, 0f);
        // Three orange lights run along the bone at offsets 0, 10 and 20.
        e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(bone, 0f), 0.6f, orange);
        e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(bone, 10f), 0.6f, orange);
        e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(bone, 20f), 0.6f, orange);

        Vector3 pos = e.Bone(bone2, 10f);
        float pulse = AbsSin(t * 0.002);
        e.Sprite(ItemLinkEffect.Fx.Magic, pos, 0.35f, V((0.7f * pulse) + 0.3f, (0.1f * pulse) + 0.1f, 0f));
        // The FlareRed size is 0.4 + Rand(60) * 0.006; a Rand of 50 gives 0.7.
        e.Sprite(ItemLinkEffect.Fx.FlareRed, pos, (e.Rand(60) * 0.01f * 0.6f) + 0.4f, Vector3.One);
        // This picks one of the Fx values from Mega1 upward at random each frame, so it also
        // depends on the enum order.
        e.Sprite((ItemLinkEffect.Fx)((int)ItemLinkEffect.Fx.Mega1 + e.Rand(3)), pos, ((e.Rand(80) + 10) * 0.01f), V(1f, 0.2f, 0f), e.Rand(360));
    }

    private static void EmitNextGradeArmor(ItemLinkEffect e, ModelObject part, (int Bone, Vector3 Offset)[] ornaments, float pulse)
    {
        // Uses the same visibility and level-15 test as the weapon glow.
        if (part == null || part.Hidden || part.Model == null || part.ItemLevel < 15)
            return;

        // Each ornament point gets a pulsing Magic sprite, a Shiny6 and a PinLight turned 90.
        foreach ((int bone, Vector3 offset) in ornaments)
        {
            Vector3 pos = e.Bone(bone, offset.X, offset.Y, offset.Z);
            e.Sprite(ItemLinkEffect.Fx.Magic, pos, 0.12f, V(0.2f * pulse, 0.4f * pulse, 1f * pulse));
            e.Sprite(ItemLinkEffect.Fx.Shiny6, pos, 0.4f, V(0.4f, 0.7f, 1f));
            e.Sprite(ItemLinkEffect.Fx.PinLight, pos, 0.6f, V(0.1f, 0.3f, 1f), 90f);
        }
    }

    /// <summary>
    /// Sparks thrown from the given bone while the character runs.
    /// </summary>
    private static void EmitRunSparks(ItemLinkEffect e, int bone)
    {
        // Sparks come only while the action is Run and Chance(2) passes. Other actions return
        // before any random offset is drawn.
        if (e.CharacterAction != (int)PlayerAction.Run || !e.Chance(2))
            return;
        // The origin is moved by up to ±15 on the first two axes and always by +20 on the third.
        Vector3 origin = e.Bone(bone, 0f) + new Vector3(e.Rand(30) - 15f, e.Rand(30) - 15f, 20f);
        // Four sparks share one origin, each with its own random value from Rand(60) + 150; a Rand
        // of 30 gives 180.
        for (int i = 0; i < 4; i++)
            e.GravitySpark(origin, e.Rand(60) + 60 + 90);
    }

    /// <summary>
    /// Spear effects. This emitter gets only lum, because neither case animates with time.
    /// </summary>
    private static void EmitSpear(ItemLinkEffect e, int index, float lum)
    {
        switch (index)
        {
            case 10:
                {
                    Vector3 color = V(lum * 0.2f, lum * 0.1f, lum * 0.8f);
                    // Bones 1 through 8 each get one lum-tinted light.
                    for (int i = 1; i < 9; i++)
                        e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(i, 0, 0, 0), 1.3f, color);
                }
                break;

            case 11:
                {
                    Vector3 pink = V(0.9f, 0.2f, 0.7f);
                    // Bones 3 and 4 each get two stacked Shiny6 sprites of sizes 0.8 and 0.3.
                    foreach (int bone in new[] { 3, 4 })
                    {
                        Vector3 pos = e.Bone(bone, 0, 0, 0);
                        e.Sprite(ItemLinkEffect.Fx.Shiny6, pos, 0.8f, pink);
                        e.Sprite(ItemLinkEffect.Fx.Shiny6, pos, 0.3f, pink);
                    }
                    e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(5, 0, 0, 0), 1.5f, V(0.2f, 0.9f, 0.1f));
                }
                break;
        }
    }

    private static void EmitShield(ItemLinkEffect e, int index, double t, float lum)
    {
        switch (index)
        {
            case 15:
                {
                    // Blue is twice lum, and the light size is lum + 1.5, so both flicker with the
                    // per-call random value.
                    Vector3 color = V(lum * 0.6f, lum * 0.6f, lum * 2f);
                    Vector3 pos = e.Bone(1, 15, -15, 0);
                    e.Sprite(ItemLinkEffect.Fx.Shiny1, pos, 1.5f, color);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, lum + 1.5f, color);
                }
                break;

            case 17:
                {
                    Vector3 color = V(0.8f, 0.6f, 0.2f);
                    // Bones 4 through 10 each get a steady light.
                    for (int i = 4; i <= 10; i++)
                        e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(i, 0, 0, 0), 1.5f, color);
                    // pulse spans 0..1 and sets the grey of all three FlareRed sprites on bones
                    // 1..3.
                    float pulse = AbsSin(t * 0.0005);
                    Vector3 flareColor = V(pulse, pulse, pulse);
                    e.Sprite(ItemLinkEffect.Fx.FlareRed, e.Bone(1, 0, 0, 0), 0.5f, flareColor);
                    e.Sprite(ItemLinkEffect.Fx.FlareRed, e.Bone(2, 0, 0, 0), 0.3f, flareColor);
                    e.Sprite(ItemLinkEffect.Fx.FlareRed, e.Bone(3, 0, 0, 0), 0.3f, flareColor);
                }
                break;

            case 18:
                {
                    Vector3 pos = e.Bone(1, 0, 0, 0);
                    e.Sprite(ItemLinkEffect.Fx.Light, pos, 2f, V(0.9f, 0f, 0.2f));
                }
                break;

            case 20:
                {
                    // pulse spans 0.1..1.1, so the glow never goes fully dark.
                    float pulse = Math.Abs(Sin(t * 0.001)) + 0.1f;
                    // The colour keeps the ratio 0.8 : 0.3 : 0.8 while pulse scales it. Bones 1
                    // through 9 all share it.
                    Vector3 color = V(0.8f * pulse, 0.3f * pulse, 0.8f * pulse);
                    for (int i = 1; i <= 9; i++)
                        e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(i, 0, 0, 0), 1.5f, color);
                }
                break;

            case 21:
                {
                    // Same pulse as index 20. Bones 4..7 get the blue tone at size 1.2 and bones
                    // 8..13 a teal tone at size 1.4.
                    float pulse = Math.Abs(Sin(t * 0.001)) + 0.1f;
                    Vector3 color = V(0.2f * pulse, 0.2f * pulse, 0.8f * pulse);
                    for (int i = 4; i <= 7; i++)
                        e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(i, 0, 0, 0), 1.2f, color);
                    color = V(0.2f * pulse, 0.6f * pulse, 0.6f * pulse);
                    for (int i = 8; i <= 13; i++)
                        e.Sprite(ItemLinkEffect.Fx.Light, e.Bone(i, 0, 0, 0), 1.4f, color);
                }
                break;
        }
    }
}
