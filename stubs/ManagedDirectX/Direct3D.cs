// Stand-in for Managed DirectX's Microsoft.DirectX.Direct3D namespace, which runs only on
// Windows: the vertex and material types the converter calls, and the .x file manager that reads
// and writes text .x files (see XFileText.cs).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Microsoft.DirectX.Direct3D
{
	public static class CustomVertex
	{
		/// <summary>
		/// A vertex with a position and a texture coordinate.
		/// </summary>
		public struct PositionTextured
		{
			public float X;
			public float Y;
			public float Z;
			public float Tu;
			public float Tv;

			public PositionTextured(float x, float y, float z, float u, float v)
			{
				X = x;
				Y = y;
				Z = z;
				Tu = u;
				Tv = v;
			}

			public Vector3 Position
			{
				get { return new Vector3(X, Y, Z); }
				set
				{
					X = value.X;
					Y = value.Y;
					Z = value.Z;
				}
			}
		}
	}

	/// <summary>
	/// The colours and specular power of a material.
	/// </summary>
	public struct Material
	{
		public Color Ambient;
		public Color Diffuse;
		public Color Specular;
		public Color Emissive;
		public float SpecularSharpness;
	}

	public enum XFileFormat
	{
		Binary,
		Text,
		Compressed
	}

	/// <summary>
	/// The ids of the standard .x templates.
	/// </summary>
	public static class XFileGuid
	{
		public static readonly Guid Mesh = new Guid("3D82AB44-62DA-11cf-AB39-0020AF71E433");
		public static readonly Guid MeshMaterialList = new Guid("F6F23F42-7686-11cf-8F52-0040333594A3");
		public static readonly Guid Material = new Guid("3D82AB4D-62DA-11cf-AB39-0020AF71E433");
		public static readonly Guid TextureFilename = new Guid("A42790E1-7810-11cf-8F52-0040333594A3");
		public static readonly Guid MeshTextureCoords = new Guid("F6F23F40-7686-11cf-8F52-0040333594A3");
		public static readonly Guid MeshNormals = new Guid("F6F23F43-7686-11cf-8F52-0040333594A3");
		public static readonly Guid MeshVertexColors = new Guid("1630B821-7842-11cf-8F52-0040333594A3");
	}

	/// <summary>
	/// Holds the registered templates, opens .x files and creates files to save.
	/// </summary>
	public class XFileManager : IDisposable
	{
		internal readonly XTemplateList Templates = new XTemplateList();

		public void RegisterDefaultTemplates()
		{
			Templates.Parse(XTemplateList.DefaultTemplates);
		}

		public void RegisterXFileTemplates(XFile file)
		{
			Templates.AddRange(file.Templates);
		}

		/// <summary>
		/// Reads a text .x file; a binary or compressed one throws NotSupportedException.
		/// </summary>
		public XFile FromFile(string path)
		{
			XFile file = new XFile();
			new XFileReader(Templates, file).Read(File.ReadAllBytes(path), path);
			return file;
		}

		public XFileSaveObject CreateSaveObject(string path, XFileFormat format)
		{
			if (format != XFileFormat.Text) throw new NotSupportedException("Only text .x files can be saved.");
			return new XFileSaveObject(path, Templates);
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// An opened .x file: its top-level data objects and the templates it declares.
	/// </summary>
	public class XFile : IDisposable
	{
		internal readonly List<XFileData> Children = new List<XFileData>();
		internal readonly XTemplateList Templates = new XTemplateList();

		public int NumberChildren
		{
			get { return Children.Count; }
		}

		public XFileData GetChild(int index)
		{
			return Children[index];
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// A data object of an opened file, its members in binary form.
	/// </summary>
	public class XFileData
	{
		internal readonly List<XFileData> Children = new List<XFileData>();
		internal byte[] Data;
		private GraphicsStream locked;

		internal XFileData(Guid type, string name)
		{
			Type = type;
			Name = name;
		}

		public Guid Type { get; private set; }

		public string Name { get; private set; }

		public int NumberChildren
		{
			get { return Children.Count; }
		}

		public XFileData GetChild(int index)
		{
			return Children[index];
		}

		/// <summary>
		/// Gives the members as DWORDs, WORDs, FLOATs and '\0'-terminated strings, arrays in
		/// order; what is written to the stream is kept at Unlock.
		/// </summary>
		public GraphicsStream Lock()
		{
			locked = new GraphicsStream(Data);
			return locked;
		}

		public void Unlock()
		{
			if (locked == null) return;
			Data = locked.ToArray();
			locked = null;
		}
	}

	/// <summary>
	/// A file to be saved: the data objects added to it, nested as added.
	/// </summary>
	public class XFileSaveObject : IDisposable
	{
		private readonly string path;
		private readonly XTemplateList templates;
		private readonly List<XFileSaveData> children = new List<XFileSaveData>();

		internal XFileSaveObject(string path, XTemplateList templates)
		{
			this.path = path;
			this.templates = templates;
		}

		public XFileSaveData AddDataObject(Guid type, string name, Guid id, byte[] data)
		{
			XFileSaveData child = new XFileSaveData(type, name, data);
			children.Add(child);
			return child;
		}

		/// <summary>
		/// Writes the objects as a text .x file.
		/// </summary>
		public void Save()
		{
			File.WriteAllText(path, new XFileWriter(templates).Write(children));
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// A data object to be saved, with the objects added inside it.
	/// </summary>
	public class XFileSaveData
	{
		internal readonly Guid Type;
		internal readonly string Name;
		internal readonly byte[] Data;
		internal readonly List<XFileSaveData> Children = new List<XFileSaveData>();

		internal XFileSaveData(Guid type, string name, byte[] data)
		{
			Type = type;
			Name = name;
			Data = data;
		}

		public XFileSaveData AddDataObject(Guid type, string name, Guid id, byte[] data)
		{
			XFileSaveData child = new XFileSaveData(type, name, data);
			Children.Add(child);
			return child;
		}
	}
}
