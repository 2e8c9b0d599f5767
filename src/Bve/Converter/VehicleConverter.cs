/*
 * Converts an older BVE train folder into a BVE5 vehicle. It copies the whole source folder to the
 * output folder, parses train.dat into a VehicleSpec, and then generates or writes the files the
 * vehicle file refers to. Convert is the entry point and its order matters: readTraindat has to
 * fill Spec before the sound, panel, parameter, notch, motor-noise and ATS steps read from it.
 * Progress and warnings go to the form given to the constructor. Errors while writing output are
 * mostly reported as warnings and the run carries on, while a bad train.dat header throws out of
 * Convert.
 */
using System;
using System.Text;
using System.IO;
using System.Globalization;
using System.Windows.Forms;

namespace Evtarel.Bve.Converter
{
    /// <summary>
    /// Converting BVE2-4 trains to BVE5
    /// </summary>
    public class VehicleConverter
    {
        // Constants

        /// <summary>
        /// Standard gravitational acceleration (9.80665)(m/s^2)
        /// </summary>
        private const float gravity = 9.80665f;
        /// <summary>
        /// Mu value when speed is 80km/h
        /// </summary>
        private const float meanMu = 0.16f;
        /// <summary>
        /// Inertia factor of motorcar
        /// </summary>
        private const float inertiaFactorM = 1.1f;
        /// <summary>
        /// Inertia factor of trailer
        /// </summary>
        private const float inertiaFactorT = 1.05f;

        // Variant

        /// <summary>
        /// Calling form
        /// </summary>
        private IAppendText form;
        /// <summary>
        /// Version number of read train.dat
        /// </summary>
        private int lFileVer;

        /// <summary>
        /// Invariant culture info
        /// </summary>
        private CultureInfo invc = new CultureInfo("");
        /// <summary>
        /// Vehicle spec
        /// </summary>
        private VehicleSpec Spec = new VehicleSpec();


        /// <summary>
        /// Initialize VehicleConverter
        /// </summary>
        /// <param name="form">Calling form</param>
        public VehicleConverter(IAppendText form)
        {
            // Every progress and warning message goes to this form.
            this.form = form;
        }


        #region Convert members

        /// <summary>
        /// Converts a BVE4 train to BVE5.
        /// </summary>
        /// <param name="refDirectory">The Directory's full path of 
        /// BVE4 train.dat.</param>
        /// <param name="vehicleFile">The full path of BVE5 
        /// Vehicle file.</param>
        public void Convert(string refDirectory, string vehicleFile)
        {
            // Get out Directory's full path
            string outDirectory = Path.GetDirectoryName(vehicleFile);

            // Because the root folder is created here, copyDirectory finds it already there and
            // skips copying attributes onto it.
            if (!Directory.Exists(outDirectory))
            {
                Directory.CreateDirectory(outDirectory);
            }

            // Copy common file
            this.form.AddProgress("Copy train folder '{0}' to '{1}'", 
                refDirectory, outDirectory);
            
            // The whole source folder, including train.dat and any Sound.cfg or Panel2.cfg, is
            // copied before the converted files are written beside or over the copies.
            this.copyDirectory(refDirectory, outDirectory);

            // Read basic train data
            this.readTraindat(Path.Combine(refDirectory, "train.dat"));

            // Create Sound file if not exists
            if (!File.Exists(Path.Combine(refDirectory, "Sound.cfg")))
            {
                // The existence checks look in the source folder, but the generated file goes to
                // the output folder. The flag is true when BrakeTransmission is 2, the same value
                // readTraindat uses to force two brake notches.
                var soundGen = new VehicleSoundGenerator(form);
                soundGen.Generate(
                    outDirectory, 
                    "Sound.cfg", 
                    Spec.BrakeTransmission == 2);
            }

            // Create Panel file if not exists
            if (!File.Exists(Path.Combine(refDirectory, "Panel2.cfg")))
            {
                // NotchesPower is passed after readTraindat has replaced a value of 0 with 8.
                using (var panUp = new PanelUpgrader(form))
                {
                    panUp.Convert(
                        outDirectory, 
                        "Panel.cfg",
                        "Panel2.cfg", 
                        Spec.NotchesPower);
                }
            }

            // Write basic parameters
            this.writeParameters(
                this.Spec, 
                Path.Combine(outDirectory, "Parameters.txt"));

            // Create Notch json
            var notch = new NotchConverter(form);
            // Receives the same Spec that readTraindat filled, so it has to run after that call.
            notch.Convert(this.Spec, outDirectory);

            // Create MotorNoise json
            var motorNoise = new MotorNoiseConverter(form);
            // Also reads the Spec filled by readTraindat and writes into the output folder.
            motorNoise.Convert(this.Spec, outDirectory, "sound.cfg");

            // Set Ats
            string atsPath = this.readAtscdg(
                Path.Combine(refDirectory, "ats.cfg"), 
                outDirectory);

            // Create Vehicle file
            this.writeVehicle(
                vehicleFile,
                atsPath);
        }

