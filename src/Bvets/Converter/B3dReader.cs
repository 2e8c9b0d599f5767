/*
 * Parses a b3d or csv mesh description line by line into a ModelData of vertices, faces, normals
 * and materials. FromFile reads the whole text, runs each command, and uses vertexIndexOffset and
 * faceIndexOffset to mark where the current mesh part starts. Face indices and per-part commands
 * such as color, translate or texture therefore act only on that part. endPart closes a part by
 * giving its faces shared materials and moving both offsets to the list ends. The cube and
 * cylinder builders call endPart first, so each shape opens its own part.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.VisualBasic;
using Evtarel.Bvets.Parsing;
using System.Drawing;

namespace Evtarel.Bvets.Converter
{
	/// <summary>
	/// b3d,csv ファイルを読みこんで ModelData を作成するクラスです。
	/// </summary>
	public class B3dReader
	{
		/// <summary>
		/// Receives a warning for each failed line or missing texture, with the file path and
		/// 1-based line number.
		/// </summary>
		private IAppendText form;
		/// <summary>
		/// Replaced with a new instance by every FromFile call; null before the first call.
		/// </summary>
		private ModelData data;
		/// <summary>
		/// First vertex of the current part: index 0 in a face or coordinates command means this
		/// vertex.
		/// </summary>
		private int vertexIndexOffset;
		/// <summary>
		/// First face of the current part; color, texture and transparency commands modify faces
		/// from here to the end.
		/// </summary>
		private int faceIndexOffset;

		/// <summary>
		/// 警告メッセージの追加先を指定して、B3dReader の新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="form">警告メッセージの追加先</param>
		public B3dReader(IAppendText form)
		{
			this.form = form;
		}

		/// <summary>
		/// b3d,csv ファイルを読みこんで ModelData を作成します。
		/// </summary>
		/// <param name="filePath">読みこむファイル</param>
		public void FromFile(string filePath)
		{
			// A b3d file separates the command from its arguments with a space; any other
			// extension is read as csv with a comma.
			bool isB3d = Path.GetExtension(filePath).ToLower() == ".b3d";
			string text = null;

			// FileShare.ReadWrite allows reading while another program has the file open for
			// writing; the text is decoded with code page 932.
			using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (StreamReader reader = new StreamReader(stream, Encoding.GetEncoding(932)))
			{
				text = reader.ReadToEnd();
			}

			StringReader lines = new StringReader(text);
			int count = 0;
			string line = null;
			string separator = null;
			if (isB3d) {
				separator = " ";
				line = lines.ReadLine();
				count++;
				// In b3d, lines before the first one starting with '[' (after comments are
				// stripped) are skipped; that bracketed line is kept for the main loop.
				while (line != null) {
					line = Parser.SplitLeft(line.TrimStart(), ";").TrimStart();
					if (line.Length >= 1 && line[0] == '[') break;
					line = lines.ReadLine();
					count++;
				}
			}
			else {
				separator = ",";
				line = lines.ReadLine();
				count++;
			}

			data = new ModelData();
			while (line != null) {
				try {
					line = Parser.SplitLeft(line.TrimStart(), ";").TrimStart();
					string functionName = Parser.RemoveQuot(Parser.SplitLeft(line, separator).TrimEnd());
					// The extra commas give parms at least four entries, so parms[3] can be read
					// when fewer arguments exist; empty entries read as 0 through Conversion.Val.
					string[] parms = Parser.SplitRight(line + ",,,", separator).Split(new char[] { ',' });
					// Names match case-insensitively; unknown names fall through and are ignored.
					switch (functionName.ToLower()) {
						case "[meshbuilder]":
						case "createmeshbuilder": {
							endPart();
							break;
						}
						case "vertex":
						case "addvertex": {
							addVertex((float)Conversion.Val(parms[0]), (float)Conversion.Val(parms[1]), (float)Conversion.Val(parms[2]));
							break;
						}
						case "face":
						case "addface": {
							List<int> indexes = new List<int>();
							for (int i = 0; i < parms.Length; i++) {
								// An empty argument ends the list; indices outside the current
								// part become 0, e.g. with 4 vertices in the part "0,1,9" gives
								// 0,1,0.
								if (parms[i].Trim().Length == 0) break;
								int index = (int)Conversion.Val(parms[i]);
								if (index >= 0 && index < data.Vertexes.Count - vertexIndexOffset) {
									indexes.Add(index);
								}
								else {
									indexes.Add(0);
								}
							}
							// addFaceAndNormal needs three corners to compute a normal.
							if (indexes.Count < 3) break;
							addFaceAndNormal(indexes.ToArray());
							break;
						}
						case "face2":
						case "addface2": {
							List<int> indexList = new List<int>();
							for (int i = 0; i < parms.Length && parms[i].Trim().Length != 0; i++) {
								int index = (int)Conversion.Val(parms[i]);
								if (index >= 0 && index < data.Vertexes.Count - vertexIndexOffset) {
									indexList.Add(index);
								}
								else {
									indexList.Add(0);
								}
							}
							if (indexList.Count < 3) break;
							int[] indexes = indexList.ToArray();
							addFaceAndNormal(indexes);
							// Reversing the winding gives the second copy the opposite normal, so
							// the face shows from both sides.
							Array.Reverse(indexes);
							addFaceAndNormal(indexes);
							break;
						}
						case "color":
						case "setcolor": {
							// With no faces in the current part the command has no effect.
							if (data.Faces.Count <= faceIndexOffset) break;
							Color clr;
							// A fourth argument supplies alpha; val255 clamps every component to
							// 0..255.
							if (parms.Length >= 4 && parms[3].Trim().Length != 0) {
								clr = Color.FromArgb(val255(parms[3]), val255(parms[0]), val255(parms[1]), val255(parms[2]));
							}
							else {
								clr = Color.FromArgb(val255(parms[0]), val255(parms[1]), val255(parms[2]));
							}
							for (int i = faceIndexOffset; i < data.Faces.Count; i++) {
								data.Faces[i].Diffuse = clr;
							}
							break;
						}
						case "cube": {
							createCube((float)Conversion.Val(parms[0]), (float)Conversion.Val(parms[1]), (float)Conversion.Val(parms[2]));
							break;
						}
						case "cylinder": {
							createCylinder((int)Conversion.Val(parms[0]), (float)Conversion.Val(parms[1]), (float)Conversion.Val(parms[2]), (float)Conversion.Val(parms[3]));
							break;
						}
						case "translate": {
							float x = (float)Conversion.Val(parms[0]);
							float y = (float)Conversion.Val(parms[1]);
							float z = (float)Conversion.Val(parms[2]);
							for (int i = vertexIndexOffset; i < data.Vertexes.Count; i++) {
								CustomVertex.PositionTextured v = data.Vertexes[i];
								v.X += x;
								v.Y += y;
								v.Z += z;
								data.Vertexes[i] = v;
							}
							break;
						}
						case "rotate": {
							Vector3 axis = new Vector3((float)Conversion.Val(parms[0]), (float)Conversion.Val(parms[1]), (float)Conversion.Val(parms[2]));
							// A zero axis falls back to the X axis.
							if (axis == Vector3.Empty) {
								axis.X = 1;
							}
							// The angle is in degrees: 90 becomes π/2 radians.
							Matrix mtx = Matrix.RotationAxis(axis, (float)Conversion.Val(parms[3]) * (float)Math.PI / 180);
							for (int i = vertexIndexOffset; i < data.Vertexes.Count; i++) {
								CustomVertex.PositionTextured v = data.Vertexes[i];
								v.Position = Vector3.TransformCoordinate(v.Position, mtx);
								data.Vertexes[i] = v;
							}
							break;
						}
						case "load":
						case "loadtexture": {
							string textureFile = parms[0].Trim();
							if (textureFile.Length == 0 || data.Faces.Count <= faceIndexOffset) break;
							// The path is resolved against the model file's folder; a missing file
							// only warns and is still assigned.
							if (!File.Exists(Parser.CombinePath(Path.GetDirectoryName(filePath), textureFile))) {
								form.AddWarning(string.Format("{0} '{1}'", new FileNotFoundException().Message, textureFile), filePath, count);
							}
							for (int i = faceIndexOffset; i < data.Faces.Count; i++) {
								data.Faces[i].TextureFile = textureFile;
								// Clearing the transparent colour here means a transparent command
								// only counts if it follows the load.
								data.Faces[i].TextureTransparentColor = Color.Empty;
							}
							break;
						}
						case "coordinates":
						case "settexturecoordinates": {
							// The part-relative index is not range-checked; an index past the end
							// throws and the catch reports it for this line.
							int index = (int)Conversion.Val(parms[0]) + vertexIndexOffset;
							CustomVertex.PositionTextured v = data.Vertexes[index];
							v.Tu = (float)Conversion.Val(parms[1]);
							v.Tv = (float)Conversion.Val(parms[2]);
							data.Vertexes[index] = v;
							break;
						}
						case "transparent":
						case "setdecaltransparentcolor": {
							if (data.Faces.Count > faceIndexOffset) {
								// Unlike color, components are not clamped, so values outside
								// 0..255 make Color.FromArgb throw and become a warning.
								Color clr = Color.FromArgb((int)Conversion.Val(parms[0]), (int)Conversion.Val(parms[1]), (int)Conversion.Val(parms[2]));
								for (int i = faceIndexOffset; i < data.Faces.Count; i++) {
									if (data.Faces[i].TextureFile.Length != 0) {
										data.Faces[i].TextureTransparentColor = clr;
									}
								}
							}
							break;
						}
						case "generatenormals":
						case "[texture]":
						case "": {
							break;
						}
					}
				}
				catch(Exception ex){
					// A failing command is reported with its line number and reading continues
					// with the next line.
					form.AddWarning(ex.Message, filePath, count);
				}
				line = lines.ReadLine();
				count++;
			}
			lines.Close();
			// Closes the last part so its faces also get material indices.
			endPart();
		}

		/// <summary>
		/// Clamps the parsed integer to 0..255: "300" gives 255, "-5" gives 0.
		/// </summary>
		private int val255(string str)
		{
			return Math.Min(Math.Max((int)Conversion.Val(str), 0),255);
		}

		private void addVertex(float x, float y, float z)
		{
			data.Vertexes.Add(new CustomVertex.PositionTextured(x, y, z, 0, 0));
		}

		private Vector3 getNormalVector(Vector3 v0, Vector3 v1, Vector3 v2)
		{
			// The normal follows the winding: for (0,0,0),(1,0,0),(1,1,0) the cross of (1,0,0) and
			// (0,1,0) is (0,0,1); reversed points give (0,0,-1).
			Vector3 normal = Vector3.Cross(v1 - v0, v2 - v1);
			normal.Normalize();
			return normal;
		}

		/// <summary>
		/// Makes indices absolute and gives every corner one flat normal from the first three
		/// corners; with offset 8, (0,1,2,3) becomes vertices 8..11, all using normal norBase.
		/// </summary>
		private void addFaceAndNormal(params int[] indexes)
		{
			int[] index = new int[indexes.Length];
			int[] nor = new int[indexes.Length];
			int norBase = data.Normals.Count;

			for (int i = 0; i < indexes.Length; i++)
			{
				index[i] = indexes[i] + vertexIndexOffset;
				nor[i] = norBase;
			}
			data.Faces.Add(new FaceData(index,nor));
			data.Normals.Add(getNormalVector(data.Vertexes[index[0]].Position,data.Vertexes[index[1]].Position,data.Vertexes[index[2]].Position));
		}

		/// <summary>
		/// Splits a polygon into a triangle fan around its first corner, without normals: indices
		/// 0..4 give (0,1,2), (0,2,3), (0,3,4).
		/// </summary>
		private void addFace(params int[] indexes)
		{
			data.Faces.Add(new FaceData(new int[] { indexes[0] + vertexIndexOffset, indexes[1] + vertexIndexOffset, indexes[2] + vertexIndexOffset }));
			for (int i = 3; i < indexes.Length; i++)
			{
				data.Faces.Add(new FaceData(new int[] { indexes[0] + vertexIndexOffset, indexes[i - 1] + vertexIndexOffset, indexes[i] + vertexIndexOffset }));
			}
		}

		/// <summary>
		/// Gives each face of the current part the first material with equal diffuse, texture and
		/// transparent colour, adding one if none matches; materials are shared across parts.
		/// </summary>
		private void endPart()
		{
			for (int i = faceIndexOffset; i < data.Faces.Count; i++)
			{
				FaceData face = data.Faces[i];
				int j = 0;
				for (; j < data.Materials.Count; j++)
				{
					MaterialData mat = data.Materials[j];
					if (mat.Material.Diffuse == face.Diffuse &&
						mat.TextureFile == face.TextureFile &&
						mat.TextureTransparentColor == face.TextureTransparentColor)
					{
						break;
					}
				}
				if (j == data.Materials.Count)
				{
					data.Materials.Add(new MaterialData(face.Diffuse, face.TextureFile, face.TextureTransparentColor));
				}
				face.MaterialIndex = j;
			}
			vertexIndexOffset = data.Vertexes.Count;
			faceIndexOffset = data.Faces.Count;
		}

		/// <summary>
		/// 直方体を生成して頂点や面をデータに追加します。
		/// </summary>
		/// <param name="r1">水平方向（x方向）の半径</param>
		/// <param name="r2">垂直方向（y方向）の半径</param>
		/// <param name="r3">前後方向（z方向）の半径</param>
		public void createCube(float r1, float r2, float r3)
		{
			// A new part makes the cube's first vertex index 0 for later commands.
			endPart();

			// Vertices 0..3 lie at z = -r3 and 4..7 at z = +r3; for positive radii face 0,1,2,3
			// gets normal (0,0,-1).
			addVertex(r1, r2, -r3);
			addVertex(r1, -r2, -r3);
			addVertex(-r1, -r2, -r3);
			addVertex(-r1, r2, -r3);
			addVertex(r1, r2, r3);
			addVertex(r1, -r2, r3);
			addVertex(-r1, -r2, r3);
			addVertex(-r1, r2, r3);

			addFaceAndNormal(0, 1, 2, 3);
			addFaceAndNormal(3, 2, 6, 7);
			addFaceAndNormal(7, 6, 5, 4);
			addFaceAndNormal(4, 5, 1, 0);
			addFaceAndNormal(0, 3, 7, 4);
			addFaceAndNormal(1, 5, 6, 2);
		}

		/// <summary>
		/// 円柱（または、多角柱）を生成して頂点や面をデータに追加します。
		/// </summary>
		/// <param name="n">円を分割する数。4 の場合は四角柱になります。</param>
		/// <param name="r1">上底部分の半径</param>
		/// <param name="r2">下底部分の半径</param>
		/// <param name="h">円柱の高さ</param>
		public void createCylinder(int n, float r1, float r2, float h)
		{
			endPart();

			if (r1 == 0 && r2 == 0) return;

			// The sign of a radius only decides whether a cap is added; a zero radius becomes
			// 1E-06 so the ring keeps distinct positions.
			float r1a = Math.Abs(r1);
			float r2a = Math.Abs(r2);
			if (r1a == 0) r1a = 1E-06F; 
			if (r2a == 0) r2a = 1E-06F; 

			for (int i = 0; i < n; i++)
			{
				// Unit radial direction for step i; with n = 4 the steps give +X, +Z, -X, -Z.
				Vector3 v = Vector3.TransformCoordinate(new Vector3(1, 0, 0), Matrix.RotationY(-i * (float)Math.PI * 2 / n));
				// This direction is the side normal for vertex 2i on the top ring (y = h/2) and
				// 2i+1 on the bottom ring.
				data.Normals.Add(v);
				addVertex(r1a * v.X, h / 2, r1a * v.Z);
				addVertex(r2a * v.X, -h / 2, r2a * v.Z);
			}

			for (int i = 0; i < n; i++)
			{
				// The last side wraps to step 0, closing the tube.
				int index1 = (i + 1) % n;
				int[] index = new int[] { 2 * i + 1 + vertexIndexOffset, 2 * i + vertexIndexOffset,
					2 * index1 + vertexIndexOffset, 2 * index1 + 1 + vertexIndexOffset };
				// The n radial normals were the last added, so step i's normal is norBase + i;
				// each side quad uses its two edges' normals for smooth shading.
				int norBase = data.Normals.Count - n;
				int[] nor = new int[] { i + norBase, i + norBase, index1 + norBase, index1 + norBase };
				data.Faces.Add(new FaceData(index, nor));

			}

			// The top ring is listed in reverse, so its cap faces opposite to the bottom cap; n =
			// 4 gives 6,4,2,0 here and 1,3,5,7 below.
			if (r1 > 0)
			{
				int[] index = new int[n];
				for (int i = 0; i < n; i++)
				{
					index[i] = 2 * (n - 1 - i);
				}
				addFaceAndNormal(index);
			}
			if (r2 > 0)
			{
				int[] index = new int[n];
				for (int i = 0; i < n; i++)
				{
					index[i] = 2 * i + 1;
				}
				addFaceAndNormal(index);
			}
		}

		/// <summary>
		/// 生成された ModelData を取得します。
		/// </summary>
		public ModelData ModelData
		{
			get { return data; }
		}
	}
}
