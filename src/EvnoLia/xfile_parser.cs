/*
 * Copies mesh data out of DirectX X files and converts their textures to PNG. parse_and_generate
 * copies the first top-level Mesh with selected children into a new text-format X file of the same
 * name in the destination folder, replacing each material's texture reference with a converted
 * PNG. find_template lists direct children of one template type, and write_template copies a
 * single data object's bytes under a new parent; children are not carried along, so each wanted
 * child is found and written explicitly.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Evtarel.Bvets.Parsing;

namespace EvnoLia
{
  class xfile_parser
  {
    public static void parse_and_generate(string source_full_path_and_name, string destination_directory)
    {
      if (!Directory.Exists(destination_directory))
      {
        Directory.CreateDirectory(destination_directory);
      }
      XFileManager xfm = new XFileManager();
      XFileSaveObject xsfm = xfm.CreateSaveObject(Parser.CombinePath(destination_directory, Path.GetFileName(source_full_path_and_name)), XFileFormat.Text);

      // Default templates are registered, then the file is loaded, then the templates declared in
      // the file itself.
      xfm.RegisterDefaultTemplates();
      XFile xf = xfm.FromFile(source_full_path_and_name);

      xfm.RegisterXFileTemplates(xf);

      XFileData[] xf_ary_mesh = find_template(xf, XFileGuid.Mesh);
      XFileSaveData mesh = null;
      // Only the first top-level Mesh is copied, and inside it only the first texture coordinates,
      // normals, vertex colors and material list; without a Mesh the empty save object is still
      // saved.
      if (xf_ary_mesh.Length > 0)
      {
        mesh = write_template(ref xsfm, xf_ary_mesh[0]);

        XFileData[] xf_ary_mesh_texcoord = find_template(xf_ary_mesh[0], XFileGuid.MeshTextureCoords);
        if (xf_ary_mesh_texcoord.Length > 0)
        {
          write_template(ref mesh, xf_ary_mesh_texcoord[0]);
        }
        XFileData[] xf_ary_mesh_normal = find_template(xf_ary_mesh[0], XFileGuid.MeshNormals);
        if (xf_ary_mesh_normal.Length > 0)
        {
          write_template(ref mesh, xf_ary_mesh_normal[0]);
        }
        XFileData[] xf_ary_mesh_vert_col = find_template(xf_ary_mesh[0], XFileGuid.MeshVertexColors);
        if (xf_ary_mesh_vert_col.Length > 0)
        {
          write_template(ref mesh, xf_ary_mesh_vert_col[0]);
        }
        XFileData[] xf_ary_mesh_mate_list = find_template(xf_ary_mesh[0], XFileGuid.MeshMaterialList);
        XFileSaveData mesh_material_list = null;
        if (xf_ary_mesh_mate_list.Length > 0)
        {
          mesh_material_list = write_template(ref mesh, xf_ary_mesh_mate_list[0]);

          XFileData[] xf_ary_material = find_template(xf_ary_mesh_mate_list[0], XFileGuid.Material);
          // Every material is copied; only those with a TextureFilename child get a new texture
          // reference.
          foreach (XFileData material in xf_ary_material)
          {
            XFileSaveData material_save = write_template(ref mesh_material_list, material);

            XFileData[] xf_ary_texture = find_template(material, XFileGuid.TextureFilename);
            if (xf_ary_texture.Length > 0)
            {
              GraphicsStream gs_texture = xf_ary_texture[0].Lock();
              string texture_name = gs_texture.Read(false);
              xf_ary_texture[0].Unlock();
              //最後に存在する\0を削除する
              texture_name = texture_name.Remove(texture_name.Length - 1);
              // Texture names are resolved against the source file's folder; convert_texture_file
              // throws if that image is missing, which leaves this method before saving.
              string texture_path = Parser.CombinePath(Path.GetDirectoryName(source_full_path_and_name), texture_name);

              string png_name = convert_texture_file(texture_path, destination_directory, Color.Black);

              // The PNG name, whatever its length, is written with a terminator as the material's
              // new texture file name.
              material_save.AddDataObject(XFileGuid.TextureFilename, string.Empty, Guid.Empty, System.Text.Encoding.ASCII.GetBytes(png_name + '\0'));
            }
          }
        }
      }
      // Save runs before the save object, file and manager are disposed.
      xsfm.Save();
      xsfm.Dispose();
      xf.Dispose();
      xfm.Dispose();
    }

    /// <summary>
    /// 画像ファイルにあわせて透過処理したPNGを出力する。
    /// </summary>
    /// <param name="texture_full_path_and_name">画像ファイルのあるフルパスとファイル名</param>
    /// <param name="destination_directory">出力先ディレクトリ名</param>
    /// <referencelink name="Bitmap.MakeTransparent">Bitmap.MakeTransparent メソッド.</referencelink>
    /// <returns>出力されたファイル名</returns>
    public static string convert_texture_file(string texture_full_path_and_name, string destination_directory, Color transparentColor)
    {
      // A missing source throws instead of returning null, with the path appended to the message.
      if (!File.Exists(texture_full_path_and_name))
      {
        throw new FileNotFoundException(string.Format("{0} '{1}'", new FileNotFoundException().Message, texture_full_path_and_name));
      }

      string newName;
      using (Bitmap image = new Bitmap(texture_full_path_and_name))
      {
        // Alpha 0 means no transparency: Color.FromArgb(0) leaves the image as is, while
        // Color.Black, alpha 255, makes every pure black pixel transparent.
        if (transparentColor.A != 0)
        {
          image.MakeTransparent(transparentColor);
        }
        // Only the name is returned, e.g. "tex/sky.bmp" gives "sky.png"; the Bitmap is disposed
        // after saving, releasing the source file.
        newName = Path.ChangeExtension(Path.GetFileName(texture_full_path_and_name), ".png");
        if (!Directory.Exists(destination_directory))
        {
          Directory.CreateDirectory(destination_directory);
        }
        image.Save(Parser.CombinePath(destination_directory, newName), ImageFormat.Png);
      }
      return newName;
    }


    public static XFileData[] find_template(XFileData root_data, Guid guid)
    {
      List<XFileData> temp_ary = new List<XFileData>();
      // Searches direct children only; no match gives an empty array.
      for (int i = 0; i < root_data.NumberChildren; i++)
      {
        XFileData xfd = root_data.GetChild(i);
        if (xfd.Type == guid)
        {
          temp_ary.Add(xfd);
        }
      }
      return temp_ary.ToArray();
    }

    public static XFileData[] find_template(XFile root_data, Guid guid)
    {
      List<XFileData> temp_ary = new List<XFileData>();
      for (int i = 0; i < root_data.NumberChildren; i++)
      {
        XFileData xfd = root_data.GetChild(i);
        if (xfd.Type == guid)
        {
          temp_ary.Add(xfd);
        }
      }
      return temp_ary.ToArray();
    }

    public static XFileSaveData write_template(ref XFileSaveObject xof_save_object, XFileData xof_parent_data)
    {

      // Copies the object's whole data block and unlocks before adding; the copy keeps the
      // template type, gets an empty name and Guid.Empty, and is returned so children can be added
      // under it.
      GraphicsStream gs = xof_parent_data.Lock();
      byte[] xof_data = new byte[gs.Length];
      gs.Read(xof_data, 0, xof_data.Length);
      xof_parent_data.Unlock();
      return xof_save_object.AddDataObject(xof_parent_data.Type, string.Empty, Guid.Empty, xof_data);
    }

    /// <summary>
    /// Same copy, attached under an existing save data object instead of at the file's top level.
    /// </summary>
    public static XFileSaveData write_template(ref XFileSaveData xof_parent_save_data, XFileData xof_parent_data)
    {

      GraphicsStream gs = xof_parent_data.Lock();
      byte[] xof_data = new byte[gs.Length];
      gs.Read(xof_data, 0, xof_data.Length);
      xof_parent_data.Unlock();
      return xof_parent_save_data.AddDataObject(xof_parent_data.Type, string.Empty, Guid.Empty, xof_data);
    }
  }
}
