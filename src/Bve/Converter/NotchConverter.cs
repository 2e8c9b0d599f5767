/*
 * Builds notch performance tables from a VehicleSpec. It first copies a template Notch.txt from
 * the Vehicle folder beside the executable into Notch under the output directory. It then computes
 * force and current for every power notch, and for a single brake step, sampled every dv km/h from
 * 0 to vMax. Each set goes to writeToFiles, which writes six CSV tables into Notch/Power or
 * Notch/Brake. Convert stores the spec in a field before writing, because writeToFiles reads
 * NotchReversable from it. Failures are reported through AddWarning, and only a failure on the
 * Notch folder or the template ends Convert early.
 */
using System.Windows.Forms;
using System.IO;
using System;
using System.Text;

namespace Evtarel.Bve.Converter
{
	/// <summary>
	/// ノッチ情報の換算
	/// </summary>
	public class NotchConverter
	{
		/// <summary>
		/// フォームプレビュー用
		/// </summary>
		private IAppendText form;
		/// <summary>
		/// CultureInfo("") is the invariant culture, so the floats written with it use a period as
		/// the decimal separator whatever the user's locale is.
		/// </summary>
		private System.Globalization.CultureInfo invc = new System.Globalization.CultureInfo("");
		/// <summary>
		/// 電動車性能
		/// </summary>
		private VehicleSpec spec;
		/// <summary>
		/// 車速間隔(km/h)
		/// </summary>
		private const int dv = 5;
		/// <summary>
		/// 最高車速(km/h)
		/// </summary>
		private const int vMax = 160;
		/// <summary>
		/// 加速停止電流
		/// </summary>
		private const float am0 = 20;
		/// <summary>
		/// 電流最大値
		/// </summary>
		private const float amMax = 100;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="form"></param>
		public NotchConverter(IAppendText form)
		{
			this.form = form;
		}

