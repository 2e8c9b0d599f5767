/*
 * Writes Stations.csv, one row per station keyed Sta0, Sta1 and so on, with times formatted
 * through getHhmmss.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Evtarel.Bve.Converter
{
   public class StationConverter
   {
      IAppendText form;

      /// <summary>
      /// Int32.MinValue becomes p, -1 becomes an empty field and Int32.MaxValue becomes t; any
      /// other value goes to the parser's formatter.
      /// </summary>
      private static string getHhmmss(int time)
      {
			switch (time)
			{
				case Int32.MinValue: return "p";
				case -1: return string.Empty;
				case Int32.MaxValue: return "t";
			}

			return Evtarel.Parse.Parser.GetHhmmss(time);
      }

      public StationConverter(IAppendText form)
      {
         this.form = form;
      }

      public void ExportList(List<StationParams> list, string listDirectory)
      {
         string str = Path.Combine(listDirectory, "Stations.csv");
         form.AddProgress("Create station list " + str);
         using (StreamWriter sw = new StreamWriter(str, false, Encoding.Default))
         {
            sw.WriteLine("BveTs Station List 2.00:{0}", Encoding.Default.WebName);
            sw.WriteLine("#stationKey,stationText,arrivalTime,depertureTime,stoppageTime,defaultTime,signalFlag,alightingTime,passengers,arrivalSoundKey,depertureSoundKey,doorReopen,stuckInDoor");
            for( int i = 0; i < list.Count; ++i)
            {
               // Stoppage and alighting times are divided by 1000 with integer division, so 15500
               // becomes 15. The first station uses its arrival time as its default time and 0 as
               // its alighting time; later stations use JumpTime and RideoffTime.
               sw.WriteLine("Sta{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12}", i.ToString(),
               list[i].Name,
               getHhmmss(list[i].ArrivalTime),
               getHhmmss(list[i].DepartureTime),
               list[i].StoppingTime / 1000,
                     getHhmmss( i == 0 ? list[i].ArrivalTime : list[i].JumpTime),
               list[i].RedSignal ? 1 : 0,
               i == 0 ? 0 : list[i].RideoffTime / 1000,
               list[i].PassengersRate,
               list[i].ArrivalAnnounce,
               list[i].DepertureAnnounce,
               list[i].DoorReopen,
               list[i].DoorStuckTime);
            }
         }
      }
   }
}
