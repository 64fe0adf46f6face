using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace Prophet.Tests
{
    /// <summary>The Managed DirectX stand-in's real math: picking rays, ray/triangle hits, bounding spheres.</summary>
    public class DirectXStandInTests
    {
        // Position first, then more fields, the way the map's vertex struct is laid out.
        struct Vert
        {
            public Vector3 Position;
            public Vector3 Normal;
            public int Diffuse;
            public Vert(float x, float y, float z) { Position = new Vector3(x, y, z); Normal = new Vector3(); Diffuse = 0; }
            public const VertexFormats Format = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Diffuse;
        }

        static Viewport View800x600()
        {
            Viewport vp = new Viewport();
            vp.Width = 800; vp.Height = 600; vp.MaxZ = 1;
            return vp;
        }

        [Fact]
        public void UnprojectUndoesProjectAndCentreRayRunsAlongTheView()
        {
            Viewport vp = View800x600();
            Matrix view = Matrix.LookAtLH(new Vector3(10, 5, -20), new Vector3(10, 5, 0), new Vector3(0, 1, 0));
            Matrix proj = Matrix.PerspectiveFovLH((float)Math.PI / 4, 800f / 600f, 1, 1000);
            Matrix world = Matrix.Translation(2, 0, 0) * Matrix.RotationY(0.3f);

            Vector3 p = new Vector3(3, -2, 7);
            Vector3 screen = Vector3.Project(p, vp, proj, view, world);
            Vector3 back = Vector3.Unproject(screen, vp, proj, view, world);
            Assert.True((back - p).Length() < 1e-3f, back.ToString());

            // The viewport's centre at depth 0 and 1 lies on the line of sight, at the near and far planes.
            Vector3 near = Vector3.Unproject(new Vector3(400, 300, 0), vp, proj, view, Matrix.Identity);
            Vector3 far = Vector3.Unproject(new Vector3(400, 300, 1), vp, proj, view, Matrix.Identity);
            Assert.Equal(10, near.X, 3); Assert.Equal(5, near.Y, 3); Assert.Equal(-19, near.Z, 3);
            Assert.Equal(980, far.Z, 1);
            // A point left of and above the centre on screen is left of and above the view axis.
            Vector3 corner = Vector3.Unproject(new Vector3(0, 0, 0.5f), vp, proj, view, Matrix.Identity);
            Assert.True(corner.X < 10 && corner.Y > 5);
        }

        static Mesh BuildMesh()
        {
            // Faces 0 and 1 (subset 0) cross the z axis at z = 10 and z = 5; face 2 (subset 1) at
            // z = 3; face 3 (subset 1) lies off the axis at x = 50.
            Vert[] v =
            {
                new Vert(-1, -1, 10), new Vert(1, -1, 10), new Vert(0, 1, 10),
                new Vert(-1, -1, 5), new Vert(0, 1, 5), new Vert(1, -1, 5),
                new Vert(-1, -1, 3), new Vert(1, -1, 3), new Vert(0, 1, 3),
                new Vert(49, -1, 1), new Vert(51, -1, 1), new Vert(50, 1, 1),
            };
            short[] idx = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
            Mesh m = new Mesh(4, v.Length, MeshFlags.Managed, Vert.Format, null);
            m.VertexBuffer.SetData(v, 0, 0);
            m.IndexBuffer.SetData(idx, 0, 0);
            int[] attr = m.LockAttributeBufferArray(0);
            attr[2] = attr[3] = 1;
            m.UnlockAttributeBuffer(attr);
            return m;
        }

        [Fact]
        public void IntersectSubsetFindsTheNearestFaceOfThatSubsetOnly()
        {
            Mesh m = BuildMesh();
            Assert.Equal(2, m.NumberAttributes);
            Vector3 origin = new Vector3(0, 0, -2), dir = new Vector3(0, 0, 1);
            IntersectInformation hit;

            Assert.True(m.IntersectSubset(0, origin, dir, out hit));
            Assert.Equal(7, hit.Dist, 4);
            Assert.Equal(1, hit.FaceIndex);
            Assert.True(m.IntersectSubset(1, origin, dir, out hit));
            Assert.Equal(5, hit.Dist, 4);
            Assert.Equal(2, hit.FaceIndex);
            Assert.False(m.IntersectSubset(2, origin, dir, out hit));
            // Pointing away, or passing beside every face, hits nothing.
            Assert.False(m.IntersectSubset(0, origin, new Vector3(0, 0, -1), out hit));
            Assert.False(m.IntersectSubset(0, new Vector3(3, 0, -2), dir, out hit));
            // The face off the axis is hit by a ray through it.
            Assert.True(m.IntersectSubset(1, new Vector3(50, 0, -2), dir, out hit));
            Assert.Equal(3, hit.FaceIndex);
        }

        [Fact]
        public void BoundingSphereFromTheVertexStreamHoldsEveryVertex()
        {
            Mesh m = BuildMesh();
            Vector3 center;
            GraphicsStream gs = m.LockVertexBuffer(0);
            float radius = Geometry.ComputeBoundingSphere(gs, m.NumberVertices, Vert.Format, out center);
            m.UnlockVertexBuffer();

            // Center is the mean of the twelve positions: x = (0 * 9 + 150) / 12.
            Assert.Equal(12.5f, center.X, 3);
            float farthest = 0;
            foreach (Vector3 p in new[] { new Vector3(-1, -1, 10), new Vector3(51, -1, 1), new Vector3(0, 1, 3), new Vector3(-1, -1, 5) })
            {
                Assert.True((p - center).Length() <= radius + 1e-4f);
                farthest = Math.Max(farthest, (p - center).Length());
            }
            Assert.Equal(farthest, radius, 3);
        }
    }
}
