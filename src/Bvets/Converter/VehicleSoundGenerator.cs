/*
 * Writes a BveTs vehicle sound list for a vehicle directory, with one key = file line for each
 * expected WAV file that exists there. Generate opens the output, writes the section headers in a
 * fixed order and calls writeLine for each entry; writeLine checks the file and writes the line
 * only when it exists, and several entries try a specific file before falling back to a general
 * one. Missing ATS sounds are copied from a Vehicle folder beside the application into a Default
 * subfolder. Errors are reported to the form as warnings instead of being thrown.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Evtarel.Bvets.Parsing;

namespace Evtarel.Bvets.Converter
{
    public class VehicleSoundGenerator
    {
        /// <summary>
        /// Set at the start of Generate and read by writeLine, so each writeLine call checks files
        /// in the directory of the current Generate call.
        /// </summary>
        private string directory;
        /// <summary>
        /// Shared with writeLine, which writes through it while Generate holds the file open.
        /// </summary>
        private StreamWriter sw;
        private IAppendText form;
        private const string defaultDirectoryName = "Default";

        public VehicleSoundGenerator(IAppendText form)
        {
            this.form = form;
        }

        public void Generate(string directory, string filename, bool isCLEBrake)
        {
            this.directory = directory;

            string path = Parser.CombinePath(directory, filename);
            try
            {
                form.AddProgress("Create vehicle sound " + path);

                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                sw = new StreamWriter(path, false);
                sw.WriteLine("BveTs Vehicle Sound 3.00");

                sw.WriteLine("[Run]");
                // Keys 0 to 15 each map to RunN.wav, but only existing files get a line, so the
                // numbering can have gaps.
                for (int i = 0; i <= 15; i++)
                {
                    writeLine(i.ToString(), "Run" + i + ".wav");
                }
                sw.WriteLine("[Flange]");
                for (int i = 0; i <= 15; i++)
                {
                    writeLine(i.ToString(), "Flange" + i + ".wav");
                }
                sw.WriteLine("[Motor]");
                for (int i = 0; i <= 15; i++)
                {
                    writeLine(i.ToString(), "Motor" + i + ".wav");
                }
                sw.WriteLine("[Joint]");
                writeLine("0", "Point.wav");

                sw.WriteLine("[Brake]");
                writeLine("BcRelease", "Air.wav");

                // BcReleaseFull prefers AirZero.wav and falls back to Air.wav, so it is written at
                // most once.
                if (!writeLine("BcReleaseFull", "AirZero.wav"))
                {
                    writeLine("BcReleaseFull", "Air.wav");
                }

                writeLine("Emergency", "EmrBrake.wav");

                // The whole Brake Handle section is left out for CLE brakes.
                if (!isCLEBrake)
                {
                    sw.WriteLine("[Brake Handle]");
                    writeLine("Min", "Brake.wav");
                    writeLine("Release", "Brake.wav");
                }

                sw.WriteLine("[Compressor]");
                writeLine("Release", "CpEnd.wav");
                writeLine("Loop", "CpLoop.wav");
                writeLine("Attack", "CpStart.wav");

                sw.WriteLine("[AirSpring]");
                writeLine("LeftRelease", "SpringL.wav");
                writeLine("RightRelease", "SpringR.wav");

                sw.WriteLine("[Horn]");
                writeLine("Primary", "Klaxon0.wav");
                writeLine("Secondary", "Klaxon1.wav");
                writeLine("Music", "Klaxon2.wav");

                sw.WriteLine("[Door]");

                // Each door key prefers the side-specific file ending in L or R and falls back to
                // the shared open or close sound.
                if (!writeLine("OpenLeft", "DoorOpnL.wav"))
                {
                    writeLine("OpenLeft", "DoorOpn.wav");
                }
                if (!writeLine("OpenRight", "DoorOpnR.wav"))
                {
                    writeLine("OpenRight", "DoorOpn.wav");
                }
                if (!writeLine("CloseLeft", "DoorClsL.wav"))
                {
                    writeLine("CloseLeft", "DoorCls.wav");
                }
                if (!writeLine("CloseRight", "DoorClsR.wav"))
                {
                    writeLine("CloseRight", "DoorCls.wav");
                }

                #region Ats
                sw.WriteLine("[Ats]");
                string[] atsSoundNames = new string[] { "Ats", "AtsCnt", "Ding", "Eb", "ToAtc", "ToAts", "Halt", "Passage" };
                string standardDirectory = Path.Combine(Application.StartupPath, "Vehicle");

                // The key is the position in atsSoundNames, so reordering the array changes which
                // sound each index gets.
                for (int i = 0; i < atsSoundNames.Length; i++)
                {
                    string wavFileName = atsSoundNames[i] + ".wav";
                    // A sound in the vehicle directory is used as is; otherwise the application's
                    // copy is written over any file in Default and referenced by relative path,
                    // and if neither exists that index is skipped.
                    if (File.Exists(Parser.CombinePath(directory, wavFileName)))
                    {
                        sw.WriteLine(i.ToString() + " = " + wavFileName);
                    }
                    else
                    {
                        string srcPath = Path.Combine(standardDirectory, wavFileName);
                        if (File.Exists(srcPath))
                        {
                            string destDefaultDirectory = Path.Combine(directory, defaultDirectoryName);
                            if (!Directory.Exists(destDefaultDirectory))
                            {
                                Directory.CreateDirectory(destDefaultDirectory);
                            }
                            File.Copy(srcPath, Path.Combine(destDefaultDirectory, wavFileName), true);
                            sw.WriteLine(i.ToString() + " = " + defaultDirectoryName + Path.DirectorySeparatorChar + wavFileName);
                        }
                    }
                }
                #endregion
                sw.WriteLine("[Buzzer]");
                writeLine("Correct", "Adjust.wav");
                sw.WriteLine("[Pilot Lamp]");
                writeLine("On", "Leave.wav");
                sw.WriteLine("[Others]");
                writeLine("Noise", "Loop.wav");
                writeLine("Shoe", "Rub.wav");

                sw.Close();
            }
            catch (Exception ex)
            {
                // Any failure, including I/O errors, becomes a warning tagged with the output
                // path; lines written before it are kept when the writer closes.
                form.AddWarning(ex.Message, path);
            }
            finally
            {
                // Closes the file when an exception stopped the writing before the normal Close.
                if (sw != null) sw.Close();
            }
        }

        private bool writeLine(string propertyName, string filename)
        {
            // Returns whether the file exists, which lets callers try a fallback name.
            bool result = File.Exists(Parser.CombinePath(directory, filename));
            if (result)
            {
                sw.WriteLine(propertyName + " = " + filename);
            }
            return result;
        }
    }
}