        /// <summary>
        /// Copy the specified directory and all subdirectories and files.
        /// </summary>
        /// <param name="sourceDirName">The directory to copy.</param>
        /// <param name="destDirName">The name of the destination directory.</param>
        private void copyDirectory(string sourceDirName, string destDirName)
        {
            // Attributes are copied only onto folders this call creates; a destination that
            // already exists keeps its own attributes.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);

                File.SetAttributes(
                    destDirName,
                    File.GetAttributes(sourceDirName));
            }

            // Copy current dir's files
            string[] files = Directory.GetFiles(sourceDirName);

            foreach (string file in files)
            {
                string filename = Path.GetFileName(file);
                form.AddProgress("Copy " + filename);
                // The third argument, true, overwrites existing files, so running the conversion
                // again replaces the earlier copies.
                File.Copy(file, Path.Combine(destDirName, Path.GetFileName(file)), true);
            }

            // Copy next dir's files
            string[] directories = Directory.GetDirectories(sourceDirName);

            foreach (string directory in directories)
            {
                // Recurses depth-first, mapping each subfolder to a folder of the same name under
                // the destination.
                copyDirectory(directory, Path.Combine(destDirName, Path.GetFileName(directory)));
            }
        }

        /// <summary>
        /// Read the ats config file and copy appropriate ats.dll to destination.
        /// </summary>
        /// <param name="refFilePath">The full file path of ats config.</param>
        /// <param name="outDirectory">The directory's full path of destination.</param>
        /// <returns>Ats.dll file name or a empty string.</returns>
        private string readAtscdg(string refFilePath, string outDirectory)
        {
            // The method's result is used as the Ats entry in the vehicle file.
            form.AddProgress("Read ATS config " + refFilePath);

            // When ats.cfg exists, its first line is returned as the ATS file name and nothing is
            // copied. Both the success path and the catch path return, so the block that follows
            // runs only when ats.cfg is missing.
            if (File.Exists(refFilePath))
            {
                try
                {
                    // FileShare.ReadWrite lets the read succeed even when another process has the
                    // file open for writing.
                    using (var fs = new FileStream(
                        refFilePath,
                        FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var sr = new StreamReader(fs))
                    {
                        // Read file 1st line
                        return sr.ReadLine();
                    }
                }
                catch (Exception e)
                {
                    this.form.AddWarning(
                        "{0} '{1}'", e.Message, refFilePath);

                    // An unreadable ats.cfg gives an empty name, which writeVehicle then writes as
                    // 'Ats = ' with no value.
                    return string.Empty;
                }
            }
            {
                // Decide Ats.dll file name
                string atsFile;

                // PassageAlarm is read only from files of version 2000000 or later; for older
                // files it keeps whatever value VehicleSpec starts with.
                if (Spec.PassageAlarm == 2)
                {
                    atsFile = "Ats1.dll";
                }
                else
                {
                    atsFile = "Ats2.dll";
                }

                try
                {
                    // Copy file
                    File.Copy(
                        Path.Combine(Application.StartupPath,
                        "Vehicle" + Path.DirectorySeparatorChar + atsFile),
                        Path.Combine(outDirectory, atsFile),
                        true);

                    return atsFile;
                }
                catch (Exception e)
                {
                    this.form.AddWarning(
                        "{0} '{1}'", e.Message, atsFile);

                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Create BVE5 Vehicle file.
        /// </summary>
        /// <param name="outPath">Out put file's full path.</param>
        /// <param name="atsFile">File name of ats.dll.</param>
        private void writeVehicle(string outPath, string atsFile)
        {
            this.form.AddProgress(string.Format(
                "Create vehicle file {0}", outPath));

            try
            {
                using (var sw = new StreamWriter(outPath))
                {
                    // These paths are relative to the vehicle file's folder, so they have to match
                    // the names of the files produced earlier in Convert.
                    sw.WriteLine("BveTs Vehicle 1.00");
                    sw.WriteLine("PerformanceCurve = Notch" +
                        Path.DirectorySeparatorChar + "Notch.txt");
                    sw.WriteLine("Parameters = Parameters.txt");
                    sw.WriteLine("Panel = Panel2.cfg");
                    sw.WriteLine("Sound = Sound.cfg");
                    sw.WriteLine("Ats = " + atsFile);
                    sw.WriteLine("MotorNoise = MotorNoise" +
                        Path.DirectorySeparatorChar + "MotorNoise.txt");
                }
            }
            catch (Exception e)
            {
                // A failure is only reported as a warning; Convert carries on and does not learn
                // of it.
                this.form.AddWarning("{0} '{1}'", e.Message, outPath);
            }
        }

        /// <summary>
        /// Create BVE5 vehicle parameters file
        /// </summary>
        /// <param name="Spec">Vehicle data</param>
        /// <param name="outPath">Out put file's full path.</param>
        private void writeParameters(VehicleSpec Spec, string outPath)
        {
            this.form.AddProgress(string.Format(
                "Create vehicle parameters {0}", outPath));

            try
            {
                using (var sw = new StreamWriter(outPath))
                {
                    sw.WriteLine("BveTs Vehicle Parameters 2.00");

                    // A Head of 0 means the first car is a trailer; for files older than 2000000,
                    // readTraindat derives Head from ElectroPneumatic.
                    if (Spec.Head == 0)
                        sw.WriteLine("FirstCar = T");
                    else
                        sw.WriteLine("FirstCar = M");

                    // AdaptLoad is read from version 2 files, or set to 20 or 0 for older files by
                    // readTraindat.
                    if (Spec.AdaptLoad > 0)
                        sw.WriteLine("LoadCompensating = true");
                    else
                        sw.WriteLine("LoadCompensating = false");

                    sw.WriteLine("[Compressor]");
                    // Both compressor pressures are multiplied by 1000; for example, 0.88 becomes
                    // 880.
                    sw.WriteLine("UpperPressure = " + (Spec.CompUpper * 1000).ToString(invc));
                    sw.WriteLine("LowerPressure = " + (Spec.CompLower * 1000).ToString(invc));

                    // Worked example with Deceleration 4, 3 motor cars of 30, 3 trailers of 25 and
                    // PresSvc 440: the numerator is 4 × (99 + 78.75) = 711, the denominator is 6 ×
                    // 3.6 × 0.16 × 440 = 1520.64, so the area is about 0.4676.
                    float pistonArea = Spec.Deceleration * 
                        (Spec.WeightM * inertiaFactorM * 
                        Spec.CarsM + 
                        Spec.WeightT * inertiaFactorT * Spec.CarsT) / 
                        ((Spec.CarsM + Spec.CarsT) * 3.6f * 
                        meanMu * Spec.PresSvc);

                    // A BrakeTransmission of 1 writes a [BcServo] section with a 20000 start; any
                    // other value writes [Bc] with a 30000/10000 range, followed by [Sap] and
                    // [Bp].
                    switch (Spec.BrakeTransmission)
                    {
                        case 1:

                            sw.WriteLine("[BcServo]");
                            sw.WriteLine("ApplyStart = 20000");
                            sw.WriteLine("ApplyStop = 0");
                            sw.WriteLine("ReleaseStart = 20000");
                            sw.WriteLine("ReleaseStop = 0");
                            // The two divisors differ: sqrt(g) × 2.5 ≈ 7.829 for apply and sqrt(g
                            // × 2.5) ≈ 4.951 for release. Equal inputs of 300 therefore give about
                            // 383.2 and 605.9.
                            sw.WriteLine("ApplySpeed = " + (Spec.ApplySpeed * 10 / 
                                ((float)Math.Sqrt(gravity) * 2.5f)).ToString(invc));
                            sw.WriteLine("ReleaseSpeed = " + (Spec.ReleaseSpeed * 10 / 
                                (float)Math.Sqrt(gravity * 2.5f)).ToString(invc));
                            sw.WriteLine("PistonArea = " + pistonArea.ToString(invc));

                            break;

                        default:

                            sw.WriteLine("[Bc]");
                            sw.WriteLine("ApplyStart = 30000");
                            sw.WriteLine("ApplyStop = 10000");
                            sw.WriteLine("ReleaseStart = 30000");
                            sw.WriteLine("ReleaseStop = 10000");

                            // Example with ApplySpeed 300, CompLower 700 and CompUpper 800:
                            // sqrt(10 × 1500 / 2) = sqrt(7500) ≈ 86.60, so the value is 30000 /
                            // 86.60 ≈ 346.4, and [Bc] gets four times that, about 1385.6.
                            float ApplySpeed = Spec.ApplySpeed * 100 / (float)Math.Sqrt(10 *
                                (Spec.CompLower + Spec.CompUpper) / 2);
                            // A ReleaseSpeed of 300 gives 3000 / (3.1316 × 2) ≈ 479.0; [Bc] writes
                            // 1.25 times this, and [Sap] writes the plain value.
                            float ReleaseSpeed = Spec.ReleaseSpeed * 10 / 
                                ((float)Math.Sqrt(gravity) * 2.0f);

                            sw.WriteLine("ApplySpeed = " + (ApplySpeed * 4).ToString(invc));
                            sw.WriteLine("ReleaseSpeed = " + (ReleaseSpeed * 1.25f).ToString(invc));
                            sw.WriteLine("PistonArea = " + pistonArea.ToString(invc));

                            sw.WriteLine("[Sap]");
                            sw.WriteLine("ApplySpeed = " + ApplySpeed.ToString(invc));
                            sw.WriteLine("ReleaseSpeed = " + ReleaseSpeed.ToString(invc));

                            sw.WriteLine("[Bp]");
                            // Division runs left to right, so the root is taken of 10 / (2 × sum).
                            // With 700 and 800, sqrt(10 / 3000) ≈ 0.05774; multiplied by 980.665
                            // and 5.5 that is about 311.4, and divided over 6 cars it is about
                            // 51.9.
                            sw.WriteLine("ApplySpeed = " + (980.66504f * (float)Math.Sqrt(10 /
                                (Spec.CompLower + Spec.CompUpper) / 2) * 5.5f /
                                (Spec.CarsM + Spec.CarsT)).ToString(invc));
                            // This value does not depend on the train data: 100 × 4.9514 × 2 ≈
                            // 990.3.
                            sw.WriteLine("ReleaseSpeed = " + (100 * (float)Math.Sqrt(gravity * 2.5f) * 2).ToString(invc));

                            break;
                    }

                    // Electro-pneumatic train
                    if (Spec.ElectroPneumatic == 2)
                    {
                        // The motor-car share, for example 3 of 6 cars, gives 0.5; CarsM and CarsT
                        // are parsed as floats, so this is not integer division.
                        sw.WriteLine("[AirSupplement]");
                        sw.WriteLine("MotorcarRate = " + (Spec.CarsM / (Spec.CarsM + Spec.CarsT)).ToString(invc));
                    }
                    else
                    {

                        sw.WriteLine("[LockoutValve]");
                    }

                    // These two lines belong to whichever section was just opened. The limit is
                    // written one higher than in [MainCircuit]; for example, 360 becomes 361 here.
                    sw.WriteLine("MaximumPressure = " + (Spec.PresSvc * 1000).ToString(invc));
                    sw.WriteLine("RegenerationLimit = " + (Spec.RegenerationLimit + 1).ToString(invc));


                    switch (Spec.BrakeTransmission)
                    {
                        case 1:
                            sw.WriteLine("[ECB]");
                            break;
                        default:
                            sw.WriteLine("[SMEE]");
                            break;
                    }

                    // Reuses the service pressure, scaled the same way as above, as this brake
                    // section's maximum.
                    sw.WriteLine("MaximumPressure = " + (Spec.PresSvc * 1000).ToString(invc));

                    // Example with NotchesBrake 4, PresEmg 500 and PresSvc 440: '0, 0.25, 0.5,
                    // 0.75, 1, ' followed by about 1.136; the last entry is the ratio of emergency
                    // to service pressure.
                    string rate = "0, ";

                    for (int i = 1; i <= Spec.NotchesBrake; i++)
                    {
                        // The float cast stops this from being integer division, which would give
                        // 0 for every notch except the last.
                        rate = rate + (i / (float)Spec.NotchesBrake).ToString(invc) + ", ";
                    }

                    rate = rate + (Spec.PresEmg / Spec.PresSvc).ToString(invc);

                    sw.WriteLine("PressureRates = " + rate);
                    sw.WriteLine("LeverDelay = " + Spec.DelayBrakeSvc.ToString(invc));

                    sw.WriteLine("[MainCircuit]");
                    // Here the limit is written as read, unlike the +1 value in the air-brake
                    // section above.
                    sw.WriteLine("RegenerationLimit = " + Spec.RegenerationLimit.ToString(invc));
                    sw.WriteLine("LeverDelay = " + Spec.DelayPowerOff.ToString(invc));
                    sw.WriteLine("BrakePriority = true");

                    if (Spec.ConstDevice)
                    {
                        sw.WriteLine("[ConstantSpeedControl]");
                        sw.WriteLine("Power = 1");
                    }

                    sw.WriteLine("[Dynamics]");
                    // Weights are multiplied by 1000, so 30 becomes 30000; the counts are written
                    // unchanged.
                    sw.WriteLine("MotorcarWeight = " + (Spec.WeightM * 1000).ToString(invc));
                    sw.WriteLine("MotorcarCount = " + Spec.CarsM.ToString(invc));
                    sw.WriteLine("TrailerWeight = " + (Spec.WeightT * 1000).ToString(invc));
                    sw.WriteLine("TrailerCount = " + Spec.CarsT.ToString(invc));
                    sw.WriteLine("CarLength = " + Spec.CarLength.ToString(invc));

                    // A LeverType of 1 selects the one-lever cab section; any other value selects
                    // the two-lever section.
                    if (Spec.LeverType == 1)
                    {
                        sw.WriteLine("[OneLeverCab]");
                    }
                    // 2 levers
                    else
                    {
                        sw.WriteLine("[Cab]");
                    }

                    sw.WriteLine("BrakeNotchCount = " + Spec.NotchesBrake.ToString(invc));
                    sw.WriteLine("PowerNotchCount = " + Spec.NotchesPower.ToString(invc));
                    sw.WriteLine("MotorBrakeNotch = 1");

                    // With a holding brake, the ATS cancel notch moves from 1 to 2; readTraindat
                    // always clears HoldBrake when BrakeTransmission is 2.
                    if (Spec.HoldBrake)
                    {
                        sw.WriteLine("AtsCancelNotch = 2");
                        sw.WriteLine("HoldingSpeedBrake = true");
                    }
                    else
                    {
                        sw.WriteLine("AtsCancelNotch = 1");
                    }

                    sw.WriteLine("[ViewPoint]");
                    // Camera offsets are divided by 1000, so 1200 becomes 1.2.
                    sw.WriteLine("X = " + (Spec.CameraX / 1000).ToString(invc));
                    sw.WriteLine("Y = " + (Spec.CameraY / 1000).ToString(invc));
                    sw.WriteLine("Z = " + (Spec.CameraZ / 1000).ToString(invc));
                }
            }
            catch (Exception e)
            {
                // An exception partway through leaves a partial file, because the using block has
                // already closed it.
                this.form.AddWarning("{0} '{1}'", e.Message, outPath);
            }
        }

        #endregion

        #region Sub members

        /// <summary>
        /// Read train data from specified file.
        /// </summary>
        /// <param name="traindatPath">The full file path of train.dat.</param>
        private void readTraindat(string traindatPath)
        {
            // Fills Spec and lFileVer from train.dat; a missing file makes the FileStream throw
            // out to Convert.
            this.form.AddProgress("Read train " + traindatPath);

            string lin;

            using (var fs = new FileStream(
                traindatPath,
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
            {
                lin = sr.ReadToEnd();
            }

            // Turning every comma into a line break means comma-separated and line-separated
            // values are read the same way, one value per line.
            lin = lin.Replace(",", "\r\n");

            using (var strRead = new StringReader(lin))
            {
                lin = strRead.ReadLine();

                // The first line has to start with 'BVE' in any case and be at least 10 characters
                // long; characters 4 to 10 are taken as the version, so 'BVE2000000' gives
                // 2000000.
                if (lin != null && lin.Length >= 10 && lin.Substring(0, 3).ToUpper() == "BVE")
                {
                    try
                    {
                        // A version that is not a number leaves lFileVer unchanged, which is 0 on
                        // a new instance, and the range check below then rejects it.
                        this.lFileVer = int.Parse(lin.Substring(3, 7));
                    }
                    catch
                    {
                    }

                    // Accepted versions are 1210000 to 2000000 inclusive, plus 2060000 exactly;
                    // for example, 2050000 throws.
                    if (!((lFileVer >= 1210000 && lFileVer <= 2000000) ||
                        lFileVer == 2060000))
                    {
                        throw new Exception(
                            string.Format(
                            "Unsupported format '{0}': {1}",
                            lFileVer, traindatPath));
                    }
                }
                else
                {
                    throw new Exception(
                        string.Format("Invalid format: {0}", traindatPath));
                }

                lin = strRead.ReadLine();

                // The loop ends at a line that is exactly "#", or at the end of the file.
                while (lin != null && lin != "#")
                {
                    // Section names match case-insensitively. Each case reads its fixed values and
                    // then loads the following line into lin for the loop test.
                    switch (lin.ToUpper())
                    {
                        case "#ACCELERATION":
                            {
                                // Reads up to nine curves, with a running from 0 to 8, of five
                                // values each; a '#' line or the end of input stops early and
                                // leaves that line in lin for the outer switch.
                                int a = 0;
                                lin = strRead.ReadLine();

                                while (a <= 8)
                                {
                                    if (lin == null || lin.StartsWith("#"))
                                    {
                                        break;
                                    }

                                    PerformanceCurve cir = new PerformanceCurve();

                                    // Values are read in the invariant culture, as they are written.
                                    cir.A0 = float.Parse(lin, invc);
                                    // The four values that follow are read without the '#' check,
                                    // so a section that ends partway through a curve makes
                                    // float.Parse throw.
                                    cir.A1 = float.Parse(strRead.ReadLine(), invc);
                                    cir.V1 = float.Parse(strRead.ReadLine(), invc);
                                    cir.V2 = float.Parse(strRead.ReadLine(), invc);
                                    cir.Ex = float.Parse(strRead.ReadLine(), invc);

                                    // Convert Ex value of old versions
                                    if (lFileVer < 2000000)
                                    {
                                        // Example with Ex 0.9 and V2 40: ln 0.9 ≈ -0.10536, so 1 +
                                        // 0.10536 × 40 × 1.233152 ≈ 6.197. An Ex of 0 gives
                                        // infinity, which the Math.Min cap turns into 8.
                                        cir.Ex = Math.Min(1 - (float)Math.Log(cir.Ex) * cir.V2 * 1.233152f, 8f);
                                    }

                                    Spec.PerformanceCurves.Add(cir);

                                    a++;
                                    lin = strRead.ReadLine();
                                    // A trailing comma leaves a blank line, which holds no value.
                                    while (lin == string.Empty) lin = strRead.ReadLine();
                                }

                                break;
                            }

                        case "#DECELERATION":
                        case "#PERFORMANCE":
                            // Both section names share one layout; Adhesion is only present from
                            // version 2000000.
                            Spec.Deceleration = float.Parse(strRead.ReadLine(), invc);

                            if (lFileVer >= 2000000)
                            {
                                Spec.Adhesion = float.Parse(strRead.ReadLine(), invc);
                            }

                            // Loads the next line for the loop test; any extra value left in the
                            // section reaches the default branch and is reported as invalid
                            // syntax.
                            lin = strRead.ReadLine();

                            break;

                        case "#DELAY":
                            Spec.DelayPowerOn = float.Parse(strRead.ReadLine(), invc);
                            Spec.DelayPowerOff = float.Parse(strRead.ReadLine(), invc);
                            Spec.DelayBrakeSvc = float.Parse(strRead.ReadLine(), invc);
                            Spec.DelayBrakeEmg = float.Parse(strRead.ReadLine(), invc);
                            Spec.DelayBrakeOn = float.Parse(strRead.ReadLine(), invc);
                            Spec.DelayBrakeOff = float.Parse(strRead.ReadLine(), invc);

                            lin = strRead.ReadLine();

                            break;

                        case "#MOVE":
                            Spec.PowerCurrentUp = float.Parse(strRead.ReadLine(), invc);
                            Spec.PowerCurrentDown = float.Parse(strRead.ReadLine(), invc);
                            Spec.BrakeCurrentUp = float.Parse(strRead.ReadLine(), invc);
                            Spec.BrakeCurrentDown = float.Parse(strRead.ReadLine(), invc);
                            Spec.ApplySpeed = float.Parse(strRead.ReadLine(), invc);
                            Spec.ReleaseSpeed = float.Parse(strRead.ReadLine(), invc);

                            lin = strRead.ReadLine();

                            break;

                        case "#BRAKE":
                            // BrakeTransmission later decides the brake sections, the notch
                            // override and the sound generator flag, and ElectroPneumatic decides
                            // between [AirSupplement] and [LockoutValve].
                            Spec.BrakeTransmission = int.Parse(strRead.ReadLine());
                            Spec.ElectroPneumatic = int.Parse(strRead.ReadLine());
                            Spec.RegenerationLimit = float.Parse(strRead.ReadLine(), invc);

                            lin = strRead.ReadLine();

                            break;

                        case "#PRESSURE":
                            Spec.PresSvc = float.Parse(strRead.ReadLine(), invc);
                            Spec.PresEmg = float.Parse(strRead.ReadLine(), invc);
                            Spec.CompLower = float.Parse(strRead.ReadLine(), invc);
                            Spec.CompUpper = float.Parse(strRead.ReadLine(), invc);

                            lin = strRead.ReadLine();

                            break;

                        case "#HANDLE":
                            Spec.LeverType = int.Parse(strRead.ReadLine());
                            Spec.NotchesPower = int.Parse(strRead.ReadLine());
                            Spec.NotchesBrake = int.Parse(strRead.ReadLine());
                            Spec.NotchReversable = int.Parse(strRead.ReadLine());

                            lin = strRead.ReadLine();

                            break;

                        case "#COCKPIT":
                        case "#CAB":
                            Spec.CameraX = float.Parse(strRead.ReadLine(), invc);
                            Spec.CameraY = float.Parse(strRead.ReadLine(), invc);
                            Spec.CameraZ = float.Parse(strRead.ReadLine(), invc);

                            lin = strRead.ReadLine();

                            break;

                        case "#CAR":
                            Spec.WeightM = float.Parse(strRead.ReadLine(), invc);
                            Spec.CarsM = float.Parse(strRead.ReadLine(), invc);
                            Spec.WeightT = float.Parse(strRead.ReadLine(), invc);
                            Spec.CarsT = float.Parse(strRead.ReadLine(), invc);

                            // CarLength appears from version 1220000 and Head from 2000000, so how
                            // many values this section reads depends on lFileVer.
                            if (this.lFileVer >= 1220000)
                            {
                                Spec.CarLength = float.Parse(strRead.ReadLine(), invc);
                            }

                            if (this.lFileVer >= 2000000)
                            {
                                Spec.Head = int.Parse(strRead.ReadLine());
                            }

                            lin = strRead.ReadLine();

                            break;

                        case "#DEVICE":
                            // Each flag is true when its parsed value is non-zero.
                            Spec.Atsp = !(float.Parse(strRead.ReadLine(), invc) == 0);

                            int atc;
                            atc = int.Parse(strRead.ReadLine());
                            Spec.Atc = !(atc == 0);
                            // Any non-zero atc value sets Atc, and only a value of 1 also sets
                            // AutoSc.
                            Spec.AutoSc = (atc == 1);

                            Spec.Eb = !(float.Parse(strRead.ReadLine(), invc) == 0);
                            Spec.ConstDevice = !(float.Parse(strRead.ReadLine(), invc) == 0);
                            Spec.HoldBrake = !(float.Parse(strRead.ReadLine(), invc) == 0);

                            if (this.lFileVer >= 2000000)
                            {
                                Spec.ReAdhesion = int.Parse(strRead.ReadLine());
                                Spec.AdaptLoad = float.Parse(strRead.ReadLine(), invc);
                                Spec.PassageAlarm = int.Parse(strRead.ReadLine());
                            }

                            lin = strRead.ReadLine();

                            break;

                        default:
                            // Motor sections are matched by prefix, and the suffix picks the
                            // table: '_P2' gives 1, '_B1' gives 2, '_B2' gives 3, and any other
                            // suffix gives 0.
                            if (lin.Length >= 6 && lin.Substring(0, 6).ToUpper() == "#MOTOR")
                            {
                                int motorNo;

                                switch (lin.Substring(6).ToUpper())
                                {
                                    case "_P2":
                                        motorNo = 1;
                                        break;

                                    case "_B1":
                                        motorNo = 2;
                                        break;

                                    case "_B2":
                                        motorNo = 3;
                                        break;

                                    default:
                                        motorNo = 0;
                                        break;
                                }

                                int i = 0;
                                lin = strRead.ReadLine();

                                // Reads up to 800 entries of three integers each, into Wav, Frq
                                // and Vol at index i; a '#' line or the end of input ends the
                                // table and stays in lin.
                                while (i < 800)
                                {
                                    if (lin == null || lin.StartsWith("#"))
                                    {
                                        break;
                                    }

                                    Spec.Wav[motorNo][i] = int.Parse(lin);
                                    lin = strRead.ReadLine();
                                    Spec.Frq[motorNo][i] = int.Parse(lin);
                                    lin = strRead.ReadLine();
                                    Spec.Vol[motorNo][i] = int.Parse(lin);
                                    i++;

                                    lin = strRead.ReadLine();
                                    while (lin == string.Empty) lin = strRead.ReadLine();
                                }

                                break;
                            }

                            // Any other line, including a blank one, is reported and skipped.
                            this.form.AddWarning(
                                "Invalid syntax '{0}': {1}",
                                lin, traindatPath);

                            lin = strRead.ReadLine();

                            break;
                    }
                }
            }

            // Set for old version
            if (lFileVer < 2000000)
            {
                // Files older than 2000000 carry no Head, Adhesion, ReAdhesion or AdaptLoad
                // values, so they are derived here; an ElectroPneumatic of 1 makes the first car a
                // motor car.
                if (Spec.ElectroPneumatic == 1)
                {
                    // EMU
                    Spec.Head = 1;
                }
                else
                {
                    Spec.Head = 0;
                }

                // A PowerCurrentUp below 333.3333 gives adhesion 0.35, re-adhesion 2 and load
                // value 20, so writeParameters turns load compensation on; otherwise the values
                // are 0.25, 0 and 0.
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
                    Spec.AdaptLoad = 0;
                }

                // A BrakeTransmission of 2 fixes the regeneration limit at 360; other values raise
                // ElectroPneumatic to at least 1, so 0 becomes 1.
                if (Spec.BrakeTransmission == 2)
                {
                    Spec.RegenerationLimit = 360;
                }
                else
                {
                    Spec.ElectroPneumatic = Math.Max(Spec.ElectroPneumatic, 1);
                }
            }

            // Notches count adjust
            if (Spec.NotchesPower == 0)
            {
                // This runs for every version, so a power notch count of 0, whether read or never
                // read, becomes 8.
                Spec.NotchesPower = 8;
            }

            if (Spec.BrakeTransmission == 2)
            {
                // A BrakeTransmission of 2 replaces the brake notch count read from the file with
                // 2, and clears HoldBrake and ElectroPneumatic whatever the file said.
                Spec.NotchesBrake = 2;
                Spec.HoldBrake = false;
                Spec.ElectroPneumatic = 0;
            }
            else if (Spec.NotchesBrake == 0)
            {
                // Otherwise, a brake notch count of 0 becomes 8, which keeps the PressureRates
                // loop from dividing by zero.
                Spec.NotchesBrake = 8;
            }
        }
        #endregion
    }
}
