/*
 * Turns the motor noise data of a VehicleSpec into CSV tables. Convert stores the spec and reads
 * the sound list to learn which wave file fills each of the 16 slots and what its sampling rate
 * is. It then copies a template MotorNoise.txt into a MotorNoise folder and writes frequency and
 * volume tables for power and for brake. waveFreq starts at 22050 for every slot and changes only
 * for slots the list names, so readSoundListFile must run before writeToFile. Bad lines or files
 * become warnings through the form.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Evtarel.Bve.Converter
{
	/// <summary>
	/// MotorNoise の変換を行います。
	/// </summary>
	public class MotorNoiseConverter
	{
		/// <summary>
		/// pitch0 and freq0 scale the table frequencies: a Frq of 100 on a 22050 Hz wave gives a
		/// pitch of 1.
		/// </summary>
		private const int pitch0 = 100;
		private const int freq0 = 22050; // 固定
		private const int maxVolume = 127;
		private const float dv = 0.2f;
		private const int waveCount = 16;
      private IAppendText form;
      private VehicleSpec spec;
		/// <summary>
		/// An empty culture name gives the invariant culture, so every number written below uses
		/// '.' as the decimal mark, whatever the system locale.
		/// </summary>
		private System.Globalization.CultureInfo invc = new System.Globalization.CultureInfo("");
		private int[] waveFreq = new int[waveCount]; // wavやOggの周波数を保存する。

		public MotorNoiseConverter(IAppendText form)
		{
			this.form = form;
         for (int i = 0; i < waveCount; i++)
         {
            this.waveFreq[i] = freq0;
         }
      }

      /// <summary>
      /// Opening the sound list is not guarded, so a missing list throws to the caller before
      /// anything is written. If creating the folder or copying the template fails, no table is
      /// written.
      /// </summary>
      public void Convert(VehicleSpec spec, string outDirectory, string soundListFile)
      {
         this.spec = spec;
         this.readSoundListFile(Path.Combine(outDirectory, soundListFile));
			this.form.AddProgress("Create motornoise.txt");

			string mnDir = Path.Combine(outDirectory, "MotorNoise");
         if (!Directory.Exists(mnDir))
         {
            try
            {
               Directory.CreateDirectory(mnDir);
            }
            catch (Exception e)
            {
               this.form.AddWarning("{0} '{1}'", e.Message, mnDir);
					return;
            }
         }

         try
         {
            File.Copy(Path.Combine(Application.StartupPath, "Vehicle" + Path.DirectorySeparatorChar + "MotorNoise.txt"),
					Path.Combine(mnDir, "MotorNoise.txt"), true);
         }
         catch (Exception e)
         {
            this.form.AddWarning("{0} 'MotorNoise.txt'", e.Message);
				return;
         }

			// writeToFile reads rows offset and offset + 1, so Power uses rows 0 and 1 of Wav, Frq
			// and Vol, and Brake uses rows 2 and 3.
			this.writeToFile(mnDir, "Power", 0);
			this.writeToFile(mnDir, "Brake", 2);
      }

		private void readSoundListFile(string filePath)
		{
			string[] motor = new string[waveCount];
			for (int i = 0; i < waveCount; i++)
			{
				motor[i] = null;
			}
         
			this.form.AddProgress("Read sound list " + filePath);

			using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				using (StreamReader sr = new StreamReader(fs))
				{
               string s = sr.ReadLine() ?? string.Empty;
               if (s.Trim().ToUpper() == "version 1.0")
               {
                  throw new Exception("Invalid format.");
               }

					string dir = Path.GetDirectoryName(filePath);
					string sectionName = string.Empty;

               int line = 1;
					while ((s = sr.ReadLine()) != null)
					{
                  line++;

						// A slot number that is not numeric or lies outside 0 to 15 throws here.
						// It is reported with its line number, and reading goes on with the next
						// line.
						try
						{
                     s = Evtarel.Parse.Parser.ExtractStatment(s);
                     if (s == string.Empty)
                        continue;

                     if (s.Substring(0, 1) == "[")
                     {
                        sectionName = s;
                        continue;
                     }


                     string param1 = string.Empty, param2 = string.Empty;

                     switch (sectionName.ToLower())
                     {
								case "[motor]":
									param1 = string.Empty;
									param2 = string.Empty;

									Evtarel.Parse.Parser.SplitStatment(s, out param1, out param2);
									// Wave paths are resolved relative to the folder of the sound
									// list.
									motor[int.Parse(param1)] = Path.Combine(dir, param2);
									break;
							}
						}
						catch (Exception e)
						{
                     this.form.AddWarning("{0}: {1} (line {2})", e.Message, filePath, line);
						}
					}
				}
			}

			// wav load.
			for (int i = 0; i < waveCount; i++)
			{
				if (motor[i] == null) continue;

				this.waveFreq[i] = this.loadWaveHeader(motor[i]);
			}
		}

		/// <summary>
		/// Reads a RIFF header laid out as 'RIFF', a size, 'WAVEfmt ', the chunk size, the format
		/// and the channels, then the 32-bit rate. Any failure, or a rate outside 2000 to 192000,
		/// is warned and returns 22050, which leaves the slot unscaled.
		/// </summary>
		private int loadWaveHeader(string filePath)
		{
			this.form.AddProgress("load wave file " + filePath);

			try
			{
				using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					using (BinaryReader br = new BinaryReader(fs))
					{
						// RIFF header.
                  char[] str = br.ReadChars(4);
						if (new string(str) != "RIFF")
						{
							throw new Exception("The file is not a valid wave file.");
						}

						br.ReadBytes(4);
						str = br.ReadChars(8);
						if (new string(str) != "WAVEfmt ")
						{
                     throw new Exception("The file is not a valid wave file.");
                  }

						br.ReadBytes(8);
						int f = br.ReadInt32();
						if (f < 2000 || f > 192000)
						{
                     throw new Exception("Invalid sampling freqency.");
                  }

						return f;
					}
				}
			}
			catch (Exception e)
			{
				this.form.AddWarning("{0}: {1}", e.Message, filePath);
				return freq0;
			}
		}

		/// <summary>
		/// Writes name + Freq.csv and name + Vol.csv with one row per index of the 800-entry
		/// arrays. Each file has its own try, so a failed frequency table still lets the volume
		/// table be written.
		/// </summary>
		private void writeToFile(string outDirectory, string name, int offset)
		{
			string fn = Path.Combine(outDirectory, name + "Freq.csv");
			this.form.AddProgress("Create motor noise table " + fn);
			try
			{
				using (StreamWriter sw = new StreamWriter(fn, false, Encoding.Default))
				{
					sw.WriteLine("BveTs Motor Noise Table 1.00:{0}", Encoding.Default.WebName);
					sw.WriteLine("#");

					// The row key is dv * i, so row 10 is keyed 2. Of the 16 columns, only the one
					// equal to Wav[offset][i] and the one equal to Wav[offset + 1][i] get values.
					// When both name the same column, row offset wins.
					for (int i = 0; i < this.spec.Wav[offset].Length; i++)
					{
						string s = string.Empty;
						for (int j = 0; j < MotorNoiseConverter.waveCount; j++)
						{
							if (j == this.spec.Wav[offset][i])
							{
								// pitch = Frq * 22050 / (rate * 100). For example, Frq 150 on a
								// 44100 Hz wave gives 3307500 / 4410000 = 0.75.
								s += "," + ((float)this.spec.Frq[offset][i] * MotorNoiseConverter.freq0 / (this.waveFreq[j] * MotorNoiseConverter.pitch0)).ToString(this.invc);
							}
							else if (j == this.spec.Wav[offset + 1][i])
							{
                        s += "," + ((float)this.spec.Frq[offset + 1][i] * MotorNoiseConverter.freq0 / (this.waveFreq[j] * MotorNoiseConverter.pitch0)).ToString(this.invc);
							}
							else
							{
								s += ",";
							}
						}
						sw.WriteLine((MotorNoiseConverter.dv * i).ToString(this.invc) + s);
					}
				}
			}
			catch (Exception e)
			{
				this.form.AddWarning("{0} '{1}'", e.Message, fn);
			}

			fn = Path.Combine(outDirectory, name + "Vol.csv");
			this.form.AddProgress("Create motor noise table " + fn);
			try
			{
				using (StreamWriter sw = new StreamWriter(fn, false, Encoding.Default))
				{
					sw.WriteLine("BveTs Motor Noise Table 1.00:{0}", Encoding.Default.WebName);
					sw.WriteLine("#");

					for (int i = 0; i < this.spec.Wav[offset].Length; i++)
					{
						string s = string.Empty;

						for (int j = 0; j < MotorNoiseConverter.waveCount; j++)
						{
							if (j == this.spec.Wav[offset][i])
							{
								// Volume is divided by 127, so 127 gives 1 and 64 gives about
								// 0.504. Columns with no wave get 0 here but stay empty in the
								// frequency table.
								s += "," + ((float)this.spec.Vol[offset][i] / MotorNoiseConverter.maxVolume).ToString(this.invc);
							}
							else if (j == this.spec.Wav[offset + 1][i])
							{
								s += "," + ((float)this.spec.Vol[offset + 1][i] / MotorNoiseConverter.maxVolume).ToString(this.invc);
							}
							else
							{
								s += ",0";
							}
						}
						sw.WriteLine((MotorNoiseConverter.dv * i).ToString(this.invc) + s);
					}
				}
			}
			catch (Exception e)
			{
				this.form.AddWarning("{0} '{1}'", e.Message, fn);
			}
		}
	}
}
