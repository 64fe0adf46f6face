using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using H2UtilityToolkit;
using H2UtilityToolkit.Structures;

namespace MDXUtilityToolkit
{
    /// <summary>
    /// A free-flying camera for the map view (Z is up): W/A/S/D or the arrow keys move it, a
    /// mouse drag with any button held turns it. Each frame it also decides which BSP chunks and
    /// permutation placements lie in the view frustum.
    /// </summary>
    public class FlyCamera
    {
        private const int MK_LBUTTON = 0x0001;
        private const int MK_RBUTTON = 0x0002;
        private const int MK_MBUTTON = 0x0010;
        private const float MouseTurn = 0.005f;

        private Map map;
        private float speed;
        private Vector3 position;
        private float yaw;
        private float pitch;
        // World units a Speed of 1 moves per second; Refresh sizes it to the loaded BSP.
        private float moveScale = 1f;

        private float fov = (float)(Math.PI / 4);
        private float aspect = 4f / 3f;
        private float nearPlane = 0.1f;
        private float farPlane = 10000f;
        private Matrix projectionMatrix;
        private Matrix viewMatrix;

        private bool forward, back, left, right;
        private int lastMouseX, lastMouseY;
        private bool hasLastMouse;

        public FlyCamera(Map map, float speed)
        {
            this.map = map;
            this.speed = speed;
            this.projectionMatrix = Matrix.PerspectiveFovLH(fov, aspect, nearPlane, farPlane);
            this.viewMatrix = Matrix.Identity;
        }

        public float Speed
        {
            get { return speed; }
            set { speed = value; }
        }

        public Matrix ProjectionMatrix { get { return projectionMatrix; } }
        public Matrix ViewMatrix { get { return viewMatrix; } }

        public void SetProjectionParameters(float fov, float aspect, float nearPlane, float farPlane)
        {
            this.fov = fov;
            this.aspect = aspect;
            this.nearPlane = nearPlane;
            this.farPlane = farPlane;
            projectionMatrix = Matrix.PerspectiveFovLH(fov, aspect, nearPlane, farPlane);
        }

        public void OnDeviceReset(float aspect)
        {
            SetProjectionParameters(fov, aspect, nearPlane, farPlane);
        }

        private Vector3 Forward
        {
            get { return new Vector3((float)(Math.Cos(pitch) * Math.Cos(yaw)), (float)(Math.Cos(pitch) * Math.Sin(yaw)), (float)Math.Sin(pitch)); }
        }

        /// <summary>
        /// Moves the camera, sets the device's View and Projection, and marks every BSP chunk and
        /// permutation placement whose bounding sphere touches the view frustum.
        /// </summary>
        public void FrameMove(float elapsedTime)
        {
            Vector3 up = new Vector3(0, 0, 1);
            Vector3 fwd = Forward;
            // With a left-handed view this is the direction that shows as screen right.
            Vector3 side = Vector3.Normalize(Vector3.Cross(up, fwd));
            float step = speed * moveScale * elapsedTime;
            if (forward) position += fwd * step;
            if (back) position -= fwd * step;
            if (right) position += side * step;
            if (left) position -= side * step;

            viewMatrix = Matrix.LookAtLH(position, position + fwd, up);
            Device device = map.MDXFrameWork.Device;
            if (device != null)
            {
                device.Transform.View = viewMatrix;
                device.Transform.Projection = projectionMatrix;
            }

            Sbsp sbsp = map.SBSP;
            if (sbsp == null || !sbsp.LoadedForRender)
                return;
            float[][] planes = FrustumPlanes(viewMatrix * projectionMatrix);
            for (int i = 0; sbsp.RawBSPChunks != null && i < sbsp.RawBSPChunks.Length; i++)
            {
                Sbsp.RawBSPChunk chunk = sbsp.RawBSPChunks[i];
                if (chunk == null)
                    continue;
                chunk.InFrustum = chunk.RawInfoChunks != null && chunk.RawInfoChunks.Length > 0 &&
                    SphereInFrustum(planes, chunk.BoundingCenter, chunk.BoundingRadius);
            }
            for (int i = 0; sbsp.PermPlacements != null && i < sbsp.PermPlacements.Length; i++)
            {
                Sbsp.PermPlacement placement = sbsp.PermPlacements[i];
                if (placement == null)
                    continue;
                Sbsp.RawPermChunk chunk = sbsp.RawPermChunks[placement.RawPermChunkIndex];
                if (chunk == null || chunk.RawInfoChunks == null || chunk.RawInfoChunks.Length == 0)
                {
                    placement.InFrustum = false;
                    continue;
                }
                // The chunk's sphere is in the chunk's own space: the placement matrix carries it
                // into the world, and its longest axis grows the radius.
                Matrix m = placement.Matrix;
                Vector3 center = Vector3.TransformCoordinate(chunk.BoundingCenter, m);
                float scale = Math.Max(RowLength(m.M11, m.M12, m.M13), Math.Max(RowLength(m.M21, m.M22, m.M23), RowLength(m.M31, m.M32, m.M33)));
                placement.InFrustum = SphereInFrustum(planes, center, chunk.BoundingRadius * scale);
            }
        }

        private static float RowLength(float x, float y, float z)
        {
            return (float)Math.Sqrt(x * x + y * y + z * z);
        }

