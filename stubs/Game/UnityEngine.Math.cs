// Stand-in for UnityEngine's value types: vectors, rotations, colours and Mathf, with the
// arithmetic the mod's placement and force code relies on.
namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 one => new(1, 1);
        /// <summary>
        /// Components are compared exactly here. Unity's Vector2 equality instead treats vectors as
        /// equal when the squared length of their difference is below a small epsilon.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) { return a.x == b.x && a.y == b.y; }
        public static bool operator !=(Vector2 a, Vector2 b) { return !(a == b); }
        public override bool Equals(object other) { return other is Vector2 v && this == v; }
        public override int GetHashCode() { return HashCode.Combine(x, y); }
        public override string ToString() { return $"({x:0.00}, {y:0.00})"; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => default;
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 back => new(0, 0, -1);
        public static Vector3 right => new(1, 0, 0);

        /// <summary>
        /// Any index other than 0 or 1 returns z here, and there is no setter. Unity's indexer has
        /// a setter and throws IndexOutOfRangeException outside 0 to 2.
        /// </summary>
        public float this[int index] => index == 0 ? x : index == 1 ? y : z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized { get { var length = magnitude; return length > 1e-5f ? this / length : zero; } }
        public void Normalize() { this = normalized; }

        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vector3 Cross(Vector3 a, Vector3 b) { return new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new(a.x * b.x, a.y * b.y, a.z * b.z); }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }
        public static Vector3 operator /(Vector3 a, float d) { return new(a.x / d, a.y / d, a.z / d); }
        public static bool operator ==(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 1e-10f; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public override bool Equals(object other) { return other is Vector3 v && this == v; }
        public override int GetHashCode() { return HashCode.Combine(x, y, z); }
        public override string ToString() { return $"({x:0.00}, {y:0.00}, {z:0.00})"; }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point) { Encapsulate(new Bounds(point, Vector3.zero)); }
        public void Encapsulate(Bounds other)
        {
            Vector3 low = min, high = max, otherLow = other.min, otherHigh = other.max;
            var newLow = new Vector3(MathF.Min(low.x, otherLow.x), MathF.Min(low.y, otherLow.y), MathF.Min(low.z, otherLow.z));
            var newHigh = new Vector3(MathF.Max(high.x, otherHigh.x), MathF.Max(high.y, otherHigh.y), MathF.Max(high.z, otherHigh.z));
            center = (newLow + newHigh) * 0.5f;
            size = newHigh - newLow;
        }

        /// <summary>Where a ray starting outside enters the box (slab test), with that face's
        /// outward normal.</summary>
        internal bool Enter(Ray ray, out float distance, out Vector3 normal)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            normal = default;
            Vector3 low = min, high = max;
            for (var axis = 0; axis < 3; axis++)
            {
                float origin = ray.origin[axis], direction = ray.direction[axis];
                if (MathF.Abs(direction) < 1e-8f)
                {
                    if (origin < low[axis] || origin > high[axis]) { distance = 0; return false; }
                    continue;
                }
                float first = (low[axis] - origin) / direction, second = (high[axis] - origin) / direction;
                var sign = -1f;
                if (first > second) { (first, second) = (second, first); sign = 1f; }
                if (first > near)
                {
                    near = first;
                    normal = new Vector3(axis == 0 ? sign : 0, axis == 1 ? sign : 0, axis == 2 ? sign : 0);
                }
                far = MathF.Min(far, second);
            }
            distance = near;
            return near >= 0 && near <= far;
        }
    }

    /// <summary>A 4x4 affine matrix, row-major in m[row, column].</summary>
    public struct Matrix4x4
    {
        /// <summary>
        /// Once the cells exist, copies of a matrix share this one array, so a write through one
        /// copy shows in every other. Unity's Matrix4x4 holds its sixteen floats by value.
        /// </summary>
        private float[,] m;
        private float[,] Cells => m ??= new float[4, 4];
        public float this[int row, int column] { get => Cells[row, column]; set => Cells[row, column] = value; }

        public static Matrix4x4 identity
        {
            get { var result = new Matrix4x4(); for (var i = 0; i < 4; i++) result[i, i] = 1; return result; }
        }

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            var result = identity;
            Vector3[] axes = [rotation * Vector3.right * scale.x, rotation * Vector3.up * scale.y, rotation * Vector3.forward * scale.z];
            for (var column = 0; column < 3; column++)
                for (var row = 0; row < 3; row++) result[row, column] = axes[column][row];
            for (var row = 0; row < 3; row++) result[row, 3] = position[row];
            return result;
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var result = new Matrix4x4();
            for (var row = 0; row < 4; row++)
                for (var column = 0; column < 4; column++)
                    for (var k = 0; k < 4; k++) result[row, column] += a[row, k] * b[k, column];
            return result;
        }

        public Matrix4x4 transpose
        {
            get { var result = new Matrix4x4(); for (var r = 0; r < 4; r++) for (var c = 0; c < 4; c++) result[r, c] = this[c, r]; return result; }
        }

        public float determinant => Determinant(Cells, 4);

        public Matrix4x4 inverse
        {
            get
            {
                // Gauss-Jordan elimination with partial pivoting.
                var a = (float[,])Cells.Clone();
                var result = identity;
                for (var column = 0; column < 4; column++)
                {
                    var pivot = column;
                    for (var row = column + 1; row < 4; row++) if (MathF.Abs(a[row, column]) > MathF.Abs(a[pivot, column])) pivot = row;
                    for (var k = 0; k < 4; k++)
                    {
                        (a[column, k], a[pivot, k]) = (a[pivot, k], a[column, k]);
                        (result[column, k], result[pivot, k]) = (result[pivot, k], result[column, k]);
                    }
                    var scale = a[column, column];
                    for (var k = 0; k < 4; k++) { a[column, k] /= scale; result[column, k] /= scale; }
                    for (var row = 0; row < 4; row++)
                    {
                        if (row == column) continue;
                        var factor = a[row, column];
                        for (var k = 0; k < 4; k++) { a[row, k] -= factor * a[column, k]; result[row, k] -= factor * result[column, k]; }
                    }
                }
                return result;
            }
        }

        public Vector3 MultiplyPoint3x4(Vector3 point) { return MultiplyVector(point) + new Vector3(this[0, 3], this[1, 3], this[2, 3]); }
        public Vector3 MultiplyVector(Vector3 vector)
        {
            return new Vector3(
                this[0, 0] * vector.x + this[0, 1] * vector.y + this[0, 2] * vector.z,
                this[1, 0] * vector.x + this[1, 1] * vector.y + this[1, 2] * vector.z,
                this[2, 0] * vector.x + this[2, 1] * vector.y + this[2, 2] * vector.z);
        }

        private static float Determinant(float[,] a, int size)
        {
            if (size == 1) return a[0, 0];
            float total = 0;
            for (var column = 0; column < size; column++)
            {
                var minor = new float[size - 1, size - 1];
                for (var r = 1; r < size; r++)
                    for (int c = 0, mc = 0; c < size; c++)
                        if (c != column) minor[r - 1, mc++] = a[r, c];
                total += (column % 2 == 0 ? 1 : -1) * a[0, column] * Determinant(minor, size - 1);
            }
            return total;
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);

        public static Quaternion Inverse(Quaternion q) { return new(-q.x, -q.y, -q.z, q.w); }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var axis = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(axis, v);
            return v + q.w * t + Vector3.Cross(axis, t);
        }

        /// <summary>The rotation whose forward is the given direction and whose up leans toward
        /// upwards.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var f = forward.normalized;
            // A zero forward gives identity silently here. Unity also returns identity but logs
            // that the look rotation viewing vector is zero.
            if (f == Vector3.zero) return identity;
            var r = Vector3.Cross(upwards, f).normalized;
            if (r == Vector3.zero) r = Vector3.Cross(Vector3.right, f).normalized;
            var u = Vector3.Cross(f, r);
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
            var trace = m00 + m11 + m22;
            if (trace > 0)
            {
                var s = MathF.Sqrt(trace + 1f) * 2f;
                return new((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            if (m00 > m11 && m00 > m22)
            {
                var s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
                return new(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            if (m11 > m22)
            {
                var s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
                return new((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            var last = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
            return new((m02 + m20) / last, (m12 + m21) / last, 0.25f * last, (m10 - m01) / last);
        }
        public static Quaternion LookRotation(Vector3 forward) { return LookRotation(forward, Vector3.up); }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new(1, 1, 1, 1);
        /// <summary>
        /// The 0.### format drops trailing zeros, so white prints as RGBA(1, 1, 1, 1). Unity's
        /// Color.ToString uses three fixed decimals, giving RGBA(1.000, 1.000, 1.000, 1.000).
        /// </summary>
        public override string ToString() { return $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})"; }
    }

    public static class Mathf
    {
        public static float Abs(float value) { return Math.Abs(value); }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
    }
}
