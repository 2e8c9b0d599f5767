/*
 * Converts texture images to PNG for the output. GetDestinationFileName gives the output name and
 * tags it with the mask colour when one is given; ConvertTextureFile loads the source, copies it
 * into a 32-bit ARGB bitmap, makes the mask colour transparent, creates the target folder and
 * saves the result as PNG. A mask colour counts as given whenever its alpha is non-zero.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace Evtarel.Bvets.Converter
{
    public class TextureConverter
    {
        public static string GetDestinationFileName(string path, Color transparentColor)
        {
            if (path == null || path.Length == 0)
            {
                return string.Empty;
            }

            string name = Path.GetFileNameWithoutExtension(path);
            // アルファパターンを表す場合はファイル名にマスクカラーを付加
            if (transparentColor.A != 0)
            {
                // Only the RGB bits go into the name, e.g. "tex.bmp" with magenta gives
                // "tex_FF00FF.png" and with black gives "tex_0.png".
                int rgb = transparentColor.ToArgb() & 0xffffff;
                name += "_" + ((rgb != 0) ? rgb.ToString("X6") : "0");
            }
            // ここまでの規則にあてはめて、出力ファイル名を返す。
            return name + ".png";
        }

        // 第二引数は、変換後のファイル名を含むフルパス
        public static void ConvertTextureFile(string sourcePath,
            string destinationPath,
            Color transparentColor)
        {
            // System.Drawing takes no backslashes under Mono, so the paths get native separators.
            using (Bitmap bitmap = new Bitmap(sourcePath.Replace('\\', Path.DirectorySeparatorChar)))
            // Mono makes only a 32-bit ARGB bitmap transparent, so the pixels are copied to one; the
            // palette is read from the loaded bitmap.
            using (Bitmap argbBitmap = new Bitmap(bitmap))
            {
                // マスクカラーをステンシル色に設定
                if (transparentColor.A != 0)
                {
                    Color c = transparentColor;
                    // For paletted images the mask snaps to the palette entry nearest in RGB
                    // distance, so MakeTransparent matches an exact pixel colour even when the
                    // given colour is slightly off; images without a palette use the colour as
                    // given.
                    if (bitmap.Palette.Entries.Length > 0 && bitmap.Palette.Entries.Length <= 256)
                    {
                        double minDifference = Double.MaxValue;
                        for (int i = 0; i < bitmap.Palette.Entries.Length; i++)
                        {
                            int dR = Math.Abs(bitmap.Palette.Entries[i].R - c.R);
                            int dG = Math.Abs(bitmap.Palette.Entries[i].G - c.G);
                            int dB = Math.Abs(bitmap.Palette.Entries[i].B - c.B);
                            double d = Math.Sqrt(dR * dR + dG * dG + dB * dB);
                            if (d < minDifference)
                            {
                                minDifference = d;
                                // Ties keep the earlier entry, because only a strictly smaller
                                // distance replaces the current choice.
                                transparentColor = bitmap.Palette.Entries[i];
                            }
                        }
                    }
                    argbBitmap.MakeTransparent(transparentColor);
                }

                // 出力先にファイルを生成する。
                string directory = Path.GetDirectoryName(destinationPath);
                // The destination folder is created first so that Save has a directory to write
                // into.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                argbBitmap.Save(destinationPath.Replace('\\', Path.DirectorySeparatorChar), ImageFormat.Png);
            }
        }
    }
}
