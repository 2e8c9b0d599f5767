using System.IO;

namespace Evtarel.Bve.Converter
{
    /// <summary>
    /// シナリオファイルを出力
    /// </summary>
    public class ScenarioXmlWriter
    {
        /// <summary>
        /// シナリオファイルを出力する
        /// </summary>
        /// <param name="form">The form.</param>
        /// <param name="sceInfo">The sce info.</param>
        /// <param name="scenarioTitle">The scenario title.</param>
        /// <param name="routeTitle">The route title.</param>
        /// <param name="vehicleTitle">The vehicle title.</param>
        /// <param name="author">The author.</param>
        public static void Write(IAppendText form, ScenarioInfo sceInfo, string scenarioTitle, string routeTitle, string vehicleTitle, string author)
        {
            // The scenario file is overwritten if it already exists.
            form.AddProgress("Create scenario " + sceInfo.ScenarioFile);
            using (StreamWriter w = new StreamWriter(sceInfo.ScenarioFile))
            {
                w.WriteLine("BveTs Scenario 2.00");
                w.WriteLine("");
                w.WriteLine("Title = " + scenarioTitle);
                w.WriteLine("Route = " + sceInfo.MapFile);
                w.WriteLine("RouteTitle = " + routeTitle);
                w.WriteLine("Vehicle = " + sceInfo.VehicleFile);
                // A blank or whitespace-only title falls back to the vehicle name. A null title
                // throws here.
                w.WriteLine("VehicleTitle = " + (vehicleTitle.Trim().Length == 0 ? sceInfo.VehicleName : vehicleTitle));
                // A blank or whitespace-only author is written as "Unknown".
                w.WriteLine("Author = " + (author.Trim().Length == 0 ? "Unknown" : author));
                w.WriteLine("Comment = Converted Scenario.");
            }
        }
    }
}
