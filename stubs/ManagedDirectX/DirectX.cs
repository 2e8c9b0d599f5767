// Stand-in for Managed DirectX's Microsoft.DirectX namespace (Vector3, Matrix, GraphicsStream),
// which runs only on Windows: the members the converter calls, in Direct3D's row-vector convention.
using System;
using System.IO;
using System.Text;

namespace Microsoft.DirectX
{
	/// <summary>
	/// A vector of three floats.
	/// </summary>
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

		/// <summary>
		/// The zero vector.
		/// </summary>
		public static Vector3 Empty
		{
			get { return new Vector3(); }
		}

		public static Vector3 operator -(Vector3 a, Vector3 b)
		{
			return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		}

		public static bool operator ==(Vector3 a, Vector3 b)
		{
			return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
		}

		public static bool operator !=(Vector3 a, Vector3 b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return obj is Vector3 && this == (Vector3)obj;
		}

		public override int GetHashCode()
		{
			return X.GetHashCode() ^ Y.GetHashCode() * 31 ^ Z.GetHashCode() * 961;
		}

		public static Vector3 Cross(Vector3 a, Vector3 b)
		{
			return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
		}

		/// <summary>
		/// Scales the vector to length 1; the zero vector stays zero.
		/// </summary>
		public void Normalize()
		{
			float length = (float)Math.Sqrt(X * X + Y * Y + Z * Z);
			if (length == 0) return;
			X /= length;
			Y /= length;
			Z /= length;
		}

		/// <summary>
		/// Multiplies the row vector (x, y, z, 1) by the matrix and divides by w.
		/// </summary>
		public static Vector3 TransformCoordinate(Vector3 v, Matrix m)
		{
			float w = v.X * m.M14 + v.Y * m.M24 + v.Z * m.M34 + m.M44;
			return new Vector3(
				(v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + m.M41) / w,
				(v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + m.M42) / w,
				(v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + m.M43) / w);
		}
	}

	/// <summary>
	/// A 4x4 matrix that transforms row vectors, as Direct3D does.
	/// </summary>
	public struct Matrix
	{
		public float M11, M12, M13, M14;
		public float M21, M22, M23, M24;
		public float M31, M32, M33, M34;
		public float M41, M42, M43, M44;

		/// <summary>
		/// Turns by angle radians about the Y axis: (1,0,0) turned by -π/2 gives (0,0,1).
		/// </summary>
		public static Matrix RotationY(float angle)
		{
			return RotationAxis(new Vector3(0, 1, 0), angle);
		}

		/// <summary>
		/// Turns by angle radians about the axis, which need not have length 1.
		/// </summary>
		public static Matrix RotationAxis(Vector3 axis, float angle)
		{
			axis.Normalize();
			float x = axis.X, y = axis.Y, z = axis.Z;
			float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle), t = 1 - c;
			Matrix m = new Matrix();
			m.M11 = t * x * x + c;
			m.M12 = t * x * y + s * z;
			m.M13 = t * x * z - s * y;
			m.M21 = t * x * y - s * z;
			m.M22 = t * y * y + c;
			m.M23 = t * y * z + s * x;
			m.M31 = t * x * z + s * y;
			m.M32 = t * y * z - s * x;
			m.M33 = t * z * z + c;
			m.M44 = 1;
			return m;
		}
	}

	/// <summary>
	/// The data of a locked object, as a stream of its bytes.
	/// </summary>
	public class GraphicsStream : MemoryStream
	{
		public GraphicsStream(byte[] data)
		{
			base.Write(data, 0, data.Length);
			Position = 0;
		}

		/// <summary>
		/// Reads the rest of the bytes as a string, its closing '\0' included.
		/// </summary>
		public string Read(bool unicode)
		{
			byte[] rest = new byte[Length - Position];
			Read(rest, 0, rest.Length);
			return (unicode ? Encoding.Unicode : Encoding.Default).GetString(rest);
		}

		public void Write(byte[] data)
		{
			Write(data, 0, data.Length);
		}
	}
}
