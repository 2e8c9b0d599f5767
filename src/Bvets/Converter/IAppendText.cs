using System;

namespace Evtarel.Bvets.Converter
{
	/// <summary>
	/// コンソールに１行付け加えるインターフェースを表します。
	/// </summary>
	public interface IAppendText
	{
		/// <summary>
		/// 進捗を表示します。
		/// </summary>
		/// <param name="text">進捗</param>
		void AddProgress(string text);

		/// <summary>
		/// 進捗を表示します。
		/// </summary>
		/// <param name="format">進捗</param>
		/// <param name="args">引数</param>
		void AddProgress(string format, params object[] args);

		/// <summary>
		/// 注意を表示します。
		/// </summary>
		/// <param name="text">注意</param>
		void AddWarning(string text);

		/// <summary>
		/// 注意を表示します。
		/// </summary>
		/// <param name="text">注意</param>
		/// <param name="file">ファイル名</param>
		void AddWarning(string text, string file);

		/// <summary>
		/// 注意を表示します。
		/// </summary>
		/// <param name="text">注意</param>
		/// <param name="file">ファイル名</param>
		/// <param name="line">行数</param>
		void AddWarning(string text, string file, int line);
	}
}
