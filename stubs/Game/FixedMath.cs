// Stand-in for the game's fixed-point math: not the real game, a plain 32.32 fixed-point replacement.
using System;
using UnityEngine;

namespace BoplFixedMath
{
    public struct Fix : IEquatable<Fix>, IComparable<Fix>
    {
        private long m_rawValue;
        private const int Shift = 32;
        private const long OneRaw = 1L << Shift;

        public static readonly Fix Zero = new Fix(0L);
        public static readonly Fix One = new Fix(OneRaw);
        public static readonly Fix Pi = (Fix)Math.PI;
        public static readonly Fix PiTimes2 = (Fix)(2 * Math.PI);
        public static readonly Fix MaxValue = new Fix(long.MaxValue);
        public static readonly Fix MinValue = new Fix(long.MinValue);

        private Fix(long raw) { m_rawValue = raw; }

        public static explicit operator Fix(int v) => new Fix((long)v << Shift);
        public static explicit operator Fix(long v) => new Fix(v << Shift);
        public static explicit operator Fix(double v) => new Fix((long)Math.Round(v * OneRaw));
        public static explicit operator Fix(float v) => (Fix)(double)v;
        public static explicit operator long(Fix f) => f.m_rawValue >> Shift;
        public static explicit operator double(Fix f) => (double)f.m_rawValue / OneRaw;
        public static implicit operator float(Fix f) => (float)((double)f.m_rawValue / OneRaw);

        public static Fix operator +(Fix a, Fix b) => new Fix(a.m_rawValue + b.m_rawValue);
        public static Fix operator -(Fix a, Fix b) => new Fix(a.m_rawValue - b.m_rawValue);
        public static Fix operator -(Fix a) => new Fix(-a.m_rawValue);
        public static Fix operator *(Fix a, Fix b) => new Fix((long)(((Int128)a.m_rawValue * b.m_rawValue) >> Shift));
        public static Fix operator /(Fix a, Fix b)
        {
            if (b.m_rawValue == 0) throw new DivideByZeroException();
            Int128 q = ((Int128)a.m_rawValue << Shift) / b.m_rawValue;
            return new Fix(q > long.MaxValue ? long.MaxValue : q < long.MinValue ? long.MinValue : (long)q);
        }
        public static Fix operator %(Fix a, Fix b) => new Fix(a.m_rawValue % b.m_rawValue);

        public static bool operator ==(Fix a, Fix b) => a.m_rawValue == b.m_rawValue;
        public static bool operator !=(Fix a, Fix b) => a.m_rawValue != b.m_rawValue;
        public static bool operator <(Fix a, Fix b) => a.m_rawValue < b.m_rawValue;
        public static bool operator >(Fix a, Fix b) => a.m_rawValue > b.m_rawValue;
        public static bool operator <=(Fix a, Fix b) => a.m_rawValue <= b.m_rawValue;
        public static bool operator >=(Fix a, Fix b) => a.m_rawValue >= b.m_rawValue;

        public bool Equals(Fix other) => m_rawValue == other.m_rawValue;
        public override bool Equals(object obj) => obj is Fix f && f.m_rawValue == m_rawValue;
        public override int GetHashCode() => m_rawValue.GetHashCode();
        public int CompareTo(Fix other) => m_rawValue.CompareTo(other.m_rawValue);
        public override string ToString() => ((double)this).ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);

        public static Fix Abs(Fix a) => a.m_rawValue < 0 ? new Fix(-a.m_rawValue) : a;
        public static int Sign(Fix a) => Math.Sign(a.m_rawValue);
        public static Fix Min(Fix a, Fix b) => a.m_rawValue < b.m_rawValue ? a : b;
        public static Fix Max(Fix a, Fix b) => a.m_rawValue > b.m_rawValue ? a : b;
        public static Fix Clamp(Fix v, Fix min, Fix max) => v < min ? min : v > max ? max : v;
        public static Fix Clamp01(Fix v) => Clamp(v, Zero, One);

        public static Fix Sqrt(Fix a)
        {
            if (a.m_rawValue <= 0) return Zero;
            UInt128 n = (UInt128)(ulong)a.m_rawValue << Shift, r = 0, bit = (UInt128)1 << 94;
            while (bit > n) bit >>= 2;
            while (bit != 0)
            {
                if (n >= r + bit) { n -= r + bit; r = (r >> 1) + bit; }
                else r >>= 1;
                bit >>= 2;
            }
            return new Fix((long)(ulong)r);
        }

        // Angle reduced to [-pi, pi] then a 9th-order Taylor series on a quarter wave.
        public static Fix Sin(Fix a)
        {
            Fix x = a % PiTimes2;
            if (x > Pi) x -= PiTimes2;
            else if (x < -Pi) x += PiTimes2;
            Fix half = Pi / (Fix)2;
            if (x > half) x = Pi - x;
            else if (x < -half) x = -Pi - x;
            Fix x2 = x * x, term = x, sum = x;
            for (int i = 1; i <= 6; i++)
            {
                term = -term * x2 / (Fix)((2 * i) * (2 * i + 1));
                sum += term;
            }
            return sum;
        }

        public static Fix Cos(Fix a) => Sin(a + Pi / (Fix)2);
    }

    public struct Vec2 : IEquatable<Vec2>
    {
        public Fix x;
        public Fix y;

        public static readonly Vec2 zero = new Vec2(Fix.Zero, Fix.Zero);
        public static readonly Vec2 up = new Vec2(Fix.Zero, Fix.One);
        public static readonly Vec2 right = new Vec2(Fix.One, Fix.Zero);

        public Vec2(Fix x, Fix y) { this.x = x; this.y = y; }
        public Vec2(Fix angle) { x = Fix.Cos(angle); y = Fix.Sin(angle); }

        public static Fix Dot(Vec2 a, Vec2 b) => a.x * b.x + a.y * b.y;
        public static Fix SqrMagnitude(Vec2 a) => a.x * a.x + a.y * a.y;
        public static Fix Magnitude(Vec2 a) => Fix.Sqrt(SqrMagnitude(a));
        public static Vec2 NormalizedSafe(Vec2 a)
        {
            Fix m = Magnitude(a);
            return m == Fix.Zero ? zero : new Vec2(a.x / m, a.y / m);
        }
        public static Vec2 ComplexMul(Vec2 a, Vec2 b) => new Vec2(a.x * b.x - a.y * b.y, a.x * b.y + a.y * b.x);

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.x + b.x, a.y + b.y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.x - b.x, a.y - b.y);
        public static Vec2 operator -(Vec2 a) => new Vec2(-a.x, -a.y);
        public static Vec2 operator *(Vec2 a, Fix s) => new Vec2(a.x * s, a.y * s);
        public static Vec2 operator /(Vec2 a, Fix s) => new Vec2(a.x / s, a.y / s);
        public static bool operator ==(Vec2 a, Vec2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vec2 a, Vec2 b) => !(a == b);

        public static implicit operator Vector2(Vec2 v) => new Vector2((float)v.x, (float)v.y);
        public static explicit operator Vector3(Vec2 v) => new Vector3((float)v.x, (float)v.y, 0f);

        public bool Equals(Vec2 other) => this == other;
        public override bool Equals(object obj) => obj is Vec2 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => "(" + x + ", " + y + ")";
    }
}
