/*
 * Stand-in for ScriptHookVDotNet's GTA.Math, not the real library: the two vector types with only
 * the members the script calls, doing real arithmetic.
 */
using System.Globalization;

namespace GTA.Math
{
    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero => new Vector3(0f, 0f, 0f);

        public float LengthSquared() => X * X + Y * Y + Z * Z;

        public float Length() => (float)System.Math.Sqrt(LengthSquared());

        /// <summary>
        /// Scales the vector to length 1; a zero vector stays zero.
        /// </summary>
        public void Normalize()
        {
            float length = Length();
            if (length > 0f)
            {
                X /= length;
                Y /= length;
                Z /= length;
            }
        }

        public float DistanceToSquared(Vector3 other) => (this - other).LengthSquared();

        public float DistanceTo(Vector3 other) => (this - other).Length();

        public static Vector3 Lerp(Vector3 start, Vector3 end, float amount) => start + (end - start) * amount;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static Vector3 operator -(Vector3 v) => new Vector3(-v.X, -v.Y, -v.Z);

        public static Vector3 operator *(Vector3 v, float scale) => new Vector3(v.X * scale, v.Y * scale, v.Z * scale);

        public static Vector3 operator *(float scale, Vector3 v) => v * scale;

        /// <summary>
        /// This stub prints "(x, y, z)" to two decimals in the invariant culture, unlike
        /// ScriptHookVDotNet, which writes "X:… Y:… Z:…" in the current culture.
        /// </summary>
        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", X, Y, Z);
    }
}
