// Stand-in for the host CAD program's viewer and geometry: a plain viewer that draws nothing,
// viewer objects with no geometry, and the math types with short real bodies.
using System;
using System.IO;

namespace DentalBaseDotNet
{
    /// <summary>
    /// The host's 3D view. The stand-in renders nothing.
    /// </summary>
    public class Viewer
    {
        public static string BuildSystemString
        {
            get
            {
                return typeof(Viewer).Assembly.GetName().Version.ToString();
            }
        }

        public static string TemporaryDirectory { get; set; } = Path.GetTempPath();

        public bool IdleMode { get; set; }

        public void EnforceDrawLater()
        {
        }

        public void ZoomToBox(ABox3 box)
        {
        }
    }

    /// <summary>
    /// An object shown in a viewer. The stand-in's objects hold no geometry.
    /// </summary>
    public class ViewerObject : IDisposable
    {
        public ViewerObject(Viewer viewer)
        {
        }

        public int VertexCount
        {
            get
            {
                return 0;
            }
        }

        public ABox3 BoundingBox
        {
            get
            {
                return ABox3.EmptyBox;
            }
        }

        public Matrix4 MatrixToWorld
        {
            get
            {
                return Matrix4.Identity;
            }
        }

        public OBox3 GetBoundingBoxO_XY(Vec3 axis)
        {
            return OBox3.EmptyBox;
        }

        public void Dispose()
        {
        }
    }

    public struct Vec3
    {
        internal double X, Y, Z;

        public Vec3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vec3 AxisZ
        {
            get
            {
                return new Vec3(0.0, 0.0, 1.0);
            }
        }

        public void Normalize()
        {
            double length = Math.Sqrt(Dot(this));
            if (length > 0.0)
            {
                X /= length;
                Y /= length;
                Z /= length;
            }
        }

        public double Dot(Vec3 other)
        {
            return X * other.X + Y * other.Y + Z * other.Z;
        }

        public Vec3 Cross(Vec3 other)
        {
            return new Vec3(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);
        }
    }

    /// <summary>
    /// A 4x4 transform for row vectors: rows 0 to 2 are the images of the axes, row 3 the
    /// translation.
    /// </summary>
    public struct Matrix4
    {
        public double _00, _01, _02, _03, _10, _11, _12, _13, _20, _21, _22, _23, _30, _31, _32, _33;

        public static Matrix4 Identity
        {
            get
            {
                return new Matrix4 { _00 = 1.0, _11 = 1.0, _22 = 1.0, _33 = 1.0 };
            }
        }

        /// <summary>
        /// Rotation by angle (radians) about axis through origin.
        /// </summary>
        public static Matrix4 Rotation(Vec3 axis, double angle, Vec3 origin)
        {
            axis.Normalize();
            double c = Math.Cos(angle);
            double s = Math.Sin(angle);
            double t = 1.0 - c;
            Matrix4 m = new Matrix4
            {
                _00 = t * axis.X * axis.X + c, _01 = t * axis.X * axis.Y + s * axis.Z, _02 = t * axis.X * axis.Z - s * axis.Y,
                _10 = t * axis.X * axis.Y - s * axis.Z, _11 = t * axis.Y * axis.Y + c, _12 = t * axis.Y * axis.Z + s * axis.X,
                _20 = t * axis.X * axis.Z + s * axis.Y, _21 = t * axis.Y * axis.Z - s * axis.X, _22 = t * axis.Z * axis.Z + c,
                _33 = 1.0
            };
            Vec3 turned = m.MultDirMatrix(origin);
            m._30 = origin.X - turned.X;
            m._31 = origin.Y - turned.Y;
            m._32 = origin.Z - turned.Z;
            return m;
        }

