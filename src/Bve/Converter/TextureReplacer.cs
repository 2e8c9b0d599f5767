/*
 * Loads a DirectX X file and writes its first mesh to a new text-format X file in which every
 * material names one given texture file. The constructor registers the default templates and the
 * file's own templates on a manager, collects the Mesh data objects, and then disposes the source
 * file, keeping the manager for WriteToFile. WriteToFile writes the mesh and its
 * texture-coordinate, normal, vertex-colour and material-list children through xfile_parser, then
 * adds a TextureFilename object under each material. Dispose releases the manager, so it has to
 * come after the last WriteToFile call.
 */
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;
using EvnoLia;
using System;
using System.IO;
using System.Text;

namespace Evtarel.Bve.Converter
{
	public class TextureReplacer: IDisposable
	{
		XFileManager manager;
		string refFullPath;
		/// <summary>
		/// Holds the Mesh data objects found in the source file; only the first one is written out.
		/// </summary>
		XFileData[] mesh;

		public TextureReplacer(string sourceXFullPath)
		{
			refFullPath = sourceXFullPath;
			manager = new XFileManager();
			manager.RegisterDefaultTemplates();

			XFile file = manager.FromFile(sourceXFullPath);
			// Registering the source file's templates on the manager lets the save object created
			// later in WriteToFile use them.
			manager.RegisterXFileTemplates(file);

			mesh = xfile_parser.find_template(file, XFileGuid.Mesh);
			file.Dispose();
		}

    
		/// <summary>
		/// Serialize all objects and data mesh to X file.
		/// </summary>
		public void WriteToFile(string outPath, string pngFile)
		{
			string outDir = System.IO.Path.GetDirectoryName(outPath);

			// Creates the output folder first so the save object can open the file there.
			if(!System.IO.Directory.Exists(outDir))
			{
				System.IO.Directory.CreateDirectory(outDir);
			}

			// 新規ファイルに作業
			XFileSaveObject saveObject = manager.CreateSaveObject(
                outPath, XFileFormat.Text);

			// If there is no mesh, the save object is still saved, giving a file without data
			// objects.
			if (mesh.Length > 0)
			{
				// Children are written under saveData so they nest inside the mesh, and only the
				// first match of each child type is kept.
				XFileSaveData saveData = 
                    xfile_parser.write_template(ref saveObject, mesh[0]);

				XFileData[] meshTextureCoords =
					xfile_parser.find_template(mesh[0], XFileGuid.MeshTextureCoords);

				if (meshTextureCoords.Length > 0)
				{
					xfile_parser.write_template(ref saveData, meshTextureCoords[0]);
				}

				XFileData[] meshNormals = 
					xfile_parser.find_template(mesh[0], XFileGuid.MeshNormals);

				if (meshNormals.Length > 0)
				{
					xfile_parser.write_template(ref saveData, meshNormals[0]);
				}

				XFileData[] meshVertexColors = 
					xfile_parser.find_template(mesh[0], XFileGuid.MeshVertexColors);

				if (meshVertexColors.Length > 0)
				{
					xfile_parser.write_template(ref saveData, meshVertexColors[0]);
				}

				XFileData[] meshMaterialList = 
					xfile_parser.find_template(mesh[0], XFileGuid.MeshMaterialList);

				if (meshMaterialList.Length > 0)
				{
					// Materials are written under the material list's save data, which keeps the
					// source nesting.
					XFileSaveData mlSaveData = 
						xfile_parser.write_template(ref saveData, meshMaterialList[0]);

					XFileData[] materials = 
						xfile_parser.find_template(meshMaterialList[0], XFileGuid.Material);

					foreach (XFileData material in materials)
					{
						XFileSaveData mSaveData = 
							xfile_parser.write_template(ref mlSaveData, material);

						MemoryStream stream = new MemoryStream();
						BinaryWriter bw = new BinaryWriter(stream);

						// The texture name is written as ASCII bytes plus a zero terminator; any
						// non-ASCII character becomes '?'.
						bw.Write(System.Text.Encoding.ASCII.GetBytes(pngFile + '\0'));
						// Every material gets the same texture name, so a mesh with several
						// materials ends up sharing one texture.
						mSaveData.AddDataObject(XFileGuid.TextureFilename, string.Empty, Guid.Empty, stream.ToArray());
					}
				}
			}

			// Save has to run before Dispose for the file to be written.
			saveObject.Save();
			saveObject.Dispose();
		}


		/// <summary>
		/// Unmanaged releases
		/// </summary>
		public void Dispose()
		{
			// Only the manager is released here; the save object is disposed inside WriteToFile.
			if(manager != null)
			{
				manager.Dispose();
			}
		}
	}
}
