/*
 * Defines distance-keyed node records for fog, track offsets, walls or dikes, poles and a
 * preceding train, and two writers that produce a BVE map text. Each node holds a distance in
 * metres, which starts at -25. A writer builds a fixed header of Load statements in its
 * constructor, and callers may append more header lines. Callers then set CurrentDistance before
 * each AddStatment call and finish with WriteToFile. MapWriter emits statements in call order and
 * adds a distance line only when the distance changes, while MapWriterWithSort groups statements
 * by distance and emits the distances in ascending order.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;


namespace Evtarel.Bve.Converter
{


	#region Node classes
	public class Node
	{
		/// <summary>
		/// Every node starts at -25 until Distance is set; nothing here clamps the value, so
		/// negative distances stay as given.
		/// </summary>
		protected int dist = -25;

		/// <summary>
		/// メートル単位のポイントとの距離
		/// </summary>
		public int Distance
		{
			get{ return dist; }
			set{ dist = value; }
		}
	}

	public class FogNode: Node
	{
		/// <summary>
		/// Defaults: Z1 is 20000, Z2 is 40000, and each colour channel is 0.875, giving an even
		/// grey.
		/// </summary>
		private float z1 = 20000, z2 = 40000, r = 0.875f, g = 0.875f, b = 0.875f;

		public float Z1
		{
			get{ return z1; }
			set{ z1 = value; }
		}
		public float Z2
		{
			get{ return z2; }
			set{ z2 = value; }
		}
		public float R
		{
			get{ return r; }
			set{ r = value; }
		}
		public float G
		{
			get{ return g; }
			set{ g = value; }
		}
		public float B
		{
			get{ return b; }
			set{ b = value; }
		}

		/// <summary>
		/// Copies every field, including the inherited distance, so the copy can be changed without
		/// affecting this node.
		/// </summary>
		public FogNode Copy()
		{
			FogNode node = new FogNode();

			node.dist = dist;
			node.z1 = z1;
			node.z2 = z2;
			node.r = r;
			node.g = g;
			node.b = b;

			return node;
		}
	}

	public class TrackNode: Node
	{
		private float x, y;
		private bool visible;
		private int strId;

		public float X
		{
			get{ return x; }
			set{ x = value; }
		}
		public float Y
		{
			get{ return y; }
			set{ y = value; }
		}
		public bool Visible
		{
			get{ return visible; }
			set{ visible = value; }
		}
		public int StructIndex
		{
			get{ return strId; }
			set{ strId = value; }
		}

		/// <summary>
		/// Copies every field, including the inherited distance, into a new, independent node.
		/// </summary>
		public TrackNode Copy()
		{
			TrackNode node = new TrackNode();

			node.dist = dist;
			node.x = x;
			node.y = y;
			node.visible = visible;
			node.strId = strId;

			return node;
		}
	}

	public class WallDikeNode: Node
	{
		private int direction, strId;
		private bool visible;

		public int Direction
		{
			get{ return direction; }
			set{ direction = value; }
		}
		public int StructureId
		{
			get{ return strId; }
			set{ strId = value; }
		}
		public bool Visible
		{
			get{ return visible; }
			set{ visible = value; }
		}
	}

	public class PoleNode: Node
	{
		/// <summary>
		/// Interval starts at 50, and lines and shift start at 0; the setters accept any value, so
		/// the 0 to 7 range in the Lines summary is not enforced here.
		/// </summary>
		private int lines, interval = 50, shift;
		private bool visible;
		private int structId;
		private float x;
		private float yaw;

		/// <summary>
		/// 0(0本)～7まで
		/// </summary>
		public int Lines
		{
			get{ return lines; }
			set{ lines = value; }
		}
		/// <summary>
		/// 線路の中心線に対する架線の移動距離
		/// </summary>
		public int Shift
		{
			get{ return shift; }
			set{ shift = value; }
		}
		public bool Visible
		{
			get{ return visible; }
			set{ visible = value; }

		}
		public int StructIndex
		{
			get{ return structId; }
			set{ structId = value; }
		}
		public int Interval
		{
			get{ return interval; }
			set{ interval = value; }
		}
		public float X
		{
			get{ return x; }
			set{ x = value; }
		}
		public float Yaw
		{
			get{ return yaw; }
			set{ yaw = value; }
		}
	}

	public class PreTrainNode: Node
	{
		private int time;

		public int Time
		{
			get{ return time; }
			set{ time = value; }
		}
	}
	#endregion

	#region MapWriter classes
	public class MapWriterBase
	{
		/// <summary>
		/// These names are written into the header's Load statements; the writer only refers to
		/// them and does not create the files.
		/// </summary>
		public const string StationListFile = "Stations.csv";
		public const string StructListFile = "Structures.csv";
		public const string SignalListFile = "Signals.csv";
		public const string SoundListFile = "Sounds.csv";
		public const string Sound3DListFile = "Sounds3D.csv";

		public const string GroundTrackKey = "Height";
		public const string GroundRepeatKey = "Gruond";

		/// <summary>
		/// This distance is applied to every following AddStatment call, and the CurrentDistance
		/// setter keeps it at 0 or above.
		/// </summary>
		protected int currentDistance;

		protected string header = string.Empty;

		public MapWriterBase()
		{
			// The header lines end in CRLF, and the order of these Load lines is the order they
			// appear in the output.
			header += "BveTs Map 2.00\r\n";
			header += "Structure.Load('" + StructListFile + "');\r\n";
			header += "Signal.Load('" + SignalListFile + "');\r\n";
			header += "Sound.Load('" + SoundListFile + "');\r\n";
			header += "Sound3D.Load('" + Sound3DListFile + "');\r\n";
			header += "Station.Load('" + StationListFile + "');\r\n";
		}
    

		public int CurrentDistance
		{
			get
			{
				return currentDistance;
			}

			set
			{
				// Negative values are clamped to 0, so assigning a node's default of -25 here
				// stores 0.
				currentDistance = Math.Max(value, 0);
			}
		}

		/// <summary>
		/// The base writes nothing; each subclass writes the header followed by its own body.
		/// </summary>
		public virtual void WriteToFile(string path)
		{
		}

		/// <summary>
		/// The base ignores statements, so the subclasses override this single-string overload.
		/// </summary>
		public virtual void AddStatment(string statment)
		{
		}

		public void AddStatment(string format , params object[] args)
		{
			// Because this formats the text and forwards it to the virtual overload, subclasses
			// only need to override the single-string version.
			this.AddStatment(string.Format(format, args));
		}

		public void AddHeader(string statment)
		{
			// Each appended line ends in CRLF, matching the lines the constructor builds.
			header = header + statment + "\r\n";
		}

		public void AddHeader(string format , params object[] args)
		{
			this.AddHeader(string.Format(format, args));
		}
	}

	public class MapWriter: MapWriterBase
	{
		/// <summary>
		/// Starts at int.MinValue, so the first statement always emits a distance line, since the
		/// setter keeps currentDistance at 0 or above.
		/// </summary>
		int oldDistance = int.MinValue;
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
			// A distance line is written only on a change. For example, statements at 0, 0, 25 and
			// 0 give '0;', two lines, '25;', one line, then '0;' again; a distance that is
			// revisited is not merged.
			if (currentDistance != oldDistance)
			{
				body = body + currentDistance.ToString() + ";" + "\r\n";
			}

			body = body + "\t" + statment + "\r\n";
			oldDistance = currentDistance;
		}
	}

	public class MapWriterWithSort: MapWriterBase
	{
		/// <summary>
		/// The keys are distances, and each value is the concatenated statement lines for that
		/// distance, in call order.
		/// </summary>
		SortedList<int, string> bodyList = new SortedList<int, string>();

		public MapWriterWithSort()
		{
		}

		public override void WriteToFile(string path)
		{
			StreamWriter sw = new StreamWriter(path);
			sw.Write(header);

			// SortedList enumerates in ascending key order, so the output is sorted by distance
			// whatever order the calls came in.
			foreach (KeyValuePair<int, string> pair in bodyList)
			{
				sw.Write(pair.Key.ToString() + ";" + "\r\n");
				sw.Write(pair.Value);
			}

			sw.Close();
		}

		public override void AddStatment(string statment)
		{
			string stmt = "\t" + statment + "\r\n";

			// Appending to an existing key avoids Add, which throws on a duplicate distance.
			if(bodyList.ContainsKey(currentDistance))
			{
				bodyList[currentDistance] =
					bodyList[currentDistance] + stmt;
			}
			else
			{
				bodyList.Add(currentDistance, stmt);
			}
		}
	}
	#endregion
}
