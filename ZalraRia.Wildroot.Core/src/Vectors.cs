using System;

namespace ZalraRia.Wildroot;

/// <summary>A world-space vector (metres) in the game's axes: Y up, Z forward.
/// Yaws are degrees clockwise seen from above, like the game's euler y.</summary>
public readonly struct Vec3 : IEquatable<Vec3>
{
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }

    public static Vec3 Zero => new(0, 0, 0);
    public static Vec3 Forward => new(0, 0, 1);

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator -(Vec3 v) => new(-v.X, -v.Y, -v.Z);
    public static Vec3 operator *(Vec3 v, double s) => new(v.X * s, v.Y * s, v.Z * s);

    public static double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>Cross product of up with v: the horizontal right-hand perpendicular,
    /// as long as v's horizontal part (Forward gives right).</summary>
    public static Vec3 CrossUp(Vec3 v) => new(v.Z, 0, -v.X);

    public double SqrMagnitude => Dot(this, this);
    public double Magnitude => Math.Sqrt(SqrMagnitude);

    /// <summary>Unit length, or zero for a (near) zero vector.</summary>
    public Vec3 Normalized => Magnitude is var m && m > 1e-9 ? this * (1 / m) : Zero;

    /// <summary>The horizontal direction: Y dropped, then normalized.</summary>
    public Vec3 DirectionXZ => new Vec3(X, 0, Z).Normalized;

    /// <summary>Heading of the horizontal part in degrees; Forward is 0, right is 90.</summary>
    public double Yaw => Math.Atan2(X, Z) * 180 / Math.PI;

    /// <summary>Turns the vector about the up axis by the given degrees.</summary>
    public Vec3 RotateYaw(double degrees)
    {
        double r = degrees * Math.PI / 180, c = Math.Cos(r), s = Math.Sin(r);
        // Turning Forward by 90 gives (1,0,0), which Yaw reports as 90, so RotateYaw and Yaw
        // agree.
        return new(X * c + Z * s, Y, Z * c - X * s);
    }

    /// <summary>
    /// Exact comparison, so a saved axis counts as unset only when it is exactly Zero.
    /// </summary>
    public bool Equals(Vec3 other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object obj) => obj is Vec3 other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
}

/// <summary>A point on the ground plane (X and Z).</summary>
public readonly struct Point2
{
    public double X { get; }
    public double Z { get; }
    public Point2(double x, double z) { X = x; Z = z; }
}

/// <summary>A point in world space.</summary>
public readonly struct Point3
{
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public Point3(double x, double y, double z) { X = x; Y = y; Z = z; }
}
