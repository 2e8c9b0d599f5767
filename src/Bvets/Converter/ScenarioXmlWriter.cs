/*
 * Writes a plain-text BveTs scenario file from a ScenarioInfo record. ScenarioInfo derives the
 * subdirectory name, map path and scenario path of the converted output from the source route
 * path, and holds a default vehicle that SetVehicle can replace. Write reports progress to the
 * form, then prints a header and the fields as key = value lines.
 */
using System.IO;
using Evtarel.Bvets.Parsing;

namespace Evtarel.Bvets.Converter
{
    public class ScenarioXmlWriter
    {
        public static void Write(IAppendText form, ScenarioInfo sceInfo)
        {
            form.AddProgress("Create scenario " + sceInfo.ScenarioFullPath);

            // Creates or overwrites the scenario file; the writer is flushed and closed when the
            // block ends, even on an exception.
            using (StreamWriter sw = new StreamWriter(sceInfo.ScenarioFullPath))
            {
                sw.WriteLine("BveTs Scenario 2.00");
                sw.WriteLine(string.Empty);
                sw.WriteLine("Title = " + sceInfo.Title);
                sw.WriteLine("Image = " + sceInfo.Image);
                sw.WriteLine("Route = " + sceInfo.MapRelativePath);
                sw.WriteLine("RouteTitle = " + sceInfo.RouteName);
                sw.WriteLine("Vehicle = " + sceInfo.VehicleRelativePath);
                sw.WriteLine("VehicleTitle = " + sceInfo.VehicleName);
                sw.WriteLine("Author = " + sceInfo.Author);
                sw.WriteLine("Comment = " + sceInfo.Description);
            }
        }
    }

    public class ScenarioInfo
    {
        public string SubDirectoryName = string.Empty;
        public string ScenarioFullPath = string.Empty;
        public string RootFullDirectory = string.Empty;
        public string SubFullDirectory = string.Empty;
        public string MapRelativePath = string.Empty;
        public string RouteName = string.Empty;
        public string VehicleRelativePath = string.Empty;
        public string VehicleName = string.Empty;
        public string Title = string.Empty;
        public string Author = string.Empty;
        public string Description = string.Empty;
        public string Image = string.Empty;

        public ScenarioInfo(string sourceRoutePath, string destinationDirectory)
        {
            this.RootFullDirectory = destinationDirectory;

            // The name is built from what Parser.LastSplitRight returns for the route's directory
            // and the "route" folder marker, with separators turned into " - ", followed by the
            // route file name without extension, all passed through Parser.Escape.
            this.SubDirectoryName = Parser.Escape(Parser.LastSplitRight(Path.GetDirectoryName(sourceRoutePath), Path.DirectorySeparatorChar + "route" + Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar.ToString(), " - ") + " - " + Path.GetFileNameWithoutExtension(sourceRoutePath));
            // The map path is relative to RootFullDirectory, so the scenario file, which sits
            // beside the subdirectory as Root/Sub.txt, points into Root/Sub/Map.txt.
            this.MapRelativePath = SubDirectoryName + Path.DirectorySeparatorChar + "Map.txt";
            this.SubFullDirectory = Path.Combine(RootFullDirectory, SubDirectoryName);
            this.ScenarioFullPath = Path.Combine(RootFullDirectory, SubDirectoryName + ".txt");

            this.VehicleName = "京成3500形更新車";
            this.VehicleRelativePath = "evtarel.Keisei" + Path.DirectorySeparatorChar + "K_SEI3500R" + Path.DirectorySeparatorChar + "Vehicle.txt";
        }
        public void SetVehicle(string vehicleName)
        {
            VehicleName = vehicleName;
            // The vehicle file is expected inside the scenario's own subdirectory, in a folder
            // named after the escaped vehicle name.
            VehicleRelativePath = SubDirectoryName + Path.DirectorySeparatorChar + Parser.Escape(vehicleName) + Path.DirectorySeparatorChar + "Vehicle.txt";
        }

    }
}
