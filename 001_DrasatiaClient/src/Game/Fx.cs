using UnityEngine;

namespace Drasatia.Client.Game
{
    /// <summary>Einfache Effekte aus den Bausteinen von SchoolFx: Bodenring, Funkenstoß, Geschoss.</summary>
    public static class Fx
    {
        /// <summary>Ein Ring aus kleinen Funkenstößen am Boden um center, der nach seconds verglimmt.</summary>
        public static void Ring(Vector3 center, Color color, float radius, float seconds)
        {
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI * 2f / 16f;
                SchoolFx.Burst(center + new Vector3(Mathf.Cos(a) * radius, 0.1f, Mathf.Sin(a) * radius), 4, 0.5f, 0.3f, seconds,
                    -0.1f, 0.1f, Color.Lerp(color, Color.white, 0.4f), color, upward: true);
            }
        }

        /// <summary>Ein Funkenstoß in einer Farbe.</summary>
        public static void Burst(Vector3 pos, Color color, int count, float speed, float size, float life)
            => SchoolFx.Burst(pos, count, speed, size, life, 0f, 0.2f, Color.Lerp(color, Color.white, 0.4f), color);

        /// <summary>Ein Geschoss, das nach Abstand/Geschwindigkeit ankommt – so lange wartet
        /// GameWorld.DelayFor mit dem Treffer.</summary>
        public static void Projectile(Vector3 from, Vector3 to, Color color, float speed)
            => SchoolFx.Fly(from, to, Vector3.Distance(from, to) / speed, color, 0.3f, null);
    }
}
