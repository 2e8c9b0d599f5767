/*
 * Copies the first mesh of a DirectX .x file into a new text-format .x file and points every
 * material of that mesh at one texture file. The constructor loads the source through an
 * XFileManager, registering the default and file templates, and keeps the top-level Mesh objects.
 * WriteToFile then rebuilds the mesh with its texture coordinates, normals, vertex colours and
 * material list through XfileParser, adding a TextureFilename to each material. The manager stays
 * alive between the two calls and is released by Dispose.
 */
using System;
using System.IO;
using Microsoft.DirectX.Direct3D;
using EvnoLia;

namespace Evtarel.Bvets.Converter
{
    public class TextureReplacer : IDisposable
    {
        private XFileManager manager;
        private string refFullPath;
        private XFileData[] mesh;

        public TextureReplacer(string srcXFullPath)
        {
            refFullPath = srcXFullPath;
            manager = new XFileManager();
            manager.RegisterDefaultTemplates();
            XFile xFile = manager.FromFile(srcXFullPath);
            manager.RegisterXFileTemplates(xFile);
            mesh = XfileParser.find_template(xFile, XFileGuid.Mesh);
            xFile.Dispose();
        }
        public void WriteToFile(string dstXFullPath, string pngFile)
        {
            string directory = Path.GetDirectoryName(dstXFullPath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            XFileSaveObject save_file = manager.CreateSaveObject(dstXFullPath, XFileFormat.Text);

            // Only mesh[0] is written; a source without a Mesh produces a file with no data
            // objects.
            if (mesh.Length > 0)
            {
                XFileSaveData meshObj = XfileParser.write_template(ref save_file, mesh[0]);
                
                // Only the first child of each listed kind is copied, and other child kinds of the
                // mesh are not carried over.
                XFileData[] texcoord2s = XfileParser.find_template(mesh[0], XFileGuid.MeshTextureCoords);
                if (texcoord2s.Length > 0)
                {
                    XfileParser.write_template(ref meshObj, texcoord2s[0]);
                }
                
                XFileData[] normals = XfileParser.find_template(mesh[0], XFileGuid.MeshNormals);
                if (normals.Length > 0)
                {
                    XfileParser.write_template(ref meshObj, normals[0]);
                }
                
                XFileData[] vertCols = XfileParser.find_template(mesh[0], XFileGuid.MeshVertexColors);
                if (vertCols.Length > 0)
                {
                    XfileParser.write_template(ref meshObj, vertCols[0]);
                }
                
                XFileData[] mtlLists = XfileParser.find_template(mesh[0], XFileGuid.MeshMaterialList);
                if (mtlLists.Length > 0)
                {
                    XFileSaveData matLists = XfileParser.write_template(ref meshObj, mtlLists[0]);
                    
                    XFileData[] mats = XfileParser.find_template(mtlLists[0], XFileGuid.Material);
                    foreach (XFileData m in mats)
                    {
                        // Each material's own data is copied, then a TextureFilename child holding
                        // the PNG name as ASCII bytes is added under it.
                        XFileSaveData mat = XfileParser.write_template(ref matLists, m);

                        System.IO.MemoryStream stream = new MemoryStream();
                        BinaryWriter bw = new BinaryWriter(stream);
                        // Include null in length since it is a null terminated string.
                        bw.Write(System.Text.Encoding.ASCII.GetBytes(pngFile + '\0'));
                        mat.AddDataObject(XFileGuid.TextureFilename, string.Empty, Guid.Empty, stream.ToArray());
                    }
                }
            }

            save_file.Save();
            save_file.Dispose();
        }

        public void Dispose()
        {
            if (manager != null)
            {
                manager.Dispose();
            }
        }
    }
}
