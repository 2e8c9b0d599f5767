/*
 * Converts the motor sound tables of a VehicleSpec into BveTs motor noise CSV files. Convert first
 * reads the [motor] section of the sound list, which maps wave numbers 0–15 to WAV files; the
 * sampling rates of those files replace the 22050 default in waveFreq. It then creates the
 * MotorNoise folder, copies a template MotorNoise.txt into it and writes Freq and Vol tables for
 * power (spec rows 0–1) and brake (rows 2–3). Failures are reported as warnings through the form,
 * and a failed folder creation or copy stops before any table is written.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Globalization;
using Evtarel.Bvets.Parsing;
using Microsoft.VisualBasic;

namespace Evtarel.Bvets.Converter
{
	// sound.txtの出力

	public class MotorNoiseConverter
	{
		// 定数宣言

		// デフォルトの音程
		const int pitch0 = 100;

		// デフォルトのサンプリング周波数
		const int freq0 = 22050;

		// 音量最大値
		const int maxVolume = 127;

		// 出力刻み時間
		const float dv = 0.2f;

		// 実装済みWAVE番号
		const int waveCount = 16;

		// 変数宣言

		// フォーム
		IAppendText form;

		// 車両仕様
		VehicleSpec spec;

		// 不変カルチャー
		CultureInfo invc = new CultureInfo("");

		// 音声ファイルの周波数
		int[] waveFreq = new int[waveCount];

		// 設定リストから各モーター音を読み込み
		public MotorNoiseConverter(IAppendText form)
		{
			this.form = form;

			// Every wave number starts at 22050 Hz, so a number absent from the sound list still
			// gets a defined frequency ratio.
			for (int i = 0; i < MotorNoiseConverter.waveCount; ++i)
			{
				this.waveFreq[i] = MotorNoiseConverter.freq0;
			}
		}

		// 変換メイン

		public void Convert(VehicleSpec spec, string outDirectory, string soundListFile)
		{
			this.spec = spec;

			// The list must be read first because the tables divide by the sampling rates it
			// loads. A list file that cannot be opened throws out of Convert, since only per-line
			// errors are caught inside.
			readSoundListFile(
				Parser.CombinePath(outDirectory, soundListFile));

			    form.AddProgress("Create motornoise.txt");

			    string workDir = Parser.CombinePath(outDirectory, "MotorNoise");

			    // MotorNoise出力ディレクトリ作成
			    if (!Directory.Exists(workDir))
			    {
				    try
				    {
					    Directory.CreateDirectory(workDir);
				    }
				    catch (Exception e)
				    {
					    form.AddWarning(string.Format("{0} '{1}'", e.Message, workDir));
					    return;
				    }
			    }

			    // motornoiseファイル用意
				    try
				    {
						// Overwrites any existing MotorNoise.txt with the template from the
						// Vehicle folder beside the executable.
						File.Copy(Parser.CombinePath(Application.StartupPath, "Vehicle" 
							+ Path.DirectorySeparatorChar + "MotorNoise.txt"), 
							Parser.CombinePath(workDir, "MotorNoise.txt"), true);
				    }
				    catch (Exception e)
				    {
					    form.AddWarning(e.Message, "MotorNoise.txt");
					    return;
				    }

			    // MotorNoisePower.csv MotorNoiseVol.csv 出力
			    writeToFile(workDir, "Power", 0);

			    // MotorNoiseBrake.csv MotorNoiseVol.csv 出力
			    writeToFile(workDir, "Brake", 2);
		}

		// 設定リストの読み込み

		void readSoundListFile(string filePath)
		{
			// 読み込んだファイルを格納する
			string[] motorWaveFiles = new string[MotorNoiseConverter.waveCount];

			for (int i = 0; i < MotorNoiseConverter.waveCount; ++i)
			{
				motorWaveFiles[i] = null;
			}

			this.form.AddProgress("Read sound list " + filePath);

			using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				using (StreamReader sr = new StreamReader(fs))
				{
					// The first line is taken as the format line and is never parsed as a
					// statement, which is why sLineNum starts at 1 and is incremented before each
					// later line.
					string buffer = sr.ReadLine() ?? string.Empty;

					// フォーマットチェック
					if (buffer.Trim().ToUpper() == "version 1.0")
					{
						throw new Exception("Invalid format.");
					}

					string fileDir = Path.GetDirectoryName(filePath);
					string currentSection = string.Empty;
					int sLineNum = 1;

					while ((buffer = sr.ReadLine()) != null)
					{
						sLineNum++;
						try
						{
							// コメント取り
							buffer = Parser.ExtractStatement(buffer);
							if (buffer == string.Empty)
							{
								continue;
							}

							// キーと値の分離
							string key, value;
							key = string.Empty; value = string.Empty;

							// ヘッダ行確認
							if (buffer.Substring(0, 1) == "[")
							{
								// A line starting with "[" switches the section. Only lines under
								// [motor], in any letter case, are used; all other sections are
								// ignored.
								currentSection = buffer;
							}
							else
							{
								switch (currentSection.ToLower())
								{
									case "[motor]":
										// The key goes through Val, so "3" or "3.7" selects index
										// 3 and a non-numeric key gives 0. An index outside 0–15
										// throws and becomes a warning. The value is a path
										// relative to the list file's folder, and a repeated key
										// replaces the earlier path.
										Parser.SplitStatement(buffer, out key, out value);
										// ファイル読み込み
										motorWaveFiles[(int)Microsoft.VisualBasic.Conversion.Val(key)] = Parser.CombinePath(fileDir, value);
										break;
								}
							}

						}
						catch (Exception sle)
						{
							// The error is reported with its line number and parsing continues
							// with the next line.
							this.form.AddWarning(sle.Message, filePath, sLineNum);
						}
					}
				}
			}

			// サンプリング周波数の取得
			{
				// Only waves named in the list are opened; all others keep the default rate.
				for (int i = 0; i < MotorNoiseConverter.waveCount; ++i)
				{
					if (motorWaveFiles[i] != null)
					{
						this.waveFreq[i] = this.loadWaveHeader(motorWaveFiles[i]);
					}
				}
			}
		}

		/// <summary>
		/// モータノイズ読み込み処理
		/// サンプリング周波数を取得します
		/// </summary>
		/// <param name="filePath"></param>
		/// <returns>サンプリング周波数</returns>
		int loadWaveHeader(string filePath)
		{
			this.form.AddProgress("load wave file " + filePath);

			try
			{
				using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					using (BinaryReader bin = new BinaryReader(fs))
					{
						// ヘッダチェック
						char[] chunkId = bin.ReadChars(4);
						string str = new string(chunkId); // char → string
						if (str != "RIFF")
						{
							throw new System.Exception("The file is not a valid wave file.");
						}

						bin.ReadBytes(4); //ファイルサイズの読み飛ばし

						// ヘッダチェック
						chunkId = bin.ReadChars(8);
						str = new string(chunkId); // char → string
						if (str != "WAVEfmt ")
						{
							throw new System.Exception("The file is not a valid wave file.");
						}
						// The 8 skipped bytes are the fmt chunk size, audio format and channel
						// count, so the next four bytes are the sampling rate in a standard WAV
						// header.
						bin.ReadBytes(8); //データの読み飛ばし

						int sampling = bin.ReadInt32();
						// Rates outside 2000–192000 Hz are rejected. The catch turns this and any
						// read error into a warning and returns the 22050 default.
						if ((sampling < 2000) || (192000 < sampling))
						{
							throw new System.Exception("Invalid sampling freqency.");
						}
						return sampling;
					}
				}
			}
			catch (Exception e)
			{
				this.form.AddWarning(e.Message, filePath);
				return MotorNoiseConverter.freq0;
			} //エラー発生時
		}

		/// <summary>
		/// モーターノイズファイルの検証、出力
		/// </summary>
		/// <param name="outDirectory"></param>
		/// <param name="name">出力ファイル名(拡張子なし)</param>
		/// <param name="offset">呼出し配列番号</param>
		void writeToFile(string outDirectory, string name, int offset)
		{
			// Freq出力

			string fileFreqPath = Parser.CombinePath(outDirectory, name + "Freq.csv");
			this.form.AddProgress("Create motor noise table " + fileFreqPath);
			try
			{
				using (StreamWriter sw = new StreamWriter(fileFreqPath, false, System.Text.Encoding.Default))
				{
					sw.WriteLine("BveTs Motor Noise Table 1.00:{0}", System.Text.Encoding.Default.WebName);
					sw.WriteLine("#");

					// Writes one row per entry of the pair's first table, so VehicleSpec's
					// 800-entry arrays give 800 rows. The first column is 0.2 times the row index,
					// so row 5 gives 1.
					for (int i = 0; i < this.spec.Wav[offset].Length; ++i)
					{
						string buffer = string.Empty;
						for (int j = 0; j < MotorNoiseConverter.waveCount; ++j)
						{
							// Each row has 16 columns, one per wave number. If both tables of the
							// pair name the same wave, the first table wins. Columns that neither
							// table names stay empty here but hold 0 in the Vol table.
							if (j == this.spec.Wav[offset][i])
							{
								// The stored frequency is scaled by the default rate over the
								// wave's own rate, then divided by 100. Frq 100 with a 44100 Hz
								// wave gives 100*22050/(44100*100) = 0.5.
								buffer += "," +
									((float)this.spec.Frq[offset][i] * freq0 /
                                    ((float)this.waveFreq[j] * MotorNoiseConverter.pitch0))
									.ToString(this.invc);
							}
							else if (j == this.spec.Wav[offset + 1][i])
							{
								buffer += "," +
									((float)this.spec.Frq[offset + 1][i] * freq0 /
									((float)this.waveFreq[j] * MotorNoiseConverter.pitch0))
									.ToString(this.invc);
							}
							else
							{
								buffer += ",";
							}
						}
						// The invariant culture keeps "." as the decimal separator, so numbers
						// never add stray commas to the comma-separated columns.
						sw.WriteLine((MotorNoiseConverter.dv * i).ToString(this.invc) + buffer);
					}
				}
			}
			catch (Exception e)
			{
				this.form.AddWarning(e.Message, fileFreqPath);
			}

			// Vol出力

			string fileVolPath = Parser.CombinePath(outDirectory, name + "Vol.csv");
			this.form.AddProgress("Create motor noise table " + fileVolPath);
			{
				try
				{
					using (StreamWriter sw = new StreamWriter(fileVolPath, false, System.Text.Encoding.Default))
					{
						sw.WriteLine("BveTs Motor Noise Table 1.00:{0}", System.Text.Encoding.Default.WebName);
						sw.WriteLine("#");

						for (int i = 0; i < this.spec.Wav[offset].Length; ++i)
						{
							string buffer = string.Empty;
							for (int j = 0; j < MotorNoiseConverter.waveCount; ++j)
							{
								if (j == this.spec.Wav[offset][i])
								{
									// Volume is scaled to 0–1 by dividing by 127, so 127 gives 1
									// and 64 gives about 0.504.
									buffer += "," + ((float)this.spec.Vol[offset][i] / MotorNoiseConverter.maxVolume).ToString(invc);
								}
								else if (j == this.spec.Wav[offset + 1][i])
								{
									buffer += "," + ((float)this.spec.Vol[offset + 1][i] / MotorNoiseConverter.maxVolume).ToString(invc);
								}
								else
								{
									buffer += ",0";
								}
							}
							sw.WriteLine((MotorNoiseConverter.dv * i).ToString(this.invc) + buffer);
						}
					}
				}
				catch (Exception e)
				{
					this.form.AddWarning(e.Message, fileVolPath);
				}
			}
		}
	}

}
