using System;

namespace Evtarel.Bve.Converter{
	/// <summary>
	/// 駅の諸元をまとめたもの
	/// </summary>
	public struct StationParams{
		const float rideOnSpeed = 0.00002f;

		/// <summary>
		/// 駅名
		/// </summary>
		public string Name;

		/// <summary>
		/// 到着時刻
		/// </summary>
		public int ArrivalTime;

		/// <summary>
		/// 出発時刻
		/// </summary>
		public int DepartureTime;

		/// <summary>
		/// 最初にドアを開けに行く時刻
		/// </summary>
		public int JumpTime;

		/// <summary>
		/// 停車開始時の閉塞表示を赤にするかどうか
		/// </summary>
		public bool RedSignal;

		/// <summary>
		/// ドアの向き (右:1 or 左-1)
		/// </summary>
		public int DoorDirection;

		/// <summary>
		/// 停車前の放送
		/// </summary>
		public string ArrivalAnnounce;

		/// <summary>
		/// 停車時間
		/// </summary>
		public int StoppingTime;

		/// <summary>
		/// 乗車率
		/// </summary>
		public float PassengersRate;

		/// <summary>
		/// 発車前の放送
		/// </summary>
		public string DepertureAnnounce;

		/// <summary>
		/// 乗車にかかる時間
		/// </summary>
		public int RideoffTime;

		/// <summary>
		/// 乗車終了側のドアをいつ開放するか
		/// </summary>
		public float DoorReopen;

		/// <summary>
		/// ドアが故障する時刻
		/// </summary>
		public int DoorStuckTime;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="name">駅名</param>
		/// <param name="arrive">到着時刻</param>
		/// <param name="depart">出発時刻</param>
		/// <param name="redSignal">停車開始時の閉塞表示を赤にするかどうか</param>
		/// <param name="doorDirection">ドアの向き (右:1 or 左:-1)</param>
		/// <param name="arvAnnounce">停車前の放送</param>
		/// <param name="passengerOld">停車時前の乗車率</param>
		/// <param name="passenger">停車後の乗車率</param>
		/// <param name="stoppingTime">停車時間</param>
		/// <param name="dptAnnounce">発車前の放送</param>
		public StationParams(string name, int arrive, int depart, bool redSignal, int doorDirection, string arvAnnounce, float passengerOld, int stoppingTime, float passenger, string dptAnnounce){
			this.Name = name;
			this.ArrivalTime = arrive;
			this.DepartureTime = depart;
			this.RedSignal = redSignal;
			this.DoorDirection = doorDirection;
			this.ArrivalAnnounce = arvAnnounce;
			this.StoppingTime = stoppingTime;
			this.PassengersRate = passenger;
			this.DepertureAnnounce = dptAnnounce;

			JumpTime = -1;
			// A departure of int.MaxValue or below zero means none is set, so the stop falls back
			// to the arrival time, and JumpTime stays -1 if that is also negative.
			if (depart != int.MaxValue && depart >= 0){
				JumpTime = depart - stoppingTime;
			} else if (ArrivalTime >= 0){
				JumpTime = arrive;
			}

			// Only the part of the stop longer than 15000 adds to boarding time, e.g. 30000 gives
			// 15000.
			float excessStoppingTime = Math.Max(stoppingTime - 15000, 0);
			// This goes negative when the rate rises. For example, 1.0 to 0.8 with a 30000 stop
			// gives (10000 + 15000) / 3 = 8333.
			RideoffTime = (int)(((passengerOld - passenger) / rideOnSpeed + excessStoppingTime) / 3);

			// This is held between 0 and the rate after the stop.
			float closed = Math.Min(Math.Max((passengerOld + (passenger - rideOnSpeed * stoppingTime) * 2) / 3, 0), passenger);
			// This is capped at 0.5.
			DoorReopen = Math.Min((passenger - closed) / 2, 0.5f);
			// Only a rate above 2 gives a nonzero time, e.g. 2.5 gives 5000.
			DoorStuckTime = Math.Max((int)((passenger - 2) * 10000), 0);
		}
	}
}
