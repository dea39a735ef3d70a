// Stand-in for ScriptHookVDotNet's GTA.Math.Vector3: only the members TorlaTro calls.
using System;

namespace GTA.Math
{
    public struct Vector3 : IEquatable<Vector3>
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

        public float Length() => (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);

        public float DistanceTo(Vector3 position) => (position - this).Length();

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static Vector3 operator *(Vector3 a, float scale) => new Vector3(a.X * scale, a.Y * scale, a.Z * scale);

        public bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;

        public override bool Equals(object obj) => obj is Vector3 && Equals((Vector3)obj);

        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 2) ^ (Z.GetHashCode() >> 2);
    }
}
