/*
 * Names the two X file kinds, text as 0 and binary as 1.
 */
namespace EvnoLia
{
  public enum E_MESH_BUILDER_XFILE_TYPE
  {
    MESH_BUILDER_XFILE_TEXT = 0,
    MESH_BUILDER_XFILE_BINARY = 1,
  }
}
