/*
 * Static helpers that add faces, shapes and colors to a mesh_builder for the CSV/B3D parser. Cube
 * and Cylinder add their vertices, then faces indexing those vertices, then generate normals;
 * AddFace and AddFace2 narrow int indices to Int16 before passing them on.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Drawing;

namespace EvnoLia
{
  public class McD3dLib
  {

    #region コンストラクタ

    public McD3dLib()
    {

    }

    #endregion


    /// <summary>
    /// Copies each index into an Int16 array for add_face; the return value is always 0.
    /// </summary>
    public static int AddFace(ref mesh_builder mb, params int[] vt)
    {
      Int16[] a_vt = new Int16[vt.Length];
      for (int i = 0; i < vt.Length; i++)
      {
        a_vt[i] = (Int16)vt[i];
      }
      mb.add_face(a_vt);
      return 0;
    }
    public static int AddFace2(ref mesh_builder mb, params int[] vt)
    {
      Int16[] a_vt = new Int16[vt.Length];
      for (int i = 0; i < vt.Length; i++)
      {
        a_vt[i] = (Int16)vt[i];
      }
      mb.add_face2(a_vt);
      return 0;
    }

    /// <summary>
    /// 直方体を作成する。
    /// </summary>
    /// <remarks>
    /// 現在開いているカレントメッシュビルダに直方体を追加する。
    /// </remarks>
    /// <param name="mb">カレントメッシュビルダへの参照。</param>
    /// <param name="r1">直方体のX軸の半径</param>
    /// <param name="r2">直方体のy軸の半径</param>
    /// <param name="r3">直方体のz軸の半径</param>
    public static void Cube(ref mesh_builder mb, float r1, float r2, float r3)
    {
      // A zero y or z value falls back to r1, so Cube(mb, 1, 0, 0) spans -1 to 1 on all three
      // axes; vertices sit at plus and minus each value, making them half-extents.
      if (r2 == 0)
      {
        r2 = r1;
      }
      if (r3 == 0)
      {
        r3 = r1;
      }

      mb.add_vertex(r1, r2, -r3);     //0
      mb.add_vertex(r1, -r2, -r3);    //1
      mb.add_vertex(-r1, -r2, -r3);   //2
      mb.add_vertex(-r1, r2, -r3);    //3
      mb.add_vertex(r1, r2, r3);      //4
      mb.add_vertex(r1, -r2, r3);     //5
      mb.add_vertex(-r1, -r2, r3);    //6
      mb.add_vertex(-r1, r2, r3);     //7

      // The first four vertices lie on the -z plane and the next four on the +z plane; each face
      // takes four of them.
      AddFace(ref mb, 0, 1, 2, 3);    //上
      AddFace(ref mb, 3, 2, 6, 7);    //表
      AddFace(ref mb, 7, 6, 5, 4);    //下
      AddFace(ref mb, 4, 5, 1, 0);    //後
      AddFace(ref mb, 0, 3, 7, 4);    //左
      AddFace(ref mb, 1, 5, 6, 2);    //右

      mb.generate_normals(false);
    }



    /// <summary>
    /// 円柱を作成する。
    /// </summary>
    /// <remarks>
    /// 現在開いているカレントメッシュビルダに円柱を追加する。
    /// 指定する値を調節することで円錐台、円錐、角柱、角錐を作成することが出来る。
    /// </remarks>
    /// <param name="mb">カレントメッシュビルダへの参照。</param>
    /// <param name="n">正n角形で作成します。</param>
    /// <param name="r1">上面の半径。</param>
    /// <param name="r2">底面の半径。</param>
    /// <param name="h">円柱の高さ。</param>
    public static void Cylinder(ref mesh_builder mb, int n, float r1, float r2, float h)
    {
      // Fewer than four sides are raised to four, so n = 3 gives a square prism; when both radii
      // are zero nothing is added.
      int nn = Math.Max(n, 4);

      if (!((r1 == 0) && (r2 == 0)))
      {
        float r1n = Math.Abs(r1);
        float r2n = Math.Abs(r2);

        //0半径は0.00001として扱う。
        //これは0だと法線で特異になるから。
        if (r1n == 0) { r1n = 0.00001f; }
        if (r2n == 0) { r2n = 0.00001f; }

        float x = 0;
        float y = 0;
        //全部の頂点を生成
        for (int j = 0; j < nn; ++j)
        {
          x = (float)Math.Cos((float)j / (float)nn * 2 * Math.PI);
          y = (float)Math.Sin((float)j / (float)nn * 2 * Math.PI);
          // Vertices interleave: even index 2j is on the top ring at y = h/2, odd index 2j+1 on
          // the bottom ring at y = -h/2.
          mb.add_vertex(r1n * x, h / 2.0F, r1n * y);      //0は上面(c化に合わせて頂点番号は0スタート)
          mb.add_vertex(r2n * x, -h / 2.0F, r2n * y);     //1は底面(c化に合わせて頂点番号は0スタート)
        }

        //n角形の側面を作成
        short m, p;
        m = 0;
        p = 0;
        short[] vt;
        for (m = 0; m < nn; m++)
        {
          // p wraps the last side back to position 0; with nn = 4 and m = 3 the quad is 7, 6, 0,
          // 1.
          p = (short)((m + 1) % nn);
          vt = new Int16[4] { (short)(2 * m + 1), (short)(2 * m), (short)(2 * p), (short)(2 * p + 1) };
          mb.add_face(vt);
        }

        //n角形の上面を作成
        if (r1 > 0)
        {
          // A cap is added only for a positive radius; a negative r1 still sizes the ring by its
          // absolute value but leaves the top open, and the bottom cap follows the same rule with
          // r2.
          short[] vt1 = new Int16[nn];
          for (short i = (short)(nn - 1); 0 <= i; i--)
          {
            vt1[i] = (short)(2 * i);
          }

          // vt1 holds 0, 2, ..., 2(nn-1) in ascending order whatever the loop direction; reversing
          // it winds the top opposite to the bottom cap's ascending odd indices.
          Array.Reverse(vt1);  //面の方向を反対にするため反転

          mb.add_face(vt1);
        }

        //n角形の底面を作成
        if (r2 > 0)
        {
          short[] vt2 = new Int16[nn];
          for (short i = 0; i < nn; i++)
          {
            vt2[i] = (short)(2 * i + 1);
          }

          mb.add_face(vt2);
        }
        mb.generate_normals(true);
      }
    }

    /// <summary>
    /// 指定された軸に、時計回りで回転させる。
    /// </summary>
    /// <remarks>
    /// 現在開いているカレントメッシュビルダを指定された角だけ回転させる。
    /// </remarks>
    /// <param name="mb">カレントメッシュビルダへの参照。</param>
    /// <param name="ax">軸となる原点から軸上の点へのベクトル。</param>
    /// <param name="ay">軸となる原点から軸上の点へのベクトル。</param>
    /// <param name="theta">単位はラジアン。</param>
    public static void Rotate(ref mesh_builder mb, float ax, float ay, float az, float theta)
    {
      // A zero angle skips the call entirely; ax, ay and az give the axis.
      if (theta != 0)
      {
        mb.rotate(ax, ay, az, theta);
      }
    }

    /// <summary>
    /// Returns the packed ARGB value with alpha 255; Color.FromArgb throws ArgumentException for
    /// any component outside 0 to 255.
    /// </summary>
    public static int CreateColorArgb(int red, int green, int blue)
    {
      Color temp_col = Color.FromArgb(red, green, blue);
      return temp_col.ToArgb();
    }

    public static int CreateColorArgb(int alpha, int red, int green, int blue)
    {
      Color temp_col = Color.FromArgb(alpha, red, green, blue);
      return temp_col.ToArgb();
    }


  }
}
