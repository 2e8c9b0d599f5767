/*
 * Converts a route path that was never written; the log must name the route and warn, while
 * Window.Convert asserts the Convert button is enabled again.
 */
using Xunit;

namespace Evtarel.Bvets.Converter.Tests
{
	/// <summary>
	/// The main window itself.
	/// </summary>
	public class WindowTests
	{
		[Fact]
		public void FailedConversionIsLoggedAndTheWindowStaysUsable()
		{
			using (TestFolder folder = new TestFolder())
			{
				string log = Window.Convert(folder.PathOf("railway\\route\\line\\none.txt"), folder.PathOf("out"), false);

				Assert.Contains("Convert route " + folder.PathOf("railway\\route\\line\\none.txt"), log);
				Assert.Contains("Warning: Could not find", log);
			}
		}
	}
}
