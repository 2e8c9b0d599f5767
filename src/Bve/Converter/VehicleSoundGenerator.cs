/*
 * Writes a vehicle sound definition file that lists "key = file" pairs section by section, for the
 * WAV files found in the output directory. Generate stores the directory and the open writer in
 * fields that writeLine then reads, so writeLine works only during a Generate call. An entry is
 * written only if its file exists, and for several keys a missing specific file falls back to a
 * more general one. Section headers are written even when none of their entries exist, and any
 * exception becomes a warning naming the output path.
 */
using System;
using System.IO;

namespace Evtarel.Bve.Converter
{
    public class VehicleSoundGenerator
    {
        private string directory;
        private StreamWriter sw;
        private IAppendText form;

        public VehicleSoundGenerator(IAppendText form)
        {
            this.form = form;
        }
        public void Generate(string directory, string filename, bool isCLEBrake)
        {
            this.directory = directory;
            string outFilePath = Path.Combine(directory, filename);
            try
            {
                form.AddProgress("Create vehicle sound " + outFilePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                sw = new StreamWriter(outFilePath, false);
                sw.WriteLine("BveTs Vehicle Sound 3.00");

                sw.WriteLine("[Run]");
                // The Run, Flange and Motor sections each take keys 0 to 15, for example "3 =
                // Run3.wav" when Run3.wav exists.
                for (int i = 0; i < 16; i++)
                {
                    writeLine(i.ToString(), "Run" + i + ".wav");
                }
                sw.WriteLine("[Flange]");
                for (int i = 0; i < 16; i++)
                {
                    writeLine(i.ToString(), "Flange" + i + ".wav");
                }
                sw.WriteLine("[Motor]");
                for (int i = 0; i < 16; i++)
                {
                    writeLine(i.ToString(), "Motor" + i + ".wav");
                }
                sw.WriteLine("[Joint]");
                writeLine("0", "Point.wav");
                sw.WriteLine("[Brake]");
                writeLine("BcRelease", "Air.wav");
                // Full release uses AirZero.wav when it is present and otherwise reuses Air.wav.
                if (!writeLine("BcReleaseFull", "AirZero.wav"))
                {
                    writeLine("BcReleaseFull", "Air.wav");
                }
                writeLine("Emergency", "EmrBrake.wav");
                // When isCLEBrake is true, the whole Brake Handle section is left out.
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
                // Each door key prefers its side-specific file and falls back to the shared open
                // or close sound.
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
                sw.WriteLine("[Ats]");
                {
                    string[] atsFiles = 
                        {"Ats", "AtsCnt", "Ding", "Eb", "ToAtc", "ToAts", "Halt", "Passage"};
                    // Keys are array positions, so Ats.wav is 0 and Passage.wav is 7, and
                    // reordering the array renumbers them.
                    for (int i = 0; i < atsFiles.Length; i++)
                    {
                        writeLine(i.ToString(), atsFiles[i] + ".wav");
                    }
                }
                sw.WriteLine("[Buzzer]");
                writeLine("Correct", "Adjust.wav");
                sw.WriteLine("[Pilot Lamp]");
                writeLine("On", "Leave.wav");
                sw.WriteLine("[Others]");
                writeLine("Noise", "Loop.wav");
                writeLine("Shoe", "Rub.wav");

                sw.Close();
            }
            catch (Exception e)
            {
                form.AddWarning("{0} '{1}'", e.Message, outFilePath);
            }
        }
        /// <summary>
        /// Checks for the file in the directory the definition is written to, so the sounds must
        /// already be there. The result is returned so that callers can try a fallback file.
        /// </summary>
        private bool writeLine(string propertyName, string filename)
        {
            bool fileExists = File.Exists(Path.Combine(directory, filename));
            if (fileExists)
            {
                sw.WriteLine(propertyName + " = " + filename);
            }
            return fileExists;
        }


    }
}
