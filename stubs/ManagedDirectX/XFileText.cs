// Part of the stand-in for Managed DirectX's .x file manager: the templates, and the reader and
// writer of text .x files, which turn data objects into the binary form that Lock gives and back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Microsoft.DirectX.Direct3D
{
	/// <summary>
	/// A member of a template: its type, its name and, for an array, its size (a number or the
	/// name of an earlier member).
	/// </summary>
	internal class XMember
	{
		public string Type;
		public string Name;
		public string Dimension;

		/// <summary>
		/// How many values the member holds: 1, or its array size, a number or the value of the
		/// earlier member it names.
		/// </summary>
		public long Count(Dictionary<string, long> values)
		{
			long count;
			if (Dimension == null) return 1;
			if (long.TryParse(Dimension, out count)) return count;
			return values[Dimension];
		}
	}

	internal class XTemplate
	{
		public string Name;
		public Guid Id;
		public readonly List<XMember> Members = new List<XMember>();
	}

	/// <summary>
	/// Templates by name and by id.
	/// </summary>
	internal class XTemplateList
	{
		/// <summary>
		/// The standard templates that the meshes use.
		/// </summary>
		public const string DefaultTemplates = @"
template Header { <3D82AB43-62DA-11cf-AB39-0020AF71E433> WORD major; WORD minor; DWORD flags; }
template Vector { <3D82AB5E-62DA-11cf-AB39-0020AF71E433> FLOAT x; FLOAT y; FLOAT z; }
template Coords2d { <F6F23F44-7686-11cf-8F52-0040333594A3> FLOAT u; FLOAT v; }
template ColorRGBA { <35FF44E0-6C7C-11cf-8F52-0040333594A3> FLOAT red; FLOAT green; FLOAT blue; FLOAT alpha; }
template ColorRGB { <D3E16E81-7835-11cf-8F52-0040333594A3> FLOAT red; FLOAT green; FLOAT blue; }
template IndexedColor { <1630B820-7842-11cf-8F52-0040333594A3> DWORD index; ColorRGBA indexColor; }
template MeshFace { <3D82AB5F-62DA-11cf-AB39-0020AF71E433> DWORD nFaceVertexIndices; array DWORD faceVertexIndices[nFaceVertexIndices]; }
template Material { <3D82AB4D-62DA-11cf-AB39-0020AF71E433> ColorRGBA faceColor; FLOAT power; ColorRGB specularColor; ColorRGB emissiveColor; [...] }
template TextureFilename { <A42790E1-7810-11cf-8F52-0040333594A3> STRING filename; }
template MeshTextureCoords { <F6F23F40-7686-11cf-8F52-0040333594A3> DWORD nTextureCoords; array Coords2d textureCoords[nTextureCoords]; }
template MeshNormals { <F6F23F43-7686-11cf-8F52-0040333594A3> DWORD nNormals; array Vector normals[nNormals]; DWORD nFaceNormals; array MeshFace faceNormals[nFaceNormals]; }
template MeshVertexColors { <1630B821-7842-11cf-8F52-0040333594A3> DWORD nVertexColors; array IndexedColor vertexColors[nVertexColors]; }
template MeshMaterialList { <F6F23F42-7686-11cf-8F52-0040333594A3> DWORD nMaterials; DWORD nFaceIndexes; array DWORD faceIndexes[nFaceIndexes]; [Material <3D82AB4D-62DA-11cf-AB39-0020AF71E433>] }
template Mesh { <3D82AB44-62DA-11cf-AB39-0020AF71E433> DWORD nVertices; array Vector vertices[nVertices]; DWORD nFaces; array MeshFace faces[nFaces]; [...] }
";

		private readonly Dictionary<string, XTemplate> byName = new Dictionary<string, XTemplate>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<Guid, XTemplate> byId = new Dictionary<Guid, XTemplate>();

		public IEnumerable<XTemplate> All
		{
			get { return byName.Values; }
		}

		public void Add(XTemplate template)
		{
			byName[template.Name] = template;
			byId[template.Id] = template;
		}

		public void AddRange(XTemplateList list)
		{
			foreach (XTemplate template in list.All) Add(template);
		}

		public XTemplate Find(string name)
		{
			XTemplate template;
			return byName.TryGetValue(name, out template) ? template : null;
		}

		public XTemplate Find(Guid id)
		{
			XTemplate template;
			return byId.TryGetValue(id, out template) ? template : null;
		}

		/// <summary>
		/// Adds the templates declared in the text.
		/// </summary>
		public void Parse(string text)
		{
			XTokenizer tokens = new XTokenizer(text);
			while (tokens.Peek() != null)
			{
				tokens.Expect("template");
				ReadTemplate(tokens);
			}
		}

		/// <summary>
		/// Reads a template declaration after its keyword. Restrictions on its children are not
		/// kept: any child is read.
		/// </summary>
		public void ReadTemplate(XTokenizer tokens)
		{
			XTemplate template = new XTemplate();
			template.Name = tokens.Next();
			tokens.Expect("{");
			string token = tokens.Next();
			if (token.StartsWith("<"))
			{
				template.Id = new Guid(token.Trim('<', '>'));
				token = tokens.Next();
			}
			while (token != "}")
			{
				if (token == "[")
				{
					while (tokens.Next() != "]") ;
				}
				else
				{
					XMember member = new XMember();
					bool array = token == "array";
					if (array) token = tokens.Next();
					member.Type = token;
					member.Name = tokens.Next();
					if (array)
					{
						// Only one array size is kept in this stub. A second [size] after it is
						// then read as a child restriction and passed over, though the .x format
						// allows arrays of several dimensions.
						tokens.Next();
						member.Dimension = tokens.Next();
						tokens.Expect("]");
					}
					template.Members.Add(member);
				}
				token = tokens.Next();
			}
			Add(template);
		}
	}

	/// <summary>
	/// Splits text .x into words, numbers, strings, guids and the marks { } [ ]; commas,
	/// semicolons and comments are passed over.
	/// </summary>
	internal class XTokenizer
	{
		private readonly string text;
		private int position;
		private string peeked;

		public XTokenizer(string text)
		{
			this.text = text;
		}

		public string Peek()
		{
			if (peeked == null) peeked = read();
			return peeked;
		}

		public string Next()
		{
			string token = Peek();
			peeked = null;
			if (token == null) throw new FormatException("Unexpected end of the .x file.");
			return token;
		}

		public void Expect(string expected)
		{
			string token = Next();
			if (token != expected) throw new FormatException(string.Format("'{0}' expected but '{1}' found in the .x file.", expected, token));
		}

		private string read()
		{
			while (position < text.Length)
			{
				char c = text[position];
				if (char.IsWhiteSpace(c) || c == ',' || c == ';')
				{
					position++;
				}
				else if (c == '#' || c == '/' && position + 1 < text.Length && text[position + 1] == '/')
				{
					while (position < text.Length && text[position] != '\n') position++;
				}
				else
				{
					break;
				}
			}
			if (position >= text.Length) return null;

			int start = position;
			char first = text[position++];
			if (first == '{' || first == '}' || first == '[' || first == ']') return first.ToString();
			if (first == '"' || first == '<')
			{
				int end = text.IndexOf(first == '"' ? '"' : '>', position);
				if (end < 0) throw new FormatException("Unclosed string or guid in the .x file.");
				position = end + 1;
				return text.Substring(start, position - start);
			}
			while (position < text.Length && !char.IsWhiteSpace(text[position]) && ",;{}[]\"<".IndexOf(text[position]) < 0) position++;
			return text.Substring(start, position - start);
		}
	}

	/// <summary>
	/// Reads a text .x file into data objects, using the manager's templates and those the file
	/// declares.
	/// </summary>
	internal class XFileReader
	{
		private readonly XTemplateList managerTemplates;
		private readonly XFile file;
		private readonly Dictionary<string, XFileData> named = new Dictionary<string, XFileData>();
		private readonly List<KeyValuePair<XFileData, string>> references = new List<KeyValuePair<XFileData, string>>();
		private XTokenizer tokens;

		public XFileReader(XTemplateList managerTemplates, XFile file)
		{
			this.managerTemplates = managerTemplates;
			this.file = file;
		}

		public void Read(byte[] bytes, string path)
		{
			string header = Encoding.ASCII.GetString(bytes, 0, Math.Min(16, bytes.Length));
			if (!header.StartsWith("xof ")) throw new FormatException("Not a .x file: " + path);
			// A binary or compressed file throws here in this stub, unlike DirectX, which also
			// reads those formats.
			if (header.Substring(8, 4) != "txt ") throw new NotSupportedException("Only text .x files can be read: " + path);

			tokens = new XTokenizer(Encoding.Default.GetString(bytes, 16, bytes.Length - 16));
			while (tokens.Peek() != null)
			{
				string token = tokens.Next();
				if (token == "template")
				{
					file.Templates.ReadTemplate(tokens);
				}
				else
				{
					XFileData data = readObject(token);
					if (data != null) file.Children.Add(data);
				}
			}

			// A reference names an object defined anywhere in the file, before or after it.
			foreach (KeyValuePair<XFileData, string> reference in references)
			{
				XFileData target;
				if (!named.TryGetValue(reference.Value, out target)) throw new FormatException("Unknown reference '" + reference.Value + "' in " + path);
				reference.Key.Children.Add(target);
			}
		}

		private XTemplate findTemplate(string name)
		{
			return file.Templates.Find(name) ?? managerTemplates.Find(name);
		}

		/// <summary>
		/// Reads a data object whose template name has been read; one of an unknown template is
		/// passed over and gives null.
		/// </summary>
		private XFileData readObject(string templateName)
		{
			string name = string.Empty;
			if (tokens.Peek() != "{") name = tokens.Next();
			tokens.Expect("{");
			if (tokens.Peek().StartsWith("<")) tokens.Next();

			XTemplate template = findTemplate(templateName);
			if (template == null)
			{
				for (int depth = 1; depth > 0; )
				{
					string token = tokens.Next();
					if (token == "{") depth++;
					if (token == "}") depth--;
				}
				return null;
			}

			XFileData data = new XFileData(template.Id, name);
			MemoryStream stream = new MemoryStream();
			readMembers(template, new BinaryWriter(stream));
			data.Data = stream.ToArray();
			if (name.Length != 0) named[name] = data;

			for (string token = tokens.Next(); token != "}"; token = tokens.Next())
			{
				if (token == "{")
				{
					string reference = tokens.Next();
					// A reference given only by a guid is dropped in this stub, unlike DirectX,
					// which also finds the referenced object by its guid.
					if (!reference.StartsWith("<")) references.Add(new KeyValuePair<XFileData, string>(data, reference));
					while (tokens.Next() != "}") ;
				}
				else
				{
					XFileData child = readObject(token);
					if (child != null) data.Children.Add(child);
				}
			}
			return data;
		}

		private void readMembers(XTemplate template, BinaryWriter writer)
		{
			Dictionary<string, long> values = new Dictionary<string, long>();
			foreach (XMember member in template.Members)
			{
				if (member.Dimension == null)
				{
					values[member.Name] = readValue(member.Type, writer);
				}
				else
				{
					long count = member.Count(values);
					for (long i = 0; i < count; i++) readValue(member.Type, writer);
				}
			}
		}

		/// <summary>
		/// Reads one value into the writer; a number is also returned, to size later arrays.
		/// </summary>
		private long readValue(string type, BinaryWriter writer)
		{
			switch (type.ToUpperInvariant())
			{
				case "STRING":
					string text = tokens.Next();
					if (!text.StartsWith("\"")) throw new FormatException("String expected but '" + text + "' found in the .x file.");
					writer.Write(Encoding.Default.GetBytes(text.Substring(1, text.Length - 2) + '\0'));
					return 0;
				case "FLOAT":
					writer.Write((float)number());
					return 0;
				case "DOUBLE":
					writer.Write(number());
					return 0;
			}
			XTemplate template = findTemplate(type);
			if (template != null)
			{
				readMembers(template, writer);
				return 0;
			}
			long value = (long)number();
			switch (type.ToUpperInvariant())
			{
				case "WORD":
				case "SWORD":
					writer.Write((short)value);
					break;
				case "DWORD":
				case "SDWORD":
					writer.Write((int)value);
					break;
				case "CHAR":
				case "UCHAR":
				case "BYTE":
					writer.Write((byte)value);
					break;
				default:
					throw new FormatException("Unknown type '" + type + "' in the .x file.");
			}
			return value;
		}

		private double number()
		{
			string token = tokens.Next();
			double value;
			if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
				throw new FormatException("Number expected but '" + token + "' found in the .x file.");
			return value;
		}
	}

	/// <summary>
	/// Writes data objects as text .x, turning their binary members into text by their templates.
	/// </summary>
	internal class XFileWriter
	{
		private readonly XTemplateList templates;
		private readonly StringBuilder text = new StringBuilder();

		public XFileWriter(XTemplateList templates)
		{
			this.templates = templates;
		}

		public string Write(List<XFileSaveData> objects)
		{
			text.Append("xof 0302txt 0032\r\n");
			foreach (XFileSaveData data in objects) writeObject(data, string.Empty);
			return text.ToString();
		}

		private void writeObject(XFileSaveData data, string indent)
		{
			XTemplate template = templates.Find(data.Type);
			if (template == null) throw new InvalidOperationException("No template is registered for " + data.Type);
			text.Append("\r\n" + indent + template.Name + (data.Name.Length != 0 ? " " + data.Name : string.Empty) + " {\r\n");
			BinaryReader reader = new BinaryReader(new MemoryStream(data.Data));
			foreach (string member in formatMembers(template, reader, ",\r\n" + indent + " ")) text.Append(indent + " " + member + "\r\n");
			foreach (XFileSaveData child in data.Children) writeObject(child, indent + " ");
			text.Append(indent + "}\r\n");
		}

		/// <summary>
		/// Formats each member with its closing ';', the items of an array joined by the separator.
		/// </summary>
		private List<string> formatMembers(XTemplate template, BinaryReader reader, string itemSeparator)
		{
			List<string> members = new List<string>();
			Dictionary<string, long> values = new Dictionary<string, long>();
			foreach (XMember member in template.Members)
			{
				long count = member.Count(values);
				List<string> items = new List<string>();
				for (long i = 0; i < count; i++)
				{
					long value;
					items.Add(formatValue(member.Type, reader, out value));
					if (member.Dimension == null) values[member.Name] = value;
				}
				members.Add(string.Join(itemSeparator, items.ToArray()) + ";");
			}
			return members;
		}

		/// <summary>
		/// Formats one value without its closing ';'; the members of a template value each end
		/// with one.
		/// </summary>
		private string formatValue(string type, BinaryReader reader, out long value)
		{
			value = 0;
			switch (type.ToUpperInvariant())
			{
				case "STRING":
					List<byte> bytes = new List<byte>();
					for (byte b = reader.ReadByte(); b != 0; b = reader.ReadByte()) bytes.Add(b);
					return "\"" + Encoding.Default.GetString(bytes.ToArray()) + "\"";
				case "FLOAT":
					return reader.ReadSingle().ToString("0.000000", CultureInfo.InvariantCulture);
				case "DOUBLE":
					return reader.ReadDouble().ToString("0.000000", CultureInfo.InvariantCulture);
				case "WORD":
				case "SWORD":
					value = reader.ReadInt16();
					break;
				case "DWORD":
				case "SDWORD":
					value = reader.ReadInt32();
					break;
				case "CHAR":
				case "UCHAR":
				case "BYTE":
					value = reader.ReadByte();
					break;
				default:
					XTemplate template = templates.Find(type);
					if (template == null) throw new InvalidOperationException("No template is registered for " + type);
					return string.Concat(formatMembers(template, reader, ",").ToArray());
			}
			return value.ToString(CultureInfo.InvariantCulture);
		}
	}
}