        /// <summary>
        /// The six planes (a, b, c, d; normals pointing inwards, normalised) of the frustum of a
        /// row-vector view-projection matrix: left, right, bottom, top, near, far.
        /// </summary>
        private static float[][] FrustumPlanes(Matrix m)
        {
            float[][] planes = new float[][]
            {
                new float[] { m.M14 + m.M11, m.M24 + m.M21, m.M34 + m.M31, m.M44 + m.M41 },
                new float[] { m.M14 - m.M11, m.M24 - m.M21, m.M34 - m.M31, m.M44 - m.M41 },
                new float[] { m.M14 + m.M12, m.M24 + m.M22, m.M34 + m.M32, m.M44 + m.M42 },
                new float[] { m.M14 - m.M12, m.M24 - m.M22, m.M34 - m.M32, m.M44 - m.M42 },
                new float[] { m.M13, m.M23, m.M33, m.M43 },
                new float[] { m.M14 - m.M13, m.M24 - m.M23, m.M34 - m.M33, m.M44 - m.M43 },
            };
            foreach (float[] p in planes)
            {
                float length = RowLength(p[0], p[1], p[2]);
                for (int i = 0; i < 4; i++)
                    p[i] /= length;
            }
            return planes;
        }

        private static bool SphereInFrustum(float[][] planes, Vector3 center, float radius)
        {
            foreach (float[] p in planes)
                if (p[0] * center.X + p[1] * center.Y + p[2] * center.Z + p[3] < -radius)
                    return false;
            return true;
        }

        /// <summary>
        /// For a new map, stands the camera outside the BSP's bounds (the box around its chunks'
        /// bounding spheres) looking at their centre; a reload of the same map keeps the view.
        /// </summary>
        public void Refresh(bool isNewMap)
        {
            forward = back = left = right = false;
            Sbsp sbsp = map.SBSP;
            if (!isNewMap || sbsp == null || sbsp.RawBSPChunks == null)
                return;

            bool any = false;
            Vector3 min = new Vector3(), max = new Vector3();
            foreach (Sbsp.RawBSPChunk chunk in sbsp.RawBSPChunks)
            {
                if (chunk == null || chunk.RawInfoChunks == null || chunk.RawInfoChunks.Length == 0)
                    continue;
                Vector3 c = chunk.BoundingCenter;
                float r = chunk.BoundingRadius;
                if (!any)
                {
                    min = new Vector3(c.X - r, c.Y - r, c.Z - r);
                    max = new Vector3(c.X + r, c.Y + r, c.Z + r);
                    any = true;
                }
                else
                {
                    min = new Vector3(Math.Min(min.X, c.X - r), Math.Min(min.Y, c.Y - r), Math.Min(min.Z, c.Z - r));
                    max = new Vector3(Math.Max(max.X, c.X + r), Math.Max(max.Y, c.Y + r), Math.Max(max.Z, c.Z + r));
                }
            }
            if (!any)
                return;

            Vector3 centre = new Vector3((min.X + max.X) / 2, (min.Y + max.Y) / 2, (min.Z + max.Z) / 2);
            float radius = Math.Max(RowLength(max.X - min.X, max.Y - min.Y, max.Z - min.Z) / 2, 0.01f);
            // From a point off one corner and above, far enough that the sphere around the bounds
            // fits inside the field of view.
            float distance = radius / (float)Math.Sin(fov / 2);
            Vector3 dir = Vector3.Normalize(new Vector3(1, 1, -0.5f));
            position = centre - dir * distance;
            yaw = (float)Math.Atan2(dir.Y, dir.X);
            pitch = (float)Math.Asin(dir.Z);
            moveScale = Math.Max(radius / 4, 1f);
            if (farPlane < distance + radius * 2)
                SetProjectionParameters(fov, aspect, nearPlane, distance + radius * 2);
        }

        /// <summary>
        /// Tracks the movement keys and turns the camera while the mouse moves with a button held.
        /// </summary>
        public void HandleMessages(IntPtr hWnd, NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            switch (msg)
            {
                case NativeMethods.WindowMessage.KeyDown:
                case NativeMethods.WindowMessage.KeyUp:
                    bool down = msg == NativeMethods.WindowMessage.KeyDown;
                    switch ((System.Windows.Forms.Keys)wParam.ToInt32())
                    {
                        case System.Windows.Forms.Keys.W:
                        case System.Windows.Forms.Keys.Up:
                            forward = down;
                            break;
                        case System.Windows.Forms.Keys.S:
                        case System.Windows.Forms.Keys.Down:
                            back = down;
                            break;
                        case System.Windows.Forms.Keys.A:
                        case System.Windows.Forms.Keys.Left:
                            left = down;
                            break;
                        case System.Windows.Forms.Keys.D:
                        case System.Windows.Forms.Keys.Right:
                            right = down;
                            break;
                    }
                    break;
                case NativeMethods.WindowMessage.MouseMove:
                    int x = NativeMethods.LoWord((uint)lParam.ToInt32());
                    int y = NativeMethods.HiWord((uint)lParam.ToInt32());
                    if (hasLastMouse && (wParam.ToInt32() & (MK_LBUTTON | MK_RBUTTON | MK_MBUTTON)) != 0)
                    {
                        yaw += (x - lastMouseX) * MouseTurn;
                        pitch -= (y - lastMouseY) * MouseTurn;
                        pitch = Math.Max(-1.55f, Math.Min(1.55f, pitch));
                    }
                    lastMouseX = x;
                    lastMouseY = y;
                    hasLastMouse = true;
                    break;
            }
        }
    }
}
