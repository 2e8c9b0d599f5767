/*
 * Holds one vehicle's specification as public fields that callers fill and read directly. The
 * constructor only sets up the motor sound tables and leaves every other field at its default
 * value.
 */
using System;
using System.Collections.Generic;

namespace Evtarel.Bvets.Converter
{
	// 車両仕様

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

		// モーター音テーブル
		public int[][] Wav = new int[4][];
		public int[][] Frq = new int[4][];
		public int[][] Vol = new int[4][];

		public VehicleSpec()
		{
			// Wav, Frq and Vol each get four tables of 800 zero entries. MotorNoiseConverter reads
			// tables 0 and 1 as the power pair and tables 2 and 3 as the brake pair. Entry i gives
			// the wave number, pitch and volume for one 0.2-step row.
			for (int i = 0; i < 4; ++i)
			{
				this.Wav[i] = new int[800];
				this.Frq[i] = new int[800];
				this.Vol[i] = new int[800];
			}
		}
	}
}
