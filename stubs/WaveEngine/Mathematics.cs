// Stand-in for the engine core: WaveEngine.Mathematics, with only the members the three parts use.
using System;

namespace WaveEngine.Mathematics
{
    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            this.X = x;
            this.Y = y;
        }
    }

    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
        }

        public static Vector3 UnitX => new Vector3(1, 0, 0);

        public static Vector3 UnitY => new Vector3(0, 1, 0);

        public static Vector3 UnitZ => new Vector3(0, 0, 1);

        public override string ToString() => $"{this.X},{this.Y},{this.Z}";
    }

    public struct Quaternion
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Quaternion(float x, float y, float z, float w)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
            this.W = w;
        }

        public static Quaternion Identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion CreateFromAxisAngle(Vector3 axis, float angle)
        {
            float half = angle * 0.5f;
            float s = MathF.Sin(half);
            return new Quaternion(axis.X * s, axis.Y * s, axis.Z * s, MathF.Cos(half));
        }

        /// <summary>Hamilton product left * right; the result may alias either input.</summary>
        public static void Multiply(ref Quaternion left, ref Quaternion right, out Quaternion result)
        {
            Quaternion l = left, r = right;
            result = new Quaternion(
                (l.W * r.X) + (l.X * r.W) + (l.Y * r.Z) - (l.Z * r.Y),
                (l.W * r.Y) - (l.X * r.Z) + (l.Y * r.W) + (l.Z * r.X),
                (l.W * r.Z) + (l.X * r.Y) - (l.Y * r.X) + (l.Z * r.W),
                (l.W * r.W) - (l.X * r.X) - (l.Y * r.Y) - (l.Z * r.Z));
        }

        public static Quaternion operator *(Quaternion left, Quaternion right)
        {
            Multiply(ref left, ref right, out var result);
            return result;
        }

        public override string ToString() => $"{this.X},{this.Y},{this.Z},{this.W}";
    }

    public static class MathHelper
    {
        public const float PiOver2 = MathF.PI / 2;

        public static float ToRadians(double degrees) => (float)(degrees * Math.PI / 180.0);
    }
}

namespace WaveEngine.Mathematics
{
    public struct Vector4
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Vector4(float x, float y, float z, float w)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
            this.W = w;
        }
    }

    public struct Rectangle
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public int Left => this.X;

        public int Top => this.Y;

        public int Right => this.X + this.Width;

        public int Bottom => this.Y + this.Height;
    }
}
