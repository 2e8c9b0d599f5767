/*
 * Builds a route whose train folder holds train data, a panel file, bitmaps, a plugin list and
 * motor waves. It converts the route through the main window and checks the vehicle files written
 * under the output folder. writeRoute must run first, since it lays out every input file and
 * returns the route path. The second test then overwrites only train.dat, and the third changes
 * only the version line.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Evtarel.Bvets.Converter.Tests
{
	/// <summary>
	/// The route's train converted from the main window.
	/// </summary>
	public class TrainTests
	{
		/// <summary>
		/// The version string becomes the first line of train.dat, so a caller picks a known or
		/// unknown format; the return value is the path of route.txt.
		/// </summary>
		static string writeRoute(TestFolder folder, string version)
		{
			// Four acceleration curves match the four power notches in the handle section; the car
			// section gives 4 motorcars, 2 trailers and a car length of 20, as the parameter
			// checks expect.
			folder.Write("Train\\mytrain\\train.dat", version,
				"#ACCELERATION", "1.0,1.0,20,40,0.99", "2.0,2.0,25,45,0.99", "2.5,2.5,30,50,0.99", "3.0,3.0,35,60,0.99",
				"#DECELERATION", "4.0", "#DELAY", "0.5", "0.3", "0.4", "0.2", "0.6", "0.1",
				"#MOVE", "300", "400", "300", "400", "200", "250", "#BRAKE", "0", "1", "30",
				"#PRESSURE", "440", "490", "690", "780", "#HANDLE", "0", "4", "7", "1",
				"#CAR", "35", "4", "25", "2", "20", "#DEVICE", "1", "0", "0", "0", "1",
				"#MOTOR_P1", "0,100,127", "0,120,100", "1,80,64", "#MOTOR_B1", "1,90,50", "#");
			// The gauge centres and corners given here are the points the merged panel image is
			// probed at below.
			folder.Write("Train\\mytrain\\Panel.cfg", "[View]", "Pitch = 0.1", "[Panel]", "Background = panel.bmp",
				"[PressureGauge]", "Background = press.bmp", "Center = 100, 150", "Radius = 40",
				"LowerNeedle = BC : #FF0000", "UpperNeedle = MR : #000000", "Maximum = 10", "Unit = kgf/cm2",
				"[Speedometer]", "Background = speed.bmp", "Center = 300, 150", "Radius = 50", "Needle = #FFFFFF", "Maximum = 120",
				"[PilotLamp]", "TurnOn = lampon.bmp", "TurnOff = lampoff.bmp", "Corner = 200, 50",
				"[Watch]", "Background = watch.bmp", "Center = 400, 150", "Radius = 30",
				"[BrakeIndicator]", "Image = brake.bmp", "Corner = 20, 20", "Width = 16",
				"[DigitalIndicator]", "Number = digits.bmp", "Corner = 50, 50", "Size = 16, 24");
			// Blue fills the left half of the pressure and speed gauge images; it is the colour
			// expected to be left out when they are merged into the panel.
			Color blue = Color.FromArgb(0, 0, 255);
			folder.WriteBitmap("Train\\mytrain\\panel.bmp", 480, 300, Color.Gray, Color.Gray);
			folder.WriteBitmap("Train\\mytrain\\press.bmp", 80, 80, Color.Yellow, blue);
			folder.WriteBitmap("Train\\mytrain\\speed.bmp", 100, 100, Color.Red, blue);
			folder.WriteBitmap("Train\\mytrain\\lampon.bmp", 20, 10, Color.Yellow, Color.Yellow);
			folder.WriteBitmap("Train\\mytrain\\lampoff.bmp", 20, 10, Color.Olive, Color.Olive);
			folder.WriteBitmap("Train\\mytrain\\watch.bmp", 60, 60, Color.White, Color.White);
			folder.WriteBitmap("Train\\mytrain\\brake.bmp", 16 * 12, 16, Color.Orange, Color.Orange);
			folder.WriteBitmap("Train\\mytrain\\digits.bmp", 16, 240, Color.Lime, Color.Lime);
			folder.Write("Train\\mytrain\\ats.cfg", "ats\\plugin.dll");
			folder.WriteWave("Train\\mytrain\\Motor0.wav", 22050);
			folder.WriteWave("Train\\mytrain\\Motor1.wav", 44100);
			// The route sits in a folder named line, so the output is named 'line - route' after
			// its folder and file.
			return folder.Write("railway\\route\\line\\route.txt", "With Train", ".Folder mytrain", "With Track", "0");
		}

		[Fact]
		public void RouteTrainBecomesTheVehicle()
		{
			using (TestFolder folder = new TestFolder())
			{
				string log = Window.Convert(writeRoute(folder, "BVE1220000"), folder.PathOf("out"), false);

				Assert.DoesNotContain("Warning", log);
				char s = Path.DirectorySeparatorChar;
				// The Ats path keeps the backslash written in ats.cfg, while every other path uses
				// the platform separator.
				Assert.Equal("BveTs Vehicle 1.00\nPerformanceCurve = Notch" + s + "Notch.txt\nParameters = Parameters.txt\nPanel = Panel2.cfg\n" +
					"Sound = Sound.cfg\nAts = ats\\plugin.dll\nMotorNoise = MotorNoise" + s + "MotorNoise.txt\n",
					folder.Read("out\\line - route\\mytrain\\Vehicle.txt"));
				// The converted route points at Vehicle.txt and takes the train's folder name as
				// its title.
				Assert.Contains("Vehicle = line - route" + s + "mytrain" + s + "Vehicle.txt\nVehicleTitle = mytrain\n", folder.Read("out\\line - route.txt"));

				string parameters = folder.Read("out\\line - route\\mytrain\\Parameters.txt");
				// MaximumPressure is the first pressure value, 440, times 1000, and the two counts
				// come from the handle section.
				foreach (string line in new[] { "FirstCar = M", "BrakeNotchCount = 7", "PowerNotchCount = 4", "HoldingSpeedBrake = true",
					"MaximumPressure = 440000", "MotorcarCount = 4", "TrailerCount = 2", "CarLength = 20" })
					Assert.Contains(line + "\n", parameters);

				Assert.True(File.Exists(folder.PathOf("out\\line - route\\mytrain\\Notch\\Notch.txt")));
				// The forces stand in the ratio 1 : 2 : 2.5 : 3, as do the first fields of the
				// four acceleration curves.
				Assert.Contains("\n0,14340.28,28680.56,35850.7,43020.84\n", folder.Read("out\\line - route\\mytrain\\Notch\\Power\\Force.csv"));
				Assert.Contains("\nRequiredNotch_Up,2,3,4,5\nRequiredNotch_Down,0,1,2,3\n", folder.Read("out\\line - route\\mytrain\\Notch\\Power\\Params.csv"));
				Assert.True(File.Exists(folder.PathOf("out\\line - route\\mytrain\\Notch\\Brake\\Current0.csv")));

				// Each motor wave is listed under the index in its file name.
				Assert.Contains("[Motor]\n0 = Motor0.wav\n1 = Motor1.wav\n", folder.Read("out\\line - route\\mytrain\\Sound.cfg"));
				Assert.True(File.Exists(folder.PathOf("out\\line - route\\mytrain\\MotorNoise\\MotorNoise.txt")));
				// Wave 1 is sampled at 44100 Hz, so its pitch is halved.
				Assert.Contains("\n0.4,0,0.4,", folder.Read("out\\line - route\\mytrain\\MotorNoise\\PowerFreq.csv"));
				Assert.Contains("\n0,1,0,0,", folder.Read("out\\line - route\\mytrain\\MotorNoise\\PowerVol.csv"));

				// The pressure gauge's Maximum of 10 in kgf/cm2 appears as 980, and the needles,
				// lamp and numbers keep the points given in Panel.cfg.
				string panel = folder.Read("out\\line - route\\mytrain\\Panel2.cfg");
				foreach (string section in new[] { "DaytimeImage = D3D" + s + "panel.bmp\nTransparentColor = 0000FF\n",
					"[Needle]\nSubject = kmph\nLocation = 300, 150\n", "[Needle]\nSubject = bc\n", "Maximum = 980\n",
					"[Needle]\nLocation = 400, 150\nSubject = hour\n", "[PilotLamp]\nSubject = door\nLocation = 200, 50\n",
					"[DigitalNumber]\nSubject = brake\n", "[DigitalNumber]\nSubject = kmphd2\nLocation = 50, 50\n" })
					Assert.Contains(section, panel);
				// A gauge without a cover gives the section before it no layer line.
				foreach (string section in panel.Split(new[] { "\n[" }, StringSplitOptions.None))
					Assert.True(Regex.Matches(section, "^Layer = ", RegexOptions.Multiline).Count <= (section.StartsWith("This]") ? 0 : 1), section);
				// The gauge backgrounds are merged into the panel image, their blue left out.
				using (Bitmap image = new Bitmap(folder.PathOf("out\\line - route\\mytrain\\D3D\\panel.bmp")))
				{
					// press.bmp is 80 pixels wide and centred on 100, 150, so it spans x 60 to
					// 140. x 130 lies in its yellow right half, while x 70 lies in its blue left
					// half and shows the gray panel. speed.bmp spans 250 to 350, and the lamp at
					// corner 200, 50 covers 205, 55 with its off image.
					Assert.Equal(Color.Yellow.ToArgb(), image.GetPixel(130, 150).ToArgb());
					Assert.Equal(Color.Gray.ToArgb(), image.GetPixel(70, 150).ToArgb());
					Assert.Equal(Color.Red.ToArgb(), image.GetPixel(330, 150).ToArgb());
					Assert.Equal(Color.Olive.ToArgb(), image.GetPixel(205, 55).ToArgb());
				}
				// The speedometer image is also written beside the merged panel image.
				Assert.True(File.Exists(folder.PathOf("out\\line - route\\mytrain\\D3D\\speed.bmp")));
			}
		}

		[Fact]
		public void TrainDataWithTrailingCommasAndFewerCurvesThanNotchesConverts()
		{
			using (TestFolder folder = new TestFolder())
			{
				string routePath = writeRoute(folder, "BVE1220000");
				// Overwrites the train data from writeRoute with two acceleration curves for four
				// power notches and a trailing comma on each curve and motor row; the other files
				// stay.
				folder.Write("Train\\mytrain\\train.dat", "BVE1220000",
					"#ACCELERATION", "1.0,1.0,20,40,0.99,", "3.0,3.0,35,60,0.99,", "#DECELERATION", "4.0",
					"#HANDLE", "0", "4", "7", "1", "#MOTOR_P1", "0,100,127,", "0,120,100,", "1,80,64,", "#");

				string log = Window.Convert(routePath, folder.PathOf("out"), false);

				// The top notch takes the last curve, and the file is written to its end.
				string parameters = folder.Read("out\\line - route\\mytrain\\Parameters.txt");
				Assert.Contains("ReferenceAcceleration = 4\n", parameters);
				Assert.Contains("HoldingTime = ", parameters);
				Assert.DoesNotMatch("Warning: .*Parameters.txt", log);
				// The trailing commas leave the motor fields in place, as this pitch row matches
				// the first test's.
				Assert.Contains("\n0.4,0,0.4,", folder.Read("out\\line - route\\mytrain\\MotorNoise\\PowerFreq.csv"));
			}
		}

		[Fact]
		public void UnsupportedTrainVersionIsReported()
		{
			using (TestFolder folder = new TestFolder())
			{
				string log = Window.Convert(writeRoute(folder, "BVE9990000"), folder.PathOf("out"), false);

				// The warning quotes the version without its BVE prefix, and no Vehicle.txt is
				// written.
				Assert.Contains("Warning: Unsupported format '9990000': ", log);
				Assert.False(File.Exists(folder.PathOf("out\\line - route\\mytrain\\Vehicle.txt")));
			}
		}
	}
}
