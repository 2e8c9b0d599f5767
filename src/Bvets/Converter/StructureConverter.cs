/*
 * Converts a route's structure models, backgrounds and signals into a "Structures" folder under
 * the list directory, and writes Structures.csv and Signals.csv. Convert runs in a fixed order:
 * default structures are copied, each StructureList model is converted, background cylinders and
 * signal models are generated, the structure list is written, and then every texture collected in
 * TextureList is converted. Model and signal conversion add entries to StructureList and
 * TextureList, so the export and texture steps must come after them. SourceDirectory,
 * ListDirectory and the four public lists must all be set before Convert.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Text;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using EvnoLia;

using Evtarel.Bvets.Parsing;

namespace Evtarel.Bvets.Converter
{
	/// <summary>Structure の更新と出力を行います。</summary>
	public class StructureConverter
	{
		/// <summary>
		/// Static; it names the application's default-structure folder, the output root under the
		/// list directory, and the prefix of every path in Structures.csv.
		/// </summary>
		static public string StructDirectory = "Structures";
		static public string DefaultDirectory = "Default";

		/// <summary>
		/// A background is an open cylinder of 24 flat quads with radius 600 around the origin.
		/// </summary>
		const int backgroundFaceCount = 24;
		const float radius = 600;

		IAppendText form;

		/// <summary>
		/// Stays empty until ListDirectory is set, and is derived from that value.
		/// </summary>
		string destinationStructsRootDirectory = string.Empty;
		string sourceStructsRootDirectory = string.Empty;
		string listDirectory = string.Empty;

		/// <summary>キー：modelPath,ファイル名</summary>
		public ConvertingPathsList StructureList;
		/// <summary>
		/// Filled while models are converted, then read by convertTextures, which uses each entry's
		/// SourcePath, DestinationPath and Color.
		/// </summary>
		public ConvertingPathsList TextureList;
		/// <summary>
		/// The array index is the signal type, so entry N becomes key "TypeN" in Signals.csv; null
		/// entries are skipped.
		/// </summary>
		public SignalPath[] SignalList;
		public BackgroundParams[] BackgroundList;
		
		public StructureConverter(IAppendText form)
		{
			this.form = form;
		}		

		/// <summary>Default ディレクトリに入ってるものの複製をとる。</summary>
		void copyDefaultStructures()
		{
			var destStructDir = Parser.CombinePath(destinationStructsRootDirectory, DefaultDirectory);

			if (!Directory.Exists(destStructDir)) Directory.CreateDirectory(destStructDir);

			// GetFiles lists only the top level of the folder beside the executable; each file is
			// copied into Structures/Default and overwrites any earlier copy.
			var srcFiles = Directory.GetFiles(Parser.CombinePath(Application.StartupPath, StructDirectory));
			foreach (var srcFileName in srcFiles)
			{
				var destFileName = Path.Combine(destStructDir, Path.GetFileName(srcFileName));				
				form.AddProgress("Copy default structure " + srcFileName);
				File.Copy(srcFileName, destFileName, true);
			}

		}

		void exportList()
		{
			var exportStructListPath = Parser.CombinePath(listDirectory, "Structures.csv");
			form.AddProgress("Create structure list " + exportStructListPath);

			using (var outstructs = new StreamWriter(exportStructListPath, false, System.Text.Encoding.Default))
			{
				outstructs.WriteLine("BveTs Structure List 1.00:{0}", System.Text.Encoding.Default.WebName);

				// A model left with an empty DestinationPath, one with no faces, still gets a row
				// with an empty path column, so its key stays defined.
				foreach (var pair in StructureList)
					outstructs.WriteLine("{0},{1}", pair.Key, 
						pair.Value.DestinationPath.Length != 0 ?
							Parser.CombinePath(StructDirectory, pair.Value.DestinationPath) : string.Empty);
			}
		}

		void convertStructures()
		{
			// Entries with an empty SourcePath, such as the signal models registered in
			// convertSignal, have nothing to convert and are skipped.
			foreach (var pair in StructureList)
			{
				if (pair.Value.SourcePath.Length != 0)
				{
					var srcFileName = Parser.CombinePath(sourceStructsRootDirectory, pair.Value.SourcePath);

					if (File.Exists(srcFileName))
					{
						var destFileName = Parser.CombinePath(destinationStructsRootDirectory, pair.Value.DestinationPath);
						form.AddProgress("Convert structure {0} to {1}", 
							srcFileName, destFileName);
						try
						{
							// The extension is compared in lower case, so ".X" also goes to
							// convertX; any other extension is read as B3D.
							if (Path.GetExtension(pair.Value.SourcePath).ToLower() == ".x")
							{
								convertX(pair.Value);
							}
							else
							{
								var b3dReader = new B3dReader(form);

								b3dReader.FromFile(srcFileName);

								if (b3dReader.ModelData.Faces.Count != 0) //3角形もない事があるので。
								{
									for (int s = 0; s < b3dReader.ModelData.Materials.Count; s++)
									{
										// The texture key keeps the model's source subdirectory
										// and the destination keeps the model's destination
										// subdirectory, so textures land beside their converted
										// model; the transparent colour travels to convertTextures
										// through Color.
										if (b3dReader.ModelData.Materials[s].TextureFile.Length != 0)
										{
											var destTexFileName = TextureConverter.GetDestinationFileName(
												b3dReader.ModelData.Materials[s].TextureFile, 
												b3dReader.ModelData.Materials[s].TextureTransparentColor);

											//サブディレクトリを生かしながら、TextureListに解決。
											var keyValuePair = TextureList.Add(
												Parser.CombinePath(Path.GetDirectoryName(pair.Value.SourcePath), 
												b3dReader.ModelData.Materials[s].TextureFile),
												Parser.CombinePath(Path.GetDirectoryName(pair.Value.DestinationPath), destTexFileName));
											keyValuePair.Value.Color = b3dReader.ModelData.Materials[s].TextureTransparentColor;

											// After this, the material names only the converted
											// file, which is resolved relative to the model's
											// output folder.
											b3dReader.ModelData.Materials[s].TextureFile = destTexFileName;
										}
									}

									b3dReader.ModelData.ToFile(destFileName);
								}
								else
								{
									// Clearing the destination makes exportList write an empty
									// path for this key instead of pointing at a file that was not
									// written.
									pair.Value.DestinationPath = string.Empty;
								}
							}
						}
						catch (Exception e)
						{
							// A failure in one model becomes a warning and the loop goes on to the
							// next entry.
							form.AddWarning(e.Message, srcFileName);
						}
						// Pumps the WinForms message queue so the window keeps updating during a
						// long run.
						Application.DoEvents();
					}
				}
			}
		}
		/// <summary>
		/// The lists are exported only after the signals are built, because convertSignal adds its
		/// lamp models to StructureList.
		/// </summary>
		public void Convert()
		{
			copyDefaultStructures();
			convertStructures();
			createBackgrounds();
			convertSignal();
			
			exportList();
			convertTextures();
		}


		void convertTextures()
		{			
			foreach (var pair in TextureList)
			{
				// Sources that do not exist are skipped silently, which also covers textures
				// convertX only warned about.
				var srcFileName = Parser.CombinePath(sourceStructsRootDirectory, pair.Value.SourcePath);

				if (File.Exists(srcFileName))
				{
					var destFileName = Parser.CombinePath(destinationStructsRootDirectory, pair.Value.DestinationPath);

					form.AddProgress("Convert texture {0} to {1}", srcFileName, destFileName);
					try
					{
						TextureConverter.ConvertTextureFile(srcFileName, destFileName, pair.Value.Color);
					}
					catch (Exception e)
					{
						form.AddWarning(e.Message, srcFileName);
					}
					Application.DoEvents();
				}
			}
		}

		void createBackgrounds()
		{
			// The background model is written straight into the destination tree; only its texture
			// comes from TextureList, through convertTextures.
			foreach (var background in BackgroundList)
			{
				if (background == null) continue;

				var srcFileName = Parser.CombinePath(destinationStructsRootDirectory, background.ModelPath);
				form.AddProgress("Create background structure " + srcFileName);

				var destDir = Path.GetDirectoryName(srcFileName);
				if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);

				try
				{
					var modelData = new ModelData();

					var hCount = background.RepeatCount;
					// A RepeatCount of 0 means six repeats of the texture around the cylinder.
					if (hCount == 0) hCount = 6;

					float lower2P;
					float lower3P;
					const float height = 3769.9114f; //円周 (2πr)。
					// With hCount 6, one repeat spans 3769.91 / 6 ≈ 628.32 units. That gives
					// lower2P = -628.32 / 8 ≈ -78.54 and lower3P ≈ 235.62, so the band is about
					// 314.16 high, half a repeat's width, with a quarter below y = 0 and three
					// quarters above.
					lower2P = -height / hCount / 8;

					lower3P = -lower2P * 3;


					// The loop runs to 24 inclusive, making 25 vertex pairs; the last pair sits
					// where the first does but has u = hCount, so the texture wraps without a
					// seam. Vertex 2i is the bottom (v = 1) and 2i+1 the top (v = 0).
					for (int i = 0; i <= backgroundFaceCount; i++)
					{
						float rotateP = 1f * i / backgroundFaceCount;

						var pos = Vector3.TransformCoordinate(new Vector3(0, 0, radius), Matrix.RotationY(2 * (float)Math.PI * rotateP));

						float vtu = hCount * rotateP;
						modelData.Vertexes.Add(new CustomVertex.PositionTextured(pos.X, lower2P, pos.Z, vtu, 1));
						modelData.Vertexes.Add(new CustomVertex.PositionTextured(pos.X, lower3P, pos.Z, vtu, 0));
					}

					for (int i = 0; i < backgroundFaceCount; i++)
					{
						float rotateP = 1f * i / backgroundFaceCount;

						// Rotating (0,0,-1) the same way as the position (0,0,radius) gives a
						// normal that points toward the centre, facing a viewer inside the
						// cylinder.
						var normal = Vector3.TransformCoordinate(new Vector3(0, 0, -1), Matrix.RotationY(2 * (float)Math.PI * rotateP));
						modelData.Normals.Add(normal);

						// Quad i runs bottom i, top i, top i+1, bottom i+1, using the vertex
						// layout above.
						var v = new int[] { 2 * i, 2 * i + 1, 2 * (i + 1) + 1, 2 * (i + 1) };
						// The second column takes the next face's normal; the last face wraps to
						// normal 0.
						var n = (i + 1) % backgroundFaceCount;
						var u = new int[] { i, i, n, n };

						modelData.Faces.Add(new FaceData(v, u));						
					}

					// Only the texture's file name is stored, so the texture has to sit next to
					// the background model.
					var material = new MaterialData(Color.White, 
						Path.GetFileName(background.TexturePath), Color.Empty);


					//エミッシブを白に
					material.Material.Emissive = Color.White;
					// With a white emissive colour the panorama shows at full brightness whatever
					// the scene lighting.
					modelData.Materials.Add(material);

					modelData.ToFile(srcFileName);
				}
				catch (Exception e)
				{
					form.AddWarning(e.Message, srcFileName);
				}
			}
		}

		void convertSignal()
		{
			var lightGlares = new SortedList<string, Signs>();

			// Each row is one built-in signal type and each column a lamp slot; true registers a
			// default model. For example, lamps1 ("4yg") registers Signal4yg0.x, Signal4yg2.x,
			// Signal4yg3.x and Signal4yg4.x, and leaves slot 1 null, which string.Join later
			// writes as an empty field.
			bool[] lamps0 = { true,  false, false, false, true };
			bool[] lamps1 = { true,  false, true,  true,  true };
			bool[] lamps2 = { true,  false, true,  false, false };
			bool[] lamps3 = { true,  false, true,  false, true };
			bool[] lamps4 = { true,  true,  true,  false, true };
			bool[] lamps5 = { true,  true,  true,  true,  true };
			bool[] lamps6 = { true,  true,  false, false, true };

			bool[][] lamps = { lamps0,
								   lamps1,
								   lamps2,
								   lamps3,
								   lamps4,
								   lamps5,
								   lamps6 };
			
			// Indexed in step with lamps. Types 0 and 2 both use serial "2", so lamp 0 of each
			// names the same Signal20.x path.
			string[] serials = { "2", "4yg", "2", "3", "4yy", "5", "rep" };

			for (int objectIndex = 0; objectIndex < serials.Length; objectIndex++)
			{
				var sign = new Signs();
				sign.LightList = new string[lamps[objectIndex].Length];
				for (int lampIndex = 0; lampIndex < lamps[objectIndex].Length; lampIndex++)
				{
					if (lamps[objectIndex][lampIndex])
					{
						// StructureList.Add is given an empty first argument, and the Key it
						// returns is stored as the lamp's name.
						var keyValuePair = StructureList.Add(string.Empty,
							Path.Combine(DefaultDirectory, "Signal" + serials[objectIndex] + lampIndex + ".x"));

						sign.LightList[lampIndex] = keyValuePair.Key;
					}
				}
				if (objectIndex < 6) //rep はグレアなし
				{
					sign.GlareList = new string[lamps[objectIndex].Length];
					for (int lampIndex = 0; lampIndex < lamps[objectIndex].Length; lampIndex++)
					{
						if (lamps[objectIndex][lampIndex])
						{
							var keyValuePair = StructureList.Add(string.Empty,
								Path.Combine(DefaultDirectory, "Glare" + serials[objectIndex] + lampIndex + ".x"));

							sign.GlareList[lampIndex] = keyValuePair.Key;
						}
					}
				}
				// Built-in types take the same "Type" keys as route signals, so a route signal of
				// the same index replaces its default.
				lightGlares["Type" + objectIndex] = sign;
			}

			// SortedList orders keys as strings, so a "Type10" from SignalList is written before
			// "Type2".
			for (int signalIndex = 0; signalIndex < SignalList.Length; signalIndex++)
			{
				if (SignalList[signalIndex] != null)
				{
					var sign = new Signs();

					form.AddProgress("Convert signal light " + SignalList[signalIndex].LightPath);
					// Null for an empty or missing path; otherwise a 256-slot array in which only
					// the lamps that have a bitmap are filled.
					sign.LightList = convertSignalModel(SignalList[signalIndex].LightPath);

					form.AddProgress("Convert signal glare " + SignalList[signalIndex].GlarePath);
					sign.GlareList = convertSignalModel(SignalList[signalIndex].GlarePath);

					lightGlares["Type" + signalIndex] = sign;
				}
			}

			var exportSignalListPath = Path.Combine(listDirectory, "Signals.csv");
			form.AddProgress("Create signal aspects list " + exportSignalListPath);

			using (var outsigs = new StreamWriter(exportSignalListPath, false,System.Text.Encoding.Default))
			{
				outsigs.WriteLine("BveTs Signal Aspects List 2.00:{0}", System.Text.Encoding.Default.WebName);

				// Each type writes a light row "TypeN,name0,name1,…" and, when it has glares, a
				// following row that starts with an empty field.
				foreach (KeyValuePair<string, Signs> pair in lightGlares)
				{
					// A type with glare but no light still gets its key row, so the glare row
					// stays with its own type.
					if (pair.Value.LightList != null || pair.Value.GlareList != null)
						outsigs.WriteLine(pair.Key + "," + string.Join(",", pair.Value.LightList ?? new string[0]));

					if (pair.Value.GlareList != null)
						outsigs.WriteLine("," + string.Join(",", pair.Value.GlareList));
				}
			}
		}

		/// <summary>戻り値は Structure.InternalName。</summary>
		private string[] convertSignalModel(string srcXRelPath)
		{
			// Returning null here leaves the Signs list null, so that side gets no row and no
			// fields.
			if (srcXRelPath == string.Empty) return null;

			var srcXFileName = Parser.CombinePath(sourceStructsRootDirectory, srcXRelPath);
			if (!File.Exists(srcXFileName)) return null;

			var modelName = Path.GetFileNameWithoutExtension(srcXRelPath);

			var srcDir = Path.GetDirectoryName(srcXFileName);
			var destXRelDir = Path.GetDirectoryName(srcXRelPath);
			var escapedDestXRelDir = Parser.Escape(Path.GetDirectoryName(srcXRelPath));

			// Slot i is filled when "<model name><i>.bmp" sits beside the source X; for example,
			// sig.x with sig0.bmp and sig2.bmp fills slots 0 and 2.
			var internalNames = new string[256];

			
			TextureReplacer textureReplacer = null;
			try
			{
				// If the source X cannot be read, a warning is raised and an all-null array is
				// still returned, which writes a row of empty fields.
				textureReplacer = new TextureReplacer(srcXFileName);
			}
			catch (Exception e)
			{
				form.AddWarning(e.Message, srcXFileName);
			}
			if (textureReplacer != null)
			{
				for (int lampIndex = 0; lampIndex < internalNames.Length; lampIndex++)
				{
					var bitmapFileNameWOExt = modelName + lampIndex.ToString();
					var bitmapFileName = bitmapFileNameWOExt + ".bmp";

					if (File.Exists(Parser.CombinePath(srcDir, bitmapFileName)))
					{
						// Escape is applied only to the destination names; the TextureList key
						// keeps the raw source path so convertTextures can find the bitmap.
						var escapedBitmapName = Parser.Escape(bitmapFileNameWOExt);
						var modelValuePair = StructureList.Add(string.Empty, Parser.CombinePath(escapedDestXRelDir, escapedBitmapName + ".x"));
						internalNames[lampIndex] = modelValuePair.Key;

						var texKeyValuePair = TextureList.Add(Parser.CombinePath(destXRelDir, bitmapFileName),
							Parser.CombinePath(escapedDestXRelDir, escapedBitmapName + ".png"));
						// Black is stored as the entry's colour for texture conversion, as
						// convertX does for X textures.
						texKeyValuePair.Value.Color = Color.Black;

						var destXFileName = Parser.CombinePath(destinationStructsRootDirectory, modelValuePair.Value.DestinationPath);
						try
						{
							// Each lamp gets its own copy of the X whose texture reference is the
							// converted PNG name.
							textureReplacer.WriteToFile(destXFileName, Path.GetFileName(texKeyValuePair.Value.DestinationPath));
						}
						catch (Exception e)
						{
							form.AddWarning(e.Message, destXFileName);
						}
					}
				}
			}
			return internalNames;
		}

		void convertX(ConvertingPaths paths)
		{
			var destX = Parser.CombinePath(destinationStructsRootDirectory, 
				paths.DestinationPath);

			var destFDir = Path.GetDirectoryName(destX);

			if (!Directory.Exists(destFDir))
				Directory.CreateDirectory(destFDir);

			var fileManager = new XFileManager();

			var destXSaveObject = fileManager.CreateSaveObject(destX, XFileFormat.Text);
			// Default templates are registered before the source is read, and the file's own
			// templates are added after.
			fileManager.RegisterDefaultTemplates();

			var srcX = Parser.CombinePath(sourceStructsRootDirectory,
				paths.SourcePath);

			var srcXDir = Path.GetDirectoryName(srcX);

			var xf = fileManager.FromFile(srcX);
			fileManager.RegisterXFileTemplates(xf);

			var meshs = EvnoLia.XfileParser.find_template(xf, XFileGuid.Mesh);
			// Only the first Mesh is copied; without one, the saved X holds no mesh.
			if (meshs.Length > 0)
			{
				var destXFileSaveData = EvnoLia.XfileParser.write_template(ref destXSaveObject, meshs[0]);

				// Only texture coordinates, normals, vertex colours and the material list go along
				// with the mesh; any other child data is not copied.
				var textureCoords = EvnoLia.XfileParser.find_template(meshs[0], XFileGuid.MeshTextureCoords);
				if (textureCoords.Length > 0)
					EvnoLia.XfileParser.write_template(ref destXFileSaveData, textureCoords[0]);

				var normals = EvnoLia.XfileParser.find_template(meshs[0], XFileGuid.MeshNormals);
				if (normals.Length > 0)
					EvnoLia.XfileParser.write_template(ref destXFileSaveData, normals[0]);

				var vertexColors = EvnoLia.XfileParser.find_template(meshs[0], XFileGuid.MeshVertexColors);
				if (vertexColors.Length > 0)
					EvnoLia.XfileParser.write_template(ref destXFileSaveData, vertexColors[0]);

				var meshMaterialLists = EvnoLia.XfileParser.find_template(meshs[0], XFileGuid.MeshMaterialList);

				if (meshMaterialLists.Length > 0)
				{
					var meshMaterialList = EvnoLia.XfileParser.write_template(ref destXFileSaveData, meshMaterialLists[0]);
					var materials = EvnoLia.XfileParser.find_template(meshMaterialLists[0], XFileGuid.Material);
					
					foreach (var material in materials)
					{
						var destMaterial = EvnoLia.XfileParser.write_template(ref meshMaterialList, material);

						var textureFilenames = EvnoLia.XfileParser.find_template(material, XFileGuid.TextureFilename);

						//ないやつもいる
						if (textureFilenames.Length > 0)
						{
							var graphicsStream = textureFilenames[0].Lock();
							var textureFilename = graphicsStream.Read(false); //終端文字 \0 がついてくる。
							textureFilenames[0].Unlock();

							// After the terminator is removed, File.Exists and the TextureList key
							// both see the bare name.
							textureFilename = textureFilename.Remove(textureFilename.Length - 1);
							// A missing texture only raises a warning; it is still registered, and
							// convertTextures later skips it because the source is absent.
							if (!File.Exists(Parser.CombinePath(srcXDir, textureFilename)))
							{
								form.AddWarning(string.Format("{0} '{1}'",
									new FileNotFoundException().Message, textureFilename), paths.SourcePath);
							}

							var destTexFileName = TextureConverter.GetDestinationFileName(textureFilename, Color.Black);

							var keyValuePair = TextureList.Add(Parser.CombinePath(Path.GetDirectoryName(paths.SourcePath),
								textureFilename), Parser.CombinePath(Path.GetDirectoryName(paths.DestinationPath), destTexFileName));
							keyValuePair.Value.Color = Color.Black;

							var stream = new MemoryStream();
							var w = new BinaryWriter(stream);
							// The new name is written as ASCII with a trailing NUL, the same
							// layout read above; characters outside ASCII become '?'.
							w.Write(Encoding.ASCII.GetBytes(Path.GetFileName(keyValuePair.Value.DestinationPath) + '\0'));

							destMaterial.AddDataObject(XFileGuid.TextureFilename, string.Empty, Guid.Empty, stream.ToArray());
						}
					}
				}
			}

			// An exception anywhere above reaches convertStructures' catch and is reported there
			// as a warning for this model.
			destXSaveObject.Save();
			destXSaveObject.Dispose();
			xf.Dispose();
			fileManager.Dispose();
		}

		#region Interface
		public string SourceDirectory
		{
			// Every SourcePath in the lists, and every signal path, is resolved against this
			// directory.
			get { return sourceStructsRootDirectory; }
			set { sourceStructsRootDirectory = value; }
		}
		public string ListDirectory
		{
			get { return listDirectory; }
			// The CSV lists go directly into this directory, and the structure output root becomes
			// its "Structures" subfolder.
			set 
			{
				listDirectory = value;
				destinationStructsRootDirectory = Parser.CombinePath(listDirectory, StructDirectory);
			}
		}
		public string DestinationDirectory
		{
			get { return destinationStructsRootDirectory; }
		}
		#endregion
	}
	public class SignalPath
	{
		/// <summary>
		/// The empty default makes convertSignalModel return null, so that side of the signal
		/// writes no row.
		/// </summary>
		string lightPath = string.Empty;
		string glarePath = string.Empty;

		public SignalPath(string light, string glare)
		{
			lightPath = light;
			glarePath = glare;
		}
		public string LightPath
		{
			get { return lightPath; }
		}
		public string GlarePath
		{
			get { return glarePath; }
		}
	}
	public class Signs
	{
		/// <summary>
		/// Indexed by lamp slot; a null slot becomes an empty field in Signals.csv, and a null
		/// array suppresses that row.
		/// </summary>
		string[] lightList;
		string[] glareList;

		public string[] LightList
		{
			get { return lightList; }
			set { lightList = value; }
		}

		public string[] GlareList
		{
			get { return glareList; }
			set { glareList = value; }
		}
	}
}
