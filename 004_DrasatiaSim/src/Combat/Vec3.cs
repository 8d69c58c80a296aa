using System;

namespace Drasatia.Sim.Combat;

/// <summary>
/// A point in the world. The sim walks and measures on the ground plane (X/Z); Y is carried
/// along for the client and never counts in a distance.
/// </summary>
public readonly struct Vec3
{
    public float X { get; }
    public float Y { get; }
    public float Z { get; }

    public Vec3(float x, float y, float z) { X = x; Y = y; Z = z; }

    public static readonly Vec3 Zero = default;

    /// <summary>Length on the ground plane.</summary>
    public float LengthXZ => MathF.Sqrt(X * X + Z * Z);

    public static float DistanceXZ(Vec3 a, Vec3 b) => (a - b).LengthXZ;

    /// <summary>
    /// Steps from <paramref name="from"/> toward <paramref name="to"/> on the ground plane by at most
    /// <paramref name="maxStep"/>; lands on the target when it is in reach and never overshoots.
    /// Keeps from's height.
    /// </summary>
    public static Vec3 MoveTowardsXZ(Vec3 from, Vec3 to, float maxStep)
    {
        if (maxStep <= 0) return from;
        float dx = to.X - from.X, dz = to.Z - from.Z;
        float dist = MathF.Sqrt(dx * dx + dz * dz);
        if (dist <= maxStep) return new Vec3(to.X, from.Y, to.Z);
        float f = maxStep / dist;
        return new Vec3(from.X + dx * f, from.Y, from.Z + dz * f);
    }

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator *(Vec3 a, float k) => new(a.X * k, a.Y * k, a.Z * k);
}
