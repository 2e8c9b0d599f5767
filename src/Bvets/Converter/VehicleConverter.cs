/*
 * Converts an old-format train folder into a vehicle set in the folder of the target vehicle file.
 * Convert copies the reference folder, then parses train.dat into the shared Spec field, since
 * every later step reads Spec. It then generates Sound.cfg or Panel2.cfg where the reference
 * folder lacks them, writes Parameters.txt, passes Spec to the notch and motor-noise converters,
 * and finally writes the vehicle file that lists these outputs. Progress and warnings go to the
 * IAppendText given to the constructor. Write failures become warnings, but a train.dat that is
 * missing, unreadable or of unsupported version throws out of Convert.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Globalization;
using System.Drawing.Drawing2D;
using Microsoft.VisualBasic;
using Evtarel.Bvets.Parsing;
using Evtarel.Bve.Converter;

namespace Evtarel.Bvets.Converter
{
	public class VehicleConverter
	{
		private const float gravity = 9.80665f;  //[m/s2]
		private const float meanMu = 0.16f;      //[-]
		private const float inertiaFactorM = 1.1f;     //[-]
		private const float inertiaFactorT = 1.05f;

		private IAppendText form;
		/// <summary>
		/// The invariant culture makes every number written below use '.' as the decimal separator,
		/// whatever the user's locale.
		/// </summary>
		private CultureInfo invc = new CultureInfo("");
		/// <summary>
		/// Version number from the train.dat header, e.g. "BVE1220000" gives 1220000; it decides
		/// which optional values each section holds.
		/// </summary>
		private int lFileVer;
		
		/// <summary>
		/// Created once with the converter and never reset, so each readTraindat call adds its
		/// curves to the same PerformanceCurves list.
		/// </summary>
		private VehicleSpec Spec = new VehicleSpec();

		public VehicleConverter(IAppendText form)
		{
			this.form = form;
		}

		/// <summary>
		/// The order matters: readTraindat must fill Spec before the sound, panel, parameter,
		/// notch, motor-noise and ATS steps read it.
		/// </summary>
		public void Convert(string refDirectory, string vehicleFile)
		{
			string outDirectory = Path.GetDirectoryName(vehicleFile);
			if (!Directory.Exists(outDirectory))
			{
				Directory.CreateDirectory(outDirectory);
			}

			form.AddProgress("Copy train folder {0} to {1}", refDirectory, outDirectory);
			// The copy runs first so that the generators and converters below find and overwrite
			// the copied files in outDirectory.
			copyDirectory(refDirectory, outDirectory);

			readTraindat(Parser.CombinePath(refDirectory, "train.dat"));

			// The existence checks look at refDirectory, so a file is generated only when the
			// reference folder has none to copy.
			if (System.IO.File.Exists(Parser.CombinePath(refDirectory, "Sound.cfg")) == false)
			{
				VehicleSoundGenerator soundGen = new VehicleSoundGenerator(form);
				soundGen.Generate(outDirectory, "Sound.cfg", (Spec.BrakeTransmission == 2));
			}

			if (System.IO.File.Exists(Parser.CombinePath(refDirectory, "Panel2.cfg")) == false)
			{
				using (PanelUpgrader panUp = new PanelUpgrader(form))
				{
					panUp.Convert(outDirectory, "Panel.cfg", "Panel2.cfg", Spec.NotchesPower);
				}
			}

			writeParameters(Spec, Parser.CombinePath(outDirectory, "Parameters.txt"));

			NotchConverter notch = new NotchConverter(form);
			notch.Convert(Spec, outDirectory);

			MotorNoiseConverter motorNoise = new MotorNoiseConverter(form);
			motorNoise.Convert(Spec, outDirectory, "Sound.cfg");

			// The returned name, possibly empty, goes into the Ats line of the vehicle file.
			string atsFile = readAtsCfg(Parser.CombinePath(refDirectory, "ats.cfg"), outDirectory);

			writeVehicle(vehicleFile, atsFile);
		}

		/// <summary>
		/// Recursive copy that overwrites existing files. Attributes are copied only for folders it
		/// creates itself; Convert creates outDirectory first, so the top-level target keeps its
		/// own attributes.
		/// </summary>
		private void copyDirectory(string sourceDirName, string destDirName)
		{
			if (!Directory.Exists(destDirName))
			{
				Directory.CreateDirectory(destDirName);
				// set attributes of the new directory from the source directory
				File.SetAttributes(destDirName, File.GetAttributes(sourceDirName));
			}
			String[] files = Directory.GetFiles(sourceDirName);
			foreach (string file in files)
			{
                string fileName = Path.GetFileName(file);
                form.AddProgress("Copy " + fileName);
                File.Copy(file, Parser.CombinePath(destDirName, Path.GetFileName(file)),true);
			}

			String[] dirs = Directory.GetDirectories(sourceDirName);
			foreach (string dir in dirs)
			{
				copyDirectory(dir, Parser.CombinePath(destDirName, Path.GetFileName(dir)));
			}
		}

		/// <summary>
		/// Returns the first line of ats.cfg as the plugin entry when that file exists. Otherwise
		/// it copies a bundled DLL from the application's Vehicle folder into outDirectory and
		/// returns its file name. Any failure gives a warning and an empty string.
		/// </summary>
		private string readAtsCfg(string refFilePath, string outDirectory)
		{
			form.AddProgress("Read ATS config " + refFilePath);
			if (File.Exists(refFilePath))
			{
				try
				{
					using (FileStream fs = new FileStream(refFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						using (StreamReader sr = new StreamReader(fs))
						{
							string line;

							// An empty ats.cfg makes ReadLine return null, which writeVehicle
							// appends as nothing, leaving "Ats = ".
							line = sr.ReadLine();
							return line;
						}
					}
				}
				catch (Exception ex)
				{
					form.AddWarning(ex.Message, refFilePath);
					return string.Empty;
				}
			}
			else
			{
				string fileName;
				// A PassageAlarm of 2 selects Ats1.dll; any other value, including the 0 left by
				// files older than version 2000000, selects Ats2.dll.
				if (Spec.PassageAlarm == 2)
				{
					fileName = "Ats1.dll";
				}
				else
				{
					fileName = "Ats2.dll";
				}
				try
				{
					File.Copy(Parser.CombinePath(Application.StartupPath, "Vehicle" + Path.DirectorySeparatorChar + fileName), Parser.CombinePath(outDirectory, fileName),true);
					return fileName;
				}
				catch (Exception ex)
				{
					form.AddWarning(ex.Message, fileName);
					return string.Empty;
				}
			}
		}

		/// <summary>
		/// Writes fixed relative paths, which resolve against outDirectory because the vehicle file
		/// lives there. An existing file is overwritten.
		/// </summary>
		private void writeVehicle(string outPath, string atsFile)
		{
			form.AddProgress(string.Format("Create vehicle file {0}", outPath));

			try
			{
				using (StreamWriter sw = new StreamWriter(outPath))
				{
					sw.WriteLine("BveTs Vehicle 1.00");
					sw.WriteLine("PerformanceCurve = Notch" + Path.DirectorySeparatorChar + "Notch.txt");
					sw.WriteLine("Parameters = Parameters.txt");
					sw.WriteLine("Panel = Panel2.cfg");
					sw.WriteLine("Sound = Sound.cfg");
					sw.WriteLine("Ats = " + atsFile);
					sw.WriteLine("MotorNoise = MotorNoise" + Path.DirectorySeparatorChar + "MotorNoise.txt");
				}
			}
			catch (Exception ex)
			{
				form.AddWarning(ex.Message, outPath);
			}
		}

		/// <summary>
		/// Writes one INI-style section after another from Spec. An exception anywhere stops the
		/// writing at that point, and the catch reports it as a warning.
		/// </summary>
		private void writeParameters(VehicleSpec Spec, string outPath)
		{
			form.AddProgress(string.Format("Create vehicle parameters {0}", outPath));

			try
			{
				using (StreamWriter sw = new StreamWriter(outPath))
				{
					sw.WriteLine("BveTs Vehicle Parameters 2.01");

					if (Spec.Head == 0)
					{
						sw.WriteLine("FirstCar = T");
					}
					else
					{
						sw.WriteLine("FirstCar = M");
					}

					if (Spec.AdaptLoad > 0)
					{
						sw.WriteLine("LoadCompensating = true");
					}
					else
					{
						sw.WriteLine("LoadCompensating = false");
					}

					if (Spec.LeverType == 1)
					{
						sw.WriteLine("[OneLeverCab]");
					}
					else
					{
						sw.WriteLine("[Cab]");
					}

					sw.WriteLine("BrakeNotchCount = " + Spec.NotchesBrake.ToString(invc));
					sw.WriteLine("PowerNotchCount = " + Spec.NotchesPower.ToString(invc));
					sw.WriteLine("MotorBrakeNotch = 1");
					if (Spec.HoldBrake)
					{
						sw.WriteLine("AtsCancelNotch = 2");
						sw.WriteLine("HoldingSpeedBrake = true");
						// Example: NotchesBrake = 3 gives "B0,HB,B1,B2,EB"; the hold notch takes a
						// position, so the loop writes only B1 to B(n-1).
						string brt = "B0,HB";
						for (int i = 1; i < Spec.NotchesBrake; i++)
						{
							brt += ",B" + i.ToString(invc);
						}
						brt += ",EB";
						sw.WriteLine("BrakeText = " + brt);

					}
					else
					{
						sw.WriteLine("AtsCancelNotch = 1");
					}

					// readTraindat clears HoldBrake when BrakeTransmission is 2, so this BrakeText
					// never follows the one above.
					if (Spec.BrakeTransmission == 2)
					{
						sw.WriteLine("BrakeText = REL,LAP,SRV,EMG");
					}

					if (Spec.ConstDevice)
					{
						sw.WriteLine("[ConstantSpeedControl]");
						sw.WriteLine("Power = 1");
					}

					sw.WriteLine("[MainCircuit]");

					sw.WriteLine("RegenerationLimit = " + Spec.RegenerationLimit.ToString(invc));
					sw.WriteLine("LeverDelay = " + Spec.DelayPowerOff.ToString(invc));
					sw.WriteLine("BrakePriority = true");

					sw.WriteLine("[PowerReAdhesion]");
					// Uses the curve of the top power notch, or the last curve read when there are
					// fewer curves than power notches.
					int topCurve = Math.Min(Spec.NotchesPower, Spec.PerformanceCurves.Count) - 1;
					// With an empty curve list topCurve is -1, so the indexer throws and the catch
					// reports it, leaving the file cut off here.
					sw.WriteLine("ReferenceAcceleration = " + (Math.Max(Spec.PerformanceCurves[topCurve].A0,Spec.PerformanceCurves[topCurve].A1) + 1.0f).ToString(invc));
					sw.WriteLine("ReferenceDeceleration = " + (Spec.Deceleration + 1).ToString(invc));
					switch (Spec.ReAdhesion)
					{
						case 1:
							sw.WriteLine("SlipVelocity = 5");
							sw.WriteLine("SlipAcceleration = 1000");
							sw.WriteLine("BalanceAcceleration = 0");
							sw.WriteLine("HoldingTime = 5");
							break;
						case 2:
							sw.WriteLine("SlipVelocity = 2");
							sw.WriteLine("SlipAcceleration = 10");
							sw.WriteLine("BalanceAcceleration = -5");
							sw.WriteLine("HoldingTime = 2");
							break;
						case 3:
							sw.WriteLine("SlipVelocity = 0.2");
							sw.WriteLine("SlipAcceleration = 5");
							sw.WriteLine("BalanceAcceleration = -1000");
							sw.WriteLine("HoldingTime = 0.3");
							break;
						default:
							sw.WriteLine("SlipVelocity = 10");
							sw.WriteLine("SlipAcceleration = 1000");
							sw.WriteLine("BalanceAcceleration = -1000");
							sw.WriteLine("HoldingTime = 3");
							break;
					}

					switch (Spec.BrakeTransmission)
					{
						case 1:
							sw.WriteLine("[ECB]");
							break;
						case 2:
							sw.WriteLine("[CL]");
							break;
						default:
							sw.WriteLine("[SMEE]");
							break;
					}
						// Written for every brake type, under whichever of ECB, CL or SMEE was
						// opened above.
						sw.WriteLine("MaximumPressure = " + (Spec.PresSvc * 1000.0f).ToString(invc));
						string pipes = "0, ";
						// Example: NotchesBrake = 4, PresSvc = 0.44 and PresEmg = 0.48 give "0,
						// 0.25,0.5,0.75,1,1.0909…"; the last entry is the emergency-to-service
						// ratio.
						for (int i = 1; i <= Spec.NotchesBrake; i++)
						{
							pipes += ((float)i / Spec.NotchesBrake).ToString(invc) + ",";
						}
						pipes += (Spec.PresEmg / Spec.PresSvc).ToString(invc);

						sw.WriteLine("PressureRates = " + pipes);
						sw.WriteLine("LeverDelay = " + Spec.DelayBrakeSvc.ToString(invc));

					// Midpoint of the two compressor values in kgf/cm², e.g. a sum of 1471 gives
					// 1471 / 98.0665 / 2 = 7.5.
					float bcCompSvc = kpaToKgfpcm2(Spec.CompLower + Spec.CompUpper) / 2.0f;

					switch (Spec.BrakeTransmission)
					{
						case 2:
							float svcMax = 2.5f;

							sw.WriteLine("[Er]");
							sw.WriteLine("ApplySpeed = " + convertPressureChangeSpeed(kpaToKgfpcm2(Spec.ReleaseSpeed) / svcMax, 2.5f / svcMax).ToString(invc));
							sw.WriteLine("ReleaseSpeed = " + convertPressureChangeSpeed(kpaToKgfpcm2(Spec.ApplySpeed) / (svcMax * 2)).ToString(invc));
							sw.WriteLine("RapidReleaseSpeed = " + convertPressureChangeSpeed(1f, 2.5f).ToString(invc));

							sw.WriteLine("[Bp]");
							sw.WriteLine("ApplySpeed = " + convertPressureChangeSpeed(kpaToKgfpcm2(Spec.ReleaseSpeed) * 2.5f / svcMax, 0.5f / svcMax).ToString(invc));
							sw.WriteLine("ReleaseSpeed = " + convertPressureChangeSpeed(kpaToKgfpcm2(Spec.ApplySpeed) * 2.5f / svcMax, 0.5f / svcMax).ToString(invc));
							break;
						// The ECB type writes no Sap, Er or Bp section.
						case 1:
							break;
						default:
							sw.WriteLine("[Sap]");
							// With bcCompSvc = 7.5 the reference pressure is 1 / max(5, 1) = 0.2;
							// the Max keeps the divisor at 1 or more.
							sw.WriteLine("ApplySpeed = " + convertPressureChangeSpeed(kpaToKgfpcm2(Spec.ApplySpeed), 1.0f / Math.Max(bcCompSvc - 2.5f, 1.0f)).ToString(invc));
							sw.WriteLine("ReleaseSpeed = " + convertPressureChangeSpeed(kpaToKgfpcm2(Spec.ReleaseSpeed) / 2.0f).ToString(invc));
							sw.WriteLine("[Bp]");
							// Gain is one over the total car count, e.g. 10 cars gives 0.1 and
							// about 313.2 × 0.1 × √2.5 ≈ 49.5.
							sw.WriteLine("ApplySpeed = " + convertPressureChangeSpeed(1f / (Spec.CarsM + Spec.CarsT), 2.5f).ToString(invc));
							sw.WriteLine("RapidReleaseSpeed = " + convertPressureChangeSpeed(2.0f, 2.5f).ToString(invc));
							break;
					}
					// ElectroPneumatic is forced to 0 for CL, so CL always gets a LockoutValve
					// section. The two lines after this block belong to whichever section was
					// opened.
					if (Spec.ElectroPneumatic == 2)
					{
						sw.WriteLine("[AirSupplement]");
						// Car counts are floats, so the ratio is not truncated: 4 motor cars and 6
						// trailers give 0.4.
						sw.WriteLine("MotorcarRate = " + (Spec.CarsM / (Spec.CarsM + Spec.CarsT)).ToString(invc));
					}
					else
					{
						sw.WriteLine("[LockoutValve]");
					}

					sw.WriteLine("MaximumPressure = " + (Spec.PresSvc * 1000.0f).ToString(invc));

					if (Spec.BrakeTransmission == 2)
					{
						sw.WriteLine("RegenerationLimit = 10000");
					}
					else
					{
						sw.WriteLine("RegenerationLimit = " + (Spec.RegenerationLimit + 1).ToString(invc));
					}

					switch (Spec.BrakeTransmission) 
					{
						case 1:
							sw.WriteLine("[BcServo]");
							sw.WriteLine("ApplyStart = 20000");
							sw.WriteLine("ApplyStop = 0");
							sw.WriteLine("ReleaseStart = 20000");
							sw.WriteLine("ReleaseStop = 0");

							sw.WriteLine("ApplySpeed = " + convertPressureChangeSpeed(kpaToKgfpcm2(Spec.ApplySpeed) / 2.5f).ToString(invc));
							sw.WriteLine("ReleaseSpeed = " + convertPressureChangeSpeed(kpaToKgfpcm2(Spec.ReleaseSpeed) / 2.5f, 2.5f).ToString(invc));
							break;
						case 2:
							sw.WriteLine("[BcServo]");
							sw.WriteLine("ApplyStart = 40000");
							sw.WriteLine("ApplyStop = 0");
							sw.WriteLine("ReleaseStart = 40000");
							sw.WriteLine("ReleaseStop = 0");

							sw.WriteLine("ApplySpeed = " + convertPressureChangeSpeed(kpaToKgfpcm2(Spec.ApplySpeed) * 1.25f, 0.5f).ToString(invc));
							sw.WriteLine("ReleaseSpeed = " + convertPressureChangeSpeed(kpaToKgfpcm2(Spec.ReleaseSpeed) * 1.25f, 0.5f).ToString(invc));
							break;
						default:
							sw.WriteLine("[Bc]");
							sw.WriteLine("ApplyStart = 30000");
							sw.WriteLine("ApplyStop = 10000");
							sw.WriteLine("ReleaseStart = 30000");
							sw.WriteLine("ReleaseStop = 10000");

							sw.WriteLine("ApplySpeed = " + convertPressureChangeSpeed(kpaToKgfpcm2(Spec.ApplySpeed) * 1.25f, 0.5f).ToString(invc));
							sw.WriteLine("ReleaseSpeed = " + convertPressureChangeSpeed(kpaToKgfpcm2(Spec.ReleaseSpeed) * 1.25f / 2.0f).ToString(invc));
							break;
					}
					sw.WriteLine("[Brake]");
					// Braking force needed for Deceleration across all cars, with motor cars
					// weighted by 1.1 and trailers by 1.05, divided by friction 0.16 and service
					// pressure. Dividing by 3.6 is the km/h to m/s factor. Example: 4, 35, 30, 4,
					// 6, 0.44 give 1372 / 2.5344 ≈ 541.3.
					sw.WriteLine("PistonArea = " + (Spec.Deceleration * ((Spec.WeightM * inertiaFactorM) * Spec.CarsM + (Spec.WeightT * inertiaFactorT) * Spec.CarsT) /
													((Spec.CarsM + Spec.CarsT) * 3.6f * meanMu * Spec.PresSvc)).ToString(invc));

					sw.WriteLine("[Compressor]");
					sw.WriteLine("UpperPressure = " + (Spec.CompUpper * 1000.0f).ToString(invc));
					sw.WriteLine("LowerPressure = " + (Spec.CompLower * 1000.0f).ToString(invc));

					sw.WriteLine("[Dynamics]");
					// Weights and pressures are scaled by 1000 and camera offsets divided by 1000
					// when moved into the parameter file.
					sw.WriteLine("MotorcarWeight = " + (Spec.WeightM * 1000.0f).ToString(invc));
					sw.WriteLine("MotorcarCount = " + Spec.CarsM.ToString(invc));
					sw.WriteLine("TrailerWeight = " + (Spec.WeightT * 1000.0f).ToString(invc));
					sw.WriteLine("TrailerCount = " + Spec.CarsT.ToString(invc));
					sw.WriteLine("CarLength = " + Spec.CarLength.ToString(invc));

					sw.WriteLine("[ViewPoint]");
					sw.WriteLine("X = " + (Spec.CameraX / 1000.0f).ToString(invc));
					sw.WriteLine("Y = " + (Spec.CameraY / 1000.0f).ToString(invc));
					sw.WriteLine("Z = " + (Spec.CameraZ / 1000.0f).ToString(invc));
				}
			}
			catch (Exception ex)
			{
				form.AddWarning(ex.Message, outPath);
			}
		}

		/// <summary>
		/// 98.0665 kPa equals 1 kgf/cm², so 490.3325 becomes 5.
		/// </summary>
		private float kpaToKgfpcm2(float value)
		{
			return value / 98.0665f;
		}

		/// <summary>
		/// Scales the single-argument result by √refPressure; e.g. gain 1 and 2.5 give 313.16 ×
		/// 1.5811 ≈ 495.2.
		/// </summary>
		private float convertPressureChangeSpeed(float gain, float refPressure)
		{
			return convertPressureChangeSpeed(gain) * (float)Math.Sqrt(refPressure);
		}

		/// <summary>
		/// √9.80665 ≈ 3.1316, so the result is about 313.16 × gain.
		/// </summary>
		private float convertPressureChangeSpeed(float gain)
		{
			return 100f * (float)Math.Sqrt(gravity) * gain;
		}

		/// <summary>
		/// Fills Spec from train.dat and then derives defaults. A missing file or a bad header
		/// throws to the caller, while unknown lines only produce warnings.
		/// </summary>
		private void readTraindat(string traindatPath)
		{
			form.AddProgress("Read train " + traindatPath);

			string txt;
			using (FileStream fs = new FileStream(traindatPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				using (StreamReader sr = new StreamReader(fs))
				{
					txt = sr.ReadToEnd();
				}
			}
			// Turning commas into line breaks lets comma-separated values be read as one value per
			// line, the same as line-separated files.
			txt = txt.Replace(",", "\r\n");

			using (StringReader sr = new StringReader(txt))
			{
				string line;

				line = sr.ReadLine();
				if (line != null && line.Length >= 10 && line.Substring(0,3).ToUpper() == "BVE")
				{
					try
					{
						// Conversion.Val reads the seven characters after "BVE" and stops at the
						// first non-numeric one. If it throws, lFileVer keeps its previous value,
						// 0 on a new instance, and is rejected below.
						lFileVer = (int)Conversion.Val(line.Substring(3, 7));
					}
					catch
					{
					}
					// Accepts 1210000 to 2000000 inclusive, or exactly 2060000.
					if (!(lFileVer >= 1210000 && lFileVer <= 2000000) && !(lFileVer == 2060000))
					{
						throw new Exception(string.Format("Unsupported format '{0}': {1}",lFileVer, traindatPath));
					}
				}
				else
				{
					throw new Exception(string.Format("Invalid format: {0}", traindatPath));
				}

				line = sr.ReadLine();
				// Each case reads its fixed number of value lines, then loads the next header into
				// line. A line of just "#" or the end of the text stops parsing.
				while (line != null && line != "#")
				{
					switch (line.ToUpper())
					{
						case "#ACCELERATION":
							int PowerMax = 0;
							line = sr.ReadLine();
							// At most nine power curves are read, for PowerMax 0 to 8; each curve
							// takes five lines.
							while (PowerMax <= 8 && line != null && !line.StartsWith("#"))
							{
								PerformanceCurve Acc;

								Acc.A0 = (float)Conversion.Val(line);
								Acc.A1 = (float)Conversion.Val(sr.ReadLine());
								Acc.V1 = (float)Conversion.Val(sr.ReadLine());
								Acc.V2 = (float)Conversion.Val(sr.ReadLine());
								Acc.Ex = (float)Conversion.Val(sr.ReadLine());
								if (lFileVer < 2000000)
								{
									// Older files hold a different exponent, which is converted
									// and capped at 8. Example: Ex = 0.99 and V2 = 40 give 1 −
									// (−0.01005 × 40 × 1.233152) ≈ 1.496.
									Acc.Ex = Math.Min(1f - ((float)Math.Log(Acc.Ex) * Acc.V2 * 1.233152f), 8f);
								}
								Spec.PerformanceCurves.Add(Acc);
								PowerMax++;
								line = sr.ReadLine();
								// A trailing comma leaves a blank line, which holds no value.
								while (line == string.Empty) line = sr.ReadLine();
							}
							break;
						// Parsed the same way as #PERFORMANCE; the adhesion value is present only
						// from version 2000000.
						case "#DECELERATION":
							Spec.Deceleration = (float)Conversion.Val(sr.ReadLine());
							if (lFileVer >= 2000000)
							{
								Spec.Adhesion = (float)Conversion.Val(sr.ReadLine());
							}
							line = sr.ReadLine();
							break;
						case "#PERFORMANCE":
							Spec.Deceleration = (float)Conversion.Val(sr.ReadLine());
							if (lFileVer >= 2000000)
							{
								Spec.Adhesion = (float)Conversion.Val(sr.ReadLine());
							}
							line = sr.ReadLine();
							break;
						case "#DELAY":
							Spec.DelayPowerOn = (float)Conversion.Val(sr.ReadLine());
							Spec.DelayPowerOff = (float)Conversion.Val(sr.ReadLine());
							Spec.DelayBrakeSvc = (float)Conversion.Val(sr.ReadLine());
							Spec.DelayBrakeEmg = (float)Conversion.Val(sr.ReadLine());
							Spec.DelayBrakeOn = (float)Conversion.Val(sr.ReadLine());
							Spec.DelayBrakeOff = (float)Conversion.Val(sr.ReadLine());

							line = sr.ReadLine();
							break;
						case "#MOVE":
							Spec.PowerCurrentUp = (float)Conversion.Val(sr.ReadLine());
							Spec.PowerCurrentDown = (float)Conversion.Val(sr.ReadLine());
							Spec.BrakeCurrentUp = (float)Conversion.Val(sr.ReadLine());
							Spec.BrakeCurrentDown = (float)Conversion.Val(sr.ReadLine());
							Spec.ApplySpeed = (float)Conversion.Val(sr.ReadLine());
							Spec.ReleaseSpeed = (float)Conversion.Val(sr.ReadLine());

							line = sr.ReadLine();
							break;
						case "#BRAKE":
							Spec.BrakeTransmission = (int)Conversion.Val(sr.ReadLine());
							Spec.ElectroPneumatic = (int)Conversion.Val(sr.ReadLine());
							Spec.RegenerationLimit = (float)Conversion.Val(sr.ReadLine());

							line = sr.ReadLine();
							break;
						case "#PRESSURE":
							Spec.PresSvc = (float)Conversion.Val(sr.ReadLine());
							Spec.PresEmg = (float)Conversion.Val(sr.ReadLine());
							Spec.CompLower = (float)Conversion.Val(sr.ReadLine());
							Spec.CompUpper = (float)Conversion.Val(sr.ReadLine());

							line = sr.ReadLine();
							break;
						case "#HANDLE":
							Spec.LeverType = (int)Conversion.Val(sr.ReadLine());
							Spec.NotchesPower = (int)Conversion.Val(sr.ReadLine());
							Spec.NotchesBrake = (int)Conversion.Val(sr.ReadLine());
							Spec.NotchReversable = (int)Conversion.Val(sr.ReadLine());

							line = sr.ReadLine();
							break;
						case "#COCKPIT":
							Spec.CameraX = (float)Conversion.Val(sr.ReadLine());
							Spec.CameraY = (float)Conversion.Val(sr.ReadLine());
							Spec.CameraZ = (float)Conversion.Val(sr.ReadLine());

							line = sr.ReadLine();
							break;
						// Same layout as #COCKPIT, both setting the camera position.
						case "#CAB":                    // CAB
							Spec.CameraX = (float)Conversion.Val(sr.ReadLine());
							Spec.CameraY = (float)Conversion.Val(sr.ReadLine());
							Spec.CameraZ = (float)Conversion.Val(sr.ReadLine());

							line = sr.ReadLine();
							break;
						case "#CAR":
							Spec.WeightM = (float)Conversion.Val(sr.ReadLine());
							Spec.CarsM = (float)Conversion.Val(sr.ReadLine());
							Spec.WeightT = (float)Conversion.Val(sr.ReadLine());
							Spec.CarsT = (float)Conversion.Val(sr.ReadLine());
							if (lFileVer >= 1220000)
							{
								Spec.CarLength = (float)Conversion.Val(sr.ReadLine());
							}
							if (lFileVer >= 2000000)
							{
								Spec.Head = (int)Conversion.Val(sr.ReadLine());
							}
							line = sr.ReadLine();
							break;
						case "#DEVICE":
							Spec.Atsp = ((float)Conversion.Val(sr.ReadLine()) != 0);
							// An ATC value of 1 sets both Atc and AutoSc; any other non-zero value
							// sets only Atc.
							int atc = (int)Conversion.Val(sr.ReadLine());
							Spec.Atc = (atc != 0);
							Spec.AutoSc = atc == 1;
							Spec.Eb = ((float)Conversion.Val(sr.ReadLine()) != 0);
							Spec.ConstDevice = ((float)Conversion.Val(sr.ReadLine()) != 0);
							Spec.HoldBrake = ((float)Conversion.Val(sr.ReadLine()) != 0);
							if (lFileVer >= 2000000)
							{
								Spec.ReAdhesion = (int)Conversion.Val(sr.ReadLine());
								Spec.AdaptLoad = (float)Conversion.Val(sr.ReadLine());
								Spec.PassageAlarm = (int)Conversion.Val(sr.ReadLine());
							}
							line = sr.ReadLine();
							break;
						default:
							if (line.Length >= 6 && line.Substring(0, 6).ToUpper() == "#MOTOR")
							{
								int soundType;
								// The suffix selects the table: none or unknown → 0, _P2 → 1, _B1
								// → 2, _B2 → 3.
								switch (line.Substring(6).ToUpper())
								{
									case "_P2":
										soundType = 1;
										break;
									case "_B1":
										soundType = 2;
										break;
									case "_B2":
										soundType = 3;
										break;
									default:
										soundType = 0;
										break;
								}
								line = sr.ReadLine();
								// Each entry is three lines (wave, frequency, volume), up to 800
								// entries per table, and ends at the next header.
								for (int SoundM = 0; SoundM < 800 && line != null && !line.StartsWith("#"); SoundM++)
								{
									Spec.Wav[soundType][SoundM] = (int)Conversion.Val(line);
									line = sr.ReadLine();
									Spec.Frq[soundType][SoundM] = (int)Conversion.Val(line);
									line = sr.ReadLine();
									Spec.Vol[soundType][SoundM] = (int)Conversion.Val(line);
									line = sr.ReadLine();
									while (line == string.Empty) line = sr.ReadLine();

								}
							}
							else
							{
								// Blank lines between sections also land here, since they are
								// shorter than "#MOTOR", and produce a warning.
								form.AddWarning(string.Format("Invalid syntax '{0}'", line), traindatPath);
								line = sr.ReadLine();
							}
							break;
					}
				}
			}

			// Files older than 2000000 lack these values, so they are derived: Head from
			// ElectroPneumatic, and adhesion settings from whether PowerCurrentUp is below
			// 333.3333.
			if (lFileVer < 2000000)
			{
				if (Spec.ElectroPneumatic == 1)
				{
					Spec.Head = 1;
				}
				else
				{
					Spec.Head = 0;
				}
				if (Spec.PowerCurrentUp < 333.3333f)
				{
					Spec.Adhesion = 0.35f;
					Spec.ReAdhesion = 2;
					Spec.AdaptLoad = 20;
				}
				else
				{
					Spec.Adhesion = 0.25f;
					Spec.ReAdhesion = 0;
					Spec.AdaptLoad = 0f;
				}
				if (Spec.BrakeTransmission == 2)
				{
					Spec.RegenerationLimit = 360;
				}
				else
				{
					Spec.ElectroPneumatic = Math.Max(Spec.ElectroPneumatic, 1);
				}
			}

			if (Spec.NotchesPower == 0)
			{
				Spec.NotchesPower = 8;
			}
			// A BrakeTransmission of 2 forces two brake notches, no hold brake and
			// ElectroPneumatic 0, overriding the file. Other types get 8 brake notches when the
			// file gave 0.
			if (Spec.BrakeTransmission == 2)
			{
				Spec.NotchesBrake = 2;
				Spec.HoldBrake = false;
				Spec.ElectroPneumatic = 0;
			}
			else
			{
				if (Spec.NotchesBrake == 0)
				{
					Spec.NotchesBrake = 8;
				}
			}
		}
	}
}
