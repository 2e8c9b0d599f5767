/*
 * Holds one station's timetable and stopping data, and in the constructor derives the jump time
 * and door timing values from the arrival, departure, stop length and passenger rates.
 */
namespace Evtarel.Bvets.Converter
{
    public class StationParams
    {
        const float rideOnSpeed = 3f / 150000;
        public string Name;
        public int ArrivalTime;
        public int DepartureTime;
        public int JumpTime;
        public bool RedSignal;
        public int DoorDirection;
        public string ArrivalAnnounce;
        public int StoppingTime;
        public float PassengersRate;
        public string DepertureAnnounce;

        public int RideoffTime;
        public float DoorReopen;
        public int DoorStuckTime;
        public bool StationStopAlarm;
        public int Distance = 0;

        public StationParams(string name,
            int arrive,
            int depart,
            bool staStopAlarm,
            bool redSignal,
            int doorDirection,
            string arvAnnounce,
            float passengerOld,
            int stoppingTime,
            float passenger,
            string dptAnnounce)
        {
            Name = name;
            ArrivalTime = arrive;
            DepartureTime = depart;
            StationStopAlarm = staStopAlarm;
            RedSignal = redSignal;
            DoorDirection = doorDirection;
            ArrivalAnnounce = arvAnnounce;
            StoppingTime = stoppingTime;
            PassengersRate = passenger;
            DepertureAnnounce = dptAnnounce;

            // With no arrival time (int.MinValue) the stop length counts as zero in the values
            // below, while StoppingTime keeps the given value.
            if (arrive == int.MinValue)
            {
                stoppingTime = 0;
            }
            // JumpTime is departure minus stop length when a departure time is set, else the
            // arrival time if non-negative, else -1; e.g. departure 36000 with stop 15000 gives
            // 21000.
            JumpTime = -1;
            if (depart != int.MaxValue && depart >= 0)
            {
                JumpTime = depart - stoppingTime;
            }
            else if (ArrivalTime >= 0)
            {
                JumpTime = arrive;
            }

            // Only the stop length beyond 15000 counts as extra, e.g. 20000 gives 5000 and 10000
            // gives 0.
            float excessStoppingTime = System.Math.Max(stoppingTime - 15000, 0);
            RideoffTime = (int)System.Math.Max(((passengerOld - passenger) / rideOnSpeed + excessStoppingTime) / 3, 0);
            float temp2 = System.Math.Min(System.Math.Max((passengerOld + (passenger - rideOnSpeed * stoppingTime) * 2) / 3, 0), passenger);
            DoorReopen = System.Math.Min((passenger - temp2) / 2, 0.5f);
            // Stays zero unless the passenger rate exceeds 2, e.g. 2.5 gives 5000.
            DoorStuckTime = System.Math.Max((int)((passenger - 2) * 10000), 0);
        }
    }
}
