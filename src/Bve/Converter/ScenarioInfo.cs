/*
 * Holds the output paths of one converted scenario, derived from the source route file and the
 * output folder. The vehicle starts as a fixed default until SetVehicle replaces it.
 */
using System.IO;

using Evtarel.Parse;

namespace Evtarel.Bve.Converter
{
    /// <summary>
    /// シナリオ情報
    /// </summary>
    public struct ScenarioInfo
    {
        public string DirectoryName;
        public string ScenarioFile;
        public string RootDirectory;
        public string SubDirectory;
        public string MapFile;
        public string VehicleFile;
        public string VehicleName;

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="sourceRoutePath"></param>
        /// <param name="dir">csv出力ディレクトリ</param>
        public ScenarioInfo(string sourceRoutePath, string dir)
        {
            this.RootDirectory = dir;

            // dir must not be empty, since its last character is read. A separator is appended so
            // that the concatenations below form paths.
            if (this.RootDirectory[RootDirectory.Length - 1] != Path.DirectorySeparatorChar)
            {
                this.RootDirectory += Path.DirectorySeparatorChar;
            }

            // Separators in what LastSplitRight returns become '-', and then the route file name
            // is appended, so a\b with x.csv gives a-b-x.
            this.DirectoryName = Parser.LastSplitRight(Path.GetDirectoryName(sourceRoutePath), Path.DirectorySeparatorChar + "route" + Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '-') + "-" + Path.GetFileNameWithoutExtension(sourceRoutePath);
            this.MapFile = Path.Combine(this.DirectoryName, "Map.txt");

            this.SubDirectory = RootDirectory + this.DirectoryName + Path.DirectorySeparatorChar;
            this.ScenarioFile = RootDirectory + this.DirectoryName + ".txt";
            this.VehicleName = "京成3500形更新車";
            this.VehicleFile = Path.Combine("evtarel-Keisei" + Path.DirectorySeparatorChar + "K_SEI3500R", "Vehicle.txt");
        }

        public void SetVehicle(string vehicleName)
        {
            this.VehicleName = vehicleName;
            // Places the vehicle file in a subfolder, named after the vehicle, of the scenario's
            // own folder.
            this.VehicleFile = Path.Combine(DirectoryName + Path.DirectorySeparatorChar + vehicleName, "Vehicle.txt");
        }
    }
}
