/*
 * Converts an older cab panel description into a BveTs Instrument Panel 2.00 file plus its
 * textures. Convert first reads the old file section by section into the panel, gauge, lamp and
 * indicator fields, loading each referenced bitmap from the input directory. writeToFile then
 * turns those fields into the new sections. Along the way CreatePanelImage bakes the gauge
 * backgrounds and the unlit lamp into the panel bitmap and derives its centre and origin, while
 * TrTex and TrBrakeI pad or re-cut images to power-of-two texture sizes. Pure blue (0,0,255) fills
 * the empty area of every generated bitmap and is declared transparent for the panel, lamp and
 * digit images. Loaded images stay in the fields until Dispose releases them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Evtarel.Bvets.Parsing;
using Evtarel.Bvets.Converter;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Drawing.Imaging;

namespace Evtarel.Bve.Converter {
	/// <summary>
	/// cab_panel.txtを更新します。
	/// </summary>
	public class PanelUpgrader: IDisposable {
		/// <summary>針の重ね順を設定</summary>
		private const int upperNeedleLayer = 9;
		/// <summary>
		/// Both layers must be nonzero: readFromFile uses layer 0 to mean that no hand name
		/// matched, and writeToFile picks prs_low.bmp only for the lower value.
		/// </summary>
		private const int lowerNeedleLayer = 8;
		/// <summary>画像フォルダ名</summary>
		private const string textureDirectoryName = "D3D";

		/// <summary>
		/// 針の情報を保持します。
		/// </summary>
		private class SNeedle {
			/// <summary>要素名。speed, bp, mr, bc, er, sap, sb</summary>
			public string subject;

			/// <summary>針の色</summary>
			public Color col = Color.Black;

			/// <summary>針のレイヤー</summary>
			public int layer;
		}
		/// <summary>
		/// 円形指針型速度計・圧力計を定義するクラス
		/// </summary>
		private class circularGauge {
			/// <summary>ディフォルトBMP</summary>
			public Image bgImage;
			/// <summary>
			/// File name with .bmp ensured by Parser.AddExtension, relative to the input directory,
			/// from which bgImage is loaded.
			/// </summary>
			public string back;

			/// <summary>カバー</summary>
			public string lap;
			/// <summary>
			/// Cover image loaded from lap; writeToFile pads it to a texture size, saves it under
			/// the name in lap in the D3D folder and places it as an always-lit pilot lamp centred
			/// on the gauge.
			/// </summary>
			public Image cvImage;

			/// <summary>中心の座標</summary>
			public int x, y;

			/// <summary>針の半径</summary>
			public int rad;

			/// <summary>最大値</summary>
			public float max;

			/// <summary>最小値</summary>
			public float min;

			/// <summary>単位 1=kPa, 98=kgf/cm^2</summary>
			public int unit;

			/// <summary>針の初期角度</summary>
			public int zeropos;

			/// <summary>デジタル表示</summary>
			public bool digi;

			/// <summary>針の配列</summary>
			public List<SNeedle> needle = new List<SNeedle>();
		}
		/// <summary>
		/// 表示灯を定義するクラス
		/// </summary>
		private class pilotlamp {

			/// <summary>左上の座標</summary>
			public int x, y;

			/// <summary>消灯時と点灯時の BMP をファイル名</summary>
			public string turnOn, turnOff;

			/// <summary>
			/// CreatePanelImage bakes the off image into the panel background; only the on image
			/// becomes a separate texture in writeToFile.
			/// </summary>
			public Image onImage, offImage;
		}
		/// <summary>
		/// パネルを定義するクラス
		/// </summary>
		private class cabPanel {

			/// <summary>ディフォルトBMP</summary>
			public Image picture;

			/// <summary>
			/// The same name is used to load the source bitmap and to save the composited
			/// background into the D3D folder, so the output keeps the input's file name.
			/// </summary>
			public string filename;

			/// <summary>パネル中心の座標</summary>
			public Point center;

			/// <summary>カメラの座標</summary>
			public Point origin;
		}
		/// <summary>
		/// ブレーキ段を定義するクラス
		/// </summary>
		private class leverIndicator {

			/// <summary>ディフォルトBMP</summary>
			public Image picture;

			/// <summary>
			/// The two output textures are named by putting "b-" and "p-" in front of this name.
			/// </summary>
			public string filename;

			/// <summary>初段の左上の座標</summary>
			public int x, y;

			/// <summary>各段の幅</summary>
			public int Interval;
		}
		/// <summary>
		/// デジタル指示装置を定義するクラス
		/// </summary>
		private class digitalNumberGauge {

			/// <summary>ディフォルトBMP</summary>
			public Image picture;

			/// <summary>
			/// Also the file name under which the padded digit texture is saved.
			/// </summary>
			public string filename;

			/// <summary>左上の座標</summary>
			public int x, y;

			/// <summary>各文字の縦横の長さ</summary>
			public int h, w;
		}

		/// <summary>
		/// 圧力計配列
		/// </summary>
		private List<circularGauge> pressGauge = new List<circularGauge>();

		/// <summary>
		/// 速度計
		/// </summary>
		private circularGauge speedometer = new circularGauge();

		/// <summary>
		/// 運転台パネル
		/// </summary>
		private cabPanel panel = new cabPanel();

		/// <summary>
		/// 時計
		/// </summary>
		private circularGauge watch = new circularGauge();

		/// <summary>
		/// 知らせ灯
		/// </summary>
		private pilotlamp lamp = new pilotlamp();

		/// <summary>
		/// ブレーキ段
		/// </summary>
		private leverIndicator brakeIndicator = new leverIndicator();

		/// <summary>
		/// デジタル速度計
		/// </summary>
		private digitalNumberGauge digitNum = new digitalNumberGauge();

		/// <summary>
		/// 進行方向にパネルを引き延ばす補正値
		/// </summary>
		private float translationY;

		/// <summary>
		/// notches + 1 = ブレーキ段数
		/// </summary>
		private int notches;

		/// <summary>
		/// ImageBltの実装を支援します。
		/// </summary>
		[DllImport("msimg32.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = true)]
		static extern bool TransparentBlt(IntPtr hdcDest, int nXOriginDest, int nYOriginDest, int nWidthDest, int hHeightDest, IntPtr hdcSrc, int nXOriginSrc, int nYOriginSrc, int nWidthSrc, int nHeightSrc, int crTransparent);
		/// <summary>
		/// GaugeBlt pairs these calls: each DC from CreateCompatibleDC is freed with DeleteDC, and
		/// each HBITMAP from GetHbitmap with DeleteObject.
		/// </summary>
		[DllImport("gdi32.dll", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
		static extern IntPtr CreateCompatibleDC(IntPtr hdc);
		[DllImport("gdi32.dll", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
		static extern IntPtr SelectObject(IntPtr hdc, IntPtr hObject);
		[DllImport("gdi32.dll", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
		static extern bool DeleteDC(IntPtr hdc);
		[DllImport("gdi32.dll", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
		static extern bool DeleteObject(IntPtr hObject);

		/// <summary>
		/// Image.DrawImage から作った。
		/// </summary>
		private void GaugeBlt(IntPtr hdc, int w, int h, Image img, int x, int y, ECentering centering) {
			// Draws img onto hdc with pure blue as the see-through colour. img is first drawn into
			// a w×h scratch bitmap, then TransparentBlt copies that bitmap while skipping every
			// pixel equal to COLORREF 0x00FF0000, which is blue in GDI's 0x00BBGGRR order. Blue
			// pixels inside img itself are skipped as well. A null img draws nothing.
			if (img == null)
				return;

			Bitmap dest = new Bitmap(w, h);
			// Under Mono a BMP's resolution reads as 0, which SetResolution refuses; the copy then
			// keeps its own, and DrawImage still draws the image at its size in pixels.
			if (img.HorizontalResolution > 0) dest.SetResolution(img.HorizontalResolution, img.VerticalResolution);

			Graphics graphics = Graphics.FromImage(dest);
			// Whatever img does not cover stays blue and is therefore left out by the
			// TransparentBlt below.
			graphics.Clear(Color.FromArgb(0, 0, 255));
			// ECentering is cast to 0 or 1 here. With Center, a 100×80 image at (200,150) gets its
			// top-left at (150,110). With None, (200,150) is the top-left.
			graphics.DrawImage(img, x - (int)centering * img.Width / 2, y - (int)centering * img.Height / 2);
			graphics.Dispose();

			IntPtr _HDC = CreateCompatibleDC(hdc);
			IntPtr hBitmap = dest.GetHbitmap();
			// SelectObject returns the bitmap the DC held before. It is selected back before
			// DeleteDC, and only then is hBitmap deleted, because a bitmap still selected into a
			// DC cannot be deleted.
			IntPtr _BITMAP = SelectObject(_HDC, hBitmap);
			TransparentBlt(hdc, 0, 0, w, h, _HDC, 0, 0, w, h, 0x00FF0000);
			SelectObject(_HDC, _BITMAP);
			DeleteDC(_HDC);
			DeleteObject(hBitmap);

			dest.Dispose();
		}
		/// <summary>
		/// 文字列を数値に変換します。変換できない場合は 0 を返します。
		/// </summary>
		private float val(string s) {
			// The catch takes every exception, so a null s (Trim throws), malformed text and
			// out-of-range text all give 0. float.Parse follows the current culture's number
			// format.
			try {
				return float.Parse(s.Trim());
			} catch {
				return 0;
			}
		}

		/// <summary>
		/// form receives every progress line and warning. Nothing is read until Convert runs.
		/// </summary>
		public PanelUpgrader(IAppendText form) {
			this.form = form;
		}
		public void Convert(string directory, string refFile, string outFile, int notches) {
			// notches is kept for TrBrakeI. Reading must come first because writeToFile emits only
			// what readFromFile stored. Needles and pressure gauges are appended, so a second call
			// on the same instance adds to the lists of the first.
			this.notches = notches;
			readFromFile(directory, refFile);
			writeToFile(directory, outFile);
		}
		/// <summary>
		/// "C*Cab_panel.txt" から読み込み
		/// </summary>
		private void readFromFile(string directory, string file) {
			// Opens the file shared for reading and writing and fills the fields section by
			// section. Any exception inside the try, such as a missing file or an unreadable
			// image, ends parsing with one warning, and everything read before it is kept.
			string filename = Path.Combine(directory, file);
			form.AddProgress("Read old cab panel " + filename);

			// 時計と速度計の針を追加
			watch.needle.Add(new SNeedle());
			// Each list gets exactly one needle up front, so the needle keys can set needle[0].col
			// and writeToFile can read it even when the file names no colour; the default colour
			// is black.
			speedometer.needle.Add(new SNeedle());

			try {
				using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
					using (StreamReader sr = new StreamReader(fs)) {
						// i is the 1-based number of the line just read, used in warnings. Every
						// ReadLine below is preceded by an increment.
						int i = 1;
						string line = Parser.ExtractStatement(sr.ReadLine());
						string key, value;
						string key2, val2;

						// Each section loop exits with line already holding the next
						// header, or null at end of file. The outer switch then handles that line
						// without reading again. Only the default branch reads the next line
						// itself.
						while (line != null) {
							// Headers are lowercased before matching, and the Japanese and English
							// spellings share cases.
							switch (line.ToLower()) {
								case "[view]":
									// 視点
									while (true) {
										i++;
										line = Parser.ExtractStatement(sr.ReadLine());

										// A line starting with '[' ends the section and stays in
										// line for the outer switch to handle.
										if (line == null || line.Length >= 1 && line[0] == '[')
											break;

										if (line.Length == 0)
											continue;

										// 「代入文」を解釈
										Parser.SplitStatement(line, out key, out value);
										switch (key) {
											case "pitch": // 傾きによる針移動補正
												// pitch is scaled by 480 in CreatePanelImage and
												// added to Origin's Y, so a value of 0.1 adds 48.
												translationY = val(value);
												break;
											default:
												form.AddWarning("Invalid syntax '" + line + "'", filename, i);
												break;
										}
									}
									break;

								case "[panel]":
									// パネル
									while (true) {
										i++;
										line = Parser.ExtractStatement(sr.ReadLine());

										if (line == null || line.Length >= 1 && line[0] == '[')
											break;

										if (line.Length == 0)
											continue;

										// 「代入文」を解釈
										Parser.SplitStatement(line, out key, out value);
										switch (key) {
											// Keys here are compared case-sensitively against the
											// raw key from SplitStatement, while section headers
											// are lowercased.
											case "background":
												// ディフォルトビットマップ
												panel.filename = Parser.AddExtension(value, ".bmp");
												// If no background key appears, panel.bmp is loaded
												// after parsing instead.
												panel.picture = Image.FromFile(Path.Combine(directory, panel.filename));
												break;
											default:
												form.AddWarning("Invalid syntax '" + line + "'", filename, i);
												break;
										}
									}
									break;

								case "[圧力計]":
								case "[pressuremeter]":
								case "[pressureindicator]":
								case "[pressuregauge]":
									// 圧力計
									circularGauge pg = new circularGauge();
									// Defaults for a section that omits angle or unit: zeropos 45
									// yields the range -135 to 135 in writeToFile, and unit 1
									// leaves the values unchanged.
									pg.zeropos = 45;
									pg.unit = 1;

									while (true) {
										i++;
										line = Parser.ExtractStatement(sr.ReadLine());

										if (line == null || line.Length >= 1 && line[0] == '[') {
											// The unit is applied once when the section ends, so
											// it scales maximum and minimum whatever order the
											// keys came in. For example, maximum = 10 with unit =
											// kgf/cm2 becomes 980.
											pg.max *= pg.unit;
											pg.min *= pg.unit;
											break;
										}

										if (line.Length == 0)
											continue;

										Parser.SplitStatement(line, out key, out value);

										// 「代入文」を解釈
										switch (key) {
											case "背景":
											case "background":
												// ディフォルトBMP
												pg.back = Parser.AddExtension(value, ".bmp");
												// The false argument stops the image's embedded
												// colour management from being applied.
												pg.bgImage = Image.FromFile(Path.Combine(directory, pg.back), false);
												break;

											case "ふた":
											case "cover":
												// カバーBMP
												pg.lap = Parser.AddExtension(value, ".bmp");
												pg.cvImage = Image.FromFile(Path.Combine(directory, pg.lap));
												break;

											case "中心":
											case "center":
												// 中心
												pg.x = (int)val(Parser.SplitLeft(value, ","));
												pg.y = (int)val(Parser.SplitRight(value, ","));
												break;

											case "半径":
											case "radius":
												// 半径
												pg.rad = (int)val(value);
												break;

											case "最大":
											case "maximum":
												// 最大
												pg.max = val(value);
												break;

											case "最小":
											case "minimum":
												// 最小
												pg.min = val(value);
												break;

											case "単位":
											case "unit":
												// Only these five spellings, including the bare
												// value 1, select 98. Any other text, such as kPa,
												// selects 1.
												pg.unit = (value == "kgf/cm2" || value == "kg/cm2" || value == "kgf/cm^2" || value == "kg/cm^2" || value == "1") ? 98 : 1;
												break;

											case "角度":
											case "angle":
												// 角度（初期角度）
												pg.zeropos = (int)val(value);
												break;

											case "形態":
											case "type":
												// 表示形態 0=圧力計、1数値表示
												pg.digi = val(value) == 1;
												break;

											default:
												// line is never empty at this point, because
												// empty lines were already skipped above.
												if (line.Length == 0)
													continue;

												// Lines that match no fixed key are tried as hand
												// definitions such as "lowerhand = bc : color".
												SNeedle need = new SNeedle();

												// 「代入文」を解釈
												switch (Parser.SplitLeft(line, "=").TrimEnd(new char[] { }).ToLower()) {
													case "下針":
													case "lowerhand":
													case "lowerneedle":
														need.layer = lowerNeedleLayer;
														break;

													case "上針":
													case "upperhand":
													case "upperneedle":
														need.layer = upperNeedleLayer;
														break;

													default:
														form.AddWarning("Invalid syntax '" + line + "'", filename, i);
														break;
												}

												// layer stays 0 when no hand name matched. That line
												// has already drawn a warning, and it adds no
												// needle.
												if (need.layer == 0)
													continue;

												// The text before ':' names the pressure and the
												// text after it is the colour, so "bp : red" gives
												// subject bp. An unknown pressure name leaves the
												// subject empty.
												key2 = Parser.SplitLeft(value, ":").TrimEnd(new char[] { });
												switch (key2.ToLower()) {
													case "ブレーキシリンダ":
													case "bc":
														need.subject = "bc";
														break;
													case "元空気溜め":
													case "元空気ダメ":
													case "mr":
														need.subject = "mr";
														break;
													case "直通管":
													case "sap":
														need.subject = "sap";
														break;
													case "ブレーキ管":
													case "制動管":
													case "bp":
														need.subject = "bp";
														break;
													case "釣り合い空気溜め":
													case "釣り合い空気ダメ":
													case "つりあい空気溜め":
													case "ツリアイ空気ダメ":
													case "er":
														need.subject = "er";
														break;

													default:
														need.subject = "";
														break;
												}

												need.col = Parser.ToColor(Parser.SplitRight(value, ":").TrimStart(new char[] { }));
												pg.needle.Add(need);
												break;
										}
									}

									// The gauge is stored only after its section ends normally; an
									// exception inside the section drops it.
									pressGauge.Add(pg);
									break;

								case "[速度計]":
								case "[speedometer]":
								case "[speedindicator]":
									// Later speedometer sections write into the same object, and
									// zeropos falls back to 60 unless that section sets angle.
									speedometer.zeropos = 60;
									while (true) {
										i++;
										line = Parser.ExtractStatement(sr.ReadLine());

										if (line == null || line.Length >= 1 && line[0] == '[')
											break;

										if (line.Length == 0)
											continue;

										Parser.SplitStatement(line, out key2, out val2);

										// 「代入文」を解釈
										switch (key2) {
											case "背景":
											case "background":
												// ディフォルトBMP
												speedometer.back = Parser.AddExtension(val2, ".bmp");
												speedometer.bgImage = Image.FromFile(Path.Combine(directory, speedometer.back), false);
												break;

											case "ふた":
											case "cover":
												// カバーBMP
												speedometer.lap = Parser.AddExtension(val2, ".bmp");
												speedometer.cvImage = Image.FromFile(Path.Combine(directory, speedometer.lap));
												break;

											case "中心":
											case "center":
												// 原点
												value = val2;
												speedometer.x = (int)val(Parser.SplitLeft(value, ","));
												speedometer.y = (int)val(Parser.SplitRight(value, ","));
												break;

											case "針":
											case "hand":
											case "needle":
												// 針の色
												speedometer.needle[0].col = Parser.ToColor(val2);
												break;

											case "半径":
											case "radius":
												// 半径
												speedometer.rad = (int)val(val2);
												break;

											// ATC keys are accepted and ignored without a warning.
											case "atc":
											case "atc半径":
											case "atcradius":
												// ATCなし
												break;

											// No minimum key is read here, so the speedometer's
											// minimum stays 0.
											case "最大":
											case "maximum":
												// 最大
												speedometer.max = val(val2);
												break;

											case "角度":
											case "angle":
												// 角度（初期角度）
												speedometer.zeropos = (int)val(val2);
												break;

											case "形態":
											case "type":
												// 表示形態 0=圧力計、1数値表示
												speedometer.digi = val(val2) == 1;
												break;

											default:
												form.AddWarning("Invalid syntax '" + line + "'", filename, i);
												break;
										}
									}
									break;

								case "[知らせ灯]":
								case "[pilotlamp]":
									while (true) {
										i++;
										line = Parser.ExtractStatement(sr.ReadLine());
										if (line == null || line.Length >= 1 && line[0] == '[')
											break;

										if (line.Length == 0)
											continue;

										// 「代入文」を解釈
										Parser.SplitStatement(line, out key, out value);
										switch (key) {
											case "点灯":
											case "turnon":
												// 点灯ビットマップ
												lamp.turnOn = Parser.AddExtension(value, ".bmp");
												lamp.onImage = Image.FromFile(Path.Combine(directory, lamp.turnOn));
												break;

											case "消灯":
											case "turnoff":
												// 消灯ビットマップ
												lamp.turnOff = Parser.AddExtension(value, ".bmp");
												lamp.offImage = Image.FromFile(Path.Combine(directory, lamp.turnOff), false);
												break;

											case "左上":
											case "corner":
												// 左上座標
												lamp.x = (int)val(Parser.SplitLeft(value, ","));
												lamp.y = (int)val(Parser.SplitRight(value, ","));
												break;

											default:
												form.AddWarning("Invalid syntax '" + line + "'", filename, i);
												break;
										}
									}
									break;

								case "[時計]":
								case "[watch]":
									while (true) {
										i++;
										line = Parser.ExtractStatement(sr.ReadLine());
										if (line == null || line.Length >= 1 && line[0] == '[')
											break;

										if (line.Length == 0)
											continue;

										// 「代入文」を解釈
										Parser.SplitStatement(line, out key, out value);
										switch (key) {
											case "背景":
											case "background":
												// ディフォルトBMP
												watch.back = Parser.AddExtension(value, ".bmp");
												watch.bgImage = Image.FromFile(Path.Combine(directory, watch.back), false);
												break;

											case "中心":
											case "center":
												// 中心
												watch.x = (int)val(Parser.SplitLeft(value, ","));
												watch.y = (int)val(Parser.SplitRight(value, ","));
												break;

											case "半径":
											case "radius":
												// 半径
												watch.rad = (int)val(Parser.SplitRight(line, "="));
												break;

											case "針":
											case "hand":
											case "needle":
												// 針の色
												watch.needle[0].col = Parser.ToColor(value);
												break;

											default:
												form.AddWarning("Invalid syntax '" + line + "'", filename, i);
												break;
										}
									}
									break;

								// The brake indicator and digital indicator sections accept
								// English keys only.
								case "[brakeindicator]":
									// ブレーキ段表示装置
									while (true) {
										i++;
										line = Parser.ExtractStatement(sr.ReadLine());
										if (line == null || line.Length >= 1 && line[0] == '[')
											break;

										if (line.Length == 0)
											continue;

										// 「代入文」を解釈
										Parser.SplitStatement(line, out key, out value);
										switch (key) {
											case "image":
												brakeIndicator.filename = Parser.AddExtension(value, ".bmp");
												brakeIndicator.picture = Image.FromFile(Path.Combine(directory, brakeIndicator.filename));
												break;

											case "corner":
												brakeIndicator.x = (int)val(Parser.SplitLeft(value, ","));
												brakeIndicator.y = (int)val(Parser.SplitRight(value, ","));
												break;

											case "width":
												// width is the width of one stage cell in the strip
												// image. TrBrakeI divides the strip width by it, so
												// it must be nonzero whenever image is given.
												brakeIndicator.Interval = (int)val(value);
												break;

											default:
												form.AddWarning("Invalid syntax '" + line + "'", filename, i);
												break;
										}
									}
									break;

								case "[digitalindicator]":
									// デジタル数字
									while (true) {
										i++;
										line = Parser.ExtractStatement(sr.ReadLine());
										if (line == null || line.Length >= 1 && line[0] == '[')
											break;

										if (line.Length == 0)
											continue;

										// 「代入文」を解釈
										Parser.SplitStatement(line, out key, out value);
										switch (key) {
											case "number":
												digitNum.filename = Parser.AddExtension(value, ".bmp");
												digitNum.picture = Image.FromFile(Path.Combine(directory, digitNum.filename));
												break;

											case "corner":
												digitNum.x = (int)val(Parser.SplitLeft(value, ","));
												digitNum.y = (int)val(Parser.SplitRight(value, ","));
												break;

											case "size":
												// size gives one digit cell as width, height: the
												// width spaces the three digits, and the height
												// becomes each DigitalNumber Interval.
												digitNum.w = (int)val(Parser.SplitLeft(value, ","));
												digitNum.h = (int)val(Parser.SplitRight(value, ","));
												break;

											default:
												form.AddWarning("Invalid syntax '" + line + "'", filename, i);
												break;
										}
									}
									break;

								default:
									// 不明な行
									if (line.Length >= 1 && line[0] == '[') {
										form.AddWarning("Invalid syntax '" + line + "'", filename, i);
									}

									i++;
									line = Parser.ExtractStatement(sr.ReadLine());

									break;
							}
						}
					}
				}
			} catch (Exception ex) {
				// This warning carries no line number.
				form.AddWarning(ex.Message, filename);
			}

			// This step runs outside the try, so a missing panel.bmp throws to the caller of
			// Convert.
			if (panel.picture == null) {
				panel.filename = "panel.bmp";
				panel.picture = Image.FromFile(Path.Combine(directory, panel.filename));
			}
		}

		/// <summary>
		/// テクチャサイズに変換
		/// </summary>
		private Image TrTex(Image imgSrc) {
			// Pads an image to the next power-of-two size on each side, at least 8, with the
			// source at the top-left and blue filling the rest; 100×40 becomes 128×64. A source
			// already at such a size is cloned, so the caller can dispose the result in either
			// case without touching the source.
			int wsrc = imgSrc.Width;
			int hsrc = imgSrc.Height;
			int wdest = texsize(wsrc);
			int hdest = texsize(hsrc);

			if (wsrc == wdest & hsrc == hdest)
				return (Image)imgSrc.Clone();

			Bitmap imgDest = new Bitmap(wdest, hdest);
			if (imgSrc.HorizontalResolution > 0) imgDest.SetResolution(imgSrc.HorizontalResolution, imgSrc.VerticalResolution);
			Graphics graphics = Graphics.FromImage(imgDest);
			graphics.Clear(Color.FromArgb(0, 0, 255));
			graphics.DrawImage(imgSrc, 0, 0);
			graphics.Dispose();

			return imgDest;
		}
		/// <summary>
		/// ブレーキ段を電制とブレーキ同士に分割
		/// </summary>
		private void TrBrakeI(leverIndicator bi, out Bitmap imgPower, out Bitmap imgBrake, int notches) {
			// The strip holds Width / Interval cells from left to right; the first notches cells
			// feed the power image and the rest the brake image. With Width 360, Interval 40 and
			// notches 4 there are 9 cells, so nBrake is 5 and nPower is 5.
			int nBrake = bi.picture.Width / bi.Interval - notches;
			int nPower = notches + 1;

			// Both outputs are one cell wide, padded to a texture size, with one cell per row
			// stacked downward. Five rows of height 30 make 150, which is padded to 256.
			int wBrake = texsize(bi.Interval);
			int hBrake = texsize(bi.picture.Height * nBrake);
			int hPower = texsize(bi.picture.Height * nPower);

			Bitmap line = new Bitmap(bi.Interval, bi.picture.Height);
			if (bi.picture.HorizontalResolution > 0) line.SetResolution(bi.picture.HorizontalResolution, bi.picture.VerticalResolution);
			Graphics gline = Graphics.FromImage(line);

			imgBrake = new Bitmap(wBrake, hBrake);
			if (bi.picture.HorizontalResolution > 0) imgBrake.SetResolution(bi.picture.HorizontalResolution, bi.picture.VerticalResolution);
			Graphics img = Graphics.FromImage(imgBrake);
			img.Clear(Color.FromArgb(0, 0, 255));

			for (int i = 0; i < nBrake; ++i) {
				// Shifting the strip left by i + notches cells puts cell notches + i at the line
				// bitmap's origin, so brake row i holds that cell; in the example, row 0 is cell
				// 4.
				gline.DrawImage(bi.picture, (-i - notches) * bi.Interval, 0);
				img.DrawImage(line, 0, i * bi.picture.Height);
			}
			img.Dispose();

			imgPower = new Bitmap(wBrake, hPower);
			if (bi.picture.HorizontalResolution > 0) imgPower.SetResolution(bi.picture.HorizontalResolution, bi.picture.VerticalResolution);
			Graphics img2 = Graphics.FromImage(imgPower);
			img2.Clear(Color.FromArgb(0, 0, 255));

			// Power rows start at 1, and row 0 stays blue. A shift of i - notches cells puts cell
			// notches - i at the origin, so rows 1 to notches hold the power cells in reverse
			// order. In the example, row 1 is cell 3 and row 4 is cell 0.
			for (int i = 1; i < nPower; ++i) {
				gline.DrawImage(bi.picture, (i - notches) * bi.Interval, 0);
				img2.DrawImage(line, 0, i * bi.picture.Height);
			}
			img2.Dispose();

			gline.Dispose();
			line.Dispose();
		}
		/// <summary>
		/// ディフォルトパネル背景に計器背景を合成
		/// </summary>
		private void CreatePanelImage(string outputDirectory) {
			if (panel.picture == null) return;

			// The canvas is 512 wide and 256 or 512 tall (512 once the panel is taller than 256).
			// It is cleared to blue, and the panel is drawn at the top-left before the gauge
			// backgrounds and the unlit lamp are composited over it.
			Bitmap img = new Bitmap(512, (panel.picture.Height > 256) ? 512 : 256);
			if (panel.picture.HorizontalResolution > 0) img.SetResolution(panel.picture.HorizontalResolution, panel.picture.VerticalResolution);
			Graphics imgGra = Graphics.FromImage(img);
			imgGra.Clear(Color.FromArgb(0, 0, 255));
			imgGra.DrawImage(panel.picture, 0, 0);
			// GaugeBlt draws through this device context. It is released before the Graphics is
			// disposed and before the bitmap is saved, since GDI+ drawing on the Graphics cannot
			// resume while the HDC is held.
			IntPtr _HDC = imgGra.GetHdc();

			GaugeBlt(_HDC, img.Width, img.Height, speedometer.bgImage, speedometer.x, speedometer.y, ECentering.Center);
			if (pressGauge != null) {
				for (int i = 0; i < pressGauge.Count; i++)
					GaugeBlt(_HDC, img.Width, img.Height, pressGauge[i].bgImage, pressGauge[i].x, pressGauge[i].y, ECentering.Center);
			}
			GaugeBlt(_HDC, img.Width, img.Height, lamp.offImage, lamp.x, lamp.y, ECentering.None);
			GaugeBlt(_HDC, img.Width, img.Height, watch.bgImage, watch.x, watch.y, ECentering.Center);

			imgGra.ReleaseHdc(_HDC);
			imgGra.Dispose();

			img.Save(Path.Combine(outputDirectory, panel.filename), ImageFormat.Bmp);
			img.Dispose();

			// Both points come from the source height: a 440-pixel panel gives a centre Y of 220
			// and, with pitch 0, an origin Y of 120.
			panel.center.X = 240;
			panel.center.Y = panel.picture.Height - 220;

			panel.origin.X = 240;
			panel.origin.Y = panel.picture.Height - 320 + (int)(480 * translationY);
		}
		/// <summary>
		/// 8 以上の 2 のべき乗で、v 以上となる最小の値を返します。
		/// </summary>
		private int texsize(int v) {
			// Doubling from 8: for 100 the sequence is 8, 16, 32, 64, 128, so it returns 128; 64
			// returns 64; zero or a negative v returns 8.
			int n = 8;
			while (n < v)
				n *= 2;
			return n;
		}
		/// <summary>
		/// cab_panel.txt を出力
		/// </summary>
		private void writeToFile(string directory, string file) {
			// Every texture goes into a D3D folder under the output directory. Fixed needle
			// bitmaps are copied from a Panel folder beside the running program. Sections follow
			// in a fixed order: panel, speedometer, pressure gauges, watch, lamp, brake indicator,
			// then digital speed.
			string filename = Path.Combine(directory, file);
			form.AddProgress("Create cab panel " + filename);

			// instrument panelフォルダのパス
			string path = Path.Combine(Application.StartupPath, "Panel");
			string dirpath = Path.Combine(directory, textureDirectoryName);
			if (!Directory.Exists(dirpath))
				Directory.CreateDirectory(dirpath);

			FileStream fs = new FileStream(filename, FileMode.Create);
			StreamWriter sw = new StreamWriter(fs);
			sw.WriteLine("BveTs Instrument Panel 2.00");

			// This call must come before the [This] lines, because it sets the panel.center and
			// panel.origin values written there.
			CreatePanelImage(dirpath);

			sw.WriteLine();
			sw.WriteLine("[This]");
			// The panel is described as 480 units wide, and Top and Bottom lie 220 above and below
			// the centre, so a centre Y of 220 gives 0 and 440.
			sw.WriteLine("Resolution = 480");
			sw.WriteLine("Left = 0");
			sw.WriteLine("Top = " + (panel.center.Y - 220));
			sw.WriteLine("Right = 480");
			sw.WriteLine("Bottom = " + (panel.center.Y + 220));
			sw.WriteLine("DaytimeImage = " + Path.Combine(textureDirectoryName, panel.filename));
			sw.WriteLine("TransparentColor = 0000FF");
			sw.WriteLine("Center = " + panel.center.X + ", " + panel.center.Y);
			sw.WriteLine("Origin = " + panel.origin.X + ", " + panel.origin.Y);

			// 速度計
			if (speedometer.rad != 0) {
				if (speedometer.cvImage != null) {
					Image img = TrTex(speedometer.cvImage);
					img.Save(Path.Combine(dirpath, speedometer.lap), ImageFormat.Bmp);
					img.Dispose();

					// カバー表示灯
					sw.WriteLine();
					sw.WriteLine("[PilotLamp]");
					sw.WriteLine("Subject = true");
					// The cover's top-left is its centre minus half its size, so a 100×100 cover
					// at (200,150) sits at (150,100).
					sw.WriteLine("Location = " + (speedometer.x - speedometer.cvImage.Width / 2) + ", " + (speedometer.y - speedometer.cvImage.Height / 2));
					sw.WriteLine("DaytimeImage = " + Path.Combine(textureDirectoryName, speedometer.lap));
					sw.WriteLine("TransparentColor = 0000FF");
				}

				if (speedometer.digi) {
					// デジタルな速度計
					// The cover lamp, if there is one, goes above the gauge.
					if (speedometer.cvImage != null) sw.WriteLine("Layer = 5");

					sw.WriteLine();
					sw.WriteLine("[DigitalGauge]");
					sw.WriteLine("Subject = kmph");
					sw.WriteLine("Location = " + speedometer.x + ", " + speedometer.y);
					sw.WriteLine("Color = " + Parser.HexColor(speedometer.needle[0].col));
					sw.WriteLine("Layer = 4");
					sw.WriteLine("Radius = " + speedometer.rad);
					// The angles are symmetric about zero: the default zeropos of 60 gives -120 to
					// 120.
					sw.WriteLine("InitialAngle = " + (-180 + speedometer.zeropos));
					sw.WriteLine("LastAngle = " + (180 - speedometer.zeropos));
					sw.WriteLine("Minimum = " + speedometer.min);
					sw.WriteLine("Maximum = " + speedometer.max);
					sw.WriteLine("Step = 2");
				} else {
					// 針型速度計
					if (speedometer.cvImage != null) sw.WriteLine("Layer = 10");
					// The copy overwrites, so repeated conversions replace the needle bitmap in
					// the D3D folder.
					File.Copy(Path.Combine(path, "speed.bmp"), Path.Combine(dirpath, "speed.bmp"), true);

					sw.WriteLine();
					sw.WriteLine("[Needle]");
					sw.WriteLine("Subject = kmph");
					sw.WriteLine("Location = " + speedometer.x + ", " + speedometer.y);
					sw.WriteLine("DaytimeImage = " + Path.Combine(textureDirectoryName, "speed.bmp"));
					sw.WriteLine("Color = " + Parser.HexColor(speedometer.needle[0].col));
					sw.WriteLine("TransparentColor = 000000");
					sw.WriteLine("Origin = 16, 225");
					sw.WriteLine("Layer = 9");
					sw.WriteLine("Radius = " + speedometer.rad);
					sw.WriteLine("InitialAngle = " + (-180 + speedometer.zeropos));
					sw.WriteLine("LastAngle = " + (180 - speedometer.zeropos));
					sw.WriteLine("Minimum = " + speedometer.min);
					sw.WriteLine("Maximum = " + speedometer.max);
					sw.WriteLine("NaturalFreq = 6.3");
					sw.WriteLine("DampingRatio = 0.5");
				}
			}
			if (pressGauge != null) {
				for (int i = 0; i < pressGauge.Count; i++) {
					// 圧力計
					if (pressGauge[i].cvImage != null) {
						Image img = TrTex(pressGauge[i].cvImage);
						img.Save(Path.Combine(dirpath, pressGauge[i].lap), ImageFormat.Bmp);
						img.Dispose();

						// カバー表示灯
						sw.WriteLine();
						sw.WriteLine("[PilotLamp]");
						sw.WriteLine("Subject = true");
						sw.WriteLine("Location = " + (pressGauge[i].x - pressGauge[i].cvImage.Width / 2) + ", " + (pressGauge[i].y - pressGauge[i].cvImage.Height / 2));
						sw.WriteLine("DaytimeImage = " + Path.Combine(textureDirectoryName, pressGauge[i].lap));
						sw.WriteLine("TransparentColor = 0000FF");
					}

					if (pressGauge[i].digi) {
						// デジタルな圧力計
						if (pressGauge[i].cvImage != null) sw.WriteLine("Layer = 5");

						sw.WriteLine();
						sw.WriteLine("[DigitalGauge]");
						// A digital pressure gauge reads needle[0], so its section needs at least
						// one hand line that named a layer.
						sw.WriteLine("Subject = " + pressGauge[i].needle[0].subject);
						sw.WriteLine("Location = " + pressGauge[i].x + ", " + pressGauge[i].y);
						sw.WriteLine("Color = " + Parser.HexColor(pressGauge[i].needle[0].col));
						sw.WriteLine("Layer = 4");
						sw.WriteLine("Radius = " + pressGauge[i].rad);
						sw.WriteLine("InitialAngle = " + (-180 + pressGauge[i].zeropos));
						sw.WriteLine("LastAngle = " + (180 - pressGauge[i].zeropos));
						sw.WriteLine("Minimum = " + pressGauge[i].min);
						sw.WriteLine("Maximum = " + pressGauge[i].max);
						sw.WriteLine("Step = 10");
					} else {
						// 針型圧力計
						if (pressGauge[i].cvImage != null) sw.WriteLine("Layer = 10");
						for (int k = 0; k < pressGauge[i].needle.Count; k++) {
							// Hands whose pressure name was not recognised have an empty subject
							// and are not written.
							if (pressGauge[i].needle[k].subject.Length != 0) {
								sw.WriteLine();
								sw.WriteLine("[Needle]");
								sw.WriteLine("Subject = " + pressGauge[i].needle[k].subject);
								sw.WriteLine("Location = " + pressGauge[i].x + ", " + pressGauge[i].y);
								// 下針と上針で画像を使い分ける
								if (pressGauge[i].needle[k].layer == lowerNeedleLayer) {
									File.Copy(Path.Combine(path, "prs_low.bmp"), Path.Combine(dirpath, "prs_low.bmp"), true);
									sw.WriteLine("DaytimeImage = " + Path.Combine(textureDirectoryName, "prs_low.bmp"));
								} else {
									File.Copy(Path.Combine(path, "prs_up.bmp"), Path.Combine(dirpath, "prs_up.bmp"), true);
									sw.WriteLine("DaytimeImage = " + Path.Combine(textureDirectoryName, "prs_up.bmp"));
								}
								sw.WriteLine("Color = " + Parser.HexColor(pressGauge[i].needle[k].col));
								sw.WriteLine("TransparentColor = 000000");
								sw.WriteLine("Origin = 32, 164");
								sw.WriteLine("Layer = " + pressGauge[i].needle[k].layer);
								sw.WriteLine("Radius = " + pressGauge[i].rad);
								sw.WriteLine("InitialAngle = " + (-180 + pressGauge[i].zeropos));
								sw.WriteLine("LastAngle = " + (180 - pressGauge[i].zeropos));
								sw.WriteLine("Minimum = " + pressGauge[i].min);
								sw.WriteLine("Maximum = " + pressGauge[i].max);
								sw.WriteLine("NaturalFreq = 0");
							}
						}
					}
				}
			}

			// The three hands share the colour from needle[0] and get layers 7, 8 and 9 for hour,
			// minute and second. Each sweeps 0 to 360 degrees, over 0 to 12 for the hour hand and
			// 0 to 60 for the other two.
			if (watch.rad != 0) {
				// 時計
				for (int i = 0; i <= 2; i++) {
					// 時、分、秒
					sw.WriteLine();
					sw.WriteLine("[Needle]");
					sw.WriteLine("Location = " + watch.x + ", " + watch.y);
					switch (i) {
						case 0:
							File.Copy(Path.Combine(path, "hour.bmp"), Path.Combine(dirpath, "hour.bmp"), true);
							sw.WriteLine("Subject = hour");
							sw.WriteLine("DaytimeImage = " + Path.Combine(textureDirectoryName, "hour.bmp"));
							break;
						case 1:
							File.Copy(Path.Combine(path, "min.bmp"), Path.Combine(dirpath, "min.bmp"), true);
							sw.WriteLine("Subject = min");
							sw.WriteLine("DaytimeImage = " + Path.Combine(textureDirectoryName, "min.bmp"));
							break;
						default:
							File.Copy(Path.Combine(path, "sec.bmp"), Path.Combine(dirpath, "sec.bmp"), true);
							sw.WriteLine("Subject = sec");
							sw.WriteLine("DaytimeImage = " + Path.Combine(textureDirectoryName, "sec.bmp"));
							break;
					}
					sw.WriteLine("Color = " + Parser.HexColor(watch.needle[0].col));
					sw.WriteLine("TransparentColor = 000000");
					sw.WriteLine("Origin = 32, 165");
					sw.WriteLine("Layer = " + (i + 7));

					sw.WriteLine("Radius = " + watch.rad);
					sw.WriteLine("InitialAngle = " + 0);
					sw.WriteLine("LastAngle = " + 360);
					if (i == 0) {
						sw.WriteLine("Minimum = " + 0);
						sw.WriteLine("Maximum = " + 12);
					} else {
						sw.WriteLine("Minimum = " + 0);
						sw.WriteLine("Maximum = " + 60);
					}
					if (i == 2) {
						// 秒針をなめらかに動かす
						sw.WriteLine("NaturalFreq = 63");
						sw.WriteLine("DampingRatio = 0.5");
					} else {
						sw.WriteLine("NaturalFreq = 0");
					}
				}
			}
			// Only the lit image becomes a section, because the unlit image is already part of the
			// panel background from CreatePanelImage.
			if (lamp.onImage != null) {
				// 表示灯
				Image img = TrTex(lamp.onImage);
				img.Save(Path.Combine(dirpath, lamp.turnOn), ImageFormat.Bmp);
				img.Dispose();

				sw.WriteLine();
				sw.WriteLine("[PilotLamp]");
				sw.WriteLine("Subject = door");
				sw.WriteLine("Location = " + lamp.x + ", " + lamp.y);
				sw.WriteLine("DaytimeImage = " + Path.Combine(textureDirectoryName, lamp.turnOn));
				sw.WriteLine("TransparentColor = 0000FF");
				sw.WriteLine("Layer = 1");
			}
			if (brakeIndicator.picture != null) {
				// ブレーキ段
				Bitmap img1, img2;
				// TrBrakeI's first output is the power image and its second the brake image, so
				// img1 is saved with "p-" and img2 with "b-".
				TrBrakeI(brakeIndicator, out img1, out img2, notches);

				img2.Save(Path.Combine(dirpath, "b-" + brakeIndicator.filename), ImageFormat.Bmp);
				img2.Dispose();

				sw.WriteLine();
				sw.WriteLine("[DigitalNumber]");
				sw.WriteLine("Subject = brake");
				sw.WriteLine("Location = " + brakeIndicator.x + ", " + brakeIndicator.y);
				sw.WriteLine("DaytimeImage = " + Path.Combine(textureDirectoryName, "b-" + brakeIndicator.filename));
				sw.WriteLine("TransparentColor = 0000FF");
				sw.WriteLine("Layer = 2");
				// Interval equals the source picture's height because TrBrakeI stacks one cell per
				// row of that height.
				sw.WriteLine("Interval = " + brakeIndicator.picture.Height);

				img1.Save(Path.Combine(dirpath, "p-" + brakeIndicator.filename), ImageFormat.Bmp);
				img1.Dispose();

				sw.WriteLine();
				sw.WriteLine("[DigitalNumber]");
				sw.WriteLine("Subject = power");
				sw.WriteLine("Location = " + brakeIndicator.x + ", " + brakeIndicator.y);
				sw.WriteLine("DaytimeImage = " + Path.Combine(textureDirectoryName, "p-" + brakeIndicator.filename));
				sw.WriteLine("TransparentColor = 0000FF");
				sw.WriteLine("Layer = 3");
				sw.WriteLine("Interval = " + brakeIndicator.picture.Height);
			}
			if (digitNum.picture != null) {
				// デジタル数字
				Image img = TrTex(digitNum.picture);
				img.Save(Path.Combine(dirpath, digitNum.filename), ImageFormat.Bmp);
				img.Dispose();

				for (int i = 0; i <= 2; i++) {
					sw.WriteLine();
					sw.WriteLine("[DigitalNumber]");
					// i runs left to right while the subject counts down, so the leftmost digit is
					// kmphd2 at x and the rightmost is kmphd0 at x + 2w.
					sw.WriteLine("Subject = kmphd" + (2 - i));
					sw.WriteLine("Location = " + (digitNum.x + i * digitNum.w) + ", " + digitNum.y);
					sw.WriteLine("DaytimeImage = " + Path.Combine(textureDirectoryName, digitNum.filename));
					sw.WriteLine("TransparentColor = 0000FF");
					sw.WriteLine("Layer = 6");
					sw.WriteLine("Interval = " + digitNum.h);
				}
			}

			// Close flushes the writer and closes the file stream.
			sw.Close();
		}
		#region IDisposable メンバ

		/// <summary>
		/// 使用したリソースを解放します。
		/// </summary>
		public void Dispose() {
			// Releases the images that readFromFile loaded. Each one is checked for null because a
			// file need not contain every section.
			if (digitNum.picture != null)
				digitNum.picture.Dispose();
			if (brakeIndicator.picture != null)
				brakeIndicator.picture.Dispose();
			if (watch.bgImage != null)
				watch.bgImage.Dispose();
			if (lamp.onImage != null)
				lamp.onImage.Dispose();
			if (lamp.offImage != null)
				lamp.offImage.Dispose();
			if (speedometer.cvImage != null)
				speedometer.cvImage.Dispose();
			if (speedometer.bgImage != null)
				speedometer.bgImage.Dispose();
			if (pressGauge != null) {
				foreach (var v in pressGauge) {
					if (v.cvImage != null)
						v.cvImage.Dispose();
					if (v.bgImage != null)
						v.bgImage.Dispose();
				}
			}
			if (panel.picture != null)
				panel.picture.Dispose();
		}
		#endregion
		/// <summary>
		/// GaugeBlt で画像を配置する基準
		/// </summary>
		private enum ECentering {
			/// <summary>
			/// GaugeBlt casts this value to int and multiplies it by half the image size: None (0)
			/// keeps x, y as the top-left corner, and Center (1) makes them the image's middle.
			/// </summary>
			None,
			Center
		}

		/// <summary>
		/// Receives all progress and warning messages. The constructor sets it once.
		/// </summary>
		private IAppendText form;
	}
}
