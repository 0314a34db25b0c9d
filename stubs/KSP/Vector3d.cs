// Stand-in for KSP's double-precision Vector3d, written from scratch for this plug-in so it can
// compile and run without KSP. It is not KSP's code. Like KSP's type it converts implicitly to and
// from UnityEngine.Vector3 (so mixing the two in one operator is ambiguous; cast one side).
using System;
using System.Globalization;
using UnityEngine;

public struct Vector3d : IEquatable<Vector3d>
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3d zero => new Vector3d(0.0, 0.0, 0.0);

    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);
    public Vector3d normalized => Normalize(this);
    public Vector3d xzy => new Vector3d(x, z, y);

    public static Vector3d Normalize(Vector3d v) { double m = v.magnitude; return m > 1e-5 ? v / m : zero; }
    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3d Cross(Vector3d a, Vector3d b) => new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static double Angle(Vector3d from, Vector3d to)
    {
        double denom = Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
        if (denom < 1e-15) return 0.0;
        return Math.Acos(Math.Max(-1.0, Math.Min(1.0, Dot(from, to) / denom))) * (180.0 / Math.PI);
    }

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator *(double d, Vector3d a) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3d a, Vector3d b) => (a - b).sqrMagnitude < 1e-10;
    public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);

    // Rotation of a double vector by a (normalised) Unity quaternion, in double precision.
    public static Vector3d operator *(Quaternion q, Vector3d v)
    {
        double qx = q.x, qy = q.y, qz = q.z, qw = q.w, n = Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
        if (n > 0.0) { qx /= n; qy /= n; qz /= n; qw /= n; }
        double tx = 2 * (qy * v.z - qz * v.y), ty = 2 * (qz * v.x - qx * v.z), tz = 2 * (qx * v.y - qy * v.x);
        return new Vector3d(v.x + qw * tx + qy * tz - qz * ty, v.y + qw * ty + qz * tx - qx * tz, v.z + qw * tz + qx * ty - qy * tx);
    }

    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);

    public bool Equals(Vector3d o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z);
    public override bool Equals(object other) => other is Vector3d v && Equals(v);
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
    public override string ToString() => "[" + x.ToString(CultureInfo.InvariantCulture) + ", " + y.ToString(CultureInfo.InvariantCulture) + ", " + z.ToString(CultureInfo.InvariantCulture) + "]";
}