		/// <summary>
		/// ノッチ情報を変換する
		/// </summary>
		/// <param name="spec"></param>
		/// <param name="outDirectory"></param>
		public void Convert(VehicleSpec spec, string outDirectory)
		{
			// Must be set before writeToFiles runs, because writeToFiles reads NotchReversable
			// from this field rather than from a parameter.
			this.spec = spec;

			#region Notchの出力
			this.form.AddProgress("Create notch.txt");
			{
				string path = Path.Combine(outDirectory, "Notch");
				try
				{
					if (!Directory.Exists(path))
					{
						Directory.CreateDirectory(path);
					}
				}
				catch (Exception ex)
				{
					this.form.AddWarning("{0} '{1}'", ex.Message, path);
					// A missing Notch folder stops the whole conversion, so neither the power
					// tables nor the brake tables are produced.
					return;
				}

				try
				{
					// The last argument, true, overwrites any Notch.txt already in the output
					// folder.
					File.Copy(Path.Combine(Application.StartupPath, "Vehicle" + Path.DirectorySeparatorChar + "Notch.txt"), Path.Combine(path, "Notch.txt"), true);
				}
				catch (Exception ex)
				{
					this.form.AddWarning("{0} 'Notch.txt'", ex.Message);
					return;
				}
			}
			#endregion

			#region 力行状態の作成
			// Index of the top power notch. Its curve sets the current scale for every power notch
			// and is also used by the brake section.
			int nt = spec.NotchesPower - 1;

			{
				string outDir = Path.Combine(outDirectory, "Notch" + Path.DirectorySeparatorChar + "Power");

				try
				{
					if (!Directory.Exists(outDir))
					{
						Directory.CreateDirectory(outDir);
					}
				}
				catch (Exception ex)
				{
					// This only warns. The computation still runs, and each file write in
					// writeToFiles then reports its own failure.
					this.form.AddWarning("{0} '{1}'", ex.Message, outDir);
				}

				try
				{
					float[][] accel = new float[spec.NotchesPower][];
					float[][] amp = new float[spec.NotchesPower][];
					for (int i = 0; i < accel.Length; i++)
					{
						// With dv=5 and vMax=160 each array holds 33 samples, for 0, 5, ..., 160
						// km/h, where index i stands for speed dv*i.
						accel[i] = new float[vMax / dv + 1];
						amp[i] = new float[vMax / dv + 1];
					}

					for (int i = 0; i < accel[0].Length; i++)
					{
						float v = dv * i;

						for (int j = 0; j < spec.NotchesPower; j++)
						{
							PerformanceCurve curve = spec.PerformanceCurves[j];
							float param = 0;
							// Up to V1 the value moves linearly from A0 at v=0 to A1 at V1. Up to
							// V2 it falls as A1*V1/v. Beyond V2 it falls as v^Ex, scaled by
							// V2^(Ex-1), so both sides meet at A1*V1/V2 when v=V2.
							if (v <= curve.V1)
							{
								param = (1 - v / curve.V1) * curve.A0 + v / curve.V1 * curve.A1;
							}
							else if (v <= curve.V2)
							{
								param = curve.A1 * curve.V1 / v;
							}
							else
							{
								param = curve.A1 * curve.V1 * (float)Math.Pow(curve.V2, curve.Ex - 1) / (float)Math.Pow(v, curve.Ex);
							}
							// Scales by train mass, using factor 1.1 on motor cars and 1.05 on
							// trailers, times 1000, divided by motor-car count times 3.6. Example:
							// param 3, WeightM 30, CarsM 4, WeightT 25, CarsT 2 gives
							// (132+52.5)*1000/14.4 = 12812.5, and times 3 that is 38437.5.
							accel[j][i] = param * (spec.WeightM * 1.1f * spec.CarsM + spec.WeightT * 1.05f * spec.CarsT) * 1000 / (spec.CarsM * 3.6f);
						}

						// アンペア計算
						float ampParam = 0;
						{
							// Current follows only the top notch's curve, divided by A1. It is
							// exactly 1 between V1 and V2, and beyond V2 it decays as v^(Ex-1),
							// starting from 1 at V2.
							PerformanceCurve curve = spec.PerformanceCurves[nt];
							if (v <= curve.V1)
							{
								ampParam = ((1 - v / curve.V1) * curve.A0 + v / curve.V1 * curve.A1) / curve.A1;
							}
							else if (v <= curve.V2)
							{
								ampParam = 1;
							}
							else
							{
								ampParam = (float)Math.Pow(curve.V2, curve.Ex - 1) / (float)Math.Pow(v, curve.Ex - 1);
							}

							// 最大段階の電流
							amp[nt][i] = ampParam * (amMax - am0) + am0;
						}

						// Each lower notch takes the top notch's current scaled by its force ratio
						// to the top notch at the same speed, mapped into am0..amMax. Example:
						// ampParam 1 and half the top force gives 0.5*80+20 = 60, while the top
						// notch gets 100.
						for (int j = 0; j < nt; j++)
						{
							// 各段階の加速度 / 最大段階の加速度 * 最大段階の電流 + 加速停止電流
							amp[j][i] = ampParam * accel[j][i] / accel[nt][i] * (amMax - am0) + am0;
						}
					}



					// The breaker delay is the on delay minus the off delay, clamped at 0, so an
					// off delay longer than the on delay gives 0.
					writeToFiles(outDir, accel, amp, Math.Max(spec.DelayPowerOn - spec.DelayPowerOff, 0), spec.PowerCurrentUp, spec.PowerCurrentDown);
				}
				catch (Exception ex)
				{
					// Also catches a spec with no power notches, where accel[0] does not exist.
					// The brake section still runs after the warning.
					this.form.AddWarning(ex.Message);
				}
			}
			#endregion

			#region ブレーキ状態の作成
			{
				string outDir = Path.Combine(outDirectory, "Notch" + Path.DirectorySeparatorChar + "Brake");

				try
				{
					if (!Directory.Exists(outDir))
					{
						Directory.CreateDirectory(outDir);
					}
				}
				catch (Exception ex)
				{
					this.form.AddWarning("{0} '{1}'", ex.Message, outDir);
				}

				try
				{
					// Brake output has a single column, so every table gets one value per row and
					// each Params row gets one entry.
					float[][] accel = new float[1][];
					float[][] amp = new float[1][];
					accel[0] = new float[vMax / dv + 1];
					amp[0] = new float[vMax / dv + 1];
					for (int i = 0; i < accel[0].Length; i++)
					{
						float v = dv * i;

						// Uses the top power notch's curve, so this section depends on nt from the
						// power section.
						PerformanceCurve curve = spec.PerformanceCurves[nt];
						float param = 0;
						float parAmp = 0;
						// When ElectroPneumatic is 2, the value rises linearly to A1 at V1 and
						// then falls as A1*V1/v, with no separate region beyond V2, and the
						// current ratio stays at 1 above V1. Any other value spreads a fixed
						// deceleration by the motor-car fraction, e.g. Deceleration 4 with 4 motor
						// cars of 6 gives 2.667, and current is that value divided by A1.
						if (spec.ElectroPneumatic == 2)
						{
							if (v <= curve.V1)
							{
								param = (1 - v / curve.V1) * curve.A0 + v / curve.V1 * curve.A1;
							}
							else
							{
								param = curve.A1 * curve.V1 / v;
							}

							if (v <= curve.V1)
							{
								parAmp = ((1 - v / curve.V1) * curve.A0 + v / curve.V1 * curve.A1) / curve.A1;
							}
							else
							{
								parAmp = 1;
							}
						}
						else
						{
							param = spec.Deceleration * spec.CarsM / (spec.CarsM + spec.CarsT);
							parAmp = param / curve.A1;
						}
						// Math.Min(v/15,1) ramps the brake from 0 at standstill to full strength
						// at 15 km/h. At 5 km/h the factor is one third, so both force and the
						// current above am0 are a third of their full values.
						accel[0][i] = param * Math.Min(v / 15, 1) * (spec.WeightM * 1.1f * spec.CarsM + spec.WeightT * 1.05f * spec.CarsT) * 1000 / (spec.CarsM * 3.6f);
						amp[0][i] = parAmp * Math.Min(v / 15, 1) * (amMax - am0) + am0;
					}

					// Uses the same clamped on-minus-off rule as the power section, here with the
					// brake delays.
					writeToFiles(outDir, accel, amp, Math.Max(spec.DelayBrakeOn - spec.DelayBrakeOff, 0), spec.BrakeCurrentUp, spec.BrakeCurrentDown);
				}
				catch (Exception ex)
				{
					this.form.AddWarning(ex.Message);
				}
			}
			#endregion
		}

