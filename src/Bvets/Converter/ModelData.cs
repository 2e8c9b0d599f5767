/*
 * Writes an in-memory polygon mesh to a text-format DirectX .x file. Callers fill the public lists
 * of ModelData and then call ToFile. Each FaceData points to vertices and normals by their
 * position in Vertexes and Normals, and to a material by its position in Materials. ToFile packs
 * each list into a binary block laid out like a standard .x template and attaches the blocks as a
 * tree. A Mesh holds a MeshMaterialList with one Material per entry (each may hold a
 * TextureFilename), plus MeshTextureCoords and MeshNormals. MaterialData wraps a Direct3D material
 * with its texture settings and compares by value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;
using System.Collections.Generic;

namespace Evtarel.Bvets.Converter
{
    /// <summary>
    /// Positions and texture coordinates share one vertex list, so every vertex carries exactly one
    /// UV pair, and a corner that needs a different UV needs a vertex of its own.
    /// </summary>
    public class ModelData
    {

        public List<CustomVertex.PositionTextured> Vertexes = new List<CustomVertex.PositionTextured>();
        public List<FaceData> Faces = new List<FaceData>();
        public List<MaterialData> Materials = new List<MaterialData>();
        public List<Vector3> Normals = new List<Vector3>();

        public void ToFile( string FilePath )
        {
            using ( XFileManager manager = new XFileManager() )
            {
                // The standard templates are registered before the save object is created so that
                // the Mesh, Material and other GUIDs used below refer to templates the manager
                // knows.
                manager.RegisterDefaultTemplates();

                string folder = Path.GetDirectoryName( FilePath );
                // A bare file name gives an empty folder, meaning the current directory, so
                // nothing is created in that case.
                if ( folder.Length != 0 && false == Directory.Exists( folder ) )
                    Directory.CreateDirectory( folder );

                using ( XFileSaveObject save = manager.CreateSaveObject( FilePath, XFileFormat.Text ) )
                {
                    XFileSaveData meshData;

                    // Mesh block: vertex count, then X, Y, Z floats per vertex, then face count
                    // and, for each face, its corner count followed by its vertex indexes. A
                    // single triangle gives 3, nine floats, 1, 3, i0, i1, i2.
                    MemoryStream msMesh = new MemoryStream();
                    BinaryWriter bwMesh = new BinaryWriter( msMesh );
                    bwMesh.Write( Vertexes.Count );
                    foreach ( CustomVertex.PositionTextured vertex in Vertexes )
                    {
                        bwMesh.Write( vertex.Position.X );
                        bwMesh.Write( vertex.Position.Y );
                        bwMesh.Write( vertex.Position.Z );
                    }
                    bwMesh.Write( Faces.Count );
                    foreach ( FaceData face in Faces )
                    {
                        bwMesh.Write( face.VertexIndexes.Length );
                        foreach ( int vindex in face.VertexIndexes )
                            bwMesh.Write( vindex );
                    }

                    // The returned node is the parent of the material list, texture coordinates
                    // and normals added below, so it has to exist before any of them.
                    meshData = save.AddDataObject( XFileGuid.Mesh, string.Empty, Guid.Empty, msMesh.ToArray() );

                    {
                        MemoryStream ms = new MemoryStream();
                        using ( BinaryWriter bw = new BinaryWriter( ms ) )
                        {
                            // Material list block: material count, then one material index per
                            // face in the same order as Faces, so every MaterialIndex has to lie
                            // below Materials.Count.
                            bw.Write( Materials.Count );
                            bw.Write( Faces.Count );
                            foreach ( FaceData face in Faces )
                            {
                                bw.Write( face.MaterialIndex );
                            }

                            XFileSaveData materialListData = meshData.AddDataObject( XFileGuid.MeshMaterialList, string.Empty, Guid.Empty, ms.ToArray() );

                            // Materials
                            foreach ( MaterialData matdata in Materials )
                            {
                                MemoryStream msMaterial = new MemoryStream();
                                BinaryWriter bwMaterial = new BinaryWriter( msMaterial );
                                // Colour channels are bytes and are scaled to 0 to 1 floats, so
                                // 128 becomes about 0.502. The record holds diffuse RGBA, specular
                                // power, specular RGB and emissive RGB, and the ambient colour is
                                // not part of it.
                                bwMaterial.Write( matdata.Material.Diffuse.R / 255.0f );
                                bwMaterial.Write( matdata.Material.Diffuse.G / 255.0f );
                                bwMaterial.Write( matdata.Material.Diffuse.B / 255.0f );
                                bwMaterial.Write( matdata.Material.Diffuse.A / 255.0f );
                                bwMaterial.Write( matdata.Material.SpecularSharpness );
                                bwMaterial.Write( matdata.Material.Specular.R / 255.0f );
                                bwMaterial.Write( matdata.Material.Specular.G / 255.0f );
                                bwMaterial.Write( matdata.Material.Specular.B / 255.0f );
                                bwMaterial.Write( matdata.Material.Emissive.R / 255.0f );
                                bwMaterial.Write( matdata.Material.Emissive.G / 255.0f );
                                bwMaterial.Write( matdata.Material.Emissive.B / 255.0f );

                                // Each Material is added under the material list in list order,
                                // which is what gives a face's MaterialIndex its meaning.
                                XFileSaveData materialData = materialListData.AddDataObject( XFileGuid.Material, string.Empty, Guid.Empty, msMaterial.ToArray() );

                                // Only a non-empty path gets a TextureFilename child, written as
                                // ASCII bytes followed by a terminating zero byte.
                                if ( matdata.TextureFile != null && matdata.TextureFile != string.Empty )
                                {
                                    MemoryStream msTexture = new MemoryStream();
                                    BinaryWriter bwTexture = new BinaryWriter( msTexture );
                                    bwTexture.Write( System.Text.Encoding.ASCII.GetBytes( matdata.TextureFile + '\0' ) );
                                    materialData.AddDataObject( XFileGuid.TextureFilename, string.Empty, Guid.Empty, msTexture.ToArray() );
                                }
                            }

                            // Uv Coordinates
                            {
                                // Coordinates are written one Tu, Tv pair per vertex in the order
                                // of Vertexes, so UV entry i belongs to vertex i.
                                MemoryStream msUv = new MemoryStream();
                                using ( BinaryWriter bwUv = new BinaryWriter( msUv ) )
                                {
                                    bwUv.Write( Vertexes.Count );
                                    foreach ( CustomVertex.PositionTextured vertex in Vertexes )
                                    {
                                        bwUv.Write( vertex.Tu );
                                        bwUv.Write( vertex.Tv );
                                    }
                                    meshData.AddDataObject( XFileGuid.MeshTextureCoords, string.Empty, Guid.Empty, msUv.ToArray() );
                                }
                            }

                            // Normals
                            {
                                // The normals block mirrors the mesh block: first the normal
                                // vectors, then for each face the indexes into Normals for its
                                // corners.
                                MemoryStream msNormal = new MemoryStream();
                                using ( BinaryWriter bwNormal = new BinaryWriter( msNormal ) )
                                {
                                    bwNormal.Write( Normals.Count );
                                    foreach ( Vector3 normal in Normals )
                                    {
                                        bwNormal.Write( normal.X );
                                        bwNormal.Write( normal.Y );
                                        bwNormal.Write( normal.Z );
                                    }
                                    bwNormal.Write( Faces.Count );
                                    foreach ( FaceData face in Faces )
                                    {
                                        bwNormal.Write( face.NormalIndexes.Length );
                                        foreach ( int nindex in face.NormalIndexes )
                                            bwNormal.Write( nindex );
                                    }
                                    meshData.AddDataObject( XFileGuid.MeshNormals, string.Empty, Guid.Empty, msNormal.ToArray() );
                                }
                            }

                            // Save
                            save.Save();
                        }
                    }
                }
            }
        }


    }

    public class MaterialData : IEquatable<MaterialData>
    {
        public Material Material;
        public string TextureFile;
        public Color TextureTransparentColor;

        /// <summary>
        /// Ambient, emissive and specular start as black, so only the diffuse colour and texture
        /// vary. Material is a struct, so these assignments fill this instance's own copy.
        /// </summary>
        public MaterialData( Color diffuse, string texFile, Color transColor )
        {
            this.Material.Ambient = Color.Black;
            this.Material.Diffuse = diffuse;
            this.Material.Emissive = Color.Black;
            this.Material.Specular = Color.Black;
            this.TextureFile = texFile;
            this.TextureTransparentColor = transColor;
        }

        public bool Equals(MaterialData other)
        {
            // Equality is by value: texture path, every field of the material, and transparent
            // colour must all match.
            return( TextureFile == other.TextureFile && Material.Equals( other.Material ) && TextureTransparentColor == other.TextureTransparentColor );
        }
    }
    public class FaceData
    {
        /// <summary>
        /// ToFile reads only a face's index arrays and MaterialIndex and does not write these
        /// colour and texture fields.
        /// </summary>
        public Color Diffuse = Color.White;
        public string TextureFile = string.Empty;
        public Color TextureTransparentColor = Color.Empty;
        public int[] VertexIndexes;
        public int[] NormalIndexes;
        public int MaterialIndex;

        public FaceData( params int[] indexes )
        {
            this.VertexIndexes = indexes;
            // Normal indexes start as zeros, one per vertex index, so every corner refers to the
            // first entry of Normals until they are changed.
            this.NormalIndexes = new int[indexes.Length];
        }
        public FaceData( int[] vertexIndexes, int[] normalIndexes )
        {
            // Both arrays are kept by reference, so later changes the caller makes to them show up
            // in this face.
            this.VertexIndexes = vertexIndexes;
            this.NormalIndexes = normalIndexes;
        }
    }
}
