using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Evtarel.Bvets.Converter
{
	/// <summary>
	/// 変換元と変換先のパスを表します。
	/// </summary>
	public class ConvertingPaths
	{
		/// <summary>
		/// 変換元のパス。既定の図形などでは空です。
		/// </summary>
		public string SourcePath;
		/// <summary>
		/// 変換先のパス。
		/// </summary>
		public string DestinationPath;
		/// <summary>
		/// テクスチャの透過色。
		/// </summary>
		public Color Color = Color.Empty;

		/// <summary>
		/// オブジェクトを初期化します。
		/// </summary>
		/// <param name="sourcePath">変換元のパス</param>
		/// <param name="destinationPath">変換先のパス</param>
		public ConvertingPaths(string sourcePath, string destinationPath)
		{
			this.SourcePath = sourcePath;
			this.DestinationPath = destinationPath;
		}
	}

	/// <summary>
	/// マップとリストファイルが使うキーと、変換するパスの一覧を追加順に保持します。
	/// </summary>
	public class ConvertingPathsList : IEnumerable<KeyValuePair<string, ConvertingPaths>>
	{
		/// <summary>
		/// 追加順の一覧
		/// </summary>
		private List<KeyValuePair<string, ConvertingPaths>> pairs = new List<KeyValuePair<string, ConvertingPaths>>();
		/// <summary>
		/// 使用済みのキー
		/// </summary>
		private HashSet<string> keys = new HashSet<string>();

		/// <summary>
		/// パスを追加し、そのキーとパスを返します。一覧にある変換元（変換元が空の場合は変換先）を
		/// 追加すると、既にある組を返します。
		/// </summary>
		/// <param name="sourcePath">変換元のパス</param>
		/// <param name="destinationPath">変換先のパス</param>
		/// <returns>キーとパスの組</returns>
		public KeyValuePair<string, ConvertingPaths> Add(string sourcePath, string destinationPath)
		{
			foreach (KeyValuePair<string, ConvertingPaths> pair in pairs)
			{
				if (sourcePath.Length != 0 ? pair.Value.SourcePath == sourcePath
					: pair.Value.SourcePath.Length == 0 && pair.Value.DestinationPath == destinationPath)
					return pair;
			}

			// The key is the destination file's name without its extension, lower-cased, with a
			// number added when another entry already has it: "Default\SigPole.x" gives "sigpole".
			string name = Path.GetFileNameWithoutExtension(destinationPath).ToLower();
			string key = name;
			for (int i = 1; keys.Contains(key); i++)
				key = name + "_" + i.ToString();

			KeyValuePair<string, ConvertingPaths> added = new KeyValuePair<string, ConvertingPaths>(key, new ConvertingPaths(sourcePath, destinationPath));
			keys.Add(key);
			pairs.Add(added);
			return added;
		}

		public IEnumerator<KeyValuePair<string, ConvertingPaths>> GetEnumerator()
		{
			return pairs.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return pairs.GetEnumerator();
		}
	}
}
