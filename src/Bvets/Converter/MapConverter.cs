/*
 * Converts a comma-separated legacy route file into a map script. Convert reads the file line by
 * line in Shift_JIS, splits each line at commas into commands, and sends each parsed Statement
 * through switchMethod to one of the readWith handlers. The handlers fill resource lists, station
 * and signal tables and per-track state, and emit statements through the MapWriterBase that
 * sortEnabled selects. Many handlers move the writer's distance to place a statement before or
 * after the current point, then set it back to currentDistance. After the last line, Convert
 * writes the signal speed header and the closing sections and pre-train pass, writes the file, and
 * may then fill in the first station's arrival announce. The constructor must run first, because
 * it builds the per-track nodes and the pole key rows that createDefaultMesh and readWithTrack
 * index into.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.VisualBasic;
using System.Globalization;

using Evtarel.Bvets.Parsing;
using Evtarel.Bve.Converter;

namespace Evtarel.Bvets.Converter
{
	/// <summary>マッププログラムを作成します。</summary>
	public class MapConverter
	{
		#region 定数

		/// <summary>背景のコーナーの数を取得します。</summary>
		const Int32 backgroundCornerCount = 24;

		/// <summary>トラックの数を返します。</summary>
		const Int32 trackCount = 16;
		
		#endregion

		#region プロパティ

		/// <summary>StructureListを取得します</summary>
		public ConvertingPathsList StructureList { get { return structureList; } }

		/// <summary>TextureListを取得します</summary>
		public ConvertingPathsList TextureList { get { return textureList; } }

		/// <summary>StationListを取得します</summary>
		public List<StationParams> StationList { get { return staList; } }

		/// <summary>信号リストを取得します</summary>
		public SignalPath[] SignalList { get { return sigList; } }

		/// <summary>SoundListを取得します</summary>
		public ConvertingPathsList SoundList { get { return soundList; } }
		
		/// <summary>Sound3DListを取得します</summary>
		public ConvertingPathsList Sound3DList { get { return sound3DList; } }

		/// <summary>VehicleNameを取得します</summary>
		public string VehicleName { get { return vehicleName; } }

		#endregion

		#region public methods

		/// <summary>コンストラクタ</summary>
		public MapConverter(IAppendText form)
		{
			this.form = form;
			// Seeding with a fixed value makes whatever is drawn from VariableReplacer.Rand repeat
			// on every run, so the same route converts to the same map each time.
			VariableReplacer.Rand = new Random(0);
			for (Int32 i = 0; i < trackCount; i++) { lastRailNode[i] = new TrackNode(); }
			// Track 0 starts visible, which matches the Rail0 repeater that loading rail structure
			// 0 begins; every other track stays hidden until a railstart command.
			lastRailNode[0].Visible = true;
			for (Int32 i = 0; i < trackCount; i++) { lastPole[i] = new PoleNode(); }
			for (Int32 i = 0; i < trackCount; i++) { lastWallL[i] = new WallDikeNode(); }
			for (Int32 i = 0; i < trackCount; i++) { lastWallR[i] = new WallDikeNode(); }
			for (Int32 i = 0; i < trackCount; i++) { lastDikeL[i] = new WallDikeNode(); }
			for (Int32 i = 0; i < trackCount; i++) { lastDikeR[i] = new WallDikeNode(); }
			// A negative speed marks a signal slot that Route.Signal has not set; the header
			// writes it as null.
			for (Int32 i = 0; i < signalSpeeds.Length; i++) { signalSpeeds[i] = -1.0f; }
			// Each pole row is indexed by structure number; createDefaultMesh writes slot 0 of all
			// four rows, so these arrays must exist before it runs.
			for (Int32 i = 0; i < keysPole.Length; i++) { keysPole[i] = new String[256]; }
		}

		/// <summary>路線ファイルをマップに変換します</summary>
		public void Convert(String refPath, String outPath, Boolean sortEnabled)
		{
			// Kept for warnings and for finding the train folder in readWithTrain.
			this.refFilePath = refPath;
			// Default meshes are registered before parsing, so the slot-0 keys for rail, ground,
			// background, beacons and poles exist even if the route never loads its own.
			createDefaultMesh();
			this.sortEnabled = sortEnabled;

			// オブジェクト・サウンドディレクトリ取得
			String dir = Parser.LastSplitLeft(refPath.ToLower(), Path.DirectorySeparatorChar + "railway" + Path.DirectorySeparatorChar);
			// The object and sound directories are used only in File.Exists checks that raise
			// warnings; a missing file never stops the conversion.
			objectDirectory = Parser.CombinePath(dir, "railway" + Path.DirectorySeparatorChar + "object");
			soundDirectory = Parser.CombinePath(dir, "railway" + Path.DirectorySeparatorChar + "sound");

			// Without a Cycle.Ground command, ground index i repeats only ground structure i; for
			// example, Track.Ground 3 uses keysGround[3] alone.
			for (Int32 i = 0; i < groundPtn.Length; i++) { groundPtn[i] = new Int32[] { i }; }
			this.form.AddProgress("Convert route " + refPath + " to map " + outPath);
			// The writer type is fixed for the whole run; sortEnabled is also read again in
			// writeSignal when it counts sections.
			if (sortEnabled)
				this.writter = new MapWriterWithSort();
			else
				this.writter = new MapWriter();

			// FileShare.ReadWrite lets the route be read while another program still has it open
			// for writing.
			using (FileStream fs = new FileStream(refPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (StreamReader sr = new StreamReader(fs, System.Text.Encoding.GetEncoding("Shift_JIS")))
			{
				// These defaults are added before any route command, at the writer's starting
				// distance, so the route's own fog, adhesion and accuracy commands override them
				// later.
				writter.AddStatment("Legacy.Fog(10000, 20000, 255, 255, 255);");
				writter.AddStatment("Adhesion.Change(0.35, 0, 0.01);");
				const Single irr_rate = 1.584893f;
				writter.AddStatment("Irregularity.Change({0}, {1}, {2}, 50, 50, 50);",
					(0.0008f * irr_rate).ToString(invc),
					(0.0005f * irr_rate).ToString(invc),
					(0.000315f * irr_rate).ToString(invc)
				);
				// lineNumber counts physical lines, so every comma-separated command on one line
				// reports the same number in warnings.
				lineNumber = 0;
				String extension = String.Empty;
				String line;
				while ((line = sr.ReadLine()) != null)
				{
					lineNumber++;
					// The split has no quote handling: a quoted value that contains a comma is cut
					// apart, and removeQuot only ever sees one piece.
					string[] commands = line.Split(new char[] { ',' });
					foreach (string command in commands)
					{
						// Each command has its own try block, so a bad command becomes a warning
						// and the rest of the line is still converted.
						try
						{
							String cmd = command;
							cmd = cmd.Trim();
							cmd = removeQuot(cmd);
							if (cmd.Length == 0) continue;
							if (cmd.Substring(0, 1) == ";")
							{
								// A leading ';' makes the rest of the piece a '#' comment in the
								// output.
								writter.AddStatment("#" + cmd.Substring(1));
							}
							else if (Parser.SplitLeft(cmd, " ").ToLower() == "with")
							{
								// With keeps only the text after the first space as the prefix,
								// for example "With Track" gives "Track", and it stays in force
								// until the next With.
								extension = Parser.SplitRight(cmd, " ").TrimStart();
							}
							else
							{
								if (cmd.ToCharArray()[0] >= '0' && cmd.ToCharArray()[0] <= '9') cmd = " " + cmd;		// 0.0カンマ対策
								// With the prefix "Track", ".Curve 600" becomes "Track.Curve 600"
								// before parsing.
								if (cmd.Substring(0, 1) == ".") cmd = extension + cmd;
								// A new Statement is built per command, but all of them share the
								// one VariableReplacer whose slots $sub fills.
								Statement methods = new Statement(variable);
								methods.Parse(cmd);
								switchMethod(methods);
							}
						}
						catch (Exception ex)
						{
							// The exception text is reported against the route file and the
							// current line, then the loop moves on to the next command.
							form.AddWarning(ex.Message, refFilePath, lineNumber);
						}
					}
				}
				// The header is written once the whole route is read, so every route.signal reaches it.
				// Slot 0 is always speed 0. Other slots are written as null unless route.signal sets them.
				signalSpeeds[0] = 0.0f;
				// For example, if Route.Signal(1) set 25 and nothing else was set, the string
				// becomes "0, 25, null, null, ..." with one entry for each of the 256 slots.
				String signalSpeedString = String.Empty;
				Int32 i = 0;
				for (; ; )
				{
					signalSpeedString += signalSpeeds[i] >= 0.0f ? signalSpeeds[i].ToString(invc) : "null";
					i++;
					if (i >= signalSpeeds.Length) break;
					signalSpeedString += ", ";
				}
				this.writter.AddHeader("Section.SetSpeedLimit({0});", signalSpeedString);
			}

			// The closing sections go 900 m past the end of the last stop; with no Track.Stop at
			// all, lastStopDist is still -25, which gives 875.
			writter.CurrentDistance = lastStopDist + 300 + 600;
			// Four Section.Begin statements with the highest signal index are written at that same
			// distance.
			for (Int32 j = 0; j < 4; j++)
				writeSection(signalSpeeds.Length - 1);

			// If the last Track.Pretrain time was earlier than the latest time already passed, the
			// latest time is written again at the last pre-train distance, so the final pass never
			// goes back in time.
			if (lastPreTrain.Time < preTrainTimeMax)
			{
				writter.CurrentDistance = (Int32)lastPreTrain.Distance;
				writter.AddStatment("PreTrain.Pass('{0}');", Parser.GetHhmmss((Int32)preTrainTimeMax));
			}
			// The map is written before the announce step below, which changes only firstSta in
			// StationList and not the output file.
			writter.WriteToFile(outPath);

			if (staList.Count != 0 && firstSta != null)
			{
				// The scan runs from the largest announce distance down and stops at the first one
				// before the first stop; for example, with announces at 800 and 1500 and the first
				// stop at 1200, 1500 is skipped and 800 is chosen.
				for (Int32 j = announceList.Count - 1; j >= 0; j--)
				{
					if (announceList.Keys[j] < firstSta.Distance)
					{
						// An announce already set on the station is kept, and the loop ends.
						if (firstSta.ArrivalAnnounce.Length != 0)
							break;
						firstSta.ArrivalAnnounce = announceList.Values[j];
						return;
					}
				}
			}
		}

		/// <summary>BackgroundListを取得します</summary>
		public BackgroundParams[] BackgroundList { get { return bgList; } }

		/// <summary>Descriptionを取得します</summary>
		public string Description { get { return description; } }

		#endregion

		#region 定義

		private IAppendText form;          // フォーム
		private MapWriterBase writter = null;

		private String refFilePath;
		private Int32 lineNumber;
		/// <summary>
		/// Integer metres taken from the last bare-number command; handlers that move the writer's
		/// distance restore it to this value.
		/// </summary>
		private Int32 currentDistance;
		private Boolean sortEnabled;		// ソート有効か
		/// <summary>
		/// Set by Train.Folder when the train folder has no Ats.cfg; it enables the approach beacon
		/// written by Track.Stop.
		/// </summary>
		private Boolean defaultAts;
		/// <summary>
		/// Passenger rate of the last station that is not a pass-through; each new station receives
		/// it as its previous rate.
		/// </summary>
		private Single oldPassengerRate;
		/// <summary>
		/// Highest distance at which a section began, so section distances never go backwards even
		/// when commands come out of order.
		/// </summary>
		private Int32 sectionDistMax;
		/// <summary>
		/// Distance of the last pattern or plimit beacon; the next pattern beacon is placed no
		/// earlier than this.
		/// </summary>
		private Int32 lastPatternDist;
		/// <summary>
		/// Latest pre-train time already written; -1 while none has been written.
		/// </summary>
		private Int32 preTrainTimeMax = -1;
		/// <summary>
		/// Distance where the last stop ends, rounded up; Track.Stop's approach beacon and
		/// Convert's closing sections are placed from it.
		/// </summary>
		private Int32 lastStopDist = -25;
		/// <summary>
		/// The station whose stop has the smallest distance; Convert gives it an arrival announce.
		/// </summary>
		private StationParams firstSta;

		private ConvertingPathsList structureList = new ConvertingPathsList();   // 図形リスト
		private List<StationParams> staList = new List<StationParams>();
		/// <summary>
		/// Background slots by route index; a slot stays null until Texture.Background loads it.
		/// </summary>
		private BackgroundParams[] bgList = new BackgroundParams[256];
		private ConvertingPathsList textureList = new ConvertingPathsList();   // テクスチャリスト
		private SignalPath[] sigList = new SignalPath[256];
		private ConvertingPathsList soundList = new ConvertingPathsList();      // サウンドリスト
		private ConvertingPathsList sound3DList = new ConvertingPathsList();      // 3Dサウンドリスト

		private String vehicleName = String.Empty;   // 列車名
		/// <summary>
		/// An empty culture name gives the invariant culture, so every number is written with '.'
		/// as the decimal mark whatever the machine's locale.
		/// </summary>
		private CultureInfo invc = new CultureInfo("");
		private VariableReplacer variable = new VariableReplacer();
		/// <summary>
		/// Rolling and flange noise indexes by rail type, set by Train.Run and Train.Flange and
		/// read by Track.RailType on track 0.
		/// </summary>
		private Int32[] runIndexes = new Int32[256];
		private Int32[] flangeIndexes = new Int32[256];
		/// <summary>
		/// Speed for each signal index; the constructor sets every entry to -1.
		/// </summary>
		private Single[] signalSpeeds = new Single[256];
		/// <summary>
		/// Ground structure indexes repeated for each Track.Ground index.
		/// </summary>
		private Int32[][] groundPtn = new Int32[256][];
		/// <summary>
		/// Distances of every Section.Begin from Track.Section or Track.Signal, in order and never
		/// decreasing; writeSignal counts them to find a signal's section offset.
		/// </summary>
		private List<Int32> sections = new List<Int32>();

		/// <summary>
		/// Per-track state for tracks 0 to 15; node objects are changed in place, so a change made
		/// through a local variable persists for later commands.
		/// </summary>
		private TrackNode[] lastRailNode = new TrackNode[trackCount];
		private PoleNode[] lastPole = new PoleNode[trackCount];
		private WallDikeNode[] lastWallL = new WallDikeNode[trackCount];
		private WallDikeNode[] lastWallR = new WallDikeNode[trackCount];
		private WallDikeNode[] lastDikeL = new WallDikeNode[trackCount];
		private WallDikeNode[] lastDikeR = new WallDikeNode[trackCount];
		/// <summary>
		/// Last fog written; Track.Fog copies it so that values left out of a command carry
		/// forward.
		/// </summary>
		private FogNode lastFog = new FogNode();
		private PreTrainNode lastPreTrain = new PreTrainNode();

		/// <summary>
		/// Structure keys by route index; a slot is null until loaded, and 0 holds the default mesh
		/// where createDefaultMesh set one.
		/// </summary>
		private String[] keysRail = new String[256];
		private String[] keysWallL = new String[256];
		private String[] keysWallR = new String[256];
		private String[] keysDikeL = new String[256];
		private String[] keysDikeR = new String[256];
		private String[] keysGround = new String[256];
		private String[] keysFreeObj = new String[65536];
		private String[] keysFormR = new String[256];
		private String[] keysFormL = new String[256];
		private String[] keysFormCR = new String[256];
		private String[] keysFormCL = new String[256];
		private String[] keysRoofL = new String[256];
		private String[] keysRoofR = new String[256];
		private String[] keysRoofCL = new String[256];
		private String[] keysRoofCR = new String[256];
		private String[] keysCrackR = new String[256];
		private String[] keysCrackL = new String[256];
		/// <summary>
		/// Indexed [overhead-line count 0..3][structure index 0..255].
		/// </summary>
		private String[][] keysPole = new String[4][];
		/// <summary>
		/// Slots 0 to 4 hold the default beacon meshes; 5 to 7 are empty strings.
		/// </summary>
		private String[] keysBeacon = new String[256];
		private String[] keysBackGround = new String[256];

		private String objectDirectory = String.Empty;
		private String soundDirectory = String.Empty;
		private String description = String.Empty;
		/// <summary>
		/// Announce sound keys by distance; a second announce at the same distance replaces the
		/// first.
		/// </summary>
		private SortedList<Int32, String> announceList = new SortedList<Int32, String>();
		#endregion

		#region パーサ関数

		/// <summary>パースした値を取得します</summary>
		private Single param(String str, Single dflt, Single min, Single max)
		{
			// Conversion.Val reads the leading number of the text, so "12.5m" gives 12.5; an empty
			// string returns the default without calling Val.
			if (str.Length != 0)
			{
				try
				{
					Single value = (Single)Conversion.Val(str);
					// Out-of-range values are replaced by the default, not clamped; for example,
					// param("300", 0.0f, 0.0f, 255.0f) returns 0.
					if (value > max || value < min) value = dflt;
					return value;
				}
				catch (Exception)
				{
					return dflt;
				}
			}
			else
			{
				return dflt;
			}
		}

		/// <summary>パースした値を取得します</summary>
		private Single param(String str, Single dflt)
		{
			if (str.Length != 0)
			{
				try
				{
					// Unlike the overload above, this one has no range check, so any number Val
					// finds is returned.
					Single value = (Single)Conversion.Val(str);
					return value;
				}
				catch (Exception)
				{
					return dflt;
				}
			}
			else
			{
				return dflt;
			}
		}

		/// <summary>パースした値を取得します</summary>
		private Int32 param(String str, Int32 dflt, Int32 min, Int32 max)
		{
			if (str.Length != 0)
			{
				try
				{
					// The cast from double truncates toward zero before the range check, so "2.9"
					// gives 2 and "-0.5" gives 0.
					Int32 value = (Int32)Conversion.Val(str);
					if (value > max || value < min) value = dflt;
					return value;
				}
				catch (Exception)
				{
					return dflt;
				}
			}
			else
			{
				return dflt;
			}
		}

		/// <summary>パースした値を取得します</summary>
		private Int32 param(String str, Int32 dflt)
		{
			if (str.Length != 0)
			{
				try
				{
					// Same truncation as above, with no range check.
					Int32 value = (Int32)Conversion.Val(str);
					return value;
				}
				catch (Exception)
				{
					return dflt;
				}
			}
			else
			{
				return dflt;
			}
		}

		/// <summary>パースした値を取得します</summary>
		private Boolean param(String str, Boolean dflt)
		{
			if (str.Length != 0)
			{
				try
				{
					// Any value that truncates to nonzero is true, so "0.4" is false and "1" or
					// "-2" is true.
					return (Int32)Conversion.Val(str) != 0;
				}
				catch (Exception)
				{
					return dflt;
				}
			}
			else
			{
				return dflt;
			}
		}

		private String removeQuot(String str)
		{
			// Only one pair of quotes around the whole text is removed, for example "\"a.x\""
			// becomes a.x; a single quote character on its own is returned unchanged.
			Int32 len = str.Length;
			if (len >= 2)
			{
				if (str.Substring(0, 1) == "\"" && str.Substring(len - 1, 1) == "\"")
				{
					return str.Substring(1, len - 2);
				}
			}
			return str;
		}

		#endregion

		#region 既定の図形

		/// <summary>既定の図形をリストに追加します</summary>
		private void createDefaultMesh()
		{
			// Only the rail, ground and background defaults keep their keys here, in slot 0 of
			// their key arrays.
			keysRail[0] = structureList.Add(String.Empty, Parser.CombinePath(StructureConverter.DefaultDirectory, "Ballast.x")).Key;
			keysGround[0] = structureList.Add(String.Empty, Parser.CombinePath(StructureConverter.DefaultDirectory, "Grass.x")).Key;
			keysBackGround[0] = structureList.Add(String.Empty, Parser.CombinePath(StructureConverter.DefaultDirectory, "Bg_Fine.x")).Key;
			// The keys of the signal pole, speed-limit and stop meshes are not stored;
			// readWithTrack refers to structures by literal names such as 'sigpole', 'speedlimend'
			// and 'stop'.
			structureList.Add(String.Empty, Parser.CombinePath(StructureConverter.DefaultDirectory, "SigPole.x"));
			structureList.Add(String.Empty, Parser.CombinePath(StructureConverter.DefaultDirectory, "SpeedlimL.x"));
			structureList.Add(String.Empty, Parser.CombinePath(StructureConverter.DefaultDirectory, "Speedlim.x"));
			structureList.Add(String.Empty, Parser.CombinePath(StructureConverter.DefaultDirectory, "SpeedlimR.x"));
			structureList.Add(String.Empty, Parser.CombinePath(StructureConverter.DefaultDirectory, "SpeedlimEnd.x"));
			structureList.Add(String.Empty, Parser.CombinePath(StructureConverter.DefaultDirectory, "SpeedlimPole.x"));
			// Speedlim0 to Speedlim9 are the digit meshes that Track.Limit places one per digit.
			for (Int32 i = 0; i < 10; i++)
			{
				structureList.Add(String.Empty, Parser.CombinePath(StructureConverter.DefaultDirectory, "Speedlim" + i.ToString(invc) + ".x"));
			}
			structureList.Add(String.Empty, Parser.CombinePath(StructureConverter.DefaultDirectory, "Stop.x"));
			// Beacon meshes 0 to 4 go into keysBeacon so Track.Transponder and Track.Beacon can
			// place them by type.
			for (Int32 i = 0; i < 5; i++)
			{
				String beaconName = "Beacon" + i.ToString(invc);
				keysBeacon[i] = structureList.Add(String.Empty, Parser.CombinePath(StructureConverter.DefaultDirectory, beaconName + ".x")).Key;
			}
			for (Int32 i = 5; i < 8; i++)
			{
				keysBeacon[i] = String.Empty;
			}
			// Pole meshes for line counts 0 to 3 fill structure slot 0 of each keysPole row.
			for (Int32 i = 0; i < 4; i++)
			{
				String poleName = "Pole" + i.ToString(invc);
				keysPole[i][0] = structureList.Add(String.Empty, Parser.CombinePath(StructureConverter.DefaultDirectory, poleName + ".x")).Key;
			}
		}

		#endregion

		#region メソッド切り替えロジック

		private void switchMethod(Statement methods)
		{
			// The first part's method name is matched case-sensitively, and names not listed are
			// ignored silently.
			switch (methods[0].MethodName)
			{
				case "":
					// A bare number sets the distance; negatives fall outside the range and become
					// 0, and "1234.7" becomes 1234 through the Int32 cast.
					currentDistance = (Int32)param(methods[0].Params[0], 0, 0, Single.MaxValue);
					writter.CurrentDistance = currentDistance;
					break;
				case "$sub":
					// Only the form $Sub(n) = text stores a value; an index outside 0..255 writes
					// slot 0.
					if (methods[1].MethodName == "=")
					{
						Int32 index = param(methods[0].Params[0], 0, 0, 255);
						variable.Variable[index] = methods[1].Params[0];
					}
					break;
				case "route":
					readWithRoute(methods);
					break;
				case "train":
					readWithTrain(methods);
					break;
				case "texture":
					readWithTexture(methods);
					break;
				case "structure":
					readWithStructure(methods);
					break;
				case "signal":
					readWithSignal(methods);
					break;
				case "cycle":
					readWithCycle(methods);
					break;
				case "track":
					readWithTrack(methods);
					break;
			}
		}
		#endregion

		#region read with methods
        private void readWithTrain(Statement methods)
		{
			Single value;
			String path;
			// Subcommand names are lowercased here, unlike the top-level name in switchMethod.
			switch (methods[1].MethodName.ToLower())
			{
				case "folder":
					vehicleName = methods[1].Params[0];
					// The train folder is looked for as Train\<name>\Ats.cfg beside the railway
					// folder; if the file is missing, defaultAts turns on.
					String directory = Parser.LastSplitLeft(refFilePath.ToLower(), Path.DirectorySeparatorChar + "railway");
					path = Parser.CombinePath(directory, "Train" + Path.DirectorySeparatorChar + vehicleName + Path.DirectorySeparatorChar + "Ats.cfg");
					defaultAts = File.Exists(path) == false;
					break;
				case "run":
				case "rail":
					// Run and Rail write the same table; for example, Train.Run(2) 5 sets
					// runIndexes[2] to 5, and a later RailType of 2 on track 0 selects rolling
					// noise 5.
					runIndexes[param(methods[1].Params[0], 0, 0, runIndexes.Length - 1)] = param(methods[2].Params[0], 0);
					break;
				case "flange":
					flangeIndexes[param(methods[1].Params[0], 0, 0, flangeIndexes.Length - 1)] = param(methods[2].Params[0], 0);
					break;
				case "gauge":
					// Gauge is given in millimetres and written in metres, so the default 1067
					// becomes 1.067.
					value = param(methods[1].Params[0], 1067.0f) / 1000.0f;
					writter.AddStatment("Curve.SetGauge({0});", value.ToString(invc));
					break;
				// Accepted and ignored, like the other cases with no body.
				case "timetable":
				case "interval":
					break;
			}
        }

        private void readWithRoute(Statement methods)
		{
			Int32 in_int;
			Single value;
			Single in_x;
			switch (methods[1].MethodName.ToLower())
			{
				case "comment":
                    // Line breaks are replaced with spaces so the description stays on one line.
                    description = methods[1].Params[0];
                    description = description.Replace("\r\n", " ");
                    description = description.Replace("\r", " ");
                    description = description.Replace("\n", " ");
                    break;
				case "timetable":
				case "change":
				case "runinterval":
				case "developerid":
					break;
				case "gauge":
					value = param(methods[1].Params[0], 1067.0f) / 1000.0f;
					writter.AddStatment("Curve.SetGauge({0});", value.ToString(invc));
					break;
				case "signal":
					// Route.Signal(2) 45 stores 45 in slot 2; an index out of range writes slot 0,
					// which Convert resets to 0 before the header is written.
					in_int = param(methods[1].Params[0], 0, 0, signalSpeeds.Length - 1);
					signalSpeeds[in_int] = param(methods[2].Params[0], 0.0f);
					break;
				case "lightdirection":
					// Each angle outside its range falls back to 0 instead of being clamped.
					value = param(methods[1].Params[0], 0.0f, -90.0f, 90.0f);
					in_x = param(methods[1].Params[1], 0.0f, -360.0f, 360.0f);
					writter.AddHeader("Light.Direction({0}, {1});", value.ToString(invc), in_x.ToString(invc)); break;
				case "directionallight":
					{
						// Colour components from 0 to 255 are scaled by ffhTo1 to the 0..1 range
						// and written to the header.
						Single r = ffhTo1(methods[1].Params[0], 0.0f);
						Single g = ffhTo1(methods[1].Params[1], 0.0f);
						Single b = ffhTo1(methods[1].Params[2], 0.0f);
						writter.AddHeader("Light.Diffuse({0}, {1}, {2});", r.ToString(invc), g.ToString(invc), b.ToString(invc));
					}
					break;
				case "ambientlight":
					writter.AddHeader("Light.Ambient({0}, {1}, {2});",
						ffhTo1(methods[1].Params[0], 0.0f).ToString(invc), ffhTo1(methods[1].Params[1], 0.0f).ToString(invc),
						ffhTo1(methods[1].Params[2], 0.0f).ToString(invc));
					break;
			}
        }

		private void readWithTexture(Statement methods)
		{
			// This name is not lowercased, so only the exact lowercase "background" matches.
			switch (methods[1].MethodName)
			{
				case "background":
					{
						String innerMethod;
						ParameterList innerParams;
						// Texture.Background(n).Load path uses the third part, while the short
						// form Texture.Background(n) path takes the path from the second part's
						// own parameters.
						if (methods.Count >= 3)
						{
							innerMethod = methods[2].MethodName;
							innerParams = methods[2].Params;
						}
						else
						{
							innerMethod = String.Empty;
							innerParams = methods[1].Params;
						}
						switch (innerMethod)
						{
							case "":
							case "load":
								// A missing file only raises a warning; the entries below are
								// still added.
								if (innerParams[0].Length != 0 && File.Exists(Parser.CombinePath(objectDirectory, innerParams[0])) == false)
									form.AddWarning(String.Format("{0} '{1}'", new FileNotFoundException().Message, innerParams[0]), refFilePath, lineNumber);
								String path = Parser.Escape(innerParams[0]);
								Int32 bg_index = param(methods[1].Params[0], 0, 0, bgList.Length - 1);
								// For a source "bg\sky.bmp", the mesh destination gets the
								// extension .x and the texture destination .png, both taken from
								// the escaped path.
								KeyValuePair<String, ConvertingPaths> sp = structureList.Add(String.Empty, Path.ChangeExtension(path, ".x"));
								keysBackGround[bg_index] = sp.Key;
								bgList[bg_index] = new BackgroundParams(textureList.Add(innerParams[0], Path.ChangeExtension(path, ".png")).Value.DestinationPath, sp.Value.DestinationPath);
								// The background in slot 0 is also made current with a
								// Background.Change statement.
								if (bg_index == 0)
								{
									Int32 oldDistance = currentDistance;
									currentDistance = 0;
									writter.AddStatment("Background.Change('{0}');", keysBackGround[0]);
									currentDistance = oldDistance;
								}
								break;

							case "x":
								// If this slot was never loaded, bgList holds null and the access
								// throws, which Convert reports as a warning; a count outside 1
								// and up gives 6.
								bgList[param(methods[1].Params[0], 0, 0, keysBackGround.Length - 1)].RepeatCount = param(methods[2].Params[0], 6, 1, Int32.MaxValue);
								break;
						}
					}
					break;
			}
		}

		private String addStructureToList(String path)
		{
			// An empty path adds nothing and returns an empty key.
			if (path.Length == 0) return String.Empty;
			if (File.Exists(Parser.CombinePath(objectDirectory, path)) == false)
				form.AddWarning(String.Format("{0} '{1}'", new FileNotFoundException().Message, path), refFilePath, lineNumber);
			// The returned key is what statements name in Structure['...'], so callers store it in
			// their key arrays.
			return this.structureList.Add(path, Parser.Escape(Path.ChangeExtension(path, ".x"))).Key;
		}

		private String addSoundToList(ConvertingPathsList list, String path)
		{
			if (path.Length == 0) return String.Empty;
			if (File.Exists(Parser.CombinePath(soundDirectory, path)) == false)
				form.AddWarning(String.Format("{0} '{1}'", new FileNotFoundException().Message, path), refFilePath, lineNumber);
			// Sounds keep their extension; only the escaped path is registered.
			return list.Add(path, Parser.Escape(path)).Key;
		}

		private void readWithStructure(Statement methods)
		{
			Int32 in_int, savedDistance;
			String innerMethod;
			ParameterList innerParams;
			// Structure.X(n) path and Structure.X(n).Load path both resolve to the path in
			// innerParams[0].
			if (methods.Count >= 3)
			{
				innerMethod = methods[2].MethodName;
				innerParams = methods[2].Params;
			}
			else
			{
				innerMethod = String.Empty;
				innerParams = methods[1].Params;
			}
			switch (innerMethod)
			{
				case "":
				case "load":
					switch (methods[1].MethodName)
					{
						case "rail":
							// Each index outside 0..255 falls back to slot 0 and replaces it.
							in_int = param(methods[1].Params[0], 0, 0, 255);
							keysRail[in_int] = addStructureToList(innerParams[0]);
							// Loading rail structure 0 also begins the Rail0 repeater on track key
							// "", the track that starts visible.
							if (in_int == 0)
							{
								savedDistance = currentDistance;
								currentDistance = 0;
								writeRepeat0("Rail0", keysRail[0], 0);
								currentDistance = savedDistance;
							}
							break;
						case "walll":
							in_int = param(methods[1].Params[0], 0, 0, 255);
							keysWallL[in_int] = addStructureToList(innerParams[0]);
							break;
						case "wallr":
							in_int = param(methods[1].Params[0], 0, 0, 255);
							keysWallR[in_int] = addStructureToList(innerParams[0]);
							break;
						case "dikel":
							in_int = param(methods[1].Params[0], 0, 0, 255);
							keysDikeL[in_int] = addStructureToList(innerParams[0]);
							break;
						case "diker":
							in_int = param(methods[1].Params[0], 0, 0, 255);
							keysDikeR[in_int] = addStructureToList(innerParams[0]);
							break;
						case "ground":
							in_int = param(methods[1].Params[0], 0, 0, 255);
							keysGround[in_int] = addStructureToList(innerParams[0]);
							// Loading ground 0 also begins the Ground repeater on the Height track
							// with that single structure.
							if (in_int == 0)
							{
								savedDistance = currentDistance;
								currentDistance = 0;
								writter.AddStatment("Repeater['{0}'].Begin0('{1}', 0, 24.99, 25, '{2}');", "Ground", "Height", keysGround[0]);
								currentDistance = savedDistance;
							}
							break;
						case "freeobj":
							in_int = param(methods[1].Params[0], 0, 0, keysFreeObj.Length - 1);
							keysFreeObj[in_int] = addStructureToList(innerParams[0]);
							break;
						case "formr":
							in_int = param(methods[1].Params[0], 0, 0, 255);
							keysFormR[in_int] = addStructureToList(innerParams[0]);
							break;
						case "forml":
							in_int = param(methods[1].Params[0], 0, 0, 255);
							keysFormL[in_int] = addStructureToList(innerParams[0]);
							break;
						case "formcr":
							in_int = param(methods[1].Params[0], 0, 0, 255);
							keysFormCR[in_int] = addStructureToList(innerParams[0]);
							break;
						case "formcl":
							in_int = param(methods[1].Params[0], 0, 0, 255);
							keysFormCL[in_int] = addStructureToList(innerParams[0]);
							break;
						case "roofr":
							in_int = param(methods[1].Params[0], 0, 0, 255);
							keysRoofR[in_int] = addStructureToList(innerParams[0]);
							break;
						case "roofl":
							in_int = param(methods[1].Params[0], 0, 0, 255);
							keysRoofL[in_int] = addStructureToList(innerParams[0]);
							break;
						case "roofcr":
							in_int = param(methods[1].Params[0], 0, 0, 255);
							keysRoofCR[in_int] = addStructureToList(innerParams[0]);
							break;
						case "roofcl":
							in_int = param(methods[1].Params[0], 0, 0, 255);
							keysRoofCL[in_int] = addStructureToList(innerParams[0]);
							break;
						case "crackr":
							in_int = param(methods[1].Params[0], 0, 0, 255);
							keysCrackR[in_int] = addStructureToList(innerParams[0]);
							break;
						case "crackl":
							in_int = param(methods[1].Params[0], 0, 0, 255);
							keysCrackL[in_int] = addStructureToList(innerParams[0]);
							break;
						case "pole":
							// The first index selects the line-count row (0 to 3), the second the
							// structure within it.
							in_int = param(methods[1].Params[0], 0, 0, keysPole.Length - 1);
							keysPole[in_int][param(methods[1].Params[1], 0, 0, 255)] = addStructureToList(innerParams[0]);
							break;
						case "beacon":
							in_int = param(methods[1].Params[0], 0, 0, 255);
							keysBeacon[in_int] = addStructureToList(innerParams[0]);
							break;
					}
					break;
			}
		}

		private void readWithSignal(Statement methods)
		{
			String innerMethod;
			ParameterList innerParams;
			// Signal(n) cor, rev and Signal(n).Load cor, rev both end with the two file names in
			// innerParams.
			if (methods.Count >= 2)
			{
				innerMethod = methods[1].MethodName;
				innerParams = methods[1].Params;
			}
			else
			{
				innerMethod = String.Empty;
				innerParams = methods[0].Params;
			}

			switch (innerMethod)
			{
				case "":
				case "load":
					String cor = innerParams[0];
					String rev = innerParams[1];
					// Names are given without extension, so ".x" is appended, for example
					// "sig\red" becomes "sig\red.x"; an empty name stays empty.
					if (cor.Length != 0)
					{
						cor += ".x";
						if (File.Exists(Parser.CombinePath(objectDirectory, cor)) == false)
							form.AddWarning(String.Format("{0} '{1}'", new FileNotFoundException().Message, cor), refFilePath, lineNumber);
					}
					if (rev.Length != 0)
					{
						rev += ".x";
						if (File.Exists(Parser.CombinePath(objectDirectory, rev)) == false)
							form.AddWarning(String.Format("{0} '{1}'", new FileNotFoundException().Message, rev), refFilePath, lineNumber);
					}
					// The index comes from the first part, Signal(n); out of range gives slot 0.
					Int32 in_int = param(methods[0].Params[0], 0, 0, sigList.Length - 1);
					sigList[in_int] = new SignalPath(cor, rev);
					break;
			}
		}

		private void readWithCycle(Statement methods)
		{
			Int32 in_int;
			String inner_method;
			ParameterList inner_params;
			// Cycle commands need a third part that carries the list, so a two-part command throws
			// and is reported as a warning.
			inner_method = methods[2].MethodName;
			inner_params = methods[2].Params;

			switch (inner_method)
			{
				case "":
				case "params":
					switch (methods[1].MethodName)
					{
						case "ground":
							in_int = param(methods[1].Params[0], 0, 0, groundPtn.Length - 1);
							// Cycle.Ground(1) 3, 4 replaces pattern 1 with {3, 4}; each entry
							// outside 0..255 becomes 0.
							groundPtn[in_int] = new Int32[methods[2].Params.Count];
							for (Int32 i = 0; i < groundPtn[in_int].Length; i++)
							{
								groundPtn[in_int][i] = param(methods[2].Params[i], 0, 0, 255);
							}
							break;
					}
					break;
			}
		}

		private void writeTrack(Int32 trackIndex, Single x, Single y)
		{
			writter.AddStatment("Track['{0}'].Position({1}, {2});", getTrackKey(trackIndex), x.ToString(invc), y.ToString(invc));
		}

		private void writeTrack(Int32 trackIndex, Single y)
		{
			writter.AddStatment("Track['{0}'].Y.Interpolate({1});", getTrackKey(trackIndex), y.ToString(invc));
		}

		private String getTrackKey(Int32 index)
		{
			// -1 means the Height track, 0 the main track with an empty key, and 1 to 15 the key
			// of their own number.
			if (index < 0) return "Height";
			if (index > 0) return index.ToString(invc);
			return String.Empty;
		}

		private void writePut0(String structName, Int32 trackIndex)
		{
			writter.AddStatment("Structure['{0}'].Put0('{1}', 1, 24.99);", structName, getTrackKey(trackIndex));
		}

		private void writeRepeatEnd(String repeaterKey)
		{
			writter.AddStatment("Repeater['{0}'].End();", repeaterKey);
		}

		private void writeRepeat0(String repeaterKey, String structName, int trackIndex)
		{
			// The repeater key (for example "Rail3" or "WallL3") lets a later Repeater End or
			// Begin0 act on the same repeater.
			writter.AddStatment("Repeater['{0}'].Begin0('{1}', 1, 24.99, 25, '{2}');", repeaterKey, getTrackKey(trackIndex), structName);
		}

		private void writeFill(String structName, Int32 trackIndex1, Int32 trackIndex2)
		{
			writter.AddStatment("Structure['{0}'].PutBetween('{1}', '{2}', 1);", structName, getTrackKey(trackIndex1), getTrackKey(trackIndex2));
		}

		private void readWithTrack(Statement methods)
		{
			// Track commands at or beyond 1,000,000 m are dropped.
			if (currentDistance >= (int)1e6) return;
			Single value;
			Int32 in_index;
			FogNode fog;
			switch (methods[1].MethodName.ToLower())
			{
				case "curve":
					// The cant is given in millimetres and takes the radius sign; Curve -600, 105
					// writes Legacy.Curve(-600, -0.105).
					value = param(methods[1].Params[0], 0.0f);
					writter.AddStatment("Legacy.Curve({0}, {1});", value.ToString(invc), (Math.Sign(value) * Math.Abs(param(methods[1].Params[1], 0.0f) / 1000.0f)).ToString(invc));
					break;
				case "turn":
					// A value outside -1..1 becomes 0.
					writter.AddStatment("Legacy.Turn({0});", param(methods[1].Params[0], 0.0f, -1.0f, 1.0f).ToString(invc));
					break;
				case "pitch":
					writter.AddStatment("Legacy.Pitch({0});", param(methods[1].Params[0], 0.0f).ToString(invc));
					break;
				case "height":
					// The height is written negated to the Height track; Track.Height 1.5 writes
					// Y.Interpolate(-1.5).
					writeTrack(-1, -param(methods[1].Params[0], 0.0f));
					break;
				case "accuracy":
					{
						// The amplitudes grow by 10^(0.2 x accuracy); accuracy 2 gives a factor of
						// about 2.512, so the first amplitude is about 0.00201.
						value = (Single)Math.Pow(10, param(methods[1].Params[0], 0.0f) * 4.0 / 20.0);
						writter.AddStatment("Irregularity.Change({0}, {1}, {2}, 50, 50, 50);", (0.0008f * value).ToString(invc), (0.0005f * value).ToString(invc), (0.000315f * value).ToString(invc));
					}
					break;
				case "adhesion":
					// Adhesion is a percentage of 0.26; 100 gives 0.26 and a second value of 1 /
					// 78, about 0.0128, and anything under 0.1 returns the default 100.
					value = param(methods[1].Params[0], 100, 0.1f, Single.MaxValue) / 100.0f * 0.26f;
					writter.AddStatment("Adhesion.Change({0}, 0, {1});", value.ToString(invc), (1.0f / (300.0f * value)).ToString(invc));
					break;
				case "fog":
					// The fog is copied so that a command leaving values out keeps the previous
					// start, end and colour.
					fog = lastFog.Copy();
					if (methods[1].Params[1] != String.Empty)
						fog.Z2 = param(methods[1].Params[1], 0.0f);
					// An end distance of zero or less writes fog from 10000 to 10025 and skips the
					// start and colour fields.
					if (fog.Z2 <= 0.0f)
					{
						fog.Z1 = 10000.0f;
						fog.Z2 = 10025.0f;
					}
					else
					{
						if (methods[1].Params[0] != String.Empty)
							fog.Z1 = param(methods[1].Params[0], 0.0f);
						// The colours are read only when at least one of the three is given; each
						// one outside 0..255 becomes 0.
						if (methods[1].Params[2] + methods[1].Params[3] + methods[1].Params[4] != String.Empty)
						{
							fog.R = param(methods[1].Params[2], 0.0f, 0.0f, 255.0f);
							fog.G = param(methods[1].Params[3], 0.0f, 0.0f, 255.0f);
							fog.B = param(methods[1].Params[4], 0.0f, 0.0f, 255.0f);
						}
					}
					writter.AddStatment("Legacy.Fog({0}, {1}, {2}, {3}, {4});", fog.Z1.ToString(invc), fog.Z2.ToString(invc), fog.R.ToString(invc), fog.G.ToString(invc), fog.B.ToString(invc));
					// Stored so the next Track.Fog starts from these values.
					lastFog = fog;
					break;
				case "brightness":
					// An empty value uses 255, which ffhTo1 turns into 1.0.
					writter.AddStatment("CabIlluminance.Interpolate({0});", ffhTo1(methods[1].Params[0], 255).ToString(invc));
					break;
				case "atssn":
					writter.AddStatment("Beacon.Put(0, 1, 0);");
					break;
				case "atsp":
					writter.AddStatment("Beacon.Put(3, -1, 0);");
					break;
				case "transponder":
				case "tr":
					// The beacon statement is written only when the third parameter is empty or
					// zero; type 2 is written as type 1, and types 3 and up get -1 as the second
					// value.
					if (param(methods[1].Params[2], false) != true)
					{
						in_index = param(methods[1].Params[0], 0);
						if (in_index == 2) in_index = 1;
						// For example Tr 0, 0 writes Beacon.Put(0, 1, 0) and Tr 3 writes
						// Beacon.Put(3, -1, 0).
						Int32 in_x_tr = (in_index >= 3 ? -1 : param(methods[1].Params[1], 0) + 1);
						writter.AddStatment("Beacon.Put({0}, {1}, 0);", in_index.ToString(invc), in_x_tr.ToString(invc));
					}
					// The beacon mesh is placed even when the statement is skipped; types 5 to 7
					// have an empty key.
					writeFreeobj(keysBeacon[param(methods[1].Params[0], 0, 0, 255)], 0, 0.0f, 0.0f, 0.0f);
					break;
				case "beacon":
					writeFreeobj(keysBeacon[param(methods[1].Params[1], 0, 0, 255)], 0, 0.0f, 0.0f, 0.0f);
					// The beacon statement goes half a metre past the mesh, and the writer is then
					// set back.
					writter.CurrentDistance = currentDistance + 0.5;
					writter.AddStatment("Beacon.Put({0}, {1}, {2});", param(methods[1].Params[0], 0).ToString(invc), param(methods[1].Params[2], 1).ToString(invc), param(methods[1].Params[3], 0).ToString(invc));
					writter.CurrentDistance = currentDistance;
					break;
				case "section":
					{
						// Each index outside 0..255 becomes 0.
						Int32[] signals = new Int32[methods[1].Params.Count];
						for (Int32 i = 0; i < methods[1].Params.Count; i++)
						{
							signals[i] = param(methods[1].Params[i], 0, 0, 255);
						}
						// The section is written at the farthest section distance so far; a
						// Track.Section at 50 after one at 100 is written at 100.
						sectionDistMax = Math.Max(currentDistance, sectionDistMax);
						sections.Add(sectionDistMax);
						writter.CurrentDistance = sectionDistMax;
						writeSection(signals);
						writter.CurrentDistance = currentDistance;
					}
					break;
				case "sigf":
					// A negative height means a standard signal on a pole: the signal goes at 4.8
					// and a sigpole is placed at the same offset.
					Single sf_loc = param(methods[1].Params[2], 0.0f);
					Single sf_height = param(methods[1].Params[3], 0.0f);
					if (sf_height < 0.0f)
					{
						sf_height = 4.8f;
						writeFreeobj("sigpole", 0, sf_loc, 0.0f, 0.0f);
					}
					writeSignal(param(methods[1].Params[0], 0, 0, 255), param(methods[1].Params[1], 0), sf_loc, sf_height);
					break;
				case "signal":
				case "sig":
					{
						// The section is written here and recorded in sections like Track.Section,
						// before the signal object is placed.
						sectionDistMax = Math.Max(currentDistance, sectionDistMax);
						sections.Add(sectionDistMax);
						writter.CurrentDistance = sectionDistMax;
						Int32 sig_index1 = param(methods[1].Params[0], 3, -4, 5);
						// The aspect count picks a signal type and its section list; 3, and any
						// value in -4..5 not listed, uses type 3 with sections 0, 2, 4, and a
						// value outside -4..5 is read as 3.
						switch (sig_index1)
						{
							case -2:
								in_index = 0;
								writeSection(0, 4);
								break;

							case -4:
								in_index = 1;
								writeSection(0, 2, 3, 4);
								break;
							case 2:
								in_index = 2;
								writeSection(0, 2);
								break;
							case 4:
								in_index = 4;
								writeSection(0, 1, 2, 4);
								break;
							case 5:
								in_index = 5;
								writeSection(0, 1, 2, 3, 4);
								break;
							default:
								in_index = 3;
								writeSection(0, 2, 4);
								break;
						}
						writter.CurrentDistance = currentDistance;
						Single sig_loc = param(methods[1].Params[2], 0.0f);
						Single sig_height = param(methods[1].Params[3], 0.0f);
						// With a negative height and offset 0 only the section is written, and no
						// signal object is placed.
						if (sig_height < 0.0f && sig_loc == 0.0f) break;

						if (sig_height < 0.0f)
						{
							sig_height = 4.8f;
							writeFreeobj("sigpole", 0, sig_loc, 0.0f, 0.0f);
						}
						writeSignal(in_index, 0, sig_loc, sig_height);
					}
					break;
				case "relay":
					// Relays use signal type 6 with link 1 and follow the same height and offset
					// rules as Track.Signal.
					Single re_loc = param(methods[1].Params[0], 0.0f);
					Single re_height = param(methods[1].Params[1], 0.0f);
					if (re_height < 0.0f && re_loc == 0.0) break;
					if (re_height < 0.0f)
					{
						re_height = 4.8f;
						writeFreeobj("sigpole", 0, re_loc, 0.0f, 0.0f);
					}
					writeSignal(6, 1, re_loc, re_height);
					break;
				case "limit":
					// The speed is read as a float and truncated, so 45.7 gives 45; zero or less
					// ends the limit.
					Int32 in_int_limit = (Int32)param(methods[1].Params[0], 0.0f);
					if (in_int_limit <= 0)
						writter.AddStatment("SpeedLimit.End();");
					else
						writter.AddStatment("SpeedLimit.Begin({0});", in_int_limit.ToString(invc));
					// The side is -1, 0 or 1; 0 means no sign is placed, and the direction value
					// selects the "l", "" or "r" sign mesh.
					Int32 in_x_limit = param(methods[1].Params[1], 0, -1, 1);
					Int32 in_y_limit = param(methods[1].Params[2], 0, -1, 1) + 1;
					String[] direction_limit = new String[3] { "l", "", "r" };
					if (in_x_limit == 0) break;
					Single in_loc_limit = 2.2f * in_x_limit;
					if (in_int_limit > 0)
					{
						writeFreeobj("speedlim" + direction_limit[in_y_limit], 0, in_loc_limit, 0.0f, 0.0f);
						// For 45 the digit count is 1: the 5 goes at 0.1 m past the sign offset
						// and the 4 at 0.1 m before it, so the digits are centred on the sign.
						Int32 digitCount = (Int32)Math.Floor(Math.Log10(in_int_limit));
						for (Int32 i = 0; i <= digitCount; i++)
						{
							writeFreeobj("speedlim" + (in_int_limit % 10).ToString(invc), 0, in_loc_limit + 0.2f * (0.5f * digitCount - i), 0.0f, 0.0f);
							in_int_limit /= 10;
						}
					}
					else
					{
						writeFreeobj("speedlimend", 0, in_loc_limit, 0.0f, 0.0f);
					}
					writeFreeobj("speedlimpole", 0, in_loc_limit, 0.0f, 0.0f);
					break;
				case "sta":
					{
						// Positional fields: 0 name, 1 arrival, 2 departure, 3 and 5 flags read as
						// nonzero, 4 door side -1..1, 7 chime, 8 multiplied by 1000 (default
						// 30000), 9 passenger rate as a percentage of 0..250, 10 melody.
						String as_chime = addSoundToList(soundList, methods[1].Params[7]);
						String as_melody = addSoundToList(soundList, methods[1].Params[10]);
						Single passengerRate = param(methods[1].Params[9], 0.0f, 0.0f, 250.0f) / 100.0f;
						Int32 in_arrive = getTime(methods[1].Params[1]);
						staList.Add(new StationParams(methods[1].Params[0], in_arrive, getTime(methods[1].Params[2]), param(methods[1].Params[3], 0) != 0, param(methods[1].Params[5], 0) != 0, param(methods[1].Params[4], 1, -1, 1), as_chime, oldPassengerRate, 1000 * param(methods[1].Params[8], 30), passengerRate, as_melody));
						// A pass-through station ("p" or "l" arrival) does not change the carried
						// rate, so the next station still receives the rate of the last station
						// that stops.
						if (in_arrive != Int32.MinValue) oldPassengerRate = passengerRate;
						break;
					}
				case "station":
					{
						String as_chime = addSoundToList(soundList, methods[1].Params[5]);
						Int32 in_arrive = getTime(methods[1].Params[1]);
						// The short form uses fixed values: no first flag, door side 1, 20000,
						// rate 0.5, and its single sound in the last position.
						staList.Add(new StationParams(methods[1].Params[0], in_arrive, getTime(methods[1].Params[2]), false, param(methods[1].Params[3], 0) != 0, 1, String.Empty, oldPassengerRate, 20000, 0.5f, as_chime));
						if (in_arrive != Int32.MinValue) oldPassengerRate = 0.5f;
						break;
					}
				case "stop":
					{
						// The stop belongs to the last station read; with no station yet, the
						// index is -1 and the exception becomes a warning.
						StationParams sta = staList[staList.Count - 1];
						sta.Distance = currentDistance;

						/* 列車接近警報系統スクリプト*/
						if (defaultAts && staList.Count >= 2 && sta.StationStopAlarm && sta.ArrivalTime != Int32.MinValue)
						{
							// The alarm beacon goes 600 m before the stop but not before the
							// previous stop's end; a stop at 5000 after a stop ending at 4800
							// gives a beacon at 4800 with data 200.
							writter.CurrentDistance = Math.Max(currentDistance - 600, this.lastStopDist);
							writter.AddStatment("Beacon.Put(8, 0, {0});", (currentDistance - writter.CurrentDistance).ToString(invc));
							writter.CurrentDistance = currentDistance;
						}

						Single stop_dist = param(methods[1].Params[2], 5.0f);
						// The second stop parameter is written negated, and both tolerances
						// default to 5.
						writter.AddStatment("Station['Sta{0}'].Put({1}, {2}, {3});", (staList.Count - 1).ToString(invc), sta.DoorDirection.ToString(invc), (-param(methods[1].Params[1], 5.0f)).ToString(invc), stop_dist.ToString(invc));
						if (firstSta == null || sta.Distance < firstSta.Distance)
							firstSta = sta;
						// The end of this stop is rounded up, for example 5000 with a stop value
						// of 4.5 gives 5005.
						lastStopDist = currentDistance + (Int32)Math.Ceiling(stop_dist);
						Int32 in_x_stop = param(methods[1].Params[0], 0);
						// A position of 0 places no stop sign; otherwise the sign goes 1.9 m to
						// the side of the position's sign.
						if (in_x_stop == 0) break;
						writeFreeobj("stop", 0, 1.9f * Math.Sign(in_x_stop), 0.0f, 0.0f);
					}
					break;
				case "rail":
				case "railstart":
					Int32 rst_track_index = param(methods[1].Params[0], 0, 0, 15);
					TrackNode rs_lastNode = lastRailNode[rst_track_index];
					// rs_curNode keeps the state from before this command, while rs_lastNode, the
					// stored node, is updated below.
					TrackNode rs_curNode = rs_lastNode.Copy();

					rs_lastNode.Visible = true;
					if (methods[1].Params[3].Length != 0)
						rs_lastNode.StructIndex = param(methods[1].Params[3], 0, 0, 255);

					// The rail repeater restarts when the track was hidden or its structure
					// changed.
					if (rs_curNode.Visible == false || rs_lastNode.StructIndex != rs_curNode.StructIndex)
						writeRepeat0("Rail" + rst_track_index.ToString(invc), keysRail[rs_lastNode.StructIndex], rst_track_index);

					Boolean rs_changedP = false;
					if (methods[1].Params[2].Length != 0)
					{
						rs_lastNode.Y = param(methods[1].Params[2], 0.0f);
						rs_changedP = true;
					}
					if (methods[1].Params[1].Length != 0)
					{
						rs_lastNode.X = param(methods[1].Params[1], 0.0f);
						rs_changedP = true;
					}

					if (rs_changedP)
					{
						// To keep the old position until just before this point, it is written
						// again 25 m back; for example, a previous change at 100 and a new one at
						// 200 write the old position at 175, but one at 190 writes nothing extra.
						if (rs_curNode.Distance >= 0 && rs_curNode.Distance < currentDistance - 25)
						{
							writter.CurrentDistance = currentDistance - 25;
							writeTrack(rst_track_index, rs_curNode.X, rs_curNode.Y);
							writter.CurrentDistance = currentDistance;
						}
						writeTrack(rst_track_index, rs_lastNode.X, rs_lastNode.Y);
						rs_lastNode.Distance = currentDistance;
					}

					// A track that comes back from hidden restarts each pole, wall and dike
					// repeater whose flag is still set, because railend ended them but kept their
					// flags.
					if (rs_curNode.Visible == false)
					{
						if (lastPole[rst_track_index].Visible)
						{
							PoleNode pn = lastPole[rst_track_index];
							// The pole repeater begins at the next multiple of the interval at or
							// after this point; distance 130 with interval 50 gives 150, and 150
							// stays 150.
							writter.CurrentDistance = ((currentDistance - 1) / pn.Interval + 1) * pn.Interval;
							writter.AddStatment("Repeater['Pole{0}'].Begin('{1}', {2}, 0, 0, 0, {3}, 0, 1, 24.99, {4}, '{5}');"
							, rst_track_index.ToString(invc), getTrackKey(rst_track_index), rs_lastNode.X.ToString(invc), pn.Yaw.ToString(invc), pn.Interval.ToString(invc), keysPole[pn.Lines][pn.StructIndex]);
							writter.CurrentDistance = currentDistance;
						}
						if (lastWallL[rst_track_index].Visible)
							writeRepeat0("WallL" + rst_track_index.ToString(invc), keysWallL[lastWallL[rst_track_index].StructureId], rst_track_index);
						if (lastWallR[rst_track_index].Visible)
							writeRepeat0("WallR" + rst_track_index.ToString(invc), keysWallR[lastWallR[rst_track_index].StructureId], rst_track_index);
						if (lastDikeL[rst_track_index].Visible)
							writeRepeat0("DikeL" + rst_track_index.ToString(invc), keysDikeL[lastDikeL[rst_track_index].StructureId], rst_track_index);
						if (lastDikeR[rst_track_index].Visible)
							writeRepeat0("DikeR" + rst_track_index.ToString(invc), keysDikeR[lastDikeR[rst_track_index].StructureId], rst_track_index);
					}

					// A change of side of X on a level track that was already visible plays the
					// joint noise 25 m before; X going from 0 to 3.8 counts as a change.
					if (Math.Sign(rs_lastNode.X) != Math.Sign(rs_curNode.X) && rs_lastNode.Y == 0.0f && rs_curNode.Y == 0.0f && rs_curNode.Visible != false)
					{
						writter.CurrentDistance = currentDistance - 25;
						writter.AddStatment("JointNoise.Play(0);");
						writter.CurrentDistance = currentDistance;
					}

					break;
				case "railtype":
					Int32 rt_track_index = param(methods[1].Params[0], 0, 0, 15);
					TrackNode rt_lastNode = lastRailNode[rt_track_index];
					rt_lastNode.StructIndex = param(methods[1].Params[1], 0, 0, 255);
					// A hidden track only records the new structure; railstart begins its repeater
					// later.
					if (rt_lastNode.Visible != false) writeRepeat0("Rail" + rt_track_index.ToString(invc), keysRail[rt_lastNode.StructIndex], rt_track_index);

					// Rolling and flange noise follow only the rail type of track 0; the type
					// indexes runIndexes and flangeIndexes directly.
					if (rt_track_index != 0) break;

					Int32 rt_index = param(methods[1].Params[1], 0, 0, runIndexes.Length - 1);
					writter.AddStatment("RollingNoise.Change({0});", runIndexes[rt_index].ToString(invc));
					writter.AddStatment("FlangeNoise.Change({0});", flangeIndexes[rt_index].ToString(invc));
					break;
				case "railend":
					Int32 ret_track_index = param(methods[1].Params[0], 0, 0, 15);
					TrackNode ret_lastNode = lastRailNode[ret_track_index];
					TrackNode ret_curNode = ret_lastNode.Copy();
					// The stored node is marked hidden before the final position is written.
					ret_lastNode.Visible = false;

					if (methods[1].Params[1].Length != 0)
						ret_lastNode.X = param(methods[1].Params[1], 0.0f);
					if (methods[1].Params[2].Length != 0)
						ret_lastNode.Y = param(methods[1].Params[2], 0.0f);

					if (ret_curNode.Distance >= 0 && ret_curNode.Distance < currentDistance - 25)
					{
						writter.CurrentDistance = currentDistance - 25;
						writeTrack(ret_track_index, ret_curNode.X, ret_curNode.Y);
						writter.CurrentDistance = currentDistance;
					}
					writeTrack(ret_track_index, ret_lastNode.X, ret_lastNode.Y);
					// Distance -1 stops the next railstart from writing an extra position 25 m
					// back.
					ret_lastNode.Distance = -1;

					// Repeaters end only if the track was visible; pole, wall and dike flags stay
					// set so railstart can restart them.
					if (ret_curNode.Visible != false)
					{
						writeRepeatEnd("Rail" + ret_track_index.ToString(invc));
						if (lastPole[ret_track_index].Visible) writeRepeatEnd("Pole" + ret_track_index.ToString(invc));
						if (lastWallL[ret_track_index].Visible) writeRepeatEnd("WallL" + ret_track_index.ToString(invc));
						if (lastWallR[ret_track_index].Visible) writeRepeatEnd("WallR" + ret_track_index.ToString(invc));
						if (lastDikeL[ret_track_index].Visible) writeRepeatEnd("DikeL" + ret_track_index.ToString(invc));
						if (lastDikeR[ret_track_index].Visible) writeRepeatEnd("DikeR" + ret_track_index.ToString(invc));
					}

					if (Math.Sign(ret_lastNode.X) != Math.Sign(ret_curNode.X) && ret_lastNode.Y == 0.0f && ret_curNode.Y == 0.0f && ret_curNode.Visible != false)
					{
						writter.CurrentDistance = currentDistance - 25;
						writter.AddStatment("JointNoise.Play(0);");
						writter.CurrentDistance = currentDistance;
					}

					break;
				case "wall":
					{
						Int32 rwt_track_index = param(methods[1].Params[0], 0, 0, 15);
						// Side -1 is left only, 1 right only and 0 both; a value out of range
						// counts as 0. Starting one side ends the other if it was showing.
						Int32 rwt_side = param(methods[1].Params[1], 0, -1, 1);
						if (rwt_side <= 0)
						{
							lastWallL[rwt_track_index].Visible = true;
							lastWallL[rwt_track_index].StructureId = param(methods[1].Params[2], 0, 0, 255);
							// While the rail is hidden only the flag changes; railstart begins the
							// repeater later.
							if (lastRailNode[rwt_track_index].Visible != false)
								writeRepeat0("WallL" + rwt_track_index.ToString(invc), keysWallL[lastWallL[rwt_track_index].StructureId], rwt_track_index);
						}
						else if (lastWallL[rwt_track_index].Visible != false)
						{
							lastWallL[rwt_track_index].Visible = false;
							if (lastRailNode[rwt_track_index].Visible != false) writeRepeatEnd("WallL" + rwt_track_index.ToString(invc));
						}
						if (rwt_side >= 0)
						{
							lastWallR[rwt_track_index].Visible = true;
							lastWallR[rwt_track_index].StructureId = param(methods[1].Params[2], 0, 0, 255);
							if (lastRailNode[rwt_track_index].Visible != false)
								writeRepeat0("WallR" + rwt_track_index.ToString(invc), keysWallR[lastWallR[rwt_track_index].StructureId], rwt_track_index);
						}
						else if (lastWallR[rwt_track_index].Visible != false)
						{
							lastWallR[rwt_track_index].Visible = false;
							if (lastRailNode[rwt_track_index].Visible != false) writeRepeatEnd("WallR" + rwt_track_index.ToString(invc));
						}
						break;
					}
				case "wallend":
					// Both sides end; a repeater End is written only where the rail is visible and
					// that side was showing.
					Int32 wet_track_index = param(methods[1].Params[0], 0, 0, 15);
					if (lastRailNode[wet_track_index].Visible != false && lastWallL[wet_track_index].Visible != false) writeRepeatEnd("WallL" + wet_track_index.ToString(invc));
					lastWallL[wet_track_index].Visible = false;
					if (lastRailNode[wet_track_index].Visible != false && lastWallR[wet_track_index].Visible != false) writeRepeatEnd("WallR" + wet_track_index.ToString(invc));
					lastWallR[wet_track_index].Visible = false;
					break;

				case "dike":
					Int32 rdt_track_index = param(methods[1].Params[0], 0, 0, 15);
					// Same side rules and flag handling as Track.Wall, on the dike arrays.
					Int32 rdt_side = param(methods[1].Params[1], 0, -1, 1);
					if (rdt_side <= 0)
					{
						lastDikeL[rdt_track_index].Visible = true;
						lastDikeL[rdt_track_index].StructureId = param(methods[1].Params[2], 0, 0, 255);
						if (lastRailNode[rdt_track_index].Visible != false)
							writeRepeat0("DikeL" + rdt_track_index.ToString(invc), keysDikeL[lastDikeL[rdt_track_index].StructureId], rdt_track_index);
					}
					else if (lastDikeL[rdt_track_index].Visible != false)
					{
						lastDikeL[rdt_track_index].Visible = false;
						if (lastRailNode[rdt_track_index].Visible != false) writeRepeatEnd("DikeL" + rdt_track_index.ToString(invc));
					}
					if (rdt_side >= 0)
					{
						lastDikeR[rdt_track_index].Visible = true;
						lastDikeR[rdt_track_index].StructureId = param(methods[1].Params[2], 0, 0, 255);
						if (lastRailNode[rdt_track_index].Visible != false)
							writeRepeat0("DikeR" + rdt_track_index.ToString(invc), keysDikeR[lastDikeR[rdt_track_index].StructureId], rdt_track_index);
					}
					else if (lastDikeR[rdt_track_index].Visible != false)
					{
						lastDikeR[rdt_track_index].Visible = false;
						if (lastRailNode[rdt_track_index].Visible != false) writeRepeatEnd("DikeR" + rdt_track_index.ToString(invc));
					}
					break;
				case "dikeend":
					Int32 det_track_index = param(methods[1].Params[0], 0, 0, 15);
					if (lastRailNode[det_track_index].Visible != false && lastDikeL[det_track_index].Visible != false) writeRepeatEnd("DikeL" + det_track_index.ToString(invc));
					lastDikeL[det_track_index].Visible = false;
					if (lastRailNode[det_track_index].Visible != false && lastDikeR[det_track_index].Visible != false) writeRepeatEnd("DikeR" + det_track_index.ToString(invc));
					lastDikeR[det_track_index].Visible = false;
					break;
				case "pole":
					Int32 rpt_track_index = param(methods[1].Params[0], 0, 0, 15);
					PoleNode rpt_lastNode = lastPole[rpt_track_index];
					rpt_lastNode.Distance = currentDistance;
					// Fields left empty keep their earlier values in the stored PoleNode.
					if (methods[1].Params[1].Length != 0) rpt_lastNode.Lines = param(methods[1].Params[1], 0, 0, 3);
					if (methods[1].Params[2].Length != 0) rpt_lastNode.Shift = param(methods[1].Params[2], 0);
					if (methods[1].Params[4].Length != 0) rpt_lastNode.StructIndex = param(methods[1].Params[4], 0, 0, 255);
					if (methods[1].Params[3].Length != 0)
						rpt_lastNode.Interval = param(methods[1].Params[3], 50, 25, 50);
					rpt_lastNode.Yaw = 0.0f;
					rpt_lastNode.X = 0.0f;
					// With overhead lines the pole shifts 3.8 m per unit of Shift toward the left;
					// with none, Shift 1 turns the pole 180 degrees instead.
					if (rpt_lastNode.Lines != 0)
						rpt_lastNode.X = -3.8f * rpt_lastNode.Shift;
					else if (rpt_lastNode.Shift == 1)
						rpt_lastNode.Yaw = 180.0f;
					rpt_lastNode.Visible = true;
					// While the rail is hidden only the node is updated; railstart begins the
					// repeater when the track appears.
					if (lastRailNode[rpt_track_index].Visible != false)
					{
						writter.CurrentDistance = ((currentDistance - 1) / rpt_lastNode.Interval + 1) * rpt_lastNode.Interval;
						writter.AddStatment("Repeater['Pole{0}'].Begin('{1}', {2}, 0, 0, 0, {3}, 0, 1, 24.99, {4}, '{5}');"
						, rpt_track_index.ToString(invc), getTrackKey(rpt_track_index), rpt_lastNode.X.ToString(invc), rpt_lastNode.Yaw.ToString(invc), rpt_lastNode.Interval.ToString(invc), keysPole[rpt_lastNode.Lines][rpt_lastNode.StructIndex]);
						writter.CurrentDistance = currentDistance;
					}
					break;
				case "poleend":
					Int32 rqt_track_index = param(methods[1].Params[0], 0, 0, 15);
					PoleNode rqt_lastNode = lastPole[rqt_track_index];
					// The End is written only if a pole is showing, whether or not the rail itself
					// is visible.
					if (rqt_lastNode.Visible == false) break;
					writeRepeatEnd("Pole" + rqt_track_index.ToString(invc));
					rqt_lastNode.Visible = false;
					break;
				case "form":
					Int32 rft_track_index = param(methods[1].Params[0], 0, 0, 15);
					Int32 rft_side;
					// "L" or "R" gives a one-sided platform on this track alone; a number names
					// the other track (1 to 15, otherwise 1) and the side comes from the X
					// positions of the two tracks.
					switch (methods[1].Params[1].ToLower())
					{
						case "l":
							rft_side = -1; in_index = 0; break;
						case "r":
							rft_side = 1; in_index = 0; break;
						default:
							in_index = param(methods[1].Params[1], 1, 1, 15);
							rft_side = Math.Sign(lastRailNode[in_index].X - lastRailNode[rft_track_index].X); break;
					}
					Int32 rft_k_form = param(methods[1].Params[3], 0, 0, 255);
					// For track 0 at X 0 and track 1 at X 3.8 the side is right: FormR on track 0,
					// FormCR between them, and FormL on track 1.
					String structureName = (rft_side >= 0 ? keysFormR[rft_k_form] : keysFormL[rft_k_form]);
					writePut0(structureName, rft_track_index);
					structureName = (rft_side >= 0 ? keysFormCR[rft_k_form] : keysFormCL[rft_k_form]);
					if (in_index != 0) writeFill(structureName, rft_track_index, in_index);
					else writePut0(structureName, rft_track_index);
					if (in_index != 0)
					{
						structureName = (rft_side >= 0 ? keysFormL[rft_k_form] : keysFormR[rft_k_form]);
						writePut0(structureName, in_index);
					}
					// Roof index 0 means no roof; roofs use the same side and span rules as the
					// platform.
					Int32 rft_k_roof = param(methods[1].Params[2], 0, 0, 255);
					if (rft_k_roof == 0) break;
					structureName = (rft_side >= 0 ? keysRoofR[rft_k_roof] : keysRoofL[rft_k_roof]);
					writePut0(structureName, rft_track_index);
					structureName = (rft_side >= 0 ? keysRoofCR[rft_k_roof] : keysRoofCL[rft_k_roof]);
					if (in_index != 0) writeFill(structureName, rft_track_index, in_index);
					else writePut0(structureName, rft_track_index);
					if (in_index == 0) break;
					structureName = (rft_side >= 0 ? keysRoofL[rft_k_roof] : keysRoofR[rft_k_roof]);
					writePut0(structureName, in_index);
					break;
				case "crack":
					Int32 rbt_track_index = param(methods[1].Params[0], 0, 0, 15);
					Int32 rbt_track_index2 = param(methods[1].Params[1], 0, 0, 15);
					// Both tracks must be visible, or nothing is placed.
					if (lastRailNode[rbt_track_index].Visible == false || lastRailNode[rbt_track_index2].Visible == false) break;
					// When the second track is 0, the two are swapped so that track 0 always comes
					// first.
					if (rbt_track_index2 == 0)
					{
						Int32 swap_int = rbt_track_index;
						rbt_track_index = rbt_track_index2;
						rbt_track_index2 = swap_int;
					}
					Int32 rbt_k_crack = param(methods[1].Params[2], 0, 0, 255);
					// The right-hand crack mesh is used when the second track lies at or to the
					// right of the first.
					String structureName2 = (lastRailNode[rbt_track_index2].X >= lastRailNode[rbt_track_index].X ? keysCrackR[rbt_k_crack] : keysCrackL[rbt_k_crack]);
					writeFill(structureName2, rbt_track_index, rbt_track_index2);
					break;
				case "ground":
					// Each index in the cycle pattern adds one structure to the Ground repeater,
					// in pattern order.
					Int32[] ptns = groundPtn[param(methods[1].Params[0], 0, 0, groundPtn.Length - 1)];
					String str = String.Empty;
					foreach (Int32 index in ptns) str += ", '" + keysGround[index] + "'";
					writter.AddStatment("Repeater['{0}'].Begin0('{1}', 0, 24.99, 25{2});", "Ground", "Height", str);
					break;
				case "freeobj":
					String mesh = keysFreeObj[param(methods[1].Params[1], 0, 0, keysFreeObj.Length - 1)];
					// Track -1 is the Height track, which writeFreeobj places with 0 as its last
					// value instead of 1.
					Int32 rwt_track = param(methods[1].Params[0], 0, -1, 15);
					writeFreeobj(mesh, rwt_track, param(methods[1].Params[2], 0.0f), param(methods[1].Params[3], 0.0f), param(methods[1].Params[4], 0.0f));
					break;
				case "announce":
					String as_sound = addSoundToList(soundList, methods[1].Params[0]);
					writter.AddStatment("Sound['{0}'].Play();", as_sound);
					// Kept for Convert, which may hand the nearest announce before the first stop
					// to that station.
					announceList[currentDistance] = as_sound;
					break;
				case "doppler":
					writter.AddStatment("Sound3D['{0}'].Put({1}, {2});", addSoundToList(sound3DList, methods[1].Params[0]), param(methods[1].Params[1], 0.0f).ToString(invc), param(methods[1].Params[2], 0.0f).ToString(invc));
					break;
				case "marker":
					break;
				case "back":
				case "background":
				case "bg":
					// Index 0 is the background of the default or slot-0 mesh; an unloaded slot
					// gives a null key.
					writter.AddStatment("Background.Change('{0}');", keysBackGround[param(methods[1].Params[0], 0, 0, Byte.MaxValue)]);
					break;
				case "pattern":
					// A nonzero first value writes both the 600 m warning beacon and a beacon at
					// this point; zero writes only the warning beacon.
					if (param(methods[1].Params[0], 0) != 0)
					{
						Int32 ptn = param(methods[1].Params[1], 0);
						writter.CurrentDistance = System.Math.Max(currentDistance - 600, this.lastPatternDist);
						// The pattern number is padded to three digits after 600, so pattern 45
						// gives data 600045.
						writter.AddStatment("Beacon.Put(6, 0, 600{0});", ptn.ToString("000"));
						writter.CurrentDistance = currentDistance;
						writter.AddStatment("Beacon.Put(7, 0, {0});", ptn);
						lastPatternDist = currentDistance;
					}
					else
					{
						writter.CurrentDistance = System.Math.Max(currentDistance - 600, this.lastPatternDist);
						writter.AddStatment("Beacon.Put(6, 0, 600{0});", param(methods[1].Params[1], 0).ToString("000"));
						writter.CurrentDistance = currentDistance;
						lastPatternDist = currentDistance;
					}
					break;
				case "plimit":
					// Writes the same warning beacon as the zero form of Track.Pattern, and moves
					// lastPatternDist forward the same way.
					writter.CurrentDistance = System.Math.Max(currentDistance - 600, this.lastPatternDist);
					writter.AddStatment("Beacon.Put(6, 0, 600{0});", param(methods[1].Params[0], 0).ToString("000"));
					writter.CurrentDistance = currentDistance;
					lastPatternDist = currentDistance;
					break;
				case "pretrain":
					int tmp = getTime(methods[1].Params[0]);
					// Only times later than every time already written reach the output; an
					// earlier time only updates lastPreTrain.
					if (tmp >= preTrainTimeMax)
					{
						if (lastPreTrain.Time >= preTrainTimeMax || tmp == preTrainTimeMax)
							writter.AddStatment("PreTrain.Pass('{0}');", Parser.GetHhmmss(tmp));
						else
						{
							// After a dip, the latest time is placed where it was crossed: 10:00
							// at 1000, then 9:50 at 1200, then 10:10 at 1400 gives a = 0.5 and
							// writes 10:00 at 1300 before 10:10 at 1400.
							float a = (preTrainTimeMax - lastPreTrain.Time) / (float)(tmp - lastPreTrain.Time);
							writter.CurrentDistance = (int)Math.Round((1 - a) * lastPreTrain.Distance + a * currentDistance);
							writter.AddStatment("PreTrain.Pass('{0}');", Parser.GetHhmmss(preTrainTimeMax));
							writter.CurrentDistance = currentDistance;
							writter.AddStatment("PreTrain.Pass('{0}');", Parser.GetHhmmss(tmp));
						}
						preTrainTimeMax = tmp;
					}
					lastPreTrain.Time = tmp;
					lastPreTrain.Distance = currentDistance;
					break;
			}
		}

		private void writeSection(params Int32[] signals)
		{
			// A call with no indexes writes nothing; otherwise the indexes are joined with commas.
			if (signals == null || signals.Length == 0) return;
			String s = signals[0].ToString(invc);
			for (Int32 i = 1; i < signals.Length; i++) s += ", " + signals[i].ToString(invc);
			writter.AddStatment("Section.Begin({0});", s);
		}

		private void writeFreeobj(String mesh, Int32 track, Single x, Single y, Single yaw)
		{
			// The writer is moved down to the nearest multiple of 25 and the remainder is passed
			// as the offset along the track; distance 1037 writes at 1025 with offset 12.
			Int32 c = currentDistance % 25;
			writter.CurrentDistance = (Int32)(currentDistance - c);
			writter.AddStatment("Structure['{0}'].Put('{1}', {2}, {3}, {4}, 0, {5}, 0, {6}, 24.99);",
			mesh, getTrackKey(track), x.ToString(invc), y.ToString(invc), c.ToString(invc), yaw.ToString(invc), (track < 0 ? 0 : 1).ToString(invc));
			writter.CurrentDistance = currentDistance;
		}

		private void writeSignal(Int32 typeIndex, Int32 link, Single x, Single y)
		{
			Int32 c = currentDistance % 25;
			writter.CurrentDistance = currentDistance - c;
			// The second value counts the sections after the one the signal stands in; with
			// sections at 100, 200 and 300 and a signal at 260 (written at 250), sorting gives
			// section 1 and link + 1, otherwise section 2 and link unchanged.
			Int32 section = sections.Count - 1;
			if (sortEnabled)
				for (; section >= 0 && sections[section] > writter.CurrentDistance; section--) ;
			writter.AddStatment("Signal['Type{0}'].Put({1}, '', {2}, {3}, {4}, 0, 0, 0, 1, 24.99);", typeIndex.ToString(invc), (link + sections.Count - 1 - section).ToString(invc), x.ToString(invc), y.ToString(invc), c.ToString(invc));
			writter.CurrentDistance = currentDistance;
		}

		private Single ffhTo1(String s, Single dflt)
		{
			// Values 0 to 254 are divided by 256, for example 128 gives 0.5; 255 gives exactly
			// 1.0, and anything out of range uses the default.
			Single value = param(s, dflt, 0.0f, 255.0f);
			if (value >= 255.0f) return 1.0f;
			return value / 256.0f;
		}

		private Int32 getTime(String s)
		{
			// An empty field gives -1, "p" or "l" give Int32.MinValue, and "t" or "=" give
			// Int32.MaxValue.
			switch (s.ToLower())
			{
				case "":
					return -1;
				case "p":
				case "l":
					return Int32.MinValue;
				case "t":
				case "=":
					return Int32.MaxValue;
			}
			// The padding guarantees a second part of at least two characters; "10.3015" gives 10
			// h, 30 min and 15 s, 37815000 ms, while "10.3" reads as 10:03 and "9" as 9:00.
			String[] split_time = (s + "  .  ").Split(new Char[] { '.' });
			return 3600000 * (Int32)Conversion.Val(split_time[0]) + 60000 * (Int32)Conversion.Val(split_time[1].Substring(0, 2)) + 1000 * (Int32)Conversion.Val(split_time[1].Substring(2));
		}
		#endregion
	}
}
