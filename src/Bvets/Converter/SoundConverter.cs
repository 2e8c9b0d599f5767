/*
 * Copies the sound files named in two path lists from a reference directory into a "Sounds" folder
 * under the list directory, then writes one CSV per list that maps each key to its path relative
 * to the list directory. Ordinary sounds go to Sounds.csv and 3D sounds to Sounds3D.csv, and every
 * step reports progress through the IAppendText given to the constructor.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Evtarel.Bvets.Parsing;

namespace Evtarel.Bvets.Converter
{
	/// <summary>Sound の更新と出力を行います。</summary>
	public class SoundConverter
	{
		/// <summary>
		/// Static and shared by every instance; it sets both the copy destination and the prefix
		/// written into each CSV row, so the two stay in step.
		/// </summary>
		static public string SoundDirectory = "Sounds";
		IAppendText form;

		public SoundConverter(IAppendText form)
		{
			this.form = form;
		}


		/// <summary>Sound ファイルをコピーしてリストを出力します。</summary>
		public void Convert(ConvertingPathsList list, ConvertingPathsList list3D, string refDirectory, string listDirectory)
		{			
			var destSoundRootDirectory = Parser.CombinePath(listDirectory,
				SoundDirectory);

			foreach (KeyValuePair<string, ConvertingPaths> pair in list)
			{
				var srcFileName = Parser.CombinePath(refDirectory, pair.Value.SourcePath);
				var destFileName = Parser.CombinePath(destSoundRootDirectory, pair.Value.DestinationPath);
				var destDir = Path.GetDirectoryName(destFileName);

				// A missing source is skipped without a warning, but its key is still written to
				// the CSV below, pointing at a file that was not created.
				if (File.Exists(srcFileName))
				{
					if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);

					form.AddProgress("Copy sound {0} to {1}",
						srcFileName, destFileName);
					// Overwriting lets a second run replace the earlier copies.
					File.Copy(srcFileName, destFileName, true);
				}
			}

			foreach (KeyValuePair<string, ConvertingPaths> pair in list3D)
			{
				var srcFileName = Parser.CombinePath(refDirectory, pair.Value.SourcePath);
				var destFileName = Parser.CombinePath(destSoundRootDirectory, pair.Value.DestinationPath);
				var destDir = Path.GetDirectoryName(destFileName);

				if (File.Exists(srcFileName))
				{
					if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);

					form.AddProgress("Copy sound {0} to {1}",
						srcFileName, destFileName);
					File.Copy(srcFileName, destFileName, true);
				}
			}

			var exportSoundListPath = Parser.CombinePath(listDirectory, "Sounds.csv");
			form.AddProgress("Create sound list " + exportSoundListPath);

			using (var outsounds = new StreamWriter(exportSoundListPath, false, System.Text.Encoding.Default))
			{
				// The system default code page is used, and its WebName goes in the header so a
				// reader knows how to decode the rows.
				outsounds.WriteLine("BveTs Sound List 2.00:{0}", System.Text.Encoding.Default.WebName);

				foreach (KeyValuePair<string, ConvertingPaths> pair in list)
					outsounds.WriteLine("{0},{1}", pair.Key, Parser.CombinePath(SoundDirectory, pair.Value.DestinationPath));
			}
			var exportSound3DListPath = Parser.CombinePath(listDirectory, "Sounds3D.csv");
			form.AddProgress("Create sound list " + exportSound3DListPath);

			using (var outsounds = new StreamWriter(exportSound3DListPath, false, System.Text.Encoding.Default))
			{
				outsounds.WriteLine("BveTs Sound List 2.00:{0}", System.Text.Encoding.Default.WebName);

				foreach (KeyValuePair<string, ConvertingPaths> pair in list3D)
					outsounds.WriteLine("{0},{1}", pair.Key, Parser.CombinePath(SoundDirectory, pair.Value.DestinationPath));
			}
		}
	}
}
