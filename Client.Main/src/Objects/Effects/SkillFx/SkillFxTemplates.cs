namespace Client.Main.Objects.Effects.SkillFx;

using Microsoft.Xna.Framework;

/// <summary>
/// Particle templates (mu_3dmodel.cpp CreateFire / CreateSpark / ...). Each method fills a particle
/// from the pool; the depth quad batch draws them camera-facing with the recorded blend.
/// </summary>
public static class SkillFxTemplates
{
    /// <summary>
    /// Fire wisp at the muzzle (CreateFire): either flies off along its angle while shrinking, or
    /// drifts slowly with damped velocity; Strip4 frames with a random roll.
    /// </summary>
    public static SkillFxParticle Fire(byte slot, Vector3 position, Vector3 angleDeg, Vector3 light, float scale, bool shrink)
    {
        var particle = SkillFxParticlePool.Create(slot, position, 24f, scale, light);
        particle.Sheet = SkillFxSheet.Strip4;
        particle.FadeWithLife = true;
        particle.GravityAccel = 0.004f;
        particle.GravityToPosition = 10f;

        if (shrink)
        {
            // With Rand(16) giving 0-15, the launch speed along -Y is 3.2 to 4.7 before it is
            // turned to the given angle.
            particle.Velocity = SkillFxMath.Rotate(new Vector3(0f, -(SkillFxMath.Rand(16) + 32) * 0.1f, 0f), angleDeg);
            particle.ScaleMul = 0.95f;
        }
        else
        {
            // Rand(32)-16 spans -16 to 15, so the slow wisp can drift either way along the rotated
            // axis, at up to 1.6.
            particle.Velocity = SkillFxMath.Rotate(new Vector3(0f, -(SkillFxMath.Rand(32) - 16) * 0.1f, 0f), angleDeg);
            particle.GravityToScale = 1f;
            particle.VelocityDamping = 0.98f;
        }

        // The random roll in whole degrees keeps neighboring wisps from showing the same frame
        // orientation.
        particle.Rotation = MathHelper.ToRadians(SkillFxMath.Rand(360));
        return particle;
    }

    /// <summary>
    /// Golden spark burst (CreateSpark) for the thunder finale.
    /// </summary>
    public static SkillFxParticle Spark(byte slot, Vector3 position, bool big)
    {
        var scale = (SkillFxMath.Rand(4) + 4) * 0.1f;
        var velocity = new Vector3(0f, (SkillFxMath.Rand(20) + 20) * 0.1f, 0f);
        if (big)
        {
            // Big sparks are twice the size and three times the speed: 0.8-1.4 in scale and 6-11.7
            // in speed.
            scale *= 2f;
            velocity *= 3f;
        }

        var life = SkillFxMath.Rand(16) + 24;
        SkillFxParticle particle = SkillFxParticlePool.Create(slot, position, life, scale, Vector3.One);
        // The spark keeps its upward component and gets a random compass heading.
        particle.Velocity = SkillFxMath.RotateYaw(velocity, SkillFxMath.Rand(360));
        particle.Gravity = SkillFxMath.Rand(16) + 6; // random gravity in [6,22) per particle
        particle.GravityAccel = -2f;
        particle.GravityToPosition = 1f;
        particle.GroundBounce = true;
        particle.FadeWithLife = true;
        particle.MaxLife = 16.0001f;
        particle.Life = life;
        return particle;
    }

    /// <summary>
    /// Grid4x4 sheet explosion burst.
    /// </summary>
    public static SkillFxParticle Explosion(byte slot, Vector3 position, float scale)
    {
        var particle = SkillFxParticlePool.Create(slot, position, 20f, scale, Vector3.One);
        particle.Sheet = SkillFxSheet.Grid4x4;
        return particle;
    }

    /// <summary>
    /// Strip4 fireball burst for the Dinorant impact.
    /// </summary>
    public static SkillFxParticle DinoExplosion(byte slot, Vector3 position, float scale)
    {
        var particle = SkillFxParticlePool.Create(slot, position, 12f, scale, Vector3.One);
        particle.Sheet = SkillFxSheet.Strip4;
        return particle;
    }
}
