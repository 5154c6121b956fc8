// Stand-in for the game's double-precision math types, Vector3d and QuaternionD.
using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Holds only the members these files use. The game's Vector3d also has members such as Dot, Cross
/// and Distance, which code built against this stub cannot call.
/// </summary>
public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3d zero => new Vector3d(0, 0, 0);

    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);
    public Vector3d normalized { get { double m = magnitude; return m > 0 ? this / m : zero; } }
    /// <summary>The game's swap of the y and z axes, between orbit and world frames.</summary>
    public Vector3d xzy => new Vector3d(x, z, y);

    public static Vector3d Lerp(Vector3d a, Vector3d b, double t)
    {
        t = Math.Max(0, Math.Min(1, t));
        return a + (b - a) * t;
    }

    public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    /// <summary>Its own operator, so the float operand is widened before the subtraction.</summary>
    public static Vector3d operator -(Vector3d a, Vector3 b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3d operator -(Vector3d a) { return new Vector3d(-a.x, -a.y, -a.z); }
    public static Vector3d operator *(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
    public static Vector3d operator *(double d, Vector3d a) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
    public static Vector3d operator /(Vector3d a, double d) { return new Vector3d(a.x / d, a.y / d, a.z / d); }

    public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
    public static implicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }

    public override string ToString()
    {
        return string.Format(CultureInfo.InvariantCulture, "[{0}, {1}, {2}]", x, y, z);
    }
}

/// <summary>
/// The game's QuaternionD also has builders such as AngleAxis and Euler, which this stub lacks.
/// </summary>
public struct QuaternionD
{
    public double x, y, z, w;
    public QuaternionD(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static QuaternionD identity => new QuaternionD(0, 0, 0, 1);

    public static QuaternionD Inverse(QuaternionD q)
    {
        double n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        return n > 0 ? new QuaternionD(-q.x / n, -q.y / n, -q.z / n, q.w / n) : identity;
    }

    public static QuaternionD operator *(QuaternionD a, QuaternionD b)
    {
        return new QuaternionD(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }

    public static Vector3d operator *(QuaternionD q, Vector3d v)
    {
        // v + 2w(u x v) + 2u x (u x v), with u the vector part.
        double tx = 2 * (q.y * v.z - q.z * v.y), ty = 2 * (q.z * v.x - q.x * v.z), tz = 2 * (q.x * v.y - q.y * v.x);
        return new Vector3d(
            v.x + q.w * tx + (q.y * tz - q.z * ty),
            v.y + q.w * ty + (q.z * tx - q.x * tz),
            v.z + q.w * tz + (q.x * ty - q.y * tx));
    }

    public static explicit operator Quaternion(QuaternionD q) { return new Quaternion((float)q.x, (float)q.y, (float)q.z, (float)q.w); }
    public static explicit operator QuaternionD(Quaternion q) { return new QuaternionD(q.x, q.y, q.z, q.w); }
}
