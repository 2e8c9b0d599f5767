using System;

namespace Evtarel.Bvets.Converter
{
	/// <summary>
	/// 背景命令を表します。
	/// </summary>
	public class BackgroundParams
	{
		/// <summary>
		/// テクスチャファイルのパス。
		/// </summary>
		public string TexturePath;
		/// <summary>
		/// テクスチャを繰り返す個数。
		/// </summary>
		public int RepeatCount;
		/// <summary>
		/// 背景モデルのパス。
		/// </summary>
		public string ModelPath;

		/// <summary>
		/// オブジェクトを初期化します。
		/// </summary>
		/// <param name="texturePath">テクスチャファイルパス</param>
		/// <param name="modelPath">モデルファイルパス</param>
		public BackgroundParams(string texturePath, string modelPath)
		{
			// RepeatCount is not set here and keeps its default of 0.
			this.TexturePath = texturePath;
			this.ModelPath = modelPath;
		}
	}
}
