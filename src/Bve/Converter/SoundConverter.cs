/*
 * Copies every sound file named by the values of two key-to-path maps from refDirectory into a
 * sounds folder under listDirectory, keeping each relative path. It then writes Sounds.csv and
 * Sounds3D.csv into listDirectory, one line per key pairing it with its path under that folder.
 * Missing sources are warned about and skipped, yet their entries are still listed. Copy and write
 * errors are not caught here and leave Convert.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Evtarel.Bve.Converter
{
    public class SoundConverter
    {
        /// <summary>
        /// フォームプレビュー用
        /// </summary>
        private IAppendText form;
        /// <summary>
        /// Used both as the copy target and in the listed paths, so a change made before Convert
        /// keeps the two in step.
        /// </summary>
        public static string SoundDirectory = "sounds";

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="form"></param>
        public SoundConverter(IAppendText form)
        {
            this.form = form;
        }

        /// <summary>
        /// サウンドを変換する
        /// </summary>
        /// <param name="refDirectory"></param>
        /// <param name="listDirectory"></param>
        public void Convert(Dictionary<string, string> list, Dictionary<string, string> list3D, string refDirectory, string listDirectory)
        {
            string outDirectory = Path.Combine(listDirectory,SoundDirectory);
            foreach (KeyValuePair<string, string> pair in list)
            {
                string inPath = Path.Combine(refDirectory, pair.Value);
                // The value is treated as relative to both roots, so any subfolders in it are
                // recreated under the sounds folder.
                string outPath = Path.Combine(outDirectory, pair.Value);
                string outDir = Path.GetDirectoryName(outPath);

                if (File.Exists(inPath))
                {
                    if (!Directory.Exists(outDir))
                    {
                        Directory.CreateDirectory(outDir);
                    }

                    this.form.AddProgress("Copy sound " + pair.Value);
                    // Overwrites an existing copy. A value present in both maps is simply copied
                    // twice.
                    File.Copy(inPath, outPath, true);
                }
                else
                {
                    // A new FileNotFoundException only supplies its default message text and is
                    // never thrown.
                    this.form.AddWarning("{0} '{1}'", new FileNotFoundException().Message, pair.Value);
                }
            }
            foreach (KeyValuePair<string, string> pair in list3D)
            {
                string inPath = Path.Combine(refDirectory, pair.Value);
                string outPath = Path.Combine(outDirectory, pair.Value);
                string outDir = Path.GetDirectoryName(outPath);

                if (File.Exists(inPath))
                {
                    if (!Directory.Exists(outDir))
                    {
                        Directory.CreateDirectory(outDir);
                    }

                    this.form.AddProgress("Copy sound " + pair.Value);
                    File.Copy(inPath, outPath, true);
                }
                else
                {
                    this.form.AddWarning("{0} '{1}'", new FileNotFoundException().Message, pair.Value);
                }
            }
            {
                string outPath = Path.Combine(listDirectory, "Sounds.csv");

                this.form.AddProgress("Create sound list " + outPath);
                // The header names the same system default encoding that the writer uses, and any
                // existing list is overwritten.
                using (StreamWriter w = new StreamWriter(outPath, false, Encoding.Default))
                {
                    w.WriteLine("BveTs Sound List 2.00:{0}", Encoding.Default.WebName);
                    foreach (KeyValuePair<string, string> pair in list)
                    {
                        // Lists the same relative path the file was copied to, including for
                        // sources that were missing.
                        w.WriteLine("{0},{1}", pair.Key, Path.Combine(SoundDirectory, pair.Value));
                    }
                }

                outPath = Path.Combine(listDirectory, "Sounds3D.csv");

                this.form.AddProgress("Create sound list " + outPath);
                using (StreamWriter w = new StreamWriter(outPath, false, Encoding.Default))
                {
                    w.WriteLine("BveTs Sound List 2.00:{0}", Encoding.Default.WebName);
                    foreach (KeyValuePair<string, string> pair in list3D)
                    {
                        w.WriteLine("{0},{1}", pair.Key, Path.Combine(SoundDirectory, pair.Value));
                    }
                }
            }
        }
    }
}
