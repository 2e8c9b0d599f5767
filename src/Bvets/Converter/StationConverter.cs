/*
 * Writes a list of stops as a BveTs station list CSV. ExportList writes a format line and a column
 * header, then one row per StationParams, keyed Sta0, Sta1 and so on by list position. getHhmmss
 * turns each time into text and maps special values to markers. No exceptions are caught here, so
 * a failure to open or write the file reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Evtarel.Bvets.Parsing;

namespace Evtarel.Bvets.Converter
{
	/// <summary>
	/// 駅リストを作ります。
	/// </summary>
	public class StationConverter
	{
		/// <summary>
		/// 呼び出し元フォーム
		/// </summary>
		IAppendText form;
		/// <summary>
		/// 秒をｈｈ：ｍｍ：ｓｓ形式に変換します。
		/// 特殊な値を解決します。
		/// </summary>
		/// <param name="time">時刻表の時刻。int.MaxValue,-1,int.MinValueを指定可能。</param>
		/// <returns>h:mm:ss、p、t、""</returns>
		static string getHhmmss(int time)
		{
			// int.MinValue writes p, -1 writes an empty field and int.MaxValue writes t; every
			// other value is formatted by Parser.GetHhmmss.
			switch (time)
			{
				case int.MinValue://通過
					return "p";
				case -1://時刻なし
					return string.Empty;
				case int.MaxValue://終着
					return "t";
				default://通常時刻
					return Parser.GetHhmmss(time);
			}
		}
		/// <summary>
		/// オブジェクトを初期化します。
		/// </summary>
		/// <param name="form">呼び出し元フォーム。</param>
		public StationConverter(IAppendText form)
		{
			this.form = form;
		}
		/// <summary>
		/// 駅リストを保存します。
		/// </summary>
		/// <param name="list">駅リスト。</param>
		/// <param name="listDirectory">出力先ディレクトリパス。</param>
		public void ExportList(List<StationParams> list, string listDirectory)
		{
			// Any existing Stations.csv is overwritten.
			string outFileName = Parser.CombinePath(listDirectory, "Stations.csv");
			form.AddProgress("Create station list " + outFileName);
			using (StreamWriter sw = new StreamWriter(outFileName, false, Encoding.Default))
			{
				sw.WriteLine("BveTs Station List 2.00:{0}", Encoding.Default.WebName);
				sw.WriteLine("#stationKey,stationText,arrivalTime,depertureTime,stoppageTime," +
				  "defaultTime,signalFlag,alightingTime,passengers,arrivalSoundKey,depertureSoundKey," +
				  "doorReopen,stuckInDoor");
				for (int i = 0; i < list.Count; i++)
				{
					// Stopping and alighting times are in milliseconds and are cut to whole
					// seconds by integer division, so 1500 becomes 1. The first row uses its
					// arrival time as the default time and 0 as its alighting time.
					sw.WriteLine("Sta{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12}",
					  i,
					  list[i].Name,
					  getHhmmss(list[i].ArrivalTime),
					  getHhmmss(list[i].DepartureTime),
					  list[i].StoppingTime / 1000, //bveは秒単位の整数のみ。
						//駅飛ばし時刻を記録（0駅目は到着時刻）
					  getHhmmss(i == 0 ? list[i].ArrivalTime : list[i].JumpTime),
					  list[i].RedSignal ? 1 : 0,
					  i == 0 ? 0 : list[i].RideoffTime / 1000, //bveは秒単位の整数のみ。
					  list[i].PassengersRate.ToString(System.Globalization.CultureInfo.InvariantCulture),
					  list[i].ArrivalAnnounce,
					  list[i].DepertureAnnounce,
					  list[i].DoorReopen.ToString(System.Globalization.CultureInfo.InvariantCulture),
					  list[i].DoorStuckTime
					  );
				}
			}
		}
	}
}
