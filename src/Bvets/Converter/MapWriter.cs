/*
 * Builds the text of a BveTs map file. The base class holds two things: a header that starts with
 * the format line and the load statements for the five list files, and a current distance that
 * callers set before adding statements. MapWriter keeps statements in call order, while
 * MapWriterWithSort groups them by distance in ascending order. WriteToFile writes the header,
 * then the body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Evtarel.Bvets.Converter
{
	public class MapWriterBase
	{
		public const string StationListFile = "Stations.csv";
		public const string StructListFile = "Structures.csv";
		public const string SignalListFile = "Signals.csv";
		public const string SoundListFile = "Sounds.csv";
		public const string Sound3DListFile = "Sounds3D.csv";

		public const string GroundTrackKey = "Height";
		public const string GroundRepeatKey = "Ground";

		protected double currentDistance = 0;
		protected string header = string.Empty;

		public MapWriterBase()
		{
			this.header += "BveTs Map 2.02\r\n";
			this.header += "Structure.Load('" + StructListFile + "');\r\n";
			this.header += "Signal.Load('" + SignalListFile + "');\r\n";
			this.header += "Sound.Load('" + SoundListFile + "');\r\n";
			this.header += "Sound3D.Load('" + Sound3DListFile + "');\r\n";
			this.header += "Station.Load('" + StationListFile + "');\r\n";
		}

		public double CurrentDistance
		{
			get { return this.currentDistance; }
			// Negative distances are clamped, so setting -5 stores 0 and the distance is never
			// below 0.
			set { this.currentDistance = Math.Max(value, 0); }
		}

		public virtual void WriteToFile(string path)
		{
		}

		/// <summary>
		/// The base version discards the statement, and the formatted overload forwards here, so it
		/// reaches whichever subclass override is active.
		/// </summary>
		public virtual void AddStatment(string statment)
		{
		}

		public void AddStatment(string format, params object[] args)
		{
			this.AddStatment(string.Format(format, args));
		}

		public void AddHeader(string statment)
		{
			this.header += statment + "\r\n";
		}

		public void AddHeader(string format, params object[] args)
		{
			this.AddHeader(string.Format(format, args));
		}
	}

	public class MapWriter : MapWriterBase
	{
		/// <summary>
		/// Starts at int.MinValue, which a clamped distance can never equal, so the first statement
		/// always gets a distance line.
		/// </summary>
		double oldDistance = int.MinValue;
		string body = string.Empty;

		public MapWriter()
		{
		}

		public override void WriteToFile(string path)
		{
			StreamWriter sw = new StreamWriter(path);
			sw.Write(header);
			sw.Write(body);
			sw.Close();
		}

		public override void AddStatment(string statment)
		{
			// A distance line is written only when the distance changed since the previous
			// statement. Statements at 0, 0, 25, 0 give "0;", two statements, "25;", one
			// statement, then "0;" again.
			if (this.currentDistance != this.oldDistance)
			{
				this.body += this.currentDistance.ToString(CultureInfo.InvariantCulture) + ";\r\n";
			}
			this.body += "\t" + statment + "\r\n";

			this.oldDistance = this.currentDistance;
		}
	}

	public class MapWriterWithSort : MapWriterBase
	{
		SortedList<double, string> bodyList = new SortedList<double, string>();

		public MapWriterWithSort()
		{
		}

		public override void WriteToFile(string path)
		{
			StreamWriter sw = new StreamWriter(path);
			sw.Write(header);
			foreach (KeyValuePair<double, string> pair in this.bodyList)
			{
				sw.Write(pair.Key.ToString(CultureInfo.InvariantCulture) + ";\r\n");
				sw.Write(pair.Value);
			}
			sw.Close();
		}

		public override void AddStatment(string statment)
		{
			string tmp = "\t" + statment + "\r\n";
			// Repeated distances append to one entry, so each distance line appears once with its
			// statements in call order. SortedList then enumerates the keys in ascending order.
			if (this.bodyList.ContainsKey(this.currentDistance))
			{
				this.bodyList[this.currentDistance] += tmp;
			}
			else
			{
				this.bodyList.Add(this.currentDistance, tmp);
			}
		}
	}
}