        /// <summary>
        /// Rotation that turns the direction from onto the direction to, about origin.
        /// </summary>
        public static Matrix4 Rotation(Vec3 from, Vec3 to, Vec3 origin)
        {
            from.Normalize();
            to.Normalize();
            Vec3 axis = from.Cross(to);
            double angle = Math.Atan2(Math.Sqrt(axis.Dot(axis)), from.Dot(to));
            if (axis.Dot(axis) == 0.0)
            {
                axis = from.Cross(Math.Abs(from.X) < 0.9 ? new Vec3(1.0, 0.0, 0.0) : new Vec3(0.0, 1.0, 0.0));
            }
            return Rotation(axis, angle, origin);
        }

        /// <summary>
        /// Inverse of an affine transform.
        /// </summary>
        public Matrix4 Inverse()
        {
            double det = _00 * (_11 * _22 - _12 * _21) - _01 * (_10 * _22 - _12 * _20) + _02 * (_10 * _21 - _11 * _20);
            Matrix4 m = new Matrix4
            {
                _00 = (_11 * _22 - _12 * _21) / det, _01 = (_02 * _21 - _01 * _22) / det, _02 = (_01 * _12 - _02 * _11) / det,
                _10 = (_12 * _20 - _10 * _22) / det, _11 = (_00 * _22 - _02 * _20) / det, _12 = (_02 * _10 - _00 * _12) / det,
                _20 = (_10 * _21 - _11 * _20) / det, _21 = (_01 * _20 - _00 * _21) / det, _22 = (_00 * _11 - _01 * _10) / det,
                _33 = 1.0
            };
            Vec3 translation = m.MultDirMatrix(new Vec3(_30, _31, _32));
            m._30 = -translation.X;
            m._31 = -translation.Y;
            m._32 = -translation.Z;
            return m;
        }

        public Vec3 MultDirMatrix(Vec3 v)
        {
            return new Vec3(v.X * _00 + v.Y * _10 + v.Z * _20, v.X * _01 + v.Y * _11 + v.Z * _21, v.X * _02 + v.Y * _12 + v.Z * _22);
        }
    }

    /// <summary>
    /// An oriented box: a centre, three axes and the length along each. The empty box has
    /// negative infinite lengths and stays empty when extended.
    /// </summary>
    public struct OBox3
    {
        private Vec3 m_center, m_axisX, m_axisY, m_axisZ, m_lengths;

        public static OBox3 EmptyBox
        {
            get
            {
                return new OBox3
                {
                    m_axisX = new Vec3(1.0, 0.0, 0.0),
                    m_axisY = new Vec3(0.0, 1.0, 0.0),
                    m_axisZ = Vec3.AxisZ,
                    m_lengths = new Vec3(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity)
                };
            }
        }

        public void ExtendAxisLengthOffset(double x, double y, double z)
        {
            m_lengths = new Vec3(m_lengths.X + x, m_lengths.Y + y, m_lengths.Z + z);
        }

        public OBox3 GetTransformed(Matrix4 m)
        {
            OBox3 box = this;
            Vec3 center = m.MultDirMatrix(m_center);
            box.m_center = new Vec3(center.X + m._30, center.Y + m._31, center.Z + m._32);
            box.m_axisX = m.MultDirMatrix(m_axisX);
            box.m_axisY = m.MultDirMatrix(m_axisY);
            box.m_axisZ = m.MultDirMatrix(m_axisZ);
            return box;
        }
    }

    /// <summary>
    /// An axis-aligned box. The empty box runs from +infinity to -infinity.
    /// </summary>
    public struct ABox3
    {
        private Vec3 m_min, m_max;

        public static ABox3 EmptyBox
        {
            get
            {
                return new ABox3
                {
                    m_min = new Vec3(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity),
                    m_max = new Vec3(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity)
                };
            }
        }

        public void ExtendBy(ABox3 box)
        {
            m_min = new Vec3(Math.Min(m_min.X, box.m_min.X), Math.Min(m_min.Y, box.m_min.Y), Math.Min(m_min.Z, box.m_min.Z));
            m_max = new Vec3(Math.Max(m_max.X, box.m_max.X), Math.Max(m_max.Y, box.m_max.Y), Math.Max(m_max.Z, box.m_max.Z));
        }
    }
}
