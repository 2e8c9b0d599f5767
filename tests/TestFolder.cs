using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests open windows one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evtarel.Bvets.Converter.Tests
{
	/// <summary>
	/// A folder of test files under the temporary folder, removed when disposed. Its path is
	/// lower-case, as the converters lower-case the route path.
	/// </summary>
	public class TestFolder : IDisposable
	{
		public readonly string Root = Path.Combine(Path.GetTempPath(), "bvets" + Guid.NewGuid().ToString("N"));

		public TestFolder()
		{
			Directory.CreateDirectory(Root);
		}

		/// <summary>
		/// The full path of a file given with backslashes, as route files give them.
		/// </summary>
		public string PathOf(string relative)
		{
			return Path.Combine(Root, relative.Replace('\\', Path.DirectorySeparatorChar));
		}

		/// <summary>
		/// Reads a converted file with its line ends as "\n".
		/// </summary>
		public string Read(string relative)
		{
			return File.ReadAllText(PathOf(relative)).Replace("\r\n", "\n");
		}

		/// <summary>
		/// Writes the lines with CR LF in Shift_JIS, as old route and train files are written.
		/// </summary>
		public string Write(string relative, params string[] lines)
		{
			string path = PathOf(relative);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", Encoding.GetEncoding(932));
			return path;
		}

		/// <summary>
		/// Writes a bitmap of the colour, with its left half in the second colour.
		/// </summary>
		public void WriteBitmap(string relative, int width, int height, Color color, Color left)
		{
			string path = PathOf(relative);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
			{
				for (int x = 0; x < width; x++)
					for (int y = 0; y < height; y++)
						bitmap.SetPixel(x, y, x < width / 2 ? left : color);
				bitmap.Save(path, ImageFormat.Bmp);
			}
		}

		/// <summary>
		/// Writes a silent 16-bit mono wave file of the sampling rate.
		/// </summary>
		public void WriteWave(string relative, int rate)
		{
			string path = PathOf(relative);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
			{
				writer.Write(Encoding.ASCII.GetBytes("RIFF"));
				writer.Write(36 + 8);
				writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
				writer.Write(16);
				writer.Write((short)1);
				writer.Write((short)1);
				writer.Write(rate);
				writer.Write(rate * 2);
				writer.Write((short)2);
				writer.Write((short)16);
				writer.Write(Encoding.ASCII.GetBytes("data"));
				writer.Write(8);
				writer.Write(new byte[8]);
			}
		}

		public void Dispose()
		{
			Directory.Delete(Root, true);
		}
	}

	/// <summary>
	/// Drives the main window as a user does.
	/// </summary>
	public static class Window
	{
		/// <summary>
		/// Opens the main window, fills in the route file and the output folder, sets Sort,
		/// presses Convert and returns the log. It runs on a system whose decimal separator is a
		/// comma.
		/// </summary>
		public static string Convert(string routePath, string outputDirectory, bool sort)
		{
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				using (MainForm form = new MainForm())
				{
					form.Show();
					Control<TextBox>(form, "routeTextBox").Text = routePath;
					Control<TextBox>(form, "outputTextBox").Text = outputDirectory;
					Control<CheckBox>(form, "sortCheckBox").Checked = sort;
					Control<Button>(form, "convertButton").PerformClick();
					Assert.True(Control<Button>(form, "convertButton").Enabled);
					return Control<TextBox>(form, "logTextBox").Text;
				}
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		public static T Control<T>(Form form, string name) where T : Control
		{
			return (T)form.Controls.Find(name, true)[0];
		}
	}
}
