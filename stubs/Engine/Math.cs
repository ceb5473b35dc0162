// Stand-in for the engine's math value types: plain float arithmetic the plug-in calls.
using System;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        /// <summary>
        /// Vector3.right, Scale, Angle, Min and Max are internal in this stub, while Unity exposes
        /// them publicly.
        /// </summary>
        internal static Vector3 right => new Vector3(1, 0, 0);
        public float this[int i] { get => i == 0 ? x : i == 1 ? y : z; set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; } }
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() { this = normalized; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;
        public override string ToString() => "(" + x.ToString("0.00") + ", " + y.ToString("0.00") + ", " + z.ToString("0.00") + ")";
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float SqrMagnitude(Vector3 a) => a.sqrMagnitude;
        internal static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 MoveTowards(Vector3 a, Vector3 b, float step) { var d = b - a; float m = d.magnitude; return m <= step || m == 0f ? b : a + d / m * step; }
        public static Vector3 ClampMagnitude(Vector3 v, float max) => v.sqrMagnitude > max * max ? v.normalized * max : v;
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 n) { float s = Dot(n, n); return s < 1e-10f ? v : v - n * (Dot(v, n) / s); }
        internal static float Angle(Vector3 a, Vector3 b) { float d = (float)Math.Sqrt(a.sqrMagnitude * b.sqrMagnitude); return d < 1e-10f ? 0f : (float)Math.Acos(Mathf.Clamp(Dot(a, b) / d, -1f, 1f)) * Mathf.Rad2Deg; }
        internal static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        internal static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    }

    /// <summary>
    /// Vector2 here has only its two fields, without Unity's constructor, operators or helpers.
    /// </summary>
    public struct Vector2
    {
        public float x, y;
    }

    public struct Quaternion
    {
        /// <summary>
        /// The components and the constructor are internal here, while Unity's Quaternion makes
        /// them public.
        /// </summary>
        internal float x, y, z, w;
        internal Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        internal static Quaternion Mul(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        internal static Vector3 Rotate(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z); var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
        internal static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        internal static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        internal static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            axis = axis.normalized; float h = degrees * Mathf.Deg2Rad * .5f, s = (float)Math.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(h));
        }
        // Rotation order Z, then X, then Y, as the engine applies Euler angles.
        public static Quaternion Euler(float x, float y, float z) => Mul(Mul(AngleAxis(y, Vector3.up), AngleAxis(x, Vector3.right)), AngleAxis(z, Vector3.forward));
        internal Vector3 eulerAngles
        {
            get
            {
                Vector3 f = Rotate(this, Vector3.forward), u = Rotate(this, Vector3.up);
                float pitch = (float)Math.Asin(Mathf.Clamp(-f.y, -1f, 1f)) * Mathf.Rad2Deg;
                float yaw = (float)Math.Atan2(f.x, f.z) * Mathf.Rad2Deg;
                var flat = Euler(pitch, yaw, 0f); var r = Rotate(Inverse(flat), u);
                float roll = (float)Math.Atan2(-r.x, r.y) * Mathf.Rad2Deg;
                return new Vector3(Wrap(pitch), Wrap(yaw), Wrap(roll));
            }
        }
        private static float Wrap(float a) => (a % 360f + 360f) % 360f;
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        internal static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            if (forward.sqrMagnitude < 1e-10f) return identity;
            var f = forward.normalized;
            float yaw = (float)Math.Atan2(f.x, f.z) * Mathf.Rad2Deg, pitch = (float)Math.Asin(Mathf.Clamp(-f.y, -1f, 1f)) * Mathf.Rad2Deg;
            var q = Euler(pitch, yaw, 0f); var u = Vector3.ProjectOnPlane(up, f);
            if (u.sqrMagnitude < 1e-8f) return q;
            var local = Rotate(Inverse(q), u);
            return Mul(q, AngleAxis((float)Math.Atan2(-local.x, local.y) * Mathf.Rad2Deg, Vector3.forward));
        }
        public static Quaternion FromToRotation(Vector3 a, Vector3 b)
        {
            var axis = Vector3.Cross(a, b); float angle = Vector3.Angle(a, b);
            if (axis.sqrMagnitude < 1e-10f) { if (Vector3.Dot(a, b) >= 0) return identity; axis = Vector3.Cross(a, Math.Abs(a.x) < .9f ? Vector3.right : Vector3.up); }
            return AngleAxis(angle, axis);
        }
        public static float Angle(Quaternion a, Quaternion b) => (float)Math.Acos(Math.Min(Math.Abs(Dot(a, b)), 1f)) * 2f * Mathf.Rad2Deg;
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t); float d = Dot(a, b);
            if (d < 0) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); d = -d; }
            float wa = 1f - t, wb = t;
            if (d < .9995f) { float th = (float)Math.Acos(d), s = (float)Math.Sin(th); wa = (float)Math.Sin((1 - t) * th) / s; wb = (float)Math.Sin(t * th) / s; }
            var r = new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
            float m = (float)Math.Sqrt(Dot(r, r)); return new Quaternion(r.x / m, r.y / m, r.z / m, r.w / m);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1); public static Color black => new Color(0, 0, 0);
        public static Color red => new Color(1, 0, 0); public static Color cyan => new Color(0, 1, 1);
        public static Color Lerp(Color x, Color y, float t) { t = Mathf.Clamp01(t); return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t); }
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
        /// <summary>
        /// Compares each channel exactly, unlike Unity, which compares two colours as Vector4
        /// values within a small tolerance.
        /// </summary>
        public static bool operator ==(Color c, Color d) => c.r == d.r && c.g == d.g && c.b == d.b && c.a == d.a;
        public static bool operator !=(Color c, Color d) => !(c == d);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => r.GetHashCode() ^ g.GetHashCode() << 2 ^ b.GetHashCode() >> 2 ^ a.GetHashCode() >> 1;
        public override string ToString() => "RGBA(" + r.ToString("0.000") + ", " + g.ToString("0.000") + ", " + b.ToString("0.000") + ", " + a.ToString("0.000") + ")";
    }

    /// <summary>
    /// Rect here holds only its four fields, without Unity's position, size, min, max or Contains
    /// members.
    /// </summary>
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * .5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * .5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Contains(Vector3 p) { var a = min; var b = max; return p.x >= a.x && p.x <= b.x && p.y >= a.y && p.y <= b.y && p.z >= a.z && p.z <= b.z; }
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Min(Vector3.Max(p, min), max);
        internal float SqrDistance(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude;
        internal bool Intersects(Bounds o) { var a = min; var b = max; var c = o.min; var d = o.max; return a.x <= d.x && b.x >= c.x && a.y <= d.y && b.y >= c.y && a.z <= d.z && b.z >= c.z; }
        internal void Encapsulate(Vector3 p) { var a = Vector3.Min(min, p); var b = Vector3.Max(max, p); center = (a + b) * .5f; extents = (b - a) * .5f; }
        public void Encapsulate(Bounds o) { Encapsulate(o.min); Encapsulate(o.max); }
        /// <summary>Slab test; a ray starting inside hits at distance 0.</summary>
        public bool IntersectRay(Ray ray, out float distance) => Slab(ray.origin, ray.direction, float.PositiveInfinity, out distance, out _);
        /// <summary>Distance along dir to the entry face (axis -1 when the start is inside), within max.</summary>
        internal bool Slab(Vector3 origin, Vector3 dir, float maxDistance, out float near, out int axis)
        {
            near = 0f; axis = -1; float far = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-8f) { if (origin[i] < min[i] || origin[i] > max[i]) return false; continue; }
                float t1 = (min[i] - origin[i]) / dir[i], t2 = (max[i] - origin[i]) / dir[i];
                if (t1 > t2) { var t = t1; t1 = t2; t2 = t; }
                if (t1 > near) { near = t1; axis = i; }
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            return true;
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        internal Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float d) => origin + direction * d;
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI, Infinity = float.PositiveInfinity;
        /// <summary>
        /// Deg2Rad is internal here, while Unity's Mathf.Deg2Rad is public.
        /// </summary>
        internal const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static float Abs(float v) => Math.Abs(v);
        public static float Min(float a, float b) => a < b ? a : b; public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b; public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float a, float b) => v < a ? a : v > b ? b : v;
        public static int Clamp(int v, int a, int b) => v < a ? a : v > b ? b : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float a, float b, float d) => Math.Abs(b - a) <= d ? b : a + Math.Sign(b - a) * d;
        public static float Sin(float v) => (float)Math.Sin(v); public static float Cos(float v) => (float)Math.Cos(v);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float v) => (float)Math.Sqrt(v); public static float Pow(float a, float b) => (float)Math.Pow(a, b);
        public static float Floor(float v) => (float)Math.Floor(v); public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
        internal static float DeltaAngle(float a, float b) { float d = b - a - (float)Math.Floor((b - a) / 360f) * 360f; return d > 180f ? d - 360f : d; }
    }

    /// <summary>
    /// Random is empty in this stub, while Unity's Random provides value, Range, insideUnitSphere
    /// and more.
    /// </summary>
    public static class Random { }
}
