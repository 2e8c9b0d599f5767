/*
 * Builds a map from structure keys to model paths, converts the source models into the structures
 * folder under ListDirectory, and writes that map out as Structures.csv. ListDirectory must be set
 * first, because it also sets the export directory that Convert, ExportList and
 * BackgroundConverter rely on. Convert first copies the bundled default structures and then maps
 * each entry. When export is true, it converts each source that exists, either through the .x
 * parser or through the CSV mesh builder. ExportList writes whatever the map holds at the time it
 * is called, including entries that BackgroundConverter added.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using EvnoLia;

namespace Evtarel.Bve.Converter
{
    public class StructureConverter
    {
        private IAppendText form;
        /// <summary>
        /// BackgroundConverter also builds its template path from this, and ExportList puts it in
        /// front of every non-empty entry.
        /// </summary>
        public static string StructDirectory = "structures";
        public static string DefaultDirectory = "default";
        private string xDirectory = string.Empty;
        private string objDirectory = string.Empty;
        private string listDirectory = string.Empty;
        /// <summary>
        /// Maps structure keys to paths relative to xDirectory, where an empty value marks a key
        /// with no model. Nothing here clears it, so a repeated key keeps its last value.
        /// </summary>
        private Dictionary<string, string> newList = new Dictionary<string, string>();

        public StructureConverter(IAppendText form)
        {
            this.form = form;
            
        }
        /// <summary>
        /// Copies every file in the application's structures/default folder into
        /// xDirectory/default, overwriting existing copies. Exceptions are not caught here, so a
        /// failure leaves Convert before any entry is mapped.
        /// </summary>
        private void copyDefaultStructure()
        {
            string outDirectory = Path.Combine(this.xDirectory, StructureConverter.DefaultDirectory);
            if (!Directory.Exists(outDirectory))
            {
                Directory.CreateDirectory(outDirectory);
            }
            string[] fileList = Directory.GetFiles(Path.Combine(System.Windows.Forms.Application.StartupPath, 
                StructureConverter.StructDirectory + Path.DirectorySeparatorChar + StructureConverter.DefaultDirectory));
            foreach (string srcFilePath in fileList)
            {
                string outFilePath = Path.Combine(outDirectory, Path.GetFileName(srcFilePath));
                form.AddProgress("Copy default structure " + srcFilePath);
                File.Copy(srcFilePath, outFilePath, true);
            }
        }
        public void ExportList()
        {
            string outFilePath = Path.Combine(this.listDirectory, "Structures.csv");
            form.AddProgress("Create structure list " + outFilePath);
            using (StreamWriter sw = new StreamWriter(outFilePath, false, Encoding.Default))
            {
                // The header names the encoding the file is written in, which is the same default
                // encoding passed to the writer.
                sw.WriteLine("BveTs Structure List 1.00:{0}", Encoding.Default.WebName);
                foreach(KeyValuePair<string,string> entry in this.newList)
                {
                    string xFile;
                    // An empty value gives an empty second column, such as "Tree,"; otherwise a
                    // value of pole.x becomes "Tree,structures\pole.x" on Windows.
                    if (entry.Value.Length != 0)
                    {
                        xFile = Path.Combine(StructDirectory, entry.Value);
                    }
                    else
                    {
                        xFile = string.Empty;
                    }
                    sw.WriteLine("{0},{1}", entry.Key, xFile);
                }
            }
        }
        public void Convert(Dictionary<string, string> oldList, bool export)
        {
            copyDefaultStructure();
            foreach (KeyValuePair<string, string> entry in oldList)
            {
                string rawFile = entry.Value;
                // A file named null, in any letter case and with any extension, maps to an empty
                // value and is never converted.
                if (Path.GetFileNameWithoutExtension(rawFile).ToLower() == "null")
                {
                    newList[entry.Key] = string.Empty;
                }
                else
                {
                    // Only the extension changes, so rail\pole.csv maps to rail\pole.x, and the
                    // CSV branch below writes pole.x into xDirectory\rail to match.
                    newList[entry.Key] = Path.ChangeExtension(rawFile, ".x");
                    if (export)
                    {
                        // Paths that start with exactly the characters of DefaultDirectory are
                        // mapped but not converted; the length check keeps Substring from throwing
                        // on shorter paths.
                        if (rawFile.Length >= StructureConverter.DefaultDirectory.Length)
                        {
                            if (rawFile.Substring(0, StructureConverter.DefaultDirectory.Length) == StructureConverter.DefaultDirectory)
                            {
                                continue;
                            }
                        }
                        string inPath = Path.Combine(objDirectory, rawFile);
                        if (File.Exists(inPath))
                        {
                            string outDirectory = Path.Combine(xDirectory, Path.GetDirectoryName(rawFile));
                            form.AddProgress("-------------- converting : " + Path.GetFileName(inPath));
                            try
                            {
                                if (Path.GetExtension(inPath).ToLower() == ".x")
                                {
                                    xfile_parser.parse_and_generate(inPath, outDirectory);
                                }
                                else
                                {
                                    form.AddProgress("analyzing structure file...");
                                    mesh_builder M = csv_file_parser.parse_csv_file(inPath);
                                    // The indices form a triangle list, so each face uses three of
                                    // them.
                                    form.AddProgress("vertices : " + M.get_vertex_count() + "\r\nfaces (triangle list) : " + M.get_index_count() / 3);
                                    form.AddProgress("generating .x file and .png textures...");
                                    M.generate_model(Path.ChangeExtension(Path.GetFileName(inPath), ".x"),
                                        outDirectory, E_MESH_BUILDER_XFILE_TYPE.MESH_BUILDER_XFILE_TEXT);
                                    
                                }
                            }
                            catch (Exception exception)
                            {
                                form.AddWarning("{0}: {1}", exception.Message, inPath);
                            }
                            // This is logged even after a caught failure, so each file's progress
                            // block is always closed.
                            form.AddProgress("-------------- completed. --------------");
                        }
                        else
                        {
                            // A missing source only adds a warning, and its key stays mapped to
                            // the .x path.
                            form.AddWarning("{0} '{1}'", new FileNotFoundException().Message, rawFile);
                        }
                    }
                }
            }
        }

        public Dictionary<string, string> StructureList
        {
            get
            {
                return newList;
            }
            set
            {
                newList = value;
            }
        }
        public string ImportDirectory
        {
            get
            {
                return objDirectory;
            }
            set
            {
                objDirectory = value;
            }
        }
        public string ListDirectory
        {
            get
            {
                return listDirectory;
            }
            set
            {
                listDirectory = value;
                // Nothing else sets xDirectory, so this must run before ExportDirectory is read or
                // any conversion writes files.
                xDirectory = Path.Combine(listDirectory, StructureConverter.StructDirectory);
            }
        }
        public string ExportDirectory
        {
            get
            {
                return xDirectory;
            }
        }
    }
}
