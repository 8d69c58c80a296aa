using Drasatia.Sim;
using UnityEngine;

namespace Drasatia.Client.Game;

/// <summary>
/// Full VFX-hero treatment for a handful of signature spells:
/// each is a multi-phase production - travel, impact, aftershock, lingering ambience.
/// </summary>
public static class SignatureFx
{
    /// <summary>
    /// These ids match the case labels in Play. Keep the two in sync when adding a signature.
    /// </summary>
    public static readonly string[] Skills = { "meteor", "arrow_rain", "frost_ring", "whirling_steel", "sanctuary", "bone_spear", "death_mark", "raise_bones" };

    /// <summary>Plays the signature for this skill if it has one. Returns true when it did.</summary>
    public static bool Play(string skillId, Vector3 caster, Vector3 hand, Vector3 target, float radius, float targetHeight)
    {
        switch (skillId)
        {
            case "meteor":
            {   // sky fire descending onto the spot, school-dark rock, then a crater
                Vector3 center = target;
                // Falls from 18 up and offset to one side, giving a slanted approach that lands
                // 0.3 above the spot.
                SchoolFx.Fly(center + new Vector3(-6, 18, -4), center + Vector3.up * 0.3f, 0.7f, new Color(1f, 0.5f, 0.12f), 1.4f, () =>
                {
                    // The radius is floored at 2. At that floor the blast radius is 2.6 and the
                    // outer ring is 3.6.
                    SchoolFx.GroundBlast(center, School.Fire, Mathf.Max(2f, radius) * 1.3f);
                    Fx.Ring(center, new Color(1f, 0.7f, 0.3f), Mathf.Max(2f, radius) * 1.8f, 0.6f);
                    SchoolFx.Burst(center + Vector3.up * 0.5f, 26, 1.2f, 1.1f, 2f, -0.25f, 1.2f, new Color(0.18f, 0.14f, 0.12f, 0.7f), new Color(0.3f, 0.25f, 0.2f, 0.5f), additive: false);
                    SchoolFx.Flash(center + Vector3.up * 2f, new Color(1f, 0.55f, 0.2f), 16, 8, 0.6f);
                });
                return true;
            }
            case "arrow_rain":
            {   // a sky's worth of arrows in a loose pattern around the spot
                Vector3 center = target;
                float r = Mathf.Max(2f, radius);
                for (int i = 0; i < 16; i++)
                {
                    // Each iteration declares its own land, so every callback hits its own spot
                    // rather than the last one.
                    var off = Random.insideUnitCircle * r;
                    Vector3 land = center + new Vector3(off.x, 0.2f, off.y);
                    // Staggered heights and flight times (0.35–0.6 s) keep the arrows from landing
                    // in unison.
                    SchoolFx.Fly(land + new Vector3(-1.5f, 12f + Random.value * 3f, -1f), land, 0.35f + Random.value * 0.25f, new Color(1f, 0.92f, 0.7f), 0.18f, () =>
                    {
                        SchoolFx.Impact(land, School.Physical, 0.6f);
                    });
                }
                Fx.Ring(center, new Color(1f, 0.9f, 0.6f), r, 0.5f);
                return true;
            }
            case "frost_ring":
            {   // a wave of crystals racing out and up around the caster, freezing as they go
                for (int i = 0; i < 14; i++)
                {
                    // 14 evenly spaced angles, about 25.7° apart, give a full circle.
                    float a = i * Mathf.PI * 2f / 14f;
                    Vector3 dir = new Vector3(Mathf.Cos(a), 0.2f, Mathf.Sin(a));
                    // The bursts sit at 80% of the radius, floored at 2, with a small upward tilt
                    // from dir.y.
                    SchoolFx.Burst(caster + dir * Mathf.Max(2f, radius) * 0.8f, 8, 5f, 0.14f, 0.5f, 0.6f, 0.15f,
                        new Color(0.85f, 0.95f, 1f), new Color(0.5f, 0.8f, 1f), stretch: true, upward: true);
                }
                Fx.Ring(caster, new Color(0.6f, 0.85f, 1f), Mathf.Max(2f, radius) * 1.1f, 0.7f);
                return true;
            }
            case "whirling_steel":
            {   // a flurry of blades around the caster
                for (int i = 0; i < 12; i++)
                {
                    float a = i * Mathf.PI * 2f / 12f;
                    Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    SchoolFx.Burst(caster + dir * 1.6f + new Vector3(0, 1f, 0), 12, 7f, 0.14f, 0.35f, 0f, 0.1f, Color.white, new Color(1f, 0.85f, 0.5f), stretch: true, upward: false);
                }
                Fx.Ring(caster, new Color(1f, 0.95f, 0.8f), 2.2f, 0.35f);
                SchoolFx.Flash(caster + Vector3.up, new Color(1f, 0.9f, 0.7f), 7, 3f, 0.25f);
                return true;
            }
            case "sanctuary":
            {   // a benediction bursting from the caster: gold lifting, a dome of rings
                SchoolFx.Burst(caster, 100, 7f, 0.32f, 1.6f, -0.8f, 1.6f, new Color(1f, 0.95f, 0.7f), new Color(1f, 0.85f, 0.4f), upward: true);
                Fx.Ring(caster, new Color(1f, 0.95f, 0.7f), Mathf.Max(2f, radius) * 0.6f, 0.9f);
                Fx.Ring(caster, new Color(1f, 0.9f, 0.5f), Mathf.Max(3f, radius), 1.2f);
                SchoolFx.Flash(caster + Vector3.up * 3f, new Color(1f, 0.9f, 0.6f), 14, 5, 1.4f);
                return true;
            }
            case "bone_spear":
            {   // five spears arrive in a spread and drive down into the target
                for (int i = 0; i < 5; i++)
                {
                    Vector3 end = target + Vector3.up * targetHeight * 0.6f + Random.insideUnitSphere * 0.3f;
                    // Durations step from 0.18 to 0.34 s, so the five spears land one after
                    // another.
                    SchoolFx.Fly(hand + Random.insideUnitSphere * 0.2f, end, 0.18f + i * 0.04f, new Color(0.9f, 0.88f, 0.78f), 0.22f, () =>
                    {
                        SchoolFx.Burst(end, 8, 3f, 0.08f, 0.35f, 0.8f, 0.1f, new Color(0.95f, 0.93f, 0.85f), new Color(0.6f, 0.58f, 0.5f), additive: false, stretch: true);
                    });
                }
                return true;
            }
            case "death_mark":
            {   // a brand of void and a wisp descending into the target
                // Placed 0.6 above the target's height so the brand shows over the head.
                Vector3 at = target + Vector3.up * (targetHeight + 0.6f);
                SchoolFx.Burst(at, 45, 1f, 0.7f, 1.4f, -0.1f, 0.35f, new Color(0.25f, 0.05f, 0.35f, 0.85f), new Color(0.6f, 0.2f, 0.9f, 0.7f), additive: false);
                SchoolFx.Burst(at, 24, 2.0f, 0.2f, 1.0f, 0f, 0.2f, new Color(0.85f, 0.45f, 1f), Color.white);
                Fx.Ring(target, new Color(0.6f, 0.2f, 0.9f), 1.4f, 0.8f);
                SchoolFx.Flash(at, new Color(0.6f, 0.2f, 1f), 6, 4, 0.5f);
                return true;
            }
            case "raise_bones":
            {   // bones shooting up out of the earth at the spot
                SchoolFx.Burst(target, 45, 6f, 0.2f, 0.9f, 1.4f, 0.8f, new Color(0.95f, 0.92f, 0.82f), new Color(0.7f, 0.68f, 0.6f), additive: false, stretch: true, upward: true);
                SchoolFx.Burst(target, 16, 1f, 0.9f, 1.2f, -0.05f, 1f, new Color(0.35f, 0.3f, 0.25f, 0.6f), new Color(0.5f, 0.45f, 0.4f, 0.4f), additive: false);
                SchoolFx.Burst(target, 20, 2.5f, 0.25f, 0.9f, 0f, 0.6f, new Color(0.55f, 1f, 0.6f), new Color(0.3f, 0.8f, 0.4f), upward: true);
                Fx.Ring(target, new Color(0.6f, 0.9f, 0.6f), 2f, 0.6f);
                return true;
            }
        }
        return false;
    }
}
