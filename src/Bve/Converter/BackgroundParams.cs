/*
 * Splits a texture file path into its folder and file name, and derives a .x path beside it with
 * the same base name. For example, bg/sky.bmp gives bg/sky.x. RepeatCount starts at 0.
 */
namespace Evtarel.Bve.Converter
{
	using Microsoft.DirectX.Direct3D;
   using Evtarel.Bve.RouteParse;
	using System;
	using System.IO;

	public class BackgroundParams
	{
		public string TextureFile;
      public string Directory;
      public string XFilePath;
      public int RepeatCount;

      public BackgroundParams(string filename)
		{
			this.Directory = Path.GetDirectoryName(filename);
			this.TextureFile = Path.GetFileName(filename);
			this.XFilePath = Path.Combine(this.Directory, Path.GetFileNameWithoutExtension(this.TextureFile) + ".x");
		}
	}
}
