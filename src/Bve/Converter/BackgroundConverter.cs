/*
 * Writes one background structure file for each non-null background entry and records it in a
 * shared StructureConverter. For each entry, Convert maps "Background" plus its index to the
 * entry's XFilePath in StructureList and copies the texture from the import tree to the export
 * tree. It then builds the output file from the two template files in the application's structures
 * folder, the quoted texture name and generated coordinate pairs. The converter's ImportDirectory
 * and ListDirectory must already be set, because ExportDirectory is derived from ListDirectory.
 */
using System;
using System.IO;
using Evtarel.Bve.Converter;

namespace Evtarel.Bve.Converter
{
    public class BackgroundConverter
    {
        private IAppendText form;
        /// <summary>
        /// Number of horizontal steps in the generated coordinates; Convert writes faceCount + 1
        /// pairs, for j = 0 through faceCount inclusive.
        /// </summary>
        private const int faceCount = 24; 

        public BackgroundConverter(IAppendText form)
        {
            this.form = form;

        }
        public void Convert(BackgroundParams[] bgList, StructureConverter structConv)
        {
            //カルチャーの作成
            System.Globalization.CultureInfo ci =
                new System.Globalization.CultureInfo("");
            string bgDirectory = Path.Combine(System.Windows.Forms.Application.StartupPath, StructureConverter.StructDirectory);

            for (int i = 0; i < bgList.Length; i++)
            {
                // Null slots are skipped but still use up their index, so a non-null slot 2
                // becomes Background2 even when slot 1 is null.
                if (bgList[i] != null)
                {
                    //XFileの場所のリストを追加
                    structConv.StructureList["Background" + i.ToString()] = bgList[i].XFilePath;

                    //テクスチャのコピー
                    copyTextureFile(Path.Combine(structConv.ImportDirectory, bgList[i].Directory), bgList[i].TextureFile,
                        Path.Combine(structConv.ExportDirectory, bgList[i].Directory));
                    
                    //背景ファイルのコピー
                    string outFilePath = Path.Combine(structConv.ExportDirectory, bgList[i].XFilePath);
                    form.AddProgress("Creating background structure " + outFilePath);
                    // A failure here becomes a warning and the loop goes on to the next
                    // background; a failed texture copy is reported separately and does not stop
                    // this file from being written.
                    try
                    {
                        using (StreamWriter sw = new StreamWriter(outFilePath))
                        {
                            using (StreamReader sr = new StreamReader(Path.Combine(bgDirectory, "bg0.txt")))
                            {
                                string line = sr.ReadToEnd();
                                sw.Write(line);
                            }
                            sw.Write(String.Format("    \"{0}\";\r\n", bgList[i].TextureFile));
                            using (StreamReader sr = new StreamReader(Path.Combine(bgDirectory, "bg1.txt")))
                            {
                                string line = sr.ReadToEnd();
                                sw.Write(line);
                            }
                            int vCount = bgList[i].RepeatCount;
                            if (vCount == 0)
                            {
                                vCount = 6;
                            }
                            for (int j = 0; ; j++)
                            {
                                // u goes from 0 to vCount in equal steps; with the fallback of 6
                                // and faceCount 24, j = 4 gives 4 * 6 / 24 = 1.000000 and j = 24
                                // gives 6.000000.
                                float u = (float)j * (float)vCount / (float)faceCount;
                                // The invariant culture keeps the decimal separator a dot whatever
                                // the system locale is.
                                string us = u.ToString("0.000000", ci);
                                sw.Write(String.Format("  {0};0.000000;,\r\n", us));
                                sw.Write(String.Format("  {0};1.000000;", us));
                                // The separating comma is written only between pairs, so the last
                                // pair ends without one before the closing semicolon.
                                if (j == faceCount)
                                {
                                    break;
                                }
                                sw.Write(",\r\n");
                            }
                            sw.Write(";\r\n }\r\n}\r\n");
                        }
                    }
                    catch (Exception exception)
                    {
                        form.AddWarning("{0} '{1}'", exception.Message, outFilePath);
                    }
                }
            }
        }
        /// <summary>
        /// Creates the output directory if needed and overwrites any existing copy; any exception,
        /// such as a missing source texture, becomes a warning naming the file.
        /// </summary>
        private void copyTextureFile(string refDirectory, string filename, string outDirectory)
        {
            try
            {
                if (!Directory.Exists(outDirectory))
                {
                    Directory.CreateDirectory(outDirectory);
                }
                form.AddProgress("Copy background texture " + filename);
                File.Copy(Path.Combine(refDirectory, filename), Path.Combine(outDirectory, filename), true);
            }
            catch (Exception exception)
            {
                form.AddWarning("{0} '{1}'", exception.Message, filename);
            }
        }

    }
}