		/// <summary>
		/// ファイルに書き出し
		/// </summary>
		/// <param name="outDirectory"></param>
		/// <param name="force"></param>
		/// <param name="am"></param>
		/// <param name="delay"></param>
		/// <param name="jerkUp"></param>
		/// <param name="jerkDown"></param>
		private void writeToFiles(string outDirectory, float[][] force, float[][] am, float delay, float jerkUp, float jerkDown)
		{
			// The column count is the number of notches for power and 1 for brake. Rows are
			// counted from force[0] and am[0], so every inner array must have the same length.
			int n = force.Length;

			// Force.csv
			#region VehiclePerformanceTable出力
			{
				string path = Path.Combine(outDirectory, "Force.csv");
				this.form.AddProgress("Create vehicle performance table " + path);
				try
				{
					// The header names the encoding's WebName, which is the same Encoding.Default
					// the writer uses. The false argument overwrites any existing file.
					using (StreamWriter w = new StreamWriter(path, false, Encoding.Default))
					{
						w.WriteLine("BveTs Vehicle Performance Table 2.00:{0}", Encoding.Default.WebName);
						w.WriteLine("#");
						for (int i = 0; i < force[0].Length; i++)
						{
							string s = string.Empty;
							for (int j = 0; j < n; j++)
							{
								s += "," + force[j][i].ToString(invc);
							}
							// Each row is the integer speed dv*i followed by one value per notch,
							// e.g. "10,a,b" for two notches at i=2.
							w.WriteLine(((dv * i)).ToString() + s);
						}
					}
				}
				catch (Exception ex)
				{
					this.form.AddWarning("{0} '{1}'", ex.Message, path);
				}
			}
			#endregion

			// ForceMax.csv
			#region VehiclePerformanceTable出力
			{
				string path = Path.Combine(outDirectory, "ForceMax.csv");
				this.form.AddProgress("Create vehicle performance table " + path);
				try
				{
					using (StreamWriter w = new StreamWriter(path, false, Encoding.Default))
					{
						w.WriteLine("BveTs Vehicle Performance Table 2.00:{0}", Encoding.Default.WebName);
						w.WriteLine("#");
						for (int i = 0; i < force[0].Length; i++)
						{
							string s = string.Empty;
							for (int j = 0; j < n; j++)
							{
								// The max table is every force value multiplied by 1.5.
								s += "," + (force[j][i] * 1.5f).ToString(invc);
							}
							w.WriteLine(((dv * i)).ToString() + s);
						}
					}
				}
				catch (Exception ex)
				{
					this.form.AddWarning("{0} '{1}'", ex.Message, path);
				}
			}
			#endregion

			// Current.csv
			#region VehiclePerformanceTable出力
			{
				string path = Path.Combine(outDirectory, "Current.csv");
				this.form.AddProgress("Create vehicle performance table " + path);
				try
				{
					using (StreamWriter w = new StreamWriter(path, false, Encoding.Default))
					{
						w.WriteLine("BveTs Vehicle Performance Table 2.00:{0}", Encoding.Default.WebName);
						w.WriteLine("#");
						for (int i = 0; i < am[0].Length; i++)
						{
							string s = string.Empty;
							for (int j = 0; j < n; j++)
							{
								s += "," + (am[j][i]).ToString(invc);
							}
							w.WriteLine(((dv * i)).ToString() + s);
						}
					}
				}
				catch (Exception ex)
				{
					this.form.AddWarning("{0} '{1}'", ex.Message, path);
				}
			}
			#endregion

			// CurrentMax.csv
			#region VehiclePerformanceTable出力
			{
				string path = Path.Combine(outDirectory, "CurrentMax.csv");
				this.form.AddProgress("Create vehicle performance table " + path);
				try
				{
					using (StreamWriter w = new StreamWriter(path, false, Encoding.Default))
					{
						w.WriteLine("BveTs Vehicle Performance Table 2.00:{0}", Encoding.Default.WebName);
						w.WriteLine("#");
						for (int i = 0; i < am[0].Length; i++)
						{
							string s = string.Empty;
							for (int j = 0; j < n; j++)
							{
								// Only the part above am0 is scaled, so 100 becomes
								// (100-20)*1.5+20 = 140, while am0 itself stays at 20.
								s += "," + ((am[j][i] - am0) * 1.5f + am0).ToString(invc);
							}
							w.WriteLine(((dv * i)).ToString() + s);
						}
					}
				}
				catch (Exception ex)
				{
					this.form.AddWarning("{0} '{1}'", ex.Message, path);
				}
			}
			#endregion

			// Current0.csv
			#region VehiclePerformanceTable出力
			{
				string path = Path.Combine(outDirectory, "Current0.csv");
				this.form.AddProgress("Create vehicle performance table " + path);
				try
				{
					using (StreamWriter w = new StreamWriter(path, false, Encoding.Default))
					{
						w.WriteLine("BveTs Vehicle Performance Table 2.00:{0}", Encoding.Default.WebName);
						w.WriteLine("#");
						// A single row at speed 0 that holds am0 for every notch.
						w.WriteLine("0" + repeat("," + am0.ToString(invc), n));
					}
				}
				catch (Exception ex)
				{
					this.form.AddWarning("{0} '{1}'", ex.Message, path);
				}
			}
			#endregion

			// Params.csv
			#region VehiclePerformanceTable出力
			{
				string path = Path.Combine(outDirectory, "Params.csv");
				this.form.AddProgress("Create vehicle performance table " + path);
				try
				{
					using (StreamWriter w = new StreamWriter(path, false, Encoding.Default))
					{
						w.WriteLine("BveTs Vehicle Performance Table 2.00:{0}", Encoding.Default.WebName);
						w.WriteLine("#");
						// Only the on delay and the jerk rows carry spec values. The off delay,
						// the reducing time, the step delays and the limiting values are all zero
						// for every notch.
						w.WriteLine("BreakerDelay_On" + repeat("," + delay.ToString(invc), n));
						w.WriteLine("BreakerDelay_Off" + repeat(",0", n));
						w.WriteLine("CurrentReducingTime" + repeat(",0", n));
						w.WriteLine("JerkRegulation_Up" + repeat("," + jerkUp.ToString(invc), n));
						w.WriteLine("JerkRegulation_Down" + repeat("," + jerkDown.ToString(invc), n));
						string s = string.Empty;
						for (int i = 0; i < n; i++)
						{
							// Column i needs notch i+2 to step up, e.g. 2,3,4,5 for four notches.
							s += "," + (i + 2);
						}
						w.WriteLine("RequiredNotch_Up" + s);
						s = string.Empty;
						for (int i = 0; i < n; i++)
						{
							// The first NotchReversable columns need notch 0 to step down, and the
							// rest need their own index. For example, NotchReversable 2 with four
							// notches gives 0,0,2,3.
							if (i < spec.NotchReversable)
							{
								s += ",0";
							}
							else
							{
								s += "," + i;
							}
						}
						w.WriteLine("RequiredNotch_Down" + s);
						w.WriteLine("Stepdelay_Up" + repeat(",0", n));
						w.WriteLine("Stepdelay_Down" + repeat(",0", n));
						w.WriteLine("CurrentLimitingValue_Empty" + repeat(",0", n));
						w.WriteLine("CurrentLimitingValue_Full" + repeat(",0", n));
					}
				}
				catch (Exception ex)
				{
					this.form.AddWarning("{0} '{1}'", ex.Message, path);
				}
			}
			#endregion
		}

		/// <summary>
		/// 文字列を重複させた結果を返す
		/// </summary>
		/// <param name="s"></param>
		/// <param name="count"></param>
		private string repeat(string s, int count)
		{
			// Appends s count times. A count of 0 or less returns an empty string.
			string result = string.Empty;
			for (int i = 0; i < count; i++)
			{
				result += s;
			}
			return result;
		}
	}
}
