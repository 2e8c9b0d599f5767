namespace Evtarel.Bvets.Converter
{
	/// <summary>
	/// パフォーマンスカーブを表します。
	/// </summary>
	public struct PerformanceCurve
	{
		/// <summary>
		/// V=0の時の加速/減速度[km/h/s]
		/// </summary>
		public float A0;
		/// <summary>
		/// V=V1の時の加速/減速度[km/h/s]
		/// </summary>
		public float A1;
		/// <summary>
		/// 定加速度域の終わりの速度。
		/// </summary>
		public float V1;
		/// <summary>
		/// 定出力域の終わりの速度。
		/// </summary>
		public float V2;
		/// <summary>
		/// 高速域での速度の指数。
		/// </summary>
		public float Ex;
	}
}
