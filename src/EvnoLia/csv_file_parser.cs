/*
 * Reads a CSV or B3D object file into a mesh_builder, one command per line, reporting problems
 * with the file name and line number. The file is read whole as code page 932 text, then walked
 * line by line, each command mapping to a mesh_builder call or a McD3dLib helper. An exception on
 * a line becomes a warning for that line and parsing continues, so the returned builder holds
 * whatever did parse.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Evtarel.Bvets.Parsing;

namespace EvnoLia
{
  public class csv_file_parser
  {
    public static mesh_builder parse_csv_file(string m_full_path_and_file_name, Evtarel.Bvets.Converter.IAppendText form)
    {
      string ts;

      {
        //csvのロードをして簡易的にパースを行う

        bool isB3d = (Path.GetExtension(m_full_path_and_file_name).ToLower() == ".b3d");

        // Code page 932 is Japanese Shift_JIS; FileShare.ReadWrite lets the file open while
        // another program holds it open for writing.
        using (FileStream fs = new FileStream(m_full_path_and_file_name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
          using (StreamReader w = new StreamReader(fs, Encoding.GetEncoding(932)))
          {
            ts = w.ReadToEnd();
          }
        }

        StringReader sr = new StringReader(ts);
        {
          mesh_builder buf_mb = new mesh_builder();
          // Incremented after every ReadLine, so it equals the 1-based number of the line being
          // handled when a warning is raised.
          int lineCounter = 0;

          {
            string readbuf;
            string splitKey = null;
            if (isB3d)
            {
              // B3D separates command and arguments with a space and skips every line before the
              // first whose trimmed text starts with '[', still counting them; with no such line
              // readbuf ends null and an empty builder is returned. CSV uses a comma and starts at
              // the first line.
              splitKey = " ";
              do
              {
                readbuf = sr.ReadLine();
                lineCounter++;
                if (readbuf == null) break;
              } while (readbuf.TrimStart(new char[] { }).Length < 1 || readbuf.TrimStart(new char[] { })[0] != '[');
            }
            else
            {
              splitKey = ",";
              readbuf = sr.ReadLine();
              lineCounter++;
            }
            while (readbuf != null)
            {
              try
              {
                // An empty char array makes TrimStart remove leading white space. The command is
                // taken with splitKey through Parser.SplitLeft and RemoveQuot, and the rest is
                // split into arguments on commas even in B3D.
                readbuf = Parser.SplitLeft(readbuf.TrimStart(new char[] { }), ";").TrimStart(new char[] { });
                string cmd = Parser.RemoveQuot(Parser.SplitLeft(readbuf, splitKey).TrimEnd(new char[] { }));
                string[] args = Parser.SplitRight(readbuf, splitKey).Split(new char[] { ',' });
                // Matching is case-insensitive and each case accepts two spellings. Conversion.Val
                // yields 0 for text that does not start with a number instead of throwing, while a
                // missing argument throws and lands in the catch below.
                switch (cmd.ToLower())
                {
                  case "[meshbuilder]":
                  case "createmeshbuilder":
                    buf_mb.create_mesh_builder();
                    break;
                  case "vertex":
                  case "addvertex":
                    buf_mb.add_vertex(
                      (float)Microsoft.VisualBasic.Conversion.Val(args[0]),
                      (float)Microsoft.VisualBasic.Conversion.Val(args[1]),
                      (float)Microsoft.VisualBasic.Conversion.Val(args[2])
                      );

                    break;
                  case "face":
                  case "addface":
                    List<int> sb = new List<int>();
                    // Indices are read up to the first blank argument. One not below the current
                    // vertex count is warned about and replaced by 0, so the face keeps its size:
                    // with four vertices, "Face,0,1,5" adds 0, 1, 0.
                    for (int k = 0; k < args.Length && args[k].Trim().Length != 0; k++)
                    {
                      int tmpInt = (int)Microsoft.VisualBasic.Conversion.Val(args[k]);
                      if (tmpInt < buf_mb.get_vertex_count())
                      {
                        sb.Add(tmpInt);
                      }
                      else
                      {
                        form.AddWarning(
                          string.Format("Undefined vertex '{0}'", args[k].Trim()),
                          m_full_path_and_file_name, lineCounter
                          );
                        sb.Add(0);
                      }
                    }
                    McD3dLib.AddFace(ref buf_mb, sb.ToArray());
                    break;
                  case "face2":
                  case "addface2":
                    // Same checks as for a plain face, passed on through AddFace2.
                    List<int> sb2 = new List<int>();
                    for (int k = 0; k < args.Length && args[k].Trim().Length != 0; k++)
                    {
                      int tmpInt = (int)Microsoft.VisualBasic.Conversion.Val(args[k]);
                      if (tmpInt < buf_mb.get_vertex_count())
                      {
                        sb2.Add(tmpInt);
                      }
                      else
                      {
                        form.AddWarning(
                          string.Format("Undefined vertex '{0}'", args[k].Trim()),
                          m_full_path_and_file_name, lineCounter                          
                          );
                        sb2.Add(0);
                      }
                    }
                    McD3dLib.AddFace2(ref buf_mb, sb2.ToArray());
                    break;
                  case "color":
                  case "setcolor":
                    // A non-blank fourth argument is the alpha, so "Color,255,0,0,128" gives
                    // half-transparent red; otherwise alpha is 255.
                    if (args.Length >= 4 && args[3].Trim().Length > 0)
                    {
                      buf_mb.set_color(McD3dLib.CreateColorArgb((int)Microsoft.VisualBasic.Conversion.Val(args[3]),
                        (int)Microsoft.VisualBasic.Conversion.Val(args[0]),
                        (int)Microsoft.VisualBasic.Conversion.Val(args[1]),
                        (int)Microsoft.VisualBasic.Conversion.Val(args[2])));
                    }
                    else
                    {
                      buf_mb.set_color(McD3dLib.CreateColorArgb((int)Microsoft.VisualBasic.Conversion.Val(args[0]),
                        (int)Microsoft.VisualBasic.Conversion.Val(args[1]),
                        (int)Microsoft.VisualBasic.Conversion.Val(args[2])));
                    }
                    break;
                  case "cube":
                    McD3dLib.Cube(ref buf_mb,
                      (float)Microsoft.VisualBasic.Conversion.Val(args[0]),
                      (float)Microsoft.VisualBasic.Conversion.Val(args[1]),
                      (float)Microsoft.VisualBasic.Conversion.Val(args[2])
                      );
                    break;
                  case "cylinder":
                    // Arguments are side count, top radius, bottom radius and height.
                    McD3dLib.Cylinder(ref buf_mb,
                      (int)Microsoft.VisualBasic.Conversion.Val(args[0]),
                      (float)Microsoft.VisualBasic.Conversion.Val(args[1]),
                      (float)Microsoft.VisualBasic.Conversion.Val(args[2]),
                      (float)Microsoft.VisualBasic.Conversion.Val(args[3])
                      );

                    break;
                  case "translate":
                    buf_mb.translate(
                      (float)Microsoft.VisualBasic.Conversion.Val(args[0]),
                      (float)Microsoft.VisualBasic.Conversion.Val(args[1]),
                      (float)Microsoft.VisualBasic.Conversion.Val(args[2])
                      );
                    break;
                  case "rotate":
                    McD3dLib.Rotate(ref buf_mb,
                      (float)Microsoft.VisualBasic.Conversion.Val(args[0]),
                      (float)Microsoft.VisualBasic.Conversion.Val(args[1]),
                      (float)Microsoft.VisualBasic.Conversion.Val(args[2]),
                      (float)Microsoft.VisualBasic.Conversion.Val(args[3]) * (float)Math.PI / 180
                      );
                    break;
                  case "generatenormals":
                    buf_mb.generate_normals(false);
                    break;
                  case "load":
                  case "loadtexture":
                    //読みこむ画像 
                    string texPath = Parser.CombinePath(Path.GetDirectoryName(m_full_path_and_file_name), args[0].Trim());
                    if (File.Exists(texPath))
                    {
                      buf_mb.set_texture(texPath);
                    }
                    else
                    {
                      form.AddWarning(
                        string.Format("Texture file is not found '{0}'", readbuf),
                        m_full_path_and_file_name, lineCounter
                        );
                    }
                    break;
                  case "coordinates":
                  case "settexturecoordinates":
                    //vt_index,u,v
                    buf_mb.set_texture_coordinates(
                      (Int16)Microsoft.VisualBasic.Conversion.Val(args[0]),
                      (float)Microsoft.VisualBasic.Conversion.Val(args[1]),
                      (float)Microsoft.VisualBasic.Conversion.Val(args[2])
                      );
                    break;
                  case "transparent":
                  case "setdecaltransparentcolor":
                    // Takes only red, green and blue, so the transparent color always has alpha
                    // 255.
                    buf_mb.set_texture_transparent(McD3dLib.CreateColorArgb(
                      (int)Microsoft.VisualBasic.Conversion.Val(args[0]),
                      (int)Microsoft.VisualBasic.Conversion.Val(args[1]),
                      (int)Microsoft.VisualBasic.Conversion.Val(args[2])
                      ));
                    break;
                  default:
                    //braは省くためにif文にしました。
                    if (cmd.Length != 0 && cmd.ToLower() != "[texture]")
                    {
                      Exception ex = new System.MissingFieldException();
                      form.AddWarning(string.Format("{0} '{1}'", ex.Message, cmd), m_full_path_and_file_name, lineCounter);
                    }
                    break;
                }
              }
              catch (Exception ex)
              {
                // Only the current line is dropped; the loop reads on.
                form.AddWarning(ex.Message, m_full_path_and_file_name, lineCounter);
              }
              readbuf = sr.ReadLine();
              lineCounter++;
            }
            sr.Close();
            return buf_mb;
          }
        }
      }
    }
  }
}
