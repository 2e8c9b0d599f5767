/*
 * Builds the BveTs notch tables for a vehicle from its performance curves. Convert creates the
 * Notch folder and copies a template Notch.txt into it. It then fills a power table with one
 * column per power notch and a brake table with one column, each sampled every 5 km/h from 0 to
 * 160 km/h. Each table holds a tractive force per motor car and a current between am0 and amMax,
 * and both go to writeToFiles, which writes six CSV files per folder. Failures are reported as
 * warnings, and only the Notch folder or the template copy failing stops the run.
 */
using Evtarel.Bvets.Parsing;
using Microsoft.VisualBasic;
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Evtarel.Bvets.Converter
{
	/// <summary>
	/// 車両諸元からノッチファイルを作ります。
	/// </summary>
	public class NotchConverter
	{
		/// <summary>
		/// 速度刻み（ｋｍ／ｈ）
		/// </summary>
		private const int dv = 5;
		/// <summary>
		/// 最大速度（５ｋｍ／ｈ刻み）
		/// </summary>
		private const int vMax = 160;
		/// <summary>
		/// 電流の最小値
		/// </summary>
		private const float am0 = 20;
		/// <summary>
		/// 電流の最大値
		/// </summary>
		private const float amMax = 100;
		/// <summary>
		/// 呼び出し元フォーム
		/// </summary>
		private IAppendText form;
		/// <summary>
		/// 車両諸元
		/// </summary>
		private VehicleSpec spec;
		/// <summary>
		/// 小数点の区切りを常にピリオドにするために、インバリアントカルチャを使用します。
		/// </summary>
		System.Globalization.CultureInfo invc = new System.Globalization.CultureInfo("");

		/// <summary>
		/// オブジェクトを初期化します。
		/// </summary>
		/// <param name="form">進捗表示に使用するフォーム</param>
		public NotchConverter(IAppendText form)
		{
			this.form = form;
		}

		/// <summary>
		/// 車両諸元からノッチファイルを作ります。
		/// </summary>
		/// <param name="spec">車両諸元</param>
		/// <param name="outDirectory">出力先ディレクトリ</param>
		public void Convert(VehicleSpec spec, string outDirectory)
		{
			// Kept in the field because writeToFiles reads NotchReversable from it when writing
			// Params.csv.
			this.spec = spec;

			form.AddProgress("Create notch.txt");
			string outNotchDirectory = Parser.CombinePath(outDirectory, "Notch");
			try
			{
				// Nothing below can be written without the Notch folder, so a failure here ends
				// the conversion.
				if (!Directory.Exists(outNotchDirectory)) Directory.CreateDirectory(outNotchDirectory);
			}
			catch (Exception ex)
			{
				form.AddWarning(ex.Message + " '" + outNotchDirectory + "'");
				return;
			}
			try
			{
				// The template comes from the Vehicle folder next to the executable and overwrites
				// any Notch.txt already there.
				File.Copy(
				  Parser.CombinePath(
					Application.StartupPath, "Vehicle" + Path.DirectorySeparatorChar + "Notch.txt"),
				  Parser.CombinePath(outNotchDirectory, "Notch.txt"),
				  true);
			}
			catch (Exception ex)
			{
				form.AddWarning(ex.Message, "Notch.txt");
				return;
			}


			//牽引力
			float[][] oldForce, oldAM;
			// Index of the highest power notch; its curve is the reference for every current value
			// and for the brake table.
			int iB = spec.NotchesPower - 1;

			string powerDir = Parser.CombinePath(outNotchDirectory, "Power");
			try
			{
				// A failure here is only warned; the writes into this folder then fail and are
				// warned file by file inside writeToFiles.
				if (!Directory.Exists(powerDir)) Directory.CreateDirectory(powerDir);
			}
			catch (Exception ex)
			{
				form.AddWarning(ex.Message + " '" + powerDir + "'");
			}

			try
			{
				oldForce = new float[spec.NotchesPower][];
				oldAM = new float[spec.NotchesPower][];
				for (int i = 0; i < spec.NotchesPower; i++)
				{
					oldForce[i] = new float[vMax / dv + 1];
					oldAM[i] = new float[vMax / dv + 1];
				}
				// vMax / dv + 1 gives 33 rows, for 0, 5, ..., 160 km/h.
				for (int iV = 0; iV < oldForce[0].Length; iV++)
				{
					float v = dv * iV;
					for (int iP = 0; iP < spec.NotchesPower; iP++)
					{
						var c = spec.PerformanceCurves[iP];
						float a = 0;
						// Acceleration from the curve: below V1 it runs linearly from A0 to A1, up
						// to V2 it falls as A1·V1/v, and beyond that as A1·V1·V2^(Ex-1)/v^Ex,
						// which equals A1·V1/V2 at v = V2 so the pieces join. The force per motor
						// car is a × (motor mass × 1.1 × motor cars + trailer mass × 1.05 ×
						// trailers) × 1000 / (motor cars × 3.6); for a = 3, 4 motor cars of 35 t
						// and 2 trailers of 30 t that is 3 × 217 × 1000 / 14.4 ≈ 45208 N.
						if (v <= c.V1)
						{
							a = (1 - v / c.V1) * c.A0 + v / c.V1 * c.A1;
						}
						else if (v <= c.V2)
						{
							a = c.A1 * c.V1 / v;
						}
						else
						{
							a = c.A1 * c.V1 * (float)Math.Pow(c.V2, c.Ex - 1) / (float)Math.Pow(v, c.Ex);
						}
						//単位換算：ｋｍ／ｈ／ｓ＊ｔ＊１０００／３．６＝Ｎ（電動車１両あたり）
						oldForce[iP][iV] = a * (spec.WeightM * 1.1f * spec.CarsM + spec.WeightT * 1.05f * spec.CarsT) * 1000
						  / (spec.CarsM * 3.6f);
					}
					//最大ノッチの算定
					var c2 = spec.PerformanceCurves[iB];
					// Top-notch current ratio: the curve's acceleration divided by A1, so it is 1
					// through the V1..V2 range and (V2/v)^(Ex-1) above V2.
					float a2 = 0;
					if (v <= c2.V1)
					{
						a2 = ((1 - v / c2.V1) * c2.A0 + v / c2.V1 * c2.A1) / c2.A1;
					}
					else if (v <= c2.V2)
					{
						a2 = 1;
					}
					else
					{
						a2 = (float)Math.Pow(c2.V2, c2.Ex - 1) / (float)Math.Pow(v, c2.Ex - 1);
					}
					// Maps the ratio 0..1 onto am0..amMax, 20 to 100; a ratio of 1 gives 100.
					oldAM[iB][iV] = a2 * (amMax - am0) + am0;
					for (int ii = 0; ii < iB; ii++)
					{
						// Lower notches take the top-notch ratio scaled by their share of the
						// top-notch force; with ratio 1 and half the top force the current is 1 ×
						// 0.5 × 80 + 20 = 60.
						oldAM[ii][iV] = a2 * oldForce[ii][iV] / oldForce[iB][iV] * (amMax - am0) + am0;
					}
				}
				// The breaker delay is the on delay minus the off delay, held at 0 or above.
				writeToFiles(powerDir, oldForce, oldAM, Math.Max(spec.DelayPowerOn - spec.DelayPowerOff, 0),
				  spec.PowerCurrentUp, spec.PowerCurrentDown);
			}
			catch (Exception ex2)
			{
				form.AddWarning(ex2.Message);
			}

			string brakeDir = Parser.CombinePath(outNotchDirectory, "Brake");
			try
			{
				if (!Directory.Exists(brakeDir)) Directory.CreateDirectory(brakeDir);
			}
			catch (Exception ex)
			{
				form.AddWarning(ex.Message + " '" + brakeDir + "'");
			}

			try
			{
				// The brake table has a single notch column.
				oldForce = new float[1][];
				oldAM = new float[1][];
				oldForce[0] = new float[vMax / dv + 1];
				oldAM[0] = new float[vMax / dv + 1];
				for (int iV = 0; iV < oldForce[0].Length; iV++)
				{
					float v = dv * iV;
					var c = spec.PerformanceCurves[iB];
					float a = 0, am = 0;
					// With ElectroPneumatic equal to 2 the top power curve is reused without its
					// V2 range. Any other value uses the fixed deceleration spread over all cars,
					// for example 4 × 4 / (4 + 2) ≈ 2.67 for 4 motor cars and 2 trailers, with a
					// current ratio of a / A1.
					if (spec.ElectroPneumatic == 2)
					{
						if (v <= c.V1)
						{
							a = (1 - v / c.V1) * c.A0 + v / c.V1 * c.A1;
						}
						else
						{
							a = c.A1 * c.V1 / v;
						}
						if (v <= c.V1)
						{
							am = ((1 - v / c.V1) * c.A0 + v / c.V1 * c.A1) / c.A1;
						}
						else
						{
							am = 1;
						}
					}
					else
					{
						a = spec.Deceleration * spec.CarsM / (spec.CarsM + spec.CarsT);
						am = a / c.A1;
					}
					// min(v / 15, 1) ramps both force and current from 0 km/h up to full value at
					// 15 km/h. At 5 km/h the factor is 1/3, and at 0 km/h the force is 0 and the
					// current is am0.
					oldForce[0][iV] = a * Math.Min(v / 15, 1) * (spec.WeightM * 1.1f * spec.CarsM + spec.WeightT * 1.05f * spec.CarsT) * 1000
					  / (spec.CarsM * 3.6f);
					oldAM[0][iV] = am * Math.Min(v / 15, 1) * (amMax - am0) + am0;
				}
				writeToFiles(brakeDir, oldForce, oldAM, Math.Max(spec.DelayBrakeOn - spec.DelayBrakeOff, 0),
				  spec.BrakeCurrentUp, spec.BrakeCurrentDown);
			}
			catch (Exception ex2)
			{
				form.AddWarning(ex2.Message);
			}
		}

		/// <summary>
		/// ノッチファイルにパフォーマンスカーブと、各種制御パラメータを書き込みます。
		/// </summary>
		/// <param name="outDirectory">出力するディレクトリパス</param>
		/// <param name="force">牽引力[N]（ノッチ，速度刻み）</param>
		/// <param name="am">電流（ノッチ，速度刻み）</param>
		/// <param name="delay">遅れ時間</param>
		/// <param name="jerkUp">加加速度の最大限度（+側）</param>
		/// <param name="jerkDown">加加速度の最大限度（-側）</param>
		private void writeToFiles(string outDirectory, float[][] force, float[][] am, float delay, float jerkUp, float jerkDown)
		{
			// Each of the six files below has its own try, so a file that fails is warned about
			// and the rest are still written.
			int nNotch = force.Length;
			string outFileName = Parser.CombinePath(outDirectory, "Force.csv");
			form.AddProgress("Create vehicle performance table " + outFileName);
			try
			{
				using (StreamWriter sw = new StreamWriter(outFileName, false, Encoding.Default))
				{
					// Every file starts with the format line naming the encoding actually used,
					// followed by a '#' line.
					sw.WriteLine("BveTs Vehicle Performance Table 2.00:{0}", Encoding.Default.WebName);
					sw.WriteLine("#");
					// One row per speed: the speed in km/h, then one value per notch, formatted
					// with the invariant culture so decimals always use a period.
					for (int iV = 0; iV < force[0].Length; iV++)
					{
						string s = string.Empty;
						for (int iN = 0; iN < nNotch; iN++)
						{
							s += "," + force[iN][iV].ToString(invc);
						}
						sw.WriteLine((dv * iV).ToString() + s);
					}
				}
			}
			catch (Exception ex)
			{
				form.AddWarning(ex.Message, outFileName);
			}
			outFileName = Parser.CombinePath(outDirectory, "ForceMax.csv");
			form.AddProgress("Create vehicle performance table " + outFileName);
			try
			{
				using (StreamWriter sw = new StreamWriter(outFileName, false, Encoding.Default))
				{
					sw.WriteLine("BveTs Vehicle Performance Table 2.00:{0}", Encoding.Default.WebName);
					sw.WriteLine("#");
					for (int iV = 0; iV < force[0].Length; iV++)
					{
						string s = string.Empty;
						for (int iN = 0; iN < nNotch; iN++)
						{
							// ForceMax holds 1.5 times each force.
							s += "," + (force[iN][iV] * 1.5f).ToString(invc);
						}
						sw.WriteLine((dv * iV).ToString() + s);
					}
				}
			}
			catch (Exception ex)
			{
				form.AddWarning(ex.Message, outFileName);
			}

			outFileName = Parser.CombinePath(outDirectory, "Current.csv");
			form.AddProgress("Create vehicle performance table " + outFileName);
			try
			{
				using (StreamWriter sw = new StreamWriter(outFileName, false, Encoding.Default))
				{
					sw.WriteLine("BveTs Vehicle Performance Table 2.00:{0}", Encoding.Default.WebName);
					sw.WriteLine("#");
					for (int iV = 0; iV < am[0].Length; iV++)
					{
						string s = string.Empty;
						for (int iN = 0; iN < nNotch; iN++)
						{
							s += "," + am[iN][iV].ToString(invc);
						}
						sw.WriteLine((dv * iV).ToString() + s);
					}
				}
			}
			catch (Exception ex)
			{
				form.AddWarning(ex.Message, outFileName);
			}

			outFileName = Parser.CombinePath(outDirectory, "CurrentMax.csv");
			form.AddProgress("Create vehicle performance table " + outFileName);
			try
			{
				using (StreamWriter sw = new StreamWriter(outFileName, false, Encoding.Default))
				{
					sw.WriteLine("BveTs Vehicle Performance Table 2.00:{0}", Encoding.Default.WebName);
					sw.WriteLine("#");
					for (int iV = 0; iV < am[0].Length; iV++)
					{
						string s = string.Empty;
						for (int iN = 0; iN < nNotch; iN++)
						{
							// CurrentMax scales only the part above am0 by 1.5, so 60 becomes (60
							// − 20) × 1.5 + 20 = 80.
							s += "," + ((am[iN][iV] - am0) * 1.5f + am0).ToString(invc);
						}
						sw.WriteLine((dv * iV).ToString() + s);
					}
				}
			}
			catch (Exception ex)
			{
				form.AddWarning(ex.Message, outFileName);
			}

			outFileName = Parser.CombinePath(outDirectory, "Current0.csv");
			form.AddProgress("Create vehicle performance table " + outFileName);
			try
			{
				using (StreamWriter sw = new StreamWriter(outFileName, false, Encoding.Default))
				{
					sw.WriteLine("BveTs Vehicle Performance Table 2.00:{0}", Encoding.Default.WebName);
					sw.WriteLine("#");
					// A single row at 0 km/h with am0 for every notch.
					sw.WriteLine("0" + repeat("," + am0.ToString(invc), nNotch));
				}
			}
			catch (Exception ex)
			{
				form.AddWarning(ex.Message, outFileName);
			}

			outFileName = Parser.CombinePath(outDirectory, "Params.csv");
			form.AddProgress("Create vehicle performance table " + outFileName);
			try
			{
				using (StreamWriter sw = new StreamWriter(outFileName, false, Encoding.Default))
				{
					sw.WriteLine("BveTs Vehicle Performance Table 2.00:{0}", Encoding.Default.WebName);
					sw.WriteLine("#");
					sw.WriteLine("BreakerDelay_On" + repeat("," + delay.ToString(invc), nNotch));
					sw.WriteLine("BreakerDelay_Off" + repeat(",0", nNotch));
					sw.WriteLine("CurrentReducingTime" + repeat(",0", nNotch));
					sw.WriteLine("JerkRegulation_Up" + repeat("," + jerkUp.ToString(invc), nNotch));
					sw.WriteLine("JerkRegulation_Down" + repeat("," + jerkDown.ToString(invc), nNotch));
					string s = string.Empty;
					for (int iN = 0; iN < nNotch; iN++)
					{
						// Notch iN requires notch iN + 2 to step up, so the first column is 2.
						s += "," + (iN + 2).ToString();
					}
					sw.WriteLine("RequiredNotch_Up" + s);
					s = string.Empty;
					for (int iN = 0; iN < nNotch; iN++)
					{
						// Notches below NotchReversable get 0 and the others their own index; with
						// NotchReversable 2 and four notches the row ends ,0,0,2,3.
						if (iN < spec.NotchReversable)
						{
							s += ",0";//逆転ノッチは再加速ノッチ０
						}
						else
						{
							s += "," + iN.ToString();
						}
					}
					sw.WriteLine("RequiredNotch_Down" + s);
					sw.WriteLine("Stepdelay_Up" + repeat(",0", nNotch));
					sw.WriteLine("Stepdelay_Down" + repeat(",0", nNotch));
					sw.WriteLine("CurrentLimitingValue_Empty" + repeat(",0", nNotch));
					sw.WriteLine("CurrentLimitingValue_Full" + repeat(",0", nNotch));
				}
			}
			catch (Exception ex)
			{
				form.AddWarning(ex.Message, outFileName);
			}
		}

		/// <summary>
		/// 文字列を指定回数繰り返します。
		/// </summary>
		/// <param name="s">繰り返す文字列</param>
		/// <param name="count">繰り返す回数</param>
		/// <returns>繰り返した文字列</returns>
		private string repeat(string s, int count)
		{
			// A count of 0 or less returns an empty string; repeat(",0", 3) gives ",0,0,0".
			string ss = string.Empty;
			for (int i = 0; i < count; i++)
			{
				ss += s;
			}
			return ss;
		}
	}// class notchConverter
}// namespace Evtarel.Bvets.Converter
