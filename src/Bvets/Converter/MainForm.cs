using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Evtarel.Bvets.Parsing;

namespace Evtarel.Bvets.Converter
{
	/// <summary>
	/// 路線ファイルと車両をシナリオに変換するメインウィンドウです。
	/// </summary>
	public class MainForm : Form, IAppendText
	{
		/// <summary>
		/// 路線ファイル
		/// </summary>
		private TextBox routeTextBox = new TextBox();
		/// <summary>
		/// 出力先フォルダ
		/// </summary>
		private TextBox outputTextBox = new TextBox();
		/// <summary>
		/// マップの命令を距離順に並べるか
		/// </summary>
		private CheckBox sortCheckBox = new CheckBox();
		/// <summary>
		/// 変換ボタン
		/// </summary>
		private Button convertButton = new Button();
		/// <summary>
		/// 進捗と注意の表示
		/// </summary>
		private TextBox logTextBox = new TextBox();

		/// <summary>
		/// ウィンドウを初期化します。
		/// </summary>
		public MainForm()
		{
			// The size is set before the anchored controls are added, so they keep their bounds.
			Text = "Route and Train Converter";
			ClientSize = new Size(577, 424);
			routeTextBox.Name = "routeTextBox";
			outputTextBox.Name = "outputTextBox";
			addPathRow("Route file", routeTextBox, 12, new EventHandler(routeButton_Click));
			addPathRow("Output folder", outputTextBox, 44, new EventHandler(outputButton_Click));

			sortCheckBox.Name = "sortCheckBox";
			sortCheckBox.Text = "Sort";
			sortCheckBox.SetBounds(105, 76, 120, 24);
			convertButton.Name = "convertButton";
			convertButton.Text = "Convert";
			convertButton.SetBounds(465, 75, 100, 27);
			convertButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			convertButton.Click += new EventHandler(convertButton_Click);

			logTextBox.Name = "logTextBox";
			logTextBox.Multiline = true;
			logTextBox.ReadOnly = true;
			logTextBox.ScrollBars = ScrollBars.Both;
			logTextBox.WordWrap = false;
			logTextBox.SetBounds(12, 112, 553, 300);
			logTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

			Controls.AddRange(new Control[] { sortCheckBox, convertButton, logTextBox });
			AcceptButton = convertButton;
		}

		/// <summary>
		/// パスの入力欄に、見出しと参照ボタンを付けて配置します。
		/// </summary>
		/// <param name="text">見出し</param>
		/// <param name="textBox">入力欄</param>
		/// <param name="top">入力欄の上端</param>
		/// <param name="browse">参照ボタンの処理</param>
		private void addPathRow(string text, TextBox textBox, int top, EventHandler browse)
		{
			Label label = new Label();
			Button button = new Button();
			label.Text = text;
			label.SetBounds(12, top + 3, 90, 20);
			textBox.SetBounds(105, top, 410, 23);
			textBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			button.Text = "...";
			button.SetBounds(525, top - 1, 40, 25);
			button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			button.Click += browse;
			Controls.AddRange(new Control[] { label, textBox, button });
		}

		private void routeButton_Click(object sender, EventArgs e)
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				dialog.Filter = "Route files (*.txt;*.csv)|*.txt;*.csv|All files (*.*)|*.*";
				if (dialog.ShowDialog(this) == DialogResult.OK) routeTextBox.Text = dialog.FileName;
			}
		}

		private void outputButton_Click(object sender, EventArgs e)
		{
			using (FolderBrowserDialog dialog = new FolderBrowserDialog())
			{
				if (dialog.ShowDialog(this) == DialogResult.OK) outputTextBox.Text = dialog.SelectedPath;
			}
		}

		/// <summary>
		/// 路線ファイルを変換します。変換器が投げた例外は注意として表示します。
		/// </summary>
		private void convertButton_Click(object sender, EventArgs e)
		{
			convertButton.Enabled = false;
			try
			{
				convert(routeTextBox.Text, outputTextBox.Text, sortCheckBox.Checked);
			}
			catch (Exception ex)
			{
				AddWarning(ex.Message);
			}
			convertButton.Enabled = true;
		}

		/// <summary>
		/// 路線ファイルをマップ、ストラクチャー、駅、サウンド、車両とシナリオに変換します。
		/// </summary>
		/// <param name="routePath">路線ファイル</param>
		/// <param name="outputDirectory">出力先フォルダ</param>
		/// <param name="sortEnabled">マップの命令を距離順に並べるか</param>
		private void convert(string routePath, string outputDirectory, bool sortEnabled)
		{
			ScenarioInfo info = new ScenarioInfo(routePath, outputDirectory);
			if (!Directory.Exists(info.SubFullDirectory)) Directory.CreateDirectory(info.SubFullDirectory);

			MapConverter mapConverter = new MapConverter(this);
			mapConverter.Convert(routePath, Path.Combine(info.SubFullDirectory, "Map.txt"), sortEnabled);

			// The route's folders are found the way MapConverter.Convert finds them.
			string directory = Parser.LastSplitLeft(routePath.ToLower(), Path.DirectorySeparatorChar + "railway" + Path.DirectorySeparatorChar);
			StructureConverter structureConverter = new StructureConverter(this);
			structureConverter.StructureList = mapConverter.StructureList;
			structureConverter.TextureList = mapConverter.TextureList;
			structureConverter.SignalList = mapConverter.SignalList;
			structureConverter.BackgroundList = mapConverter.BackgroundList;
			structureConverter.SourceDirectory = Parser.CombinePath(directory, "railway" + Path.DirectorySeparatorChar + "object");
			structureConverter.ListDirectory = info.SubFullDirectory;
			structureConverter.Convert();

			new StationConverter(this).ExportList(mapConverter.StationList, info.SubFullDirectory);
			new SoundConverter(this).Convert(mapConverter.SoundList, mapConverter.Sound3DList,
				Parser.CombinePath(directory, "railway" + Path.DirectorySeparatorChar + "sound"), info.SubFullDirectory);

			if (mapConverter.VehicleName.Length != 0)
			{
				info.SetVehicle(mapConverter.VehicleName);
				new VehicleConverter(this).Convert(Parser.CombinePath(directory, "Train" + Path.DirectorySeparatorChar + mapConverter.VehicleName),
					Path.Combine(info.RootFullDirectory, info.VehicleRelativePath));
			}

			info.Description = mapConverter.Description;
			info.Title = Path.GetFileNameWithoutExtension(routePath);
			info.RouteName = info.Title;
			ScenarioXmlWriter.Write(this, info);
		}

		#region IAppendText メンバ

		public void AddProgress(string text)
		{
			logTextBox.AppendText(text + Environment.NewLine);
		}

		public void AddProgress(string format, params object[] args)
		{
			AddProgress(string.Format(format, args));
		}

		public void AddWarning(string text)
		{
			AddProgress("Warning: " + text);
		}

		public void AddWarning(string text, string file)
		{
			AddWarning(text + ": " + file);
		}

		public void AddWarning(string text, string file, int line)
		{
			AddWarning(text + ": " + file + " (line " + line.ToString() + ")");
		}

		#endregion
	}
}
