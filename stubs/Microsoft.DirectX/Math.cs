// Stand-in for Managed DirectX 1.1 (Direct3D is not available here; this library draws no 3D).
// The math is real and follows the D3DX conventions: row vectors (v * M), left-handed.
using System;
using Microsoft.DirectX.Direct3D;

namespace Microsoft.DirectX
{
    public struct Vector2
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public override string ToString() { return string.Format("X: {0} Y: {1}", X, Y); }
    }

    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vector3 Empty { get { return new Vector3(); } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.X, -a.Y, -a.Z); }
        public static Vector3 operator *(Vector3 a, float s) { return new Vector3(a.X * s, a.Y * s, a.Z * s); }
        public static Vector3 operator *(float s, Vector3 a) { return a * s; }
        public override string ToString() { return string.Format("X: {0} Y: {1} Z: {2}", X, Y, Z); }

        public static Vector3 Scale(Vector3 a, float s) { return a * s; }
        public void Scale(float s) { this = this * s; }
        public float Length() { return (float)Math.Sqrt(LengthSq()); }
        public float LengthSq() { return X * X + Y * Y + Z * Z; }
        public static float Dot(Vector3 a, Vector3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }
        public static Vector3 Normalize(Vector3 v)
        {
            float l = v.Length();
            return l == 0 ? new Vector3() : v * (1f / l);
        }
        public void Normalize() { this = Normalize(this); }

        public static Vector4 Transform(Vector3 v, Matrix m)
        {
            return new Vector4(
                v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + m.M41,
                v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + m.M42,
                v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + m.M43,
                v.X * m.M14 + v.Y * m.M24 + v.Z * m.M34 + m.M44);
        }
        /// <summary>Transforms the point (w = 1) and divides by the resulting w.</summary>
        public static Vector3 TransformCoordinate(Vector3 v, Matrix m)
        {
            Vector4 r = Transform(v, m);
            float w = r.W == 0 ? 1 : r.W;
            return new Vector3(r.X / w, r.Y / w, r.Z / w);
        }
        public void TransformCoordinate(Matrix m) { this = TransformCoordinate(this, m); }
        /// <summary>Transforms the direction (w = 0).</summary>
        public static Vector3 TransformNormal(Vector3 v, Matrix m)
        {
            return new Vector3(
                v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31,
                v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32,
                v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33);
        }
        public void TransformNormal(Matrix m) { this = TransformNormal(this, m); }

        /// <summary>Object space to screen: world*view*proj, then the viewport mapping.</summary>
        public static Vector3 Project(Vector3 v, Viewport viewport, Matrix projection, Matrix view, Matrix world)
        {
            Vector3 c = TransformCoordinate(v, world * view * projection);
            return new Vector3(
                viewport.X + (1 + c.X) * viewport.Width / 2f,
                viewport.Y + (1 - c.Y) * viewport.Height / 2f,
                viewport.MinZ + c.Z * (viewport.MaxZ - viewport.MinZ));
        }
        public void Project(Viewport viewport, Matrix projection, Matrix view, Matrix world) { this = Project(this, viewport, projection, view, world); }

        /// <summary>Screen (x, y, depth) back to object space through inverse(world*view*proj).</summary>
        public static Vector3 Unproject(Vector3 v, Viewport viewport, Matrix projection, Matrix view, Matrix world)
        {
            float depth = viewport.MaxZ - viewport.MinZ;
            Vector3 ndc = new Vector3(
                (v.X - viewport.X) * 2f / viewport.Width - 1,
                1 - (v.Y - viewport.Y) * 2f / viewport.Height,
                depth == 0 ? v.Z : (v.Z - viewport.MinZ) / depth);
            return TransformCoordinate(ndc, Matrix.Invert(world * view * projection));
        }
        public void Unproject(Viewport viewport, Matrix projection, Matrix view, Matrix world) { this = Unproject(this, viewport, projection, view, world); }
    }

    public struct Vector4
    {
        public float X, Y, Z, W;
        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public override string ToString() { return string.Format("X: {0} Y: {1} Z: {2} W: {3}", X, Y, Z, W); }
    }

    public struct Matrix
    {
        public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

        public static Matrix Identity
        {
            get { Matrix m = new Matrix(); m.M11 = m.M22 = m.M33 = m.M44 = 1; return m; }
        }

        float this[int r, int c]
        {
            get
            {
                switch (r * 4 + c)
                {
                    case 0: return M11; case 1: return M12; case 2: return M13; case 3: return M14;
                    case 4: return M21; case 5: return M22; case 6: return M23; case 7: return M24;
                    case 8: return M31; case 9: return M32; case 10: return M33; case 11: return M34;
                    case 12: return M41; case 13: return M42; case 14: return M43; default: return M44;
                }
            }
            set
            {
                switch (r * 4 + c)
                {
                    case 0: M11 = value; break; case 1: M12 = value; break; case 2: M13 = value; break; case 3: M14 = value; break;
                    case 4: M21 = value; break; case 5: M22 = value; break; case 6: M23 = value; break; case 7: M24 = value; break;
                    case 8: M31 = value; break; case 9: M32 = value; break; case 10: M33 = value; break; case 11: M34 = value; break;
                    case 12: M41 = value; break; case 13: M42 = value; break; case 14: M43 = value; break; default: M44 = value; break;
                }
            }
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            Matrix r = new Matrix();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }

        public static Matrix Multiply(Matrix a, Matrix b) { return a * b; }
        public void Multiply(Matrix m) { this = this * m; }

        /// <summary>Gauss-Jordan inverse; a singular matrix gives the zero matrix.</summary>
        public static Matrix Invert(Matrix m)
        {
            double[,] a = new double[4, 8];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++) { a[i, j] = m[i, j]; a[i, j + 4] = i == j ? 1 : 0; }
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (Math.Abs(a[p, c]) < 1e-12) return new Matrix();
                for (int j = 0; j < 8; j++) { double t = a[c, j]; a[c, j] = a[p, j]; a[p, j] = t; }
                double d = a[c, c];
                for (int j = 0; j < 8; j++) a[c, j] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == c || a[r, c] == 0) continue;
                    double f = a[r, c];
                    for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j];
                }
            }
            Matrix res = new Matrix();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++) res[i, j] = (float)a[i, j + 4];
            return res;
        }
        public void Invert() { this = Invert(this); }

        public static Matrix Translation(float x, float y, float z)
        {
            Matrix m = Identity; m.M41 = x; m.M42 = y; m.M43 = z; return m;
        }
        public static Matrix Translation(Vector3 v) { return Translation(v.X, v.Y, v.Z); }
        public static Matrix Scaling(float x, float y, float z)
        {
            Matrix m = Identity; m.M11 = x; m.M22 = y; m.M33 = z; return m;
        }
        public static Matrix Scaling(Vector3 v) { return Scaling(v.X, v.Y, v.Z); }
        public static Matrix RotationX(float a)
        {
            Matrix m = Identity; float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
            m.M22 = c; m.M23 = s; m.M32 = -s; m.M33 = c; return m;
        }
        public static Matrix RotationY(float a)
        {
            Matrix m = Identity; float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
            m.M11 = c; m.M13 = -s; m.M31 = s; m.M33 = c; return m;
        }
        public static Matrix RotationZ(float a)
        {
            Matrix m = Identity; float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
            m.M11 = c; m.M12 = s; m.M21 = -s; m.M22 = c; return m;
        }
        /// <summary>Roll about Z, then pitch about X, then yaw about Y.</summary>
        public static Matrix RotationYawPitchRoll(float yaw, float pitch, float roll)
        {
            return RotationZ(roll) * RotationX(pitch) * RotationY(yaw);
        }
        public static Matrix RotationAxis(Vector3 axis, float angle)
        {
            Vector3 n = Vector3.Normalize(axis);
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle), t = 1 - c;
            Matrix m = Identity;
            m.M11 = t * n.X * n.X + c; m.M12 = t * n.X * n.Y + s * n.Z; m.M13 = t * n.X * n.Z - s * n.Y;
            m.M21 = t * n.X * n.Y - s * n.Z; m.M22 = t * n.Y * n.Y + c; m.M23 = t * n.Y * n.Z + s * n.X;
            m.M31 = t * n.X * n.Z + s * n.Y; m.M32 = t * n.Y * n.Z - s * n.X; m.M33 = t * n.Z * n.Z + c;
            return m;
        }
        public static Matrix PerspectiveFovLH(float fieldOfViewY, float aspectRatio, float znear, float zfar)
        {
            float ys = 1f / (float)Math.Tan(fieldOfViewY / 2);
            Matrix m = new Matrix();
            m.M11 = ys / aspectRatio; m.M22 = ys;
            m.M33 = zfar / (zfar - znear); m.M34 = 1;
            m.M43 = -znear * zfar / (zfar - znear);
            return m;
        }
        public static Matrix LookAtLH(Vector3 cameraPosition, Vector3 cameraTarget, Vector3 cameraUpVector)
        {
            Vector3 z = Vector3.Normalize(cameraTarget - cameraPosition);
            Vector3 x = Vector3.Normalize(Vector3.Cross(cameraUpVector, z));
            Vector3 y = Vector3.Cross(z, x);
            Matrix m = Identity;
            m.M11 = x.X; m.M12 = y.X; m.M13 = z.X;
            m.M21 = x.Y; m.M22 = y.Y; m.M23 = z.Y;
            m.M31 = x.Z; m.M32 = y.Z; m.M33 = z.Z;
            m.M41 = -Vector3.Dot(x, cameraPosition);
            m.M42 = -Vector3.Dot(y, cameraPosition);
            m.M43 = -Vector3.Dot(z, cameraPosition);
            return m;
        }
    }
}
