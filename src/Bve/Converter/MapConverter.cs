/*
 * Translates a comma-separated legacy route file into map statements, collecting structure, sound,
 * station, signal and background tables along the way for other code to read through the public
 * properties. Convert drives a single pass: it reads each line, splits it into comma items, cleans
 * each item and hands the parsed statement to switchMethod, which routes it to a readWith method
 * by its first method name. Those methods update per-track state arrays and emit statements
 * through the writer, placing each one by setting the writer's CurrentDistance first and restoring
 * it to currentDistance afterwards. After the last line, Convert appends closing sections and
 * preceding-train entries, then the writer saves the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
namespace Evtarel.Bve.Converter
{
    /// <summary>
    /// <para>MAPファイルへの編集を行います。</para>
    /// </summary>
    public class MapConverter
    {
        /// <summary>
        /// Maps structure keys such as "Rail1" or "Pole0_0" to mesh paths; createDefaultMesh seeds
        /// it, and Structure load statements overwrite or add entries keyed by the index text
        /// exactly as written in the route.
        /// </summary>
        public Dictionary<string, string> StructureList
        {
            get { return structureList; }
        }
        /// <summary>
        /// Stations in the order their Sta statements were read; each Stop statement refers to the
        /// last entry, and that entry's position becomes the "Sta{n}" key.
        /// </summary>
        public List<StationParams> StationList
        {
            get { return staList; }
        }
        /// <summary>
        /// Fixed array of 256 slots indexed by signal number; a slot that no Signal load statement
        /// filled stays null.
        /// </summary>
        public SignalPath[] SignalList
        {
            get { return sigList; }
        }
        /// <summary>
        /// Keys are lowercased file names without extension and values the path text from the
        /// route; Sta and Announce statements fill this list, Doppler fills the 3D list below.
        /// </summary>
        public Dictionary<string, string> SoundList
        {
            get { return soundList; }
        }
        public Dictionary<string, string> Sound3DList
        {
            get { return sound3DList; }
        }
        /// <summary>
        /// Folder name from the Train.Folder statement, empty until one is read.
        /// </summary>
        public string VehicleName
        {
            get { return vehicleName; }
        }
        /// <summary>
        /// Receives progress and every warning; warnings carry refFilePath and lineNumber so they
        /// point back into the route file.
        /// </summary>
        private IAppendText form;
        /// <summary>
        /// Created anew by each Convert call, with or without sorting as sortEnabled says; every
        /// statement and header goes through it.
        /// </summary>
        private MapWriterBase writter;
        private string refFilePath;
        /// <summary>
        /// 1-based number of the route line being read, used only in warning text.
        /// </summary>
        private int lineNumber;
        /// <summary>
        /// Last distance read from a bare-number statement; helpers that move the writer's
        /// CurrentDistance always set it back to this value.
        /// </summary>
        private int currentDistance;
        /// <summary>
        /// False until the first distance statement, which writes the speed-limit header and the
        /// opening background, ground, rail, adhesion and irregularity statements exactly once.
        /// </summary>
        private bool firstDistWrote;
        /// <summary>
        /// CultureInfo("") is the invariant culture, so numbers parse and print with '.' as the
        /// decimal separator whatever the machine's locale.
        /// </summary>
        private System.Globalization.CultureInfo invc = new System.Globalization.CultureInfo("");
        /// <summary>
        /// Besides choosing the writer, this decides whether writeSignal counts back past sections
        /// that lie after the signal.
        /// </summary>
        private bool sortEnabled;
        /// <summary>
        /// Set by Train.Folder when no Ats.cfg exists for the vehicle; the Stop branch then adds a
        /// type 8 beacon before each stop.
        /// </summary>
        private bool defaultAts = false;
        /// <summary>
        /// Passenger rate of the last station whose arrival was not "p"; it is handed to the next
        /// StationParams next to that station's own rate.
        /// </summary>
        private float oldPassengerRate;
        private string vehicleName = String.Empty;
        private Dictionary<string, string> structureList = new Dictionary<string, string>();
        private List<StationParams> staList = new List<StationParams>();
        /// <summary>
        /// 256 background slots indexed as in the route; slots never loaded stay null.
        /// </summary>
        BackgroundParams[] bgList = new BackgroundParams[256];
        SignalPath[] sigList = new SignalPath[256];
        private Dictionary<string, string> soundList = new Dictionary<string, string>();
        private Dictionary<string, string> sound3DList = new Dictionary<string, string>();
        /// <summary>
        /// Holds values set by the "$sub" branch; each Statement is built with it so later items
        /// can use them.
        /// </summary>
        private Evtarel.Bve.RouteParse.VariableReplacer m_variable = new Evtarel.Bve.RouteParse.VariableReplacer();
        /// <summary>
        /// Per rail type index, the rolling noise number from Train.Run or Train.Rail; the flange
        /// array below does the same for Train.Flange. The railtype branch reads both for track 0.
        /// </summary>
        private int[] runIndexes = new int[256];
        private int[] flangeIndexes = new int[256];
        /// <summary>
        /// Speed per signal aspect index, -1 meaning never set; the first distance statement turns
        /// these into the Signal.SpeedLimit header.
        /// </summary>
        float[] signalSpeeds = new float[256];
        /// <summary>
        /// Ground structure keys per cycle index; Convert resets each slot to its single
        /// "Ground{i}" and Cycle.Ground replaces the list.
        /// </summary>
        string[][] groundPtn = new string[256][];
        /// <summary>
        /// Distances at which sections were begun, in reading order and never decreasing because
        /// each goes through sectionDistMax; writeSignal counts back through this list.
        /// </summary>
        private List<int> sections = new List<int>();
        /// <summary>
        /// Highest section distance so far, so a section read at a smaller distance is placed at
        /// the previous section's distance instead.
        /// </summary>
        private int sectionDistMax;
        /// <summary>
        /// Latest preceding-train time written, in milliseconds, or -1 before any; Convert uses the
        /// -1 to add a default pass at the end.
        /// </summary>
        private int preTrainTimeMax = -1;
        /// <summary>
        /// Stop distance plus its rounded-up forward length, starting at -25; end-of-route sections
        /// go 600 m beyond it and the default ATS beacon is never placed before it.
        /// </summary>
        private int lastStopDist = -25;
        private const int backgroundCornerCount = 24;
        /// <summary>
        /// Number of parallel tracks held in the state arrays; every track index read from the
        /// route is range-checked to 0..15 to fit them.
        /// </summary>
        private const int trackCount = 16;
        /// <summary>
        /// Per-track state kept between statements: rail position, visibility and structure, plus
        /// pole, wall and dike repeaters, so a rail restart can resume them and a rail end can
        /// close them.
        /// </summary>
        private TrackNode[] lastRailNode = new TrackNode[trackCount];
        private PoleNode[] lastPole = new PoleNode[trackCount];
        private WallDikeNode[] lastWallL = new WallDikeNode[trackCount];
        private WallDikeNode[] lastWallR = new WallDikeNode[trackCount];
        private WallDikeNode[] lastDikeL = new WallDikeNode[trackCount];
        private WallDikeNode[] lastDikeR = new WallDikeNode[trackCount];
        /// <summary>
        /// Fog values from the previous Fog statement, so values left out keep their earlier
        /// setting.
        /// </summary>
        private FogNode lastFog = new FogNode();
        /// <summary>
        /// Time and distance of the previous PreTrain statement, whether written or not, used to
        /// interpolate when times went backwards.
        /// </summary>
        private PreTrainNode lastPreTrain = new PreTrainNode();
        /// <summary>
        /// <para>MAPコンバータのインスタンスを生成します。</para>
        /// </summary>
        /// <param name="form">ログ表示を行う外部コンポーネントを指定します。</param>
        public MapConverter(IAppendText form)
        {
            // Only track 0 starts with a visible rail, matching the Rail0 repeater the first
            // distance statement begins; every other track waits for a Rail statement.
            this.form = form;
            for (int i = 0; i < trackCount; i++) { lastRailNode[i] = new TrackNode(); }
            lastRailNode[0].Visible = true;
            for (int i = 0; i < trackCount; i++) { lastPole[i] = new PoleNode(); }
            for (int i = 0; i < trackCount; i++) { lastWallL[i] = new WallDikeNode(); }
            for (int i = 0; i < trackCount; i++) { lastWallR[i] = new WallDikeNode(); }
            for (int i = 0; i < trackCount; i++) { lastDikeL[i] = new WallDikeNode(); }
            for (int i = 0; i < trackCount; i++) { lastDikeR[i] = new WallDikeNode(); }
            // -1 marks an aspect speed as unset so the header leaves that slot empty.
            for (int i = 0; i < signalSpeeds.Length; i++) { signalSpeeds[i] = -1; }
        }
        /// <summary>
        /// Parses a float in the invariant culture. An empty string yields dflt with no warning;
        /// unparsable text, or a value outside min..max inclusive, logs a warning with the file and
        /// line and yields dflt. Example: "300" with range -1..1 warns "Invalid Value" and returns
        /// the default.
        /// </summary>
        private float param(string str, float dflt, float min, float max)
        {
            if (str.Length == 0) { return dflt; }
            float ret;
            try
            {
                ret = float.Parse(str, invc);
                if (ret > max || ret < min) { throw new Exception("Invalid Value"); }
            }
            catch (Exception ex)
            {
                form.AddWarning("{0} '{1}': {2} (line {3})", ex.Message, str, refFilePath, lineNumber);
                ret = dflt;
            }
            return ret;
        }
        /// <summary>
        /// Same as the ranged float parse without a range check: empty gives dflt silently,
        /// unparsable text warns and gives dflt.
        /// </summary>
        private float param(string str, float dflt)
        {
            if (str.Length == 0) { return dflt; }
            float ret;
            try
            {
                ret = float.Parse(str, invc);
            }
            catch (Exception ex)
            {
                form.AddWarning("{0} '{1}': {2} (line {3})", ex.Message, str, refFilePath, lineNumber);
                ret = dflt;
            }
            return ret;
        }
        /// <summary>
        /// Integer form of the ranged parse; text with a decimal point such as "1.5" fails
        /// int.Parse and so falls back to dflt with a warning.
        /// </summary>
        private int param(string str, int dflt, int min, int max)
        {
            if (str.Length == 0) { return dflt; }
            int ret;
            try
            {
                ret = int.Parse(str, invc);
                if (ret > max || ret < min) { throw new Exception("Invalid Value"); }
            }
            catch (Exception ex)
            {
                form.AddWarning("{0} '{1}': {2} (line {3})", ex.Message, str, refFilePath, lineNumber);
                ret = dflt;
            }
            return ret;
        }
        /// <summary>
        /// Integer parse without a range; empty returns dflt, unparsable text warns and returns
        /// dflt.
        /// </summary>
        private int param(string str, int dflt)
        {
            if (str.Length == 0) { return dflt; }
            int ret;
            try
            {
                ret = int.Parse(str, invc);
            }
            catch (Exception ex)
            {
                form.AddWarning("{0} '{1}': {2} (line {3})", ex.Message, str, refFilePath, lineNumber);
                ret = dflt;
            }
            return ret;
        }
        /// <summary>
        /// Reads a flag as an integer: any nonzero number is true and "0" is false, empty gives
        /// dflt, and words such as "true" fail to parse and warn.
        /// </summary>
        private bool param(string str, bool dflt)
        {
            if (str.Length == 0) { return dflt; }
            bool ret;
            try
            {
                ret = int.Parse(str, invc) != 0;// 0でfalse
            }
            catch (Exception ex)
            {
                form.AddWarning("{0} '{1}': {2} (line {3})", ex.Message, str, refFilePath, lineNumber);
                ret = dflt;
            }
            return ret;
        }
        /// <summary>
        /// 主文字列の両サイドを調べて、「"」があればそれを削除します。
        /// </summary>
        /// <param name="str">主文字列</param>
        /// <returns>引数の「"」関連を削除したもの。</returns>
        private string removeQuot(string str)
        {
            // Strips only a matching pair: both first and last characters must be quotes, so
            // '"abc' or a lone '"' come back unchanged, and '""' becomes empty.
            int length = str.Length;
            if (length < 2 || str.Substring(0, 1) != "\"" || str.Substring(length - 1, 1) != "\"")
            {
                return str;
            }
            return str.Substring(1, length - 2);
        }
        public void Convert(string refPath, string outPath, bool sortEnabled)
        {
            this.refFilePath = refPath;
            // Must run before reading so Structure statements in the route overwrite the defaults
            // rather than being overwritten by them.
            createDefaultMesh();
            this.sortEnabled = sortEnabled;
            // Every cycle index starts with a one-element pattern of its own ground structure;
            // index 3 gives {"Ground3"}.
            for (int i = 0; i < groundPtn.Length; i++)
            {
                string[] arr = { "Ground" + i.ToString(invc) };
                groundPtn[i] = arr;
            }
            form.AddProgress("Convert route " + refPath + " to map " + outPath);
            if (sortEnabled) { writter = new MapWriterWithSort(); }
            else { writter = new MapWriter(); }
            // FileShare.ReadWrite lets a file another program holds open still be read; text is
            // decoded as code page 932 unless a byte order mark says otherwise.
            using (FileStream fs = new FileStream(refPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(fs, Encoding.GetEncoding(932), true))
            {
                lineNumber = 0;
                string withRoute = string.Empty;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lineNumber++;
                    // A line can hold several statements separated by commas and each is handled
                    // on its own; splitting ignores quotes, so a comma inside quotes also splits.
                    string[] strLine = line.Split(',');
                    foreach (string item in strLine)
                    {
                        // An exception from any item is logged as a warning and the loop goes on
                        // with the next item, so one bad statement does not end the conversion.
                        try
                        {
                            string currentLine = item;
                            // 先頭・末尾の空白を削除
                            currentLine = currentLine.Trim();
                            // ダブルクォーテーションがあれば削除
                            currentLine = removeQuot(currentLine);
                            // 該当行が無ければスルー
                            if (currentLine.Length == 0) { continue; }
                            // コメントならそのまま出力
                            if (currentLine.Substring(0, 1) == ";")
                            {
                                // A ';' comment is passed through to the output as a '#' line.
                                writter.AddStatment("# " + currentLine.Substring(1));
                                continue;
                            }
                            // with命令なら記憶
                            if (Evtarel.Parse.Parser.SplitLeft(currentLine, " ").ToLower() == "with")
                            {
                                withRoute = Evtarel.Parse.Parser.SplitRight(currentLine, " ").TrimStart();
                                continue;
                            }
                            // A bare number gets a leading space before parsing; switchMethod's
                            // empty method name branch is where a distance is read from Params[0].
                            if ('0' <= currentLine.ToCharArray()[0] && currentLine.ToCharArray()[0] <= '9')
                            {
                                currentLine = " " + currentLine;
                            }
                            if (currentLine.Substring(0, 1) == ".")
                            {
                                currentLine = withRoute + currentLine;
                            }
                            // Each item gets a fresh Statement sharing m_variable, so values
                            // stored by earlier $Sub statements are available to it.
                            Evtarel.Bve.RouteParse.Statement methods = new Evtarel.Bve.RouteParse.Statement(m_variable);
                            methods.Parse(currentLine);
                            switchMethod(methods);
                        }
                        catch (Exception ex)
                        {
                            form.AddWarning("{0}: {1} (line {2})", ex.Message, refFilePath, lineNumber);
                        }
                    }
                }
            }
            // Closing block: four sections with aspect 0 placed 600 m past the last stop; with no
            // stop, lastStopDist is still -25 and they go at 575.
            writter.CurrentDistance = lastStopDist + 600;
            int[] endSignals = new int[1];
            for (int i = 0; i < 4; i++) { writeSection(endSignals); }
            // No PreTrain was read, so one pass at time 0 is placed 1 m after the closing
            // sections.
            if (preTrainTimeMax < 0)
            {
                writter.CurrentDistance = lastStopDist + 601;
                writter.AddStatment(
                    "PreTrain.Pass('{0}');",
                    Evtarel.Parse.Parser.GetHhmmss(0));
            }
            else if (lastPreTrain.Time < preTrainTimeMax)
            {
                // The last PreTrain went below the highest time and was never written, so that
                // highest time is repeated at the last statement's distance.
                writter.CurrentDistance = lastPreTrain.Distance;
                writter.AddStatment(
                    "PreTrain.Pass('{0}');",
                    Evtarel.Parse.Parser.GetHhmmss(preTrainTimeMax));
            }
            // A final section 2 m past the last stop, after any preceding-train entry.
            writter.CurrentDistance = lastStopDist + 602;
            writeSection(endSignals);// 後処理
            // ファイルの出力
            writter.WriteToFile(outPath);
        }
        /// <summary>
        /// Seeds keys the generated statements always refer to, pointing at meshes in
        /// StructureConverter.DefaultDirectory: null.x for Rail0, Ground0, Background0 and Beacon5
        /// to Beacon7, and named meshes for the signal pole, the speed-limit signs with digits 0 to
        /// 9, the stop sign, Beacon0 to Beacon4 and Pole0_0 to Pole3_0. Route statements may
        /// overwrite any of them.
        /// </summary>
        private void createDefaultMesh()
        {
            structureList["Rail0"] = Path.Combine(StructureConverter.DefaultDirectory, "null.x");
            structureList["Ground0"] = Path.Combine(StructureConverter.DefaultDirectory, "null.x");
            structureList["Background0"] = Path.Combine(StructureConverter.DefaultDirectory, "null.x");
            structureList["SigPole"] = Path.Combine(StructureConverter.DefaultDirectory, "SigPole.x");
            structureList["SpeedlimBeginL"] = Path.Combine(StructureConverter.DefaultDirectory, "SpeedlimL.x");
            structureList["SpeedlimBegin"] = Path.Combine(StructureConverter.DefaultDirectory, "Speedlim.x");
            structureList["SpeedlimBeginR"] = Path.Combine(StructureConverter.DefaultDirectory, "SpeedlimR.x");
            structureList["SpeedlimEnd"] = Path.Combine(StructureConverter.DefaultDirectory, "SpeedlimEnd.x");
            structureList["SpeedlimPole"] = Path.Combine(StructureConverter.DefaultDirectory, "SpeedlimPole.x");
            for (int i = 0; i < 10; i++)
            {
                string key = "Speedlim" + i.ToString(invc);
                structureList[key] = Path.Combine(StructureConverter.DefaultDirectory, key + ".x");
            }
            structureList["Stop"] = Path.Combine(StructureConverter.DefaultDirectory, "Stop.x");
            for (int i = 0; i < 5; i++)
            {
                string key = "Beacon" + i.ToString(invc);
                structureList[key] = Path.Combine(StructureConverter.DefaultDirectory, key + ".x");
            }
            for (int i = 5; i < 8; i++)
            {
                string key = "Beacon" + i.ToString(invc);
                structureList[key] = Path.Combine(StructureConverter.DefaultDirectory, "null.x");
            }
            for (int i = 0; i < 4; i++)
            {
                string key = "Pole" + i.ToString(invc);
                structureList[key + "_0"] = Path.Combine(StructureConverter.DefaultDirectory, key + ".x");
            }
        }
        /// <summary>
        /// 処理を分岐させます。
        /// </summary>
        private void switchMethod(Evtarel.Bve.RouteParse.Statement methods)
        {
            // Any first method name not listed here is ignored with no warning, unlike unknown
            // second names inside the readWith methods.
            switch (methods[0].MethodName)
            {
                // An empty name is a distance statement.
                case "":
                    if (!firstDistWrote)
                    {
                        // Aspect 0 is forced to speed 0 so the header always begins with a value.
                        signalSpeeds[0] = 0;// 出力の一定化
                        string str = string.Empty;
                        // Joins all 256 speeds with commas, leaving unset slots empty: with aspect
                        // 2 set to 45 and nothing else, it starts "0,,45," and holds 255 commas in
                        // all. Only values known at the first distance statement reach the header.
                        for (int i = 0; ; i++)
                        {
                            if (signalSpeeds[i] >= 0)
                            { str += signalSpeeds[i].ToString(invc); }
                            if (i >= signalSpeeds.Length - 1) { break; }
                            str += ",";
                        }
                        writter.AddHeader("Signal.SpeedLimit({0});", str);
                    }
                    // A negative or unparsable distance warns and becomes 0; a fractional one such
                    // as 12.7 is truncated to 12.
                    currentDistance = (int)param(methods[0].Params[0], 0, 0, float.MaxValue);
                    writter.CurrentDistance = currentDistance;
                    if (!firstDistWrote)
                    {
                        // Opening statements written once at the first distance: background 0, the
                        // ground repeater on the Height track, and track 0's rail repeater.
                        writter.AddStatment("Background.Change('Background0');");
                        writter.AddStatment(
                            "Repeater['{0}'].Begin0('{1}', 0, 25, 25, 'Ground0');",
                            "Gruond", "Height");
                        writeRepeat0("Rail0", "Rail0", 0);
                        writter.AddStatment("Adhesion.Change(0.35, 0, 0.01);");
                        // 1.584893 is 10^0.2, which is the scale the accuracy branch computes for
                        // accuracy 1, so the opening irregularity equals that setting.
                        float irraBase = 1.584893f;
                        writter.AddStatment(
                            "Irregularity.Change({0}, {1}, {2}, 50, 50, 50);",
                            (irraBase * 0.0008f).ToString(invc),
                            (irraBase * 0.0005f).ToString(invc),
                            (irraBase * 0.000315f).ToString(invc));
                    }
                    firstDistWrote = true;
                    break;
                case "train":
                    readWithTrain(methods);
                    break;
                case "route":
                    readWithRoute(methods);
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
                case "$sub":
                    // The first method carries the variable index and the second, named "=",
                    // carries the value; an index outside 0..255 warns and falls back to slot 0.
                    if (methods[1].MethodName == "=")
                    {
                        int num = param(methods[0].Params[0], 0, 0, 255);
                        m_variable.Variable[num] = methods[1].Params[0];
                    }
                    else
                    {
                        form.AddWarning("Invalid syntax '{0}': {1} (line {2})", methods.StatementString, refFilePath, lineNumber);
                    }
                    break;
                default:
                    break;
            }
        }
        private void readWithTrain(Evtarel.Bve.RouteParse.Statement methods)
        {
            switch (methods[1].MethodName)
            {
                // Train timetable is accepted and ignored.
                case "timetable":
                    break;
                case "rail":
                case "run":
                    // Run and Rail both set the rolling noise number for a rail type index; an
                    // index outside 0..255 warns and writes slot 0.
                    runIndexes[param(methods[1].Params[0], 0, 0, runIndexes.Length - 1)] = param(methods[2].Params[0], 0);
                    break;
                case "flange":
                    flangeIndexes[param(methods[1].Params[0], 0, 0, flangeIndexes.Length - 1)] = param(methods[2].Params[0], 0);
                    break;
                case "folder":
                    vehicleName = methods[1].Params[0];
                    // The route folder is what LastSplitLeft returns for the lowercased route path
                    // and the separator plus "railway"; Ats.cfg is looked for in Train, then the
                    // vehicle folder, under it.
                    string routeDirectory = Evtarel.Parse.Parser.LastSplitLeft(refFilePath.ToLower(), Path.DirectorySeparatorChar + "railway");
                    string atsPath = Path.Combine(routeDirectory, "Train" + Path.DirectorySeparatorChar + vehicleName + Path.DirectorySeparatorChar + "Ats.cfg");
                    // A missing Ats.cfg switches on the default beacons in the Stop branch.
                    defaultAts = !File.Exists(atsPath);
                    break;
                default:
                    form.AddWarning("Invalid syntax '{0}': {1} (line {2})", methods.StatementString, refFilePath, lineNumber);
                    break;
            }
        }
        private void readWithRoute(Evtarel.Bve.RouteParse.Statement methods)
        {
            int index;
            switch (methods[1].MethodName)
            {
                // Comment, change, developerid, timetable and runinterval are accepted and produce
                // nothing.
                case "comment":
                    break;
                case "change":
                    break;
                case "developerid":
                    break;
                case "gauge":
                    // Gauge comes in millimetres and is written in metres: 1067, also the default,
                    // gives 1.067.
                    writter.AddStatment(
                        "Curve.Gauge({0});",
                        (param(methods[1].Params[0], 1067f) / 1000f).ToString(invc));
                    break;
                case "signal":
                    // Sets aspect i's speed; it only reaches the header if read before the first
                    // distance statement.
                    index = param(methods[1].Params[0], 0, 0, signalSpeeds.Length - 1);
                    signalSpeeds[index] = param(methods[2].Params[0], 0f);
                    break;
                case "timetable":
                    break;
                case "runinterval":
                    break;
                case "lightdirection":
                    // Elevation is checked against -90..90 and direction against -360..360; either
                    // one out of range warns and becomes 0.
                    writter.AddHeader(
                        "Light.Direction({0}, {1});",
                        param(methods[1].Params[0], 0f, -90f, 90f).ToString(invc),
                        param(methods[1].Params[1], 0f, -360f, 360f).ToString(invc));
                    break;
                case "directionallight":
                    // Each colour component is a 0..255 value turned into 0..1 by ffhTo1.
                    writter.AddHeader(
                        "Light.Diffuse({0}, {1}, {2});",
                        ffhTo1(methods[1].Params[0], 0).ToString(invc),
                        ffhTo1(methods[1].Params[1], 0).ToString(invc),
                        ffhTo1(methods[1].Params[2], 0).ToString(invc));
                    break;
                case "ambientlight":
                    writter.AddHeader(
                        "Light.Ambient({0}, {1}, {2});",
                        ffhTo1(methods[1].Params[0], 0).ToString(invc),
                        ffhTo1(methods[1].Params[1], 0).ToString(invc),
                        ffhTo1(methods[1].Params[2], 0).ToString(invc));
                    break;
                default:
                    form.AddWarning("Invalid syntax '{0}': {1} (line {2})", methods.StatementString, refFilePath, lineNumber);
                    break;
            }
        }
        private void readWithTexture(Evtarel.Bve.RouteParse.Statement methods)
        {
            switch (methods[1].MethodName)
            {
                case "background":
                    switch (methods[2].MethodName)
                    {
                        case "":
                        case "load":
                            // Background with a path, or with Load, stores a new BackgroundParams
                            // in the slot; the X form below sets RepeatCount on the slot, 1 or
                            // more, with 6 when the value is invalid.
                            int i = param(methods[1].Params[0], 0, 0, bgList.Length - 1);
                            bgList[i] = new BackgroundParams(methods[2].Params[0]);
                            break;
                        case "x":
                            int index = param(methods[1].Params[0], 0, 0, bgList.Length - 1);
                            bgList[index].RepeatCount = param(methods[2].Params[0], 6, 1, int.MaxValue);
                            break;
                        default:
                            form.AddWarning("Invalid syntax '{0}': {1} (line {2})", methods.StatementString, refFilePath, lineNumber);
                            break;
                    }
                    break;
                default:
                    form.AddWarning("Invalid syntax '{0}': {1} (line {2})", methods.StatementString, refFilePath, lineNumber);
                    break;
            }
        }
        public BackgroundParams[] BackgroundList
        {
            get { return bgList; }
        }
        private void readWithStructure(Evtarel.Bve.RouteParse.Statement methods)
        {
            // The second method must be empty or Load; the first method's name then picks the key
            // prefix, and its first parameter is appended as written, so "01" and "1" make
            // different keys.
            switch (methods[2].MethodName)
            {
                case "":
                case "load":
                    switch (methods[1].MethodName)
                    {
                        case "rail":
                            structureList["Rail" + methods[1].Params[0]] =
                                methods[2].Params[0];
                            break;
                        case "walll":
                            structureList["WallL" + methods[1].Params[0]] =
                                methods[2].Params[0];
                            break;
                        case "wallr":
                            structureList["WallR" + methods[1].Params[0]] =
                                methods[2].Params[0];
                            break;
                        case "dikel":
                            structureList["DikeL" + methods[1].Params[0]] =
                                methods[2].Params[0];
                            break;
                        case "diker":
                            structureList["DikeR" + methods[1].Params[0]] =
                                methods[2].Params[0];
                            break;
                        case "ground":
                            structureList["Ground" + methods[1].Params[0]] =
                                methods[2].Params[0];
                            break;
                        case "freeobj":
                            structureList["Freeobj" + methods[1].Params[0]] =
                                methods[2].Params[0];
                            break;
                        case "formr":
                            structureList["FormR" + methods[1].Params[0]] =
                                methods[2].Params[0];
                            break;
                        case "forml":
                            structureList["FormL" + methods[1].Params[0]] =
                                methods[2].Params[0];
                            break;
                        case "formcr":
                            structureList["FormCR" + methods[1].Params[0]] =
                                methods[2].Params[0];
                            break;
                        case "formcl":
                            structureList["FormCL" + methods[1].Params[0]] =
                                methods[2].Params[0];
                            break;
                        case "roofr":
                            structureList["RoofR" + methods[1].Params[0]] =
                                methods[2].Params[0];
                            break;
                        case "roofl":
                            structureList["RoofL" + methods[1].Params[0]] =
                                methods[2].Params[0];
                            break;
                        case "roofcr":
                            structureList["RoofCR" + methods[1].Params[0]] =
                                methods[2].Params[0];
                            break;
                        case "roofcl":
                            structureList["RoofCL" + methods[1].Params[0]] =
                                methods[2].Params[0];
                            break;
                        case "crackr":
                            structureList["CrackR" + methods[1].Params[0]] =
                                methods[2].Params[0];
                            break;
                        case "crackl":
                            structureList["CrackL" + methods[1].Params[0]] =
                                methods[2].Params[0];
                            break;
                        case "pole":
                            // Pole keys use both parameters, so parameters 0 and 1 give "Pole0_1",
                            // matching what the pole repeater names.
                            structureList["Pole" + methods[1].Params[0] + "_" + methods[1].Params[1]] =
                                methods[2].Params[0];
                            break;
                        case "beacon":
                            structureList["Beacon" + methods[1].Params[0]] =
                                methods[2].Params[0];
                            break;
                        default:
                            form.AddWarning("Invalid syntax '{0}': {1} (line {2})", methods.StatementString, refFilePath, lineNumber);
                            break;
                    }
                    break;
                default:
                    form.AddWarning("Invalid syntax '{0}': {1} (line {2})", methods.StatementString, refFilePath, lineNumber);
                    break;
            }
        }
        private void readWithSignal(Evtarel.Bve.RouteParse.Statement methods)
        {
            switch (methods[1].MethodName)
            {
                case "":
                case "load":
                    // The index comes from the first method's parameter, and Load supplies two
                    // paths to SignalPath.
                    int index = param(methods[0].Params[0], 0, 0, sigList.Length - 1);
                    sigList[index] = new SignalPath(methods[1].Params[0], methods[1].Params[1]);
                    break;
                default:
                    form.AddWarning("Invalid syntax '{0}': {1} (line {2})", methods.StatementString, refFilePath, lineNumber);
                    break;
            }
        }
        private void readWithCycle(Evtarel.Bve.RouteParse.Statement methods)
        {
            switch (methods[2].MethodName)
            {
                case "":
                case "params":
                    switch (methods[1].MethodName)
                    {
                        case "ground":
                            // Replaces the pattern with one key per parameter: parameters 1 and 3
                            // give {"Ground1", "Ground3"}, which Track.Ground later repeats.
                            int index = param(methods[1].Params[0], 0, 0, groundPtn.Length - 1);
                            groundPtn[index] = new string[methods[2].Params.Count];
                            for (int i = 0; i < groundPtn[index].Length; i++)
                            {
                                groundPtn[index][i] = "Ground" + methods[2].Params[i];
                            }
                            break;
                        default:
                            form.AddWarning("Invalid syntax '{0}': {1} (line {2})", methods.StatementString, refFilePath, lineNumber);
                            break;
                    }
                    break;
                default:
                    form.AddWarning("Invalid syntax '{0}': {1} (line {2})", methods.StatementString, refFilePath, lineNumber);
                    break;
            }
        }
        private void writeTrack(int trackIndex, float x, float y)
        {
            // Moves a track to (x, y) at the writer's current distance.
            writter.AddStatment(
                "Track['{0}'].Position({1}, {2});",
                getTrackKey(trackIndex),
                x.ToString(invc),
                y.ToString(invc));
        }
        private string getTrackKey(int index)
        {
            // Track 0 is the main track with an empty key, positive indexes are "Tr1" to "Tr15",
            // and any negative index is the "Height" track used for heights and free objects at
            // -1.
            if (index < 0) { return "Height"; }
            if (index > 0) { return "Tr" + index.ToString(invc); }
            return String.Empty;
        }
        private void writePut0(string structName, int trackIndex)
        {
            // Puts one structure on the given track at the writer's current distance.
            writter.AddStatment(
                "Structure['{0}'].Put0('{1}', 1, 25);",
                structName, getTrackKey(trackIndex));
        }
        private void writeRepeatEnd(string repeaterKey)
        {
            writter.AddStatment(
                "Repeater['{0}'].End();",
                repeaterKey);
        }
        private void writeRepeat0(string repeaterKey, string structName, int trackIndex)
        {
            // Begins a repeater of one structure every 25 m on the given track under repeaterKey,
            // the key writeRepeatEnd uses to stop it.
            writter.AddStatment(
                "Repeater['{0}'].Begin0('{1}', 1, 25, 25, '{2}');",
                repeaterKey,
                getTrackKey(trackIndex),
                structName);
        }
        /// <summary>
        /// 繰り返しは利かないが2トラック分に配置する
        /// </summary>
        private void writeFill(string structName, int trackIndex1, int trackIndex2)
        {
            int i;
            int j;
            // Orders the two indexes so the lower track comes first: (5, 2) and (2, 5) both write
            // PutBetween('Tr5'...) with 'Tr2' first, then 'Tr5'.
            if (trackIndex2 < trackIndex1)
            {
                i = trackIndex2;
                j = trackIndex1;
            }
            else
            {
                i = trackIndex1;
                j = trackIndex2;
            }
            writter.AddStatment(
                "Structure['{0}'].PutBetween('{1}', '{2}');",
                structName, getTrackKey(i), getTrackKey(j));
        }
        private void readWithTrack(Evtarel.Bve.RouteParse.Statement methods)
        {
            // Track statements at 1,000,000 m or beyond are dropped.
            if (currentDistance >= 1000000) { return; }
            switch (methods[1].MethodName)
            {
                case "pitch":
                    float pitch = param(methods[1].Params[0], 0f);
                    writter.AddStatment(
                        "Legacy.Pitch({0});",
                        pitch.ToString(invc));
                    break;
                case "turn":
                    writter.AddStatment(
                        "Legacy.Turn({0});",
                        param(methods[1].Params[0], 0f, -1f, 1f).ToString(invc));
                    break;
                case "height":
                    float height = param(methods[1].Params[0], 0f);
                    // Height h becomes y = -h on the Height track: 2 gives Position(0, -2).
                    writeTrack(-1, 0, -height);
                    break;
                case "curve":
                    float curve = param(methods[1].Params[0], 0f);
                    // Cant in millimetres becomes metres carrying the radius's sign: radius -600
                    // with cant 105 gives Legacy.Curve(-600, -0.105); radius 0 makes the cant 0.
                    writter.AddStatment(
                        "Legacy.Curve({0}, {1});",
                        curve.ToString(invc),
                        (System.Math.Sign(curve) * System.Math.Abs(param(methods[1].Params[1], 0f) / 1000f)).ToString(invc));
                    break;
                case "accuracy":
                    // scale = 10^(accuracy / 5): accuracy 2 gives about 2.512, so the first value
                    // is about 0.00201; accuracy 0 leaves the plain constants.
                    float scale = (float)System.Math.Pow(
                        10,
                        param(methods[1].Params[0], 0f) * 4f / 20f);
                    writter.AddStatment(
                        "Irregularity.Change({0}, {1}, {2}, 50, 50, 50);",
                        (0.0008f * scale).ToString(invc),
                        (0.0005f * scale).ToString(invc),
                        (0.000315f * scale).ToString(invc));
                    break;
                case "adhesion":
                    // The percentage is clamped to at least 0.1 and scaled so that 100 % equals
                    // 0.26. The second value is 1/(300*adhesion), so 100 % gives about 0.0128. The lower
                    // bound keeps that division finite.
                    float adhesion = param(methods[1].Params[0], 100, 0.1f, float.MaxValue)/100*0.26f;
                    writter.AddStatment(
                        "Adhesion.Change({0}, 0, {1});",
                        adhesion.ToString(invc),
                        (1/(300*adhesion)).ToString(invc));
                    break;
                case "fog":
                    // Works on a copy and stores it after writing, so values left out keep their
                    // previous setting.
                    FogNode fog = lastFog.Copy();
                    if (methods[1].Params[1] != string.Empty)
                    {
                        fog.Z2 = param(methods[1].Params[1], 0f);
                    }
                    // A non-positive end distance, given or carried over, pushes fog out to
                    // 10000..10025 and leaves the start and colour as they were.
                    if (fog.Z2 <= 0)
                    {
                        fog.Z1 = 10000;
                        fog.Z2 = 10025;
                    }
                    else
                    {
                        if (methods[1].Params[0] != string.Empty)
                        {
                            fog.Z1 = param(methods[1].Params[0], 0f);
                        }
                        // Colour changes only when at least one of the three values is given; then
                        // all three are read and any missing one becomes 0.
                        if (methods[1].Params[2] +
                            methods[1].Params[3] +
                            methods[1].Params[4] != string.Empty)
                        {
                            fog.R = param(methods[1].Params[2], 0f, 0f, 255f);
                            fog.G = param(methods[1].Params[3], 0f, 0f, 255f);
                            fog.B = param(methods[1].Params[4], 0f, 0f, 255f);
                        }
                    }
                    writter.AddStatment(
                        "Legacy.Fog({0}, {1}, {2}, {3}, {4});",
                        fog.Z1.ToString(invc), fog.Z2.ToString(invc),
                        fog.R.ToString(invc), fog.G.ToString(invc), fog.B.ToString(invc));
                    lastFog = fog;
                    break;
                case "brightness":
                    // Brightness 0..255 becomes 0..1, with 255, and so 1, when empty.
                    writter.AddStatment(
                        "CabIlluminance.Set({0});",
                        ffhTo1(methods[1].Params[0], 255).ToString(invc));
                    break;
                case "beacon":
                    // Places the structure keyed by the raw second parameter, then Beacon.Put with
                    // type, the third parameter defaulting to 1, and the fourth.
                    writeFreeobj("Beacon" + methods[1].Params[1], 0, 0, 0, 0);
                    writter.AddStatment(
                        "Beacon.Put({0}, {1}, {2});",
                        param(methods[1].Params[0], 0).ToString(invc),
                        param(methods[1].Params[2], 1).ToString(invc),
                        param(methods[1].Params[3], 0).ToString(invc));
                    break;
                case "transponder":
                case "tr":
                    // A nonzero third parameter skips the beacon statement, though the structure
                    // is still placed.
                    if (param(methods[1].Params[2], false) == false)
                    {
                        int typeRaw = param(methods[1].Params[0], 0);
                        // Type 2 becomes 1; types 3 and up get -1 as the second value, others get
                        // the second parameter plus 1, so type 0 with 0 gives Beacon.Put(0, 1, 0).
                        int type = (typeRaw == 2) ? 1 : typeRaw;// 減速地上子は通常地上子に
                        int option = (type >= 3) ? -1 : param(methods[1].Params[1], 0) + 1;
                        writter.AddStatment(
                             "Beacon.Put({0}, {1}, 0);",
                             type.ToString(invc),
                             option.ToString(invc));
                    }
                    writeFreeobj("Beacon" + methods[1].Params[0], 0, 0, 0, 0);
                    break;
                case "section":
                    // Aspects are each checked against 0..255; the section is placed at
                    // sectionDistMax so it never lands before an earlier section, then the writer
                    // returns to currentDistance.
                    int[] sectionSignals = new int[methods[1].Params.Count];
                    for (int i = 0; i < methods[1].Params.Count; i++)
                    {
                        sectionSignals[i] = param(methods[1].Params[i], 0, 0, 255);
                    }
                    sectionDistMax = System.Math.Max(currentDistance, sectionDistMax);
                    sections.Add(sectionDistMax);
                    writter.CurrentDistance = sectionDistMax;
                    writeSection(sectionSignals);
                    writter.CurrentDistance = currentDistance;
                    break;
                case "sigf":
                    float sigfX = param(methods[1].Params[2], 0f);
                    float sigfY = param(methods[1].Params[3], 0f);
                    // A negative height means a pole-mounted head: SigPole goes at x and the head
                    // at 4.8 m.
                    if (sigfY < 0)
                    {
                        sigfY = 4.8f;
                        writeFreeobj("SigPole", 0, sigfX, 0, 0);
                    }
                    writeSignal(
                        param(methods[1].Params[0], 0, 0, 255),
                        param(methods[1].Params[1], 0),
                        sigfX, sigfY);
                    break;
                case "signal":
                case "sig":
                    // A signal begins a section with aspects matching its type before its head is
                    // placed.
                    sectionDistMax = System.Math.Max(currentDistance, sectionDistMax);
                    sections.Add(sectionDistMax);
                    writter.CurrentDistance = sectionDistMax;
                    int aspects = param(methods[1].Params[0], 3, -4, 5);
                    int signalType;
                    // Aspect count to signal type and section aspects: -2 gives type 0 with (0,
                    // 4); -4 type 1 with (0, 2, 3, 4); 2 type 2 with (0, 2); 4 type 4 with (0, 1,
                    // 2, 4); 5 type 5 with 0 to 4; 3 and every other value in -4..5 type 3 with
                    // (0, 2, 4). Out-of-range values warn and take 3.
                    switch (aspects)
                    {
                        case -2:
                            signalType = 0;
                            writeSection(0, 4);
                            break;
                        case -4:
                            signalType = 1;
                            writeSection(0, 2, 3, 4);
                            break;
                        case 2:
                            signalType = 2;
                            writeSection(0, 2);
                            break;
                        case 4:
                            signalType = 4;
                            writeSection(0, 1, 2, 4);
                            break;
                        case 5:
                            signalType = 5;
                            writeSection(0, 1, 2, 3, 4);
                            break;
                        default:
                            signalType = 3;
                            writeSection(0, 2, 4);
                            break;
                    }
                    writter.CurrentDistance = currentDistance;
                    float sigX = param(methods[1].Params[2], 0f);
                    float sigY = param(methods[1].Params[3], 0f);
                    // Negative height with x 0 places no head; the section above is still written.
                    if (!(sigY >= 0) && sigX == 0) { break; }
                    if (sigY < 0)
                    {
                        sigY = 4.8f;
                        writeFreeobj("SigPole", 0, sigX, 0, 0);
                    }
                    writeSignal(signalType, 0, sigX, sigY);
                    break;
                case "relay":
                    float relayX = param(methods[1].Params[0], 0f);
                    float relayY = param(methods[1].Params[1], 0f);
                    if (!(relayY >= 0) && relayX == 0) { break; }
                    if (relayY < 0)
                    {
                        relayY = 4.8f;
                        writeFreeobj("SigPole", 0, relayX, 0, 0);
                    }
                    // A relay uses type 6 and link 1, with the same pole rule as a signal.
                    writeSignal(6, 1, relayX, relayY);
                    break;
                case "limit":
                    // A fractional speed is truncated; 0 or below ends the limit instead of
                    // beginning one.
                    int speedLimit = (int)param(methods[1].Params[0], 0f);
                    if (speedLimit <= 0)
                    {
                        writter.AddStatment("SpeedLimit.End();");
                    }
                    else
                    {
                        writter.AddStatment(
                                "SpeedLimit.Begin({0});",
                                speedLimit.ToString(invc));
                    }
                    // Side -1, 0 or 1, and post type shifted to 0..2 to pick "L", "" or "R" for
                    // the begin sign.
                    int limitL = param(methods[1].Params[1], 0, -1, 1);// 左: -1, 直線: 0, 右: 1
                    int postType = param(methods[1].Params[2], 0, -1, 1) + 1;
                    string[] postSides = { "L", "", "R" };
                    // Signs stand only when side is nonzero, at x = ±2.2 m. Digits are placed from
                    // the ones digit up, each 0.2 m apart and centred: 45 on side 1 has maxDigit
                    // 1, so 5 goes at 2.3 and 4 at 2.1.
                    if (limitL != 0)//速度制限に供せられる場合
                    {
                        float limitX = 2.2f * limitL;
                        if (speedLimit > 0)
                        {
                            writeFreeobj("SpeedlimBegin" + postSides[postType], 0, limitX, 0, 0);
                            int maxDigit = (int)System.Math.Floor(System.Math.Log10(speedLimit));
                            for (int i = 0; i <= maxDigit; i++)
                            {
                                writeFreeobj(
                                    "Speedlim" + (speedLimit % 10).ToString(invc),
                                    0, limitX + 0.2f * (0.5f * maxDigit - i), 0, 0);
                                speedLimit /= 10;
                            }
                        }
                        else
                        {
                            writeFreeobj("SpeedlimEnd", 0, limitX, 0, 0);
                        }
                        writeFreeobj("SpeedlimPole", 0, limitX, 0, 0);
                    }
                    break;
                case "sta":
                    // Parameters used: 0 name, 1 arrival, 2 departure, 4 door side (-1..1, default
                    // 1), 5 a flag true when nonzero, 7 soundToNext, 8 seconds turned into
                    // milliseconds (default 30), 9 passenger rate percent 0..250 turned into a
                    // fraction, 10 soundAnnounce. Sounds are registered under their lowercased
                    // file name.
                    string soundToNext = Path.GetFileNameWithoutExtension(
                        methods[1].Params[7]).ToLower();
                    if (soundToNext != string.Empty) { soundList[soundToNext] = methods[1].Params[7]; }
                    string soundAnnounce = Path.GetFileNameWithoutExtension(
                        methods[1].Params[10]).ToLower();
                    if (soundAnnounce != string.Empty) { soundList[soundAnnounce] = methods[1].Params[10]; }
                    float newPassengerRate = param(methods[1].Params[9], 0f, 0f, 250f)/100;
                    staList.Add(new StationParams(
                        methods[1].Params[0],
                        this.getTime(methods[1].Params[1]),
                        this.getTime(methods[1].Params[2]),
                        param(methods[1].Params[5], 0) != 0,
                        param(methods[1].Params[4], 1, -1, 1),
                        soundToNext,
                        oldPassengerRate,
                        1000 * param(methods[1].Params[8], 30),
                        newPassengerRate,
                        soundAnnounce));
                    // An arrival of "p" keeps oldPassengerRate, so the next station still sees the
                    // rate of the last station not marked that way.
                    if (getTime(methods[1].Params[1]) == int.MinValue) { break; }
                    oldPassengerRate = newPassengerRate;
                    break;
                case "stop":
                    // Needs two stations and a last station whose arrival is not "p". The beacon
                    // goes 600 m before the stop, or at lastStopDist if that is later, with the
                    // gap as data: a stop at 1500 after one ending at 1200 gives a beacon at 1200
                    // with 300.
                    if (defaultAts
                        && 2 <= staList.Count
                        && staList[staList.Count - 1].ArrivalTime != int.MinValue)
                    {
                        writter.CurrentDistance = System.Math.Max(currentDistance - 600, lastStopDist);
                        writter.AddStatment(
                            "Beacon.Put(8, 0, {0});",
                            (this.currentDistance - writter.CurrentDistance).ToString(invc));
                        writter.CurrentDistance = currentDistance;
                    }
                    float length = param(methods[1].Params[2], 5f);
                    // The key is the last Sta's index, so a Stop before any Sta throws and ends as
                    // a warning. Backward tolerance is negated and forward length defaults to 5.
                    writter.AddStatment(
                        "Station['Sta{0}'].Put({1}, {2}, {3});",
                        (staList.Count - 1).ToString(invc),
                        staList[staList.Count-1].DoorDirection.ToString(invc),
                        (-param(methods[1].Params[1], 5f)).ToString(invc),
                        length.ToString(invc));
                    // Rounds the forward length up: a stop at 1000 with length 5.5 gives 1006.
                    lastStopDist = currentDistance + (int)System.Math.Ceiling(length);
                    int stopIndex = param(methods[1].Params[0], 0);
                    // The stop sign stands at x = 1.9 times the sign of the first parameter; 0
                    // places none.
                    if (stopIndex != 0)// ポイントが通過の場合は標識は立たない
                    {
                        writeFreeobj(
                            "Stop",
                            0, 1.9f * System.Math.Sign(stopIndex), 0, 0);
                    }
                    break;
                case "rail":
                case "railstart":
                    int mainRailIndex = param(methods[1].Params[0], 0, 0, 15);
                    // resNode is the stored node and is changed in place; lastNode is a copy of
                    // how it was before this statement.
                    TrackNode resNode = lastRailNode[mainRailIndex];
                    TrackNode lastNode = resNode.Copy();
                    resNode.Visible = true;
                    if (methods[1].Params[3].Length != 0)
                    {
                        resNode.StructIndex = param(methods[1].Params[3], 0);
                    }
                    // A rail that was hidden, or whose structure changed, gets its repeater begun
                    // again.
                    if (!lastNode.Visible
                        || resNode.StructIndex != lastNode.StructIndex)
                    {
                        writeRepeat0(
                            "Rail" + mainRailIndex.ToString(invc), "Rail" + resNode.StructIndex.ToString(invc),
                            mainRailIndex);
                    }
                    bool positionChanged = false;
                    if (methods[1].Params[2].Length != 0)
                    {
                        resNode.Y = param(methods[1].Params[2], 0f);
                        positionChanged = true;
                    }
                    if (methods[1].Params[1].Length != 0)
                    {
                        resNode.X = param(methods[1].Params[1], 0f);
                        positionChanged = true;
                    }
                    if (positionChanged)
                    {
                        // Makes the shift a 25 m transition: if the previous position was set more
                        // than 25 m ago, it is repeated at current - 25. Last set at 500, now at
                        // 1000, gives the old position at 975 and the new at 1000. A negative
                        // Distance, as railend leaves, skips this.
                        if (lastNode.Distance >= 0 && lastNode.Distance < (currentDistance - 25))
                        {
                            writter.CurrentDistance = (currentDistance - 25);
                            writeTrack(mainRailIndex, lastNode.X, lastNode.Y);
                            writter.CurrentDistance = currentDistance;
                        }
                        writeTrack(mainRailIndex, resNode.X, resNode.Y);
                        resNode.Distance = currentDistance;
                    }
                    // A rail coming back restarts pole, wall and dike repeaters whose flags
                    // survived railend.
                    if (!lastNode.Visible)
                    {
                        if (lastPole[mainRailIndex].Visible)
                        {
                            PoleNode pole = lastPole[mainRailIndex];
                            // Starts at the first multiple of the interval at or after
                            // currentDistance: with interval 50, 1010 gives 1050 and 1000 gives
                            // 1000.
                            writter.CurrentDistance = ((currentDistance - 1) / pole.Interval + 1) * pole.Interval;
                            writter.AddStatment(
                                "Repeater['Pole{0}'].Begin('{1}', {2}, 0, 0, 0, {3}, 0, 1, 25, {4}, 'Pole{5}_{6}');",
                                mainRailIndex.ToString(invc), getTrackKey(mainRailIndex), pole.X.ToString(invc), pole.Yaw.ToString(invc), pole.Interval.ToString(invc),
                                pole.Lines.ToString(invc), pole.StructIndex.ToString(invc));
                            writter.CurrentDistance = currentDistance;
                        }
                        if (lastWallL[mainRailIndex].Visible)
                        {
                            writeRepeat0(
                                "WallL" + mainRailIndex.ToString(invc), "WallL" + lastWallL[mainRailIndex].StructureId,
                                mainRailIndex);
                        }
                        if (lastWallR[mainRailIndex].Visible)
                        {
                            writeRepeat0(
                                "WallR" + mainRailIndex.ToString(invc), "WallR" + lastWallR[mainRailIndex].StructureId,
                                mainRailIndex);
                        }
                        if (lastDikeL[mainRailIndex].Visible)
                        {
                            writeRepeat0(
                                "DikeL" + mainRailIndex.ToString(invc), "DikeL" + lastDikeL[mainRailIndex].StructureId,
                                mainRailIndex);
                        }
                        if (lastDikeR[mainRailIndex].Visible)
                        {
                            writeRepeat0(
                                "DikeR" + mainRailIndex.ToString(invc), "DikeR" + lastDikeR[mainRailIndex].StructureId,
                                mainRailIndex);
                        }
                    }
                    // A change in the sign of X on a flat, already visible track counts as points,
                    // and a joint noise plays 25 m earlier.
                    if (System.Math.Sign(resNode.X) != System.Math.Sign(lastNode.X)
                        && resNode.Y == 0 && lastNode.Y == 0 && lastNode.Visible)
                    {
                        // ポイントの場合
                        writter.CurrentDistance = currentDistance - 25;
                        writter.AddStatment("JointNoise.Play(0);");
                        writter.CurrentDistance = currentDistance;
                    }
                    break;
                case "railtype":
                    int typeRailIndex = param(methods[1].Params[0], 0, 0, 15);
                    TrackNode typeNode = this.lastRailNode[typeRailIndex];
                    // Structure index 0..255; a visible rail gets its repeater begun again with
                    // the new structure.
                    typeNode.StructIndex = param(methods[1].Params[1], 0, 0, 255);
                    if (typeNode.Visible)
                    {
                        writeRepeat0(
                            "Rail" + typeRailIndex, "Rail" + typeNode.StructIndex,
                            typeRailIndex);
                    }

                    // For track 0 the same index also selects rolling and flange noise: type 3
                    // after Train.Run(3) set 2 writes RollingNoise.Change(2).
                    if (typeRailIndex == 0)
                    {
                        int pos = param(methods[1].Params[1], 0, 0, runIndexes.Length - 1);
                        writter.AddStatment(
                         "RollingNoise.Change({0});",
                         runIndexes[pos].ToString(invc));
                        writter.AddStatment(
                         "FlangeNoise.Change({0});",
                         flangeIndexes[pos]);
                    }
                    break;
                case "railend":
                    int endRailIndex = param(methods[1].Params[0], 0, 0, 15);
                    TrackNode end = this.lastRailNode[endRailIndex];
                    TrackNode copyEnd = end.Copy();
                    // The rail is hidden and its last position written with the same 25 m
                    // transition as a rail start; Distance -1 keeps the next start from building a
                    // transition from it.
                    end.Visible = false;
                    if (methods[1].Params[1].Length != 0)
                    {
                        end.X = param(methods[1].Params[1], 0f);
                    }
                    if (methods[1].Params[2].Length != 0)
                    {
                        end.Y = param(methods[1].Params[2], 0f);
                    }
                    if (copyEnd.Distance >= 0 && copyEnd.Distance < (currentDistance - 25))
                    {
                        writter.CurrentDistance = (currentDistance - 25);
                        writeTrack(endRailIndex, copyEnd.X, copyEnd.Y);
                        writter.CurrentDistance = currentDistance;
                    }
                    writeTrack(endRailIndex, end.X, end.Y);
                    end.Distance = -1;
                    // Only repeaters that were running are ended; pole, wall and dike flags stay
                    // set so a later rail start resumes them.
                    if (copyEnd.Visible)
                    {
                        writeRepeatEnd("Rail" + endRailIndex.ToString(invc));
                        if (lastPole[endRailIndex].Visible)
                        {
                            writeRepeatEnd("Pole" + endRailIndex.ToString(invc));
                        }
                        if (lastWallL[endRailIndex].Visible)
                        {
                            writeRepeatEnd("WallL" + endRailIndex.ToString(invc));
                        }
                        if (lastWallR[endRailIndex].Visible)
                        {
                            writeRepeatEnd("WallR" + endRailIndex.ToString(invc));
                        }
                        if (lastDikeL[endRailIndex].Visible)
                        {
                            writeRepeatEnd("DikeL" + endRailIndex.ToString(invc));
                        }
                        if (lastDikeR[endRailIndex].Visible)
                        {
                            writeRepeatEnd("DikeR" + endRailIndex.ToString(invc));
                        }
                    }
                    if (System.Math.Sign(end.X) != System.Math.Sign(copyEnd.X)
                        && end.Y == 0 && copyEnd.Y == 0 && copyEnd.Visible)
                    {
                        // ポイントの場合
                        writter.CurrentDistance = currentDistance - 25;
                        writter.AddStatment("JointNoise.Play(0);");
                        writter.CurrentDistance = currentDistance;
                    }
                    break;
                case "wall":
                    int mainWallIndex = param(methods[1].Params[0], 0, 0, 15);
                    // Side -1 is left only, 0 both, 1 right only; a side not chosen is switched
                    // off if it was on. Repeaters are written only while the rail is visible,
                    // otherwise the flags wait for the rail to return.
                    int wallPosIndex = param(methods[1].Params[1], 0, -1, 1);
                    if (wallPosIndex <= 0)
                    {
                        lastWallL[mainWallIndex].Visible = true;
                        lastWallL[mainWallIndex].StructureId = param(methods[1].Params[2], 0);
                        if (lastRailNode[mainWallIndex].Visible)
                        {
                            writeRepeat0(
                                "WallL" + mainWallIndex.ToString(invc), "WallL" + lastWallL[mainWallIndex].StructureId,
                                mainWallIndex);
                        }
                    }
                    else
                    {
                        if (lastWallL[mainWallIndex].Visible)
                        {
                            lastWallL[mainWallIndex].Visible = false;
                            if (lastRailNode[mainWallIndex].Visible)
                            {
                                writeRepeatEnd("WallL" + mainWallIndex.ToString(invc));
                            }
                        }
                    }
                    if (wallPosIndex >= 0)
                    {
                        lastWallR[mainWallIndex].Visible = true;
                        lastWallR[mainWallIndex].StructureId = param(methods[1].Params[2], 0);
                        if (lastRailNode[mainWallIndex].Visible)
                        {
                            writeRepeat0(
                                "WallR" + mainWallIndex.ToString(invc), "WallR" + lastWallR[mainWallIndex].StructureId,
                                mainWallIndex);
                        }
                    }
                    else
                    {
                        if (lastWallR[mainWallIndex].Visible)
                        {
                            lastWallR[mainWallIndex].Visible = false;
                            if (lastRailNode[mainWallIndex].Visible)
                            {
                                writeRepeatEnd("WallR" + mainWallIndex.ToString(invc));
                            }
                        }
                    }
                    break;
                case "wallend":
                    // Both sides go off; an End is written only for a side whose wall and rail
                    // were both visible.
                    int wallEndIndex = param(methods[1].Params[0], 0, 0, 15);
                    if (lastRailNode[wallEndIndex].Visible
                        && lastWallL[wallEndIndex].Visible)
                    {
                        writeRepeatEnd("WallL" + wallEndIndex.ToString(invc));
                    }
                    lastWallL[wallEndIndex].Visible = false;
                    if (lastRailNode[wallEndIndex].Visible
                        && lastWallR[wallEndIndex].Visible)
                    {
                        writeRepeatEnd("WallR" + wallEndIndex.ToString(invc));
                    }
                    lastWallR[wallEndIndex].Visible = false;
                    break;
                case "dike":
                    // Same side rules as walls, with dike keys.
                    int mainDikeIndex = param(methods[1].Params[0], 0, 0, 15);
                    int dikePosIndex = param(methods[1].Params[1], 0, -1, 1);
                    if (dikePosIndex <= 0)
                    {
                        lastDikeL[mainDikeIndex].Visible = true;
                        lastDikeL[mainDikeIndex].StructureId = param(methods[1].Params[2], 0);
                        if (lastRailNode[mainDikeIndex].Visible)
                        {
                            writeRepeat0(
                                "DikeL" + mainDikeIndex.ToString(invc), "DikeL" + lastDikeL[mainDikeIndex].StructureId,
                                mainDikeIndex);
                        }
                    }
                    else
                    {
                        if (lastDikeL[mainDikeIndex].Visible)
                        {
                            lastDikeL[mainDikeIndex].Visible = false;
                            if (lastRailNode[mainDikeIndex].Visible)
                            {
                                writeRepeatEnd("DikeL" + mainDikeIndex.ToString(invc));
                            }
                        }
                    }
                    if (dikePosIndex >= 0)
                    {
                        lastDikeR[mainDikeIndex].Visible = true;
                        lastDikeR[mainDikeIndex].StructureId = param(methods[1].Params[2], 0);
                        if (lastRailNode[mainDikeIndex].Visible)
                        {
                            writeRepeat0(
                                "DikeR" + mainDikeIndex.ToString(invc), "DikeR" + lastDikeR[mainDikeIndex].StructureId,
                                mainDikeIndex);

                        }
                    }
                    else
                    {
                        if (lastDikeR[mainDikeIndex].Visible)
                        {
                            lastDikeR[mainDikeIndex].Visible = false;
                            if (lastRailNode[mainDikeIndex].Visible)
                            {
                                writeRepeatEnd("DikeR" + mainDikeIndex.ToString(invc));
                            }
                        }
                    }
                    break;
                case "dikeend":
                    // Both dike sides go off, with an End only where the dike and the rail were
                    // both visible.
                    int dikeEndIndex = param(methods[1].Params[0], 0, 0, 15);
                    if (lastRailNode[dikeEndIndex].Visible
                        && lastDikeL[dikeEndIndex].Visible)
                    {
                        writeRepeatEnd("DikeL" + dikeEndIndex.ToString(invc));
                    }
                    lastDikeL[dikeEndIndex].Visible = false;
                    if (lastRailNode[dikeEndIndex].Visible
                        && lastDikeR[dikeEndIndex].Visible)
                    {
                        writeRepeatEnd("DikeR" + dikeEndIndex.ToString(invc));
                    }
                    lastDikeR[dikeEndIndex].Visible = false;
                    break;
                case "pole":
                    // Empty parameters keep the previous values; a given interval outside 25..50
                    // warns and becomes 50.
                    int mainPoleIndex = param(methods[1].Params[0], 0, 0, 15);
                    PoleNode pole2 = lastPole[mainPoleIndex];
                    pole2.Distance = currentDistance;
                    if (methods[1].Params[1].Length != 0)
                    {
                        pole2.Lines = param(methods[1].Params[1], 0);
                    }
                    if (methods[1].Params[2].Length != 0)
                    {
                        pole2.Shift = param(methods[1].Params[2], 0);
                    }
                    if (methods[1].Params[4].Length != 0)
                    {
                        pole2.StructIndex = param(methods[1].Params[4], 0);
                    }
                    if (methods[1].Params[3].Length != 0)
                    {
                        pole2.Interval = param(methods[1].Params[3], 50, 25, 50);
                    }
                    pole2.Yaw = 0;
                    pole2.X = 0;
                    if (pole2.Lines != 0) { pole2.X = -3.8f * pole2.Shift; }
                    else if (pole2.Shift == 1) { pole2.Yaw = 180; }
                    pole2.Visible = true;
                    if (lastRailNode[mainPoleIndex].Visible)
                    {
                        // Begins at the next interval multiple using "Pole{Lines}_{StructIndex}",
                        // the key Structure pole loads create; a hidden rail leaves this to the
                        // next Rail statement.
                        writter.CurrentDistance = ((currentDistance - 1) / pole2.Interval + 1) * pole2.Interval;
                        writter.AddStatment(
                            "Repeater['Pole{0}'].Begin('{1}', {2}, 0, 0, 0, {3}, 0, 1, 25, {4}, 'Pole{5}_{6}');",
                            mainPoleIndex.ToString(invc), getTrackKey(mainPoleIndex), pole2.X.ToString(invc),
                            pole2.Yaw.ToString(invc), pole2.Interval.ToString(invc),
                            pole2.Lines.ToString(invc), pole2.StructIndex.ToString(invc));
                        writter.CurrentDistance = currentDistance;
                    }
                    break;
                case "poleend":
                    int poleEndIndex = param(methods[1].Params[0], 0, 0, 15);
                    PoleNode poleEnd = lastPole[poleEndIndex];
                    // Ending a pole that is not active writes nothing.
                    if (!poleEnd.Visible)
                    {
                        break;
                    }
                    writeRepeatEnd("Pole" + poleEndIndex.ToString(invc));
                    poleEnd.Visible = false;
                    break;
                case "form":
                    int mainFormIndex = param(methods[1].Params[0], 0, 0, 15);
                    int subFormIndex;
                    int formQuarter;
                    // "l" or "r" give a one-sided platform on the main track; otherwise a second
                    // track 1..15 is used and the side is the sign of its X minus the main track's
                    // X, with equal X counted as right.
                    switch (methods[1].Params[1].ToLower())
                    {
                        case "l":
                            formQuarter = -1;
                            subFormIndex = 0;
                            break;
                        case "r":
                            formQuarter = 1;
                            subFormIndex = 0;
                            break;
                        default:
                            subFormIndex = param(methods[1].Params[1], 1, 1, 15);
                            formQuarter = System.Math.Sign(
                                lastRailNode[subFormIndex].X - lastRailNode[mainFormIndex].X);
                            break;
                    }
                    int formIndex = param(methods[1].Params[3], 0);
                    // Main edge first, then the middle piece spanning both tracks or on the main
                    // track alone, then the opposite edge on the second track. Main 0 with Tr1 at
                    // X 3.8 and form 2 gives FormR2 on main, FormCR2 between, FormL2 on Tr1.
                    string structName = (formQuarter >= 0 ? "FormR" : "FormL") + formIndex;
                    writePut0(structName, mainFormIndex);
                    structName = (formQuarter >= 0 ? "FormCR" : "FormCL") + formIndex;
                    if (subFormIndex != 0)
                    {
                        writeFill(structName, mainFormIndex, subFormIndex);
                    }
                    else
                    {
                        writePut0(structName, mainFormIndex);
                    }
                    if (subFormIndex != 0)
                    {
                        structName = (formQuarter >= 0 ? "FormL" : "FormR") + formIndex;
                        writePut0(structName, subFormIndex);
                    }
                    // Roof 0 means no roof; otherwise the same three-part layout uses roof keys.
                    int roofIndex = param(methods[1].Params[2], 0);
                    if (roofIndex == 0) { break; }
                    structName = (formQuarter >= 0 ? "RoofR" : "RoofL") + roofIndex;
                    writePut0(structName, mainFormIndex);
                    structName = (formQuarter >= 0 ? "RoofCR" : "RoofCL") + roofIndex;
                    if (subFormIndex != 0)
                    {
                        writeFill(structName, mainFormIndex, subFormIndex);
                    }
                    else
                    {
                        writePut0(structName, mainFormIndex);
                    }
                    if (subFormIndex == 0) { break; }
                    structName = (formQuarter >= 0 ? "RoofL" : "RoofR") + roofIndex;
                    writePut0(structName, subFormIndex);
                    break;
                case "crack":
                    int indexZero = param(methods[1].Params[0], 0, 0, 15);
                    int indexOne = param(methods[1].Params[1], 1, 1, 15);
                    // CrackR when the second track's X is at least the first's: tracks 0 and 1
                    // with Tr1 at -3.8 give CrackL{n}, filled between them.
                    string crackTYpe =
                        ((lastRailNode[indexOne].X >= lastRailNode[indexZero].X) ? "CrackR" : "CrackL")
                        + param(methods[1].Params[2], 0);
                    writeFill(crackTYpe, indexZero, indexOne);
                    break;
                case "ground":
                    // Repeats every name of the chosen pattern: {"Ground1", "Ground3"} appends ",
                    // 'Ground1', 'Ground3'", under the same repeater key the first distance
                    // statement used.
                    string[] ptn = this.groundPtn[
                        param(methods[1].Params[0], 0, 0, groundPtn.Length - 1)];
                    string gNames = string.Empty;
                    foreach (string name in ptn)
                    {
                        gNames += ", '" + name + "'";
                    }
                    writter.AddStatment(
                        "Repeater['{0}'].Begin0('{1}', 0, 25, 25{2});",
                        "Gruond", "Height", gNames);
                    break;
                case "freeobj":
                    int structIndex = param(methods[1].Params[1], 0);
                    string meshId = "Freeobj" + structIndex;
                    // Track -1..15, -1 meaning the Height track; x, y and yaw follow.
                    int freeobjTrack = param(methods[1].Params[0], 0, -1, 15);
                    writeFreeobj(
                        meshId,
                        freeobjTrack,
                        param(methods[1].Params[2], 0f),
                        param(methods[1].Params[3], 0f),
                        param(methods[1].Params[4], 0f));
                    break;
                case "announce":
                    // Registers the sound under its lowercased file name and plays it at this
                    // distance.
                    string key = System.IO.Path.GetFileNameWithoutExtension(
                        methods[1].Params[0]).ToLower();
                    soundList[key] = methods[1].Params[0];
                    writter.AddStatment("Sound['{0}'].Play();",key);
                    break;
                case "doppler":
                    // Registers the sound and places it in 3D at x and y.
                    string key3 = System.IO.Path.GetFileNameWithoutExtension(
                        methods[1].Params[0]).ToLower();
                    sound3DList[key3] = methods[1].Params[0];
                    writter.AddStatment(
                        "Sound3D['{0}'].Put({1}, {2});",
                        key3,
                        param(methods[1].Params[1], 0f).ToString(invc),
                        param(methods[1].Params[2], 0f).ToString(invc));
                    break;
                case "marker":
                    break;
                case "back":
                case "background":
                case "bg":
                    writter.AddStatment(
                        "Background.Change('Background{0}');",
                        param(methods[1].Params[0], 0, 0, 255).ToString(invc));
                    break;
                case "pattern":
                    // A nonzero first parameter puts beacon 6 600 m ahead, with data "600"
                    // followed by the limit in three digits (45 gives 600045), and beacon 7 here
                    // with the limit; zero puts only beacon 6.
                    if (param(methods[1].Params[0], 0) != 0)
                    {
                        int limit = param(methods[1].Params[1], 0);
                        writter.CurrentDistance = (currentDistance - 600);
                        writter.AddStatment("Beacon.Put(6, 0, 600{0});", limit.ToString("000"));
                        writter.CurrentDistance = currentDistance;
                        writter.AddStatment("Beacon.Put(7, 0, {0});", limit);
                    }
                    else
                    {
                        writter.CurrentDistance = (currentDistance - 600);
                        writter.AddStatment("Beacon.Put(6, 0, 600{0});", 
                            param(methods[1].Params[1], 0).ToString("000"));
                        writter.CurrentDistance = currentDistance;
                    }
                    break;
                case "pretrain":
                    int trainTime = this.getTime(methods[1].Params[0]);
                    // Only times at or above the highest written are written, so the written times
                    // never decrease.
                    if (trainTime >= preTrainTimeMax)
                    {
                        if (lastPreTrain.Time >= preTrainTimeMax
                            || trainTime == preTrainTimeMax)
                        {
                            writter.AddStatment(
                                "PreTrain.Pass('{0}');",
                                Evtarel.Parse.Parser.GetHhmmss(trainTime));
                        }
                        else
                        {
                            // Earlier statements dipped below the highest time, so that time is
                            // placed again where the line between the last statement and this one
                            // crosses it. Highest 10:00:00, last 9:59:00 at 1000, now 10:01:00 at
                            // 2000: ratio 0.5, so 10:00:00 goes at 1500 and 10:01:00 at 2000.
                            float ratio = (float)(preTrainTimeMax - lastPreTrain.Time) /
                                          (float)(trainTime - lastPreTrain.Time);
                            writter.CurrentDistance = (int)System.Math.Round(
                                (1 - ratio) * lastPreTrain.Distance + ratio * this.currentDistance);
                            writter.AddStatment(
                                "PreTrain.Pass('{0}');",
                                Evtarel.Parse.Parser.GetHhmmss(preTrainTimeMax));
                            writter.CurrentDistance = currentDistance;
                            writter.AddStatment(
                                "PreTrain.Pass('{0}');",
                                Evtarel.Parse.Parser.GetHhmmss(trainTime));
                        }
                        this.preTrainTimeMax = trainTime;
                    }
                    // Every PreTrain updates lastPreTrain, written or not.
                    lastPreTrain.Time = trainTime;
                    lastPreTrain.Distance = currentDistance;
                    break;
                default:
                    form.AddWarning("Invalid syntax '{0}': {1} (line {2})", methods.StatementString, refFilePath, lineNumber);
                    break;
            }
        }
        /// <summary>
        /// <para>全トラックの分配を定義するSectionを出力します。</para>
        /// </summary>
        /// <param name="signals">各分配の現示を引数の配列で指定します。</param>
        private void writeSection(params int[] signals)
        {
            // Writes nothing for a null or empty list; otherwise the aspects joined with ", ".
            if (signals == null || signals.Length == 0) { return; }
            string str = signals[0].ToString(invc);
            for (int i = 1; i < signals.Length; i++)
            {
                str += ", " + signals[i].ToString(invc);
            }
            writter.AddStatment("Section.BeginNew({0});", str);
        }
        private void writeFreeobj(string mesh, int track, float x, float y, float yaw)
        {
            // Snaps to the 25 m grid and passes the remainder as a z offset: distance 137 places
            // at 125 with offset 12. The last value is 0 for a negative track and 1 otherwise.
            int dist = currentDistance % 25;
            writter.CurrentDistance = currentDistance - dist;
            writter.AddStatment(
                "Structure['{0}'].Put('{1}', {2}, {3}, {4}, 0, {5}, 0, {6}, 25);",
                mesh, getTrackKey(track),
                x.ToString(invc), y.ToString(invc),
                dist.ToString(invc), yaw.ToString(invc), (track<0 ? 0:1).ToString(invc));
            writter.CurrentDistance = currentDistance;
        }
        /// <summary>
        /// <para>信号機（遮断・減光・非常）を出力します。</para>
        /// </summary>
        /// <param name="typeIndex">信号機本足までを含むメッシュのインデックスを指定します。</param>
        /// <param name="link">complementary pathにするかどうかを指定します。</param>
        /// <param name="x">本足から横向きに設置する場合は「3.8」「-3.8」などを指定します。</param>
        /// <param name="y">信号の機器高さを指定します。</param>
        private void writeSignal(int typeIndex, int link, float x, float y)
        {
            int dist = currentDistance % 25;
            writter.CurrentDistance = currentDistance - dist;
            // Counts sections back from the end; with sorting, it skips those after the snapped
            // distance. Sections at 100, 300, 500 and a signal at 310 (snapped to 300) stop at
            // 300, giving link + 1; without sorting it is link + 0.
            int i = sections.Count - 1;
            if (sortEnabled)
            {
                while (i >= 0 && sections[i] > writter.CurrentDistance) { i--; }
            }
            writter.AddStatment(
                "Signal['Type{0}'].Put({1}, '', {2}, {3}, {4}, 0, 0, 0, 1, 25);",
                typeIndex.ToString(invc),
                (link + sections.Count-1 - i).ToString(invc),
                x.ToString(invc), y.ToString(invc), dist.ToString(invc));
            writter.CurrentDistance = currentDistance;
        }
        /// <summary>
        /// 0.255スケールの値を、0-1スケールに変換して返します。
        /// </summary>
        /// <param name="s">読み取る値の頭の部分</param>
        /// <param name="dflt">既定値</param>
        private float ffhTo1(string s, float dflt)
        {
            float value = param(s, dflt, 0, 255);
            // 255 and above give 1; below that the value is divided by 256, so 128 gives 0.5.
            if (value >= 255) { return 1; }
            return value / 256;
        }

        private int getTime(string s)
        {
            // Empty gives -1, "p" int.MinValue and "t" int.MaxValue; otherwise H.MMSS becomes
            // milliseconds: "10.3045" gives 37,845,000 and "9.3" pads to 3000 and gives
            // 34,200,000. Non-numeric parts throw.
            switch (s.ToLower())
            {
                case "": return -1;
                case "p": return int.MinValue;
                case "t": return int.MaxValue;
                default:
                    string[] hhmmss = s.Split('.');
                    string mmss = (hhmmss.Length > 1 ? hhmmss[1] : string.Empty).PadRight(4, '0');
                    return 3600000 * int.Parse(hhmmss[0]) +
                            60000 * int.Parse(mmss.Substring(0, 2)) +
                             1000 * int.Parse(mmss.Substring(2));
            }
        }

    }
}
