using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Evtarel.Bvets.Converter.Tests
{
	/// <summary>
	/// The route file converted to Map.txt from the main window.
	/// </summary>
	public class RouteTests
	{
		static readonly string[] route =
		{
			"With Route",
			".Comment Test line",
			".Signal(1) 25",
			"With Structure",
			".Rail(0) rails\\rail0.csv",
			".Rail(1) rails\\rail1.csv",
			".Ground(0) ground\\grass.csv",
			".WallL(0) walls\\wall.csv",
			".DikeR(0) walls\\dike.csv",
			".Pole(1;0) poles\\pole.csv",
			".FreeObj(0) objects\\tree.csv",
			"With Texture",
			".Background(0) bg\\sky.bmp",
			"Signal(0) signals\\sig;signals\\glare",
			"$Sub(1) = 7",
			"With Track",
			"0",
			".Fog 100;500;128;128;128",
			".Wall 0;-1;0",
			".Dike 0;1;0",
			".Pole 0;1;0;50;0",
			"100,.Curve 600;50,.Pitch 5",
			"150",
			".RailStart 1;3.8;0;1",
			".FreeObj 1;0;$Sub(1);0;0",
			".Section 0;1;2",
			"200",
			".Signal 2;;-3;5",
			".Sta Alpha;10.0000;10.0030;0;1;0;0;;30;100;;",
			".Stop 1",
			".Limit 60;-1;0",
			".Beacon 3;0;1;5",
			".PreTrain 10.0100",
			"300",
			".RailEnd 1;3.8;0",
			".FreeObj 0;0;$Rnd(2;2);0;0",
			"Texture.Background(9).X 2",
			"310,.SigF 0;0;2;4",
			"320,.RailType 0;300",
			"\"Track.Limit(-5;1;0) \"",
		};

		static string convert(TestFolder folder, bool sort, out string log)
		{
			string routePath = folder.Write("railway\\route\\line\\route.txt", route);
			log = Window.Convert(routePath, folder.PathOf("out"), sort);
			return folder.Read("out\\line - route\\Map.txt");
		}

		static List<string> distances(string map)
		{
			return Regex.Matches(map, @"^([\d.]+);$", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
		}

		[Fact]
		public void StatementsFollowTheRouteUnsorted()
		{
			using (TestFolder folder = new TestFolder())
			{
				string log;
				string map = convert(folder, false, out log);

				Assert.StartsWith("BveTs Map 2.02\nStructure.Load('Structures.csv');", map);
				Assert.Contains("Section.SetSpeedLimit(0, 25, null, ", map);
				// Statements stay in the order of the route; a distance is written again when it
				// comes back.
				Assert.Equal(new[] { "0", "50", "100", "150", "200", "200.5", "200", "275", "300", "320", "300", "1105" }, distances(map));
				string[] expected =
				{
					"0;", "\tRepeater['Rail0'].Begin0('', 1, 24.99, 25, 'rail0');",
					"\tRepeater['Ground'].Begin0('Height', 0, 24.99, 25, 'grass_1');",
					"\tBackground.Change('sky');",
					"\tLegacy.Fog(100, 500, 128, 128, 128);",
					"\tRepeater['WallL0'].Begin0('', 1, 24.99, 25, 'wall');",
					"\tRepeater['DikeR0'].Begin0('', 1, 24.99, 25, 'dike');",
					"50;", "\tRepeater['Pole0'].Begin('', 0, 0, 0, 0, 0, 0, 1, 24.99, 50, 'pole');",
					"100;", "\tLegacy.Curve(600, 0.05);", "\tLegacy.Pitch(5);",
					"150;", "\tRepeater['Rail1'].Begin0('1', 1, 24.99, 25, 'rail1');", "\tTrack['1'].Position(3.8, 0);",
					"\tStructure['tree'].Put('1', 7, 0, 0, 0, 0, 0, 1, 24.99);", "\tSection.Begin(0, 1, 2);",
					"200;", "\tSection.Begin(0, 2);", "\tSignal['Type2'].Put(0, '', -3, 5, 0, 0, 0, 0, 1, 24.99);",
					"\tStation['Sta0'].Put(1, -5, 5);", "\tStructure['stop'].Put('', 1.9, 0, 0, 0, 0, 0, 1, 24.99);",
					"\tSpeedLimit.Begin(60);", "\tStructure['speedlim'].Put('', -2.2, 0, 0, 0, 0, 0, 1, 24.99);",
					"\tStructure['beacon0'].Put('', 0, 0, 0, 0, 0, 0, 1, 24.99);",
					"200.5;", "\tBeacon.Put(3, 1, 5);",
					"200;", "\tPreTrain.Pass('10:01:00');",
					"275;", "\tTrack['1'].Position(3.8, 0);",
					"300;", "\tTrack['1'].Position(3.8, 0);", "\tRepeater['Rail1'].End();",
					"\tStructure['tree'].Put('', 2, 0, 0, 0, 0, 0, 1, 24.99);",
					"\tSignal['Type0'].Put(0, '', 2, 4, 10, 0, 0, 0, 1, 24.99);",
					// A rail structure index out of range becomes 0, and a negative limit with a
					// sign, quoted with a trailing space, ends the limit with the end sign.
					"320;", "\tRepeater['Rail0'].Begin0('', 1, 24.99, 25, 'rail0');", "\tSpeedLimit.End();",
					"300;", "\tStructure['speedlimend'].Put('', 2.2, 0, 20, 0, 0, 0, 1, 24.99);",
					"1105;", "\tSection.Begin(255);",
				};
				int at = 0;
				foreach (string line in expected)
				{
					at = map.IndexOf(line + "\n", at);
					Assert.True(at >= 0, "Missing or out of order: " + line);
				}
				Assert.Contains("Structure['speedlim6'].Put(", map);
				Assert.Contains("Structure['speedlim0'].Put(", map);
			}
		}

		[Fact]
		public void SortedMapGroupsStatementsByRisingDistance()
		{
			using (TestFolder folder = new TestFolder())
			{
				string log;
				string map = convert(folder, true, out log);

				Assert.Equal(new[] { "0", "50", "100", "150", "200", "200.5", "275", "300", "320", "1105" }, distances(map));
				Assert.Contains("\tStructure['beacon0'].Put('', 0, 0, 0, 0, 0, 0, 1, 24.99);\n\tPreTrain.Pass('10:01:00');\n200.5;", map);
			}
		}

		[Fact]
		public void ErrorLineGivesWarningWithFileAndLineWhileTheRestConverts()
		{
			using (TestFolder folder = new TestFolder())
			{
				string log;
				string map = convert(folder, false, out log);

				string routePath = folder.PathOf("railway\\route\\line\\route.txt");
				Assert.Contains("Warning: Object reference not set to an instance of an object: " + routePath + " (line 37)", log);
				Assert.Contains("Warning: Unable to find the specified file. 'rails\\rail0.csv': " + routePath + " (line 5)", log);
				// The line after the error is converted.
				Assert.Contains("\tSignal['Type0'].Put(0, '', 2, 4, 10, 0, 0, 0, 1, 24.99);", map);
				Assert.True(File.Exists(folder.PathOf("out\\line - route.txt")));
			}
		}

		[Fact]
		public void ListKeysAreUniqueFileNamesAndRepeatedSourcesShareTheirPair()
		{
			ConvertingPathsList list = new ConvertingPathsList();
			var rail = list.Add("rails\\Rail.csv", "rails\\Rail.x");
			var other = list.Add("other\\rail.b3d", "other\\rail.x");
			var sigpole = list.Add(string.Empty, "Default\\SigPole.x");

			Assert.Equal("rail", rail.Key);
			Assert.Equal("rail_1", other.Key);
			Assert.Equal("sigpole", sigpole.Key);
			// The same source, or with no source the same destination, gives the pair it has.
			Assert.Same(rail.Value, list.Add("rails\\Rail.csv", "rails\\Elsewhere.x").Value);
			Assert.Same(sigpole.Value, list.Add(string.Empty, "Default\\SigPole.x").Value);
			Assert.Equal("sigpole_1", list.Add(string.Empty, "Other\\SigPole.x").Key);
			Assert.Equal(new[] { "rail", "rail_1", "sigpole", "sigpole_1" }, list.Select(pair => pair.Key).ToArray());
		}
	}
}
