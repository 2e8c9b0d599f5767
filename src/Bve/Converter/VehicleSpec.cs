/*
 * Holds the vehicle parameters read from a vehicle file, together with the motor noise tables that
 * MotorNoiseConverter turns into CSV.
 */
namespace Evtarel.Bve.Converter
{
	using Evtarel.Bve.RouteParse;
	using System;
	using System.Collections.Generic;

	public class VehicleSpec
	{
		public float Adhesion;
		public float Deceleration;
		public float DelayPowerOn;
		public float DelayPowerOff;
		public float DelayBrakeOn;
		public float DelayBrakeOff;
		public float DelayBrakeSvc;
		public float DelayBrakeEmg;
		public float PowerCurrentUp;
		public float PowerCurrentDown;
		public float BrakeCurrentUp;
		public float BrakeCurrentDown;
		public float ApplySpeed;
		public float ReleaseSpeed;
		public int BrakeTransmission;
		public int ElectroPneumatic;
		public float RegenerationLimit;
		public float PresSvc;
		public float PresEmg;
		public float CompLower;
		public float CompUpper;
		public int LeverType;
		public int NotchesPower;
		public int NotchesBrake;
		public int NotchReversable;

		public float CameraX;
		public float CameraY;
		public float CameraZ;
		
		public float WeightM;
		public float CarsM;
		public float WeightT;
		public float CarsT;
		public float CarLength;

		public int Head;
		public bool Atsp;
		public bool Atc;
		public bool AutoSc;
		public bool Eb;
		public bool ConstDevice;
		public bool HoldBrake;
		public int ReAdhesion;
		public float AdaptLoad;
		public int PassageAlarm;

		public List<PerformanceCurve> PerformanceCurves = new List<PerformanceCurve>();
		
		/// <summary>
		/// There are four tables of 800 rows each. MotorNoiseConverter reads tables 0 and 1 for
		/// power and 2 and 3 for brake. Per row, Wav gives the wave slot, Frq the pitch and Vol the
		/// volume.
		/// </summary>
		public int[][] Wav = new int[4][];
		public int[][] Frq = new int[4][];
		public int[][] Vol = new int[4][];

		/// <summary>
		/// Every table is allocated here, so none is ever null, and unset rows read as 0, which
		/// selects wave slot 0.
		/// </summary>
		public VehicleSpec() {
			for (int i = 0; i < 4; i++) {
				Wav[i] = new int[800];
				Frq[i] = new int[800];
				Vol[i] = new int[800];
			}
		}
	}
}
