/*
 * Builds the Signals.csv aspect list and registers the structures it names. Convert first fills
 * newList with seven default signal types, whose light and glare structures come from the default
 * directory. Wherever the route supplies a SignalPath, it replaces the type at that index,
 * converting the signal's textured .x files through convertX. Each Signs holds structure keys, one
 * per aspect, with null where an aspect has no model. The keys are entered in the
 * StructureConverter's StructureList.
 */
using Evtarel.Bve.RouteParse;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Evtarel.Bve.Converter
{
	public class SignalPath
	{
		string lightPath = string.Empty, glarePath = string.Empty;
		public SignalPath(string light, string glare)
		{
         this.lightPath = light;
			this.glarePath = glare;
		}

		public string LightPath
		{
			get
			{
				return this.lightPath;
			}
		}

		public string GlarePath
		{
			get
			{
				return this.glarePath;
			}
		}
   }

	public class Signs
	{
		private string[] lightList;
		private string[] glareList;

		public string[] LightList
		{
			get
			{
				return this.lightList;
			}

			set
			{
				this.lightList = value;
			}
		}

		public string[] GlareList
		{
			get
			{
				return this.glareList;
			}

			set
			{
				this.glareList = value;
			}
		}
	}

   public class SignalConverter
   {
      IAppendText form;
      private SortedList<string, Signs> newList = new SortedList<string, Signs>();

      public SignalConverter(IAppendText form)
      {
         this.form = form;
      }

      private void createDefault(StructureConverter structConv)
      {
			// Each row marks which of the five aspects of one default type has a model; the
			// matching entry of s supplies the file-name part.
			bool[] sig0 = new bool[] { true, false, false, false, true };
			bool[] sig1 = new bool[] { true, false, true, true, true };
			bool[] sig2 = new bool[] { true, false, true, false, false };
			bool[] sig3 = new bool[] { true, false, true, false, true };
			bool[] sig4 = new bool[] { true, true, true, false, true };
			bool[] sig5 = new bool[] { true, true, true, true, true };
			bool[] sig6 = new bool[] { true, true, false, false, true };

			bool[][] c = new[]{
				sig0,
				sig1,
				sig2,
				sig3,
				sig4,
				sig5,
				sig6,
			};

			string[] s = new[]{
				"2",
				"4yg",
				"2",
				"3",
				"4yy",
				"5",
				"rep",
			};

			for (int i = 0; i < s.Length; i++)
			{
				Signs sigs = new Signs();
				sigs.LightList = new string[5];

				for (int j = 0; j < 5; j++)
				{
					if (c[i][j])
					{
						// For example, type 1, aspect 2 registers Signal1L2 as signal4yg2.x in the
						// default directory. A false aspect leaves a null, which string.Join
						// writes as an empty field.
						string str = "Signal" + i + "L" + j;
						structConv.StructureList[str] = Path.Combine(StructureConverter.DefaultDirectory, "signal" + s[i] + j + ".x");
						sigs.LightList[j] = str;
					}
				}

				// Type 6 gets no glare list, so no glare line is written for it.
				if (i < 6)
				{
					sigs.GlareList = new string[5];
					for (int j = 0; j < 5; j++)
					{
						if (c[i][j])
						{
							string str = "Signal" + i + "G" + j;
							structConv.StructureList[str] = Path.Combine(StructureConverter.DefaultDirectory, "glare" + s[i] + j + ".x");
							sigs.GlareList[j] = str;
						}
					}
				}

				// SortedList orders its string keys by comparison, so with ten or more types
				// Type10 is written before Type2.
				this.newList["Type" + i] = sigs;
			}
      }

		public void Convert(SignalPath[] list, StructureConverter structConv, string listDirectory)
		{
			this.createDefault(structConv);

			for (int i = 0; i < list.Length; i++)
			{
				if (list[i] != null)
				{
					// Route keys follow the same pattern as the defaults, Signal{i}L{n}, so each
					// entry convertX creates overwrites the default of the same name.
					Signs list2 = new Signs();

					this.form.AddProgress("Convert signal light " + list[i].LightPath);
					list2.LightList = this.convertX(structConv, list[i].LightPath, "Signal" + i + "L");

					this.form.AddProgress("Convert signal glare " + list[i].GlarePath);
					list2.GlareList = this.convertX(structConv, list[i].GlarePath, "Signal" + i + "G");

					// A route signal replaces the default of its index.
					this.newList["Type" + i] = list2;
				}
			}

			string fn = Path.Combine(listDirectory, "Signals.csv");
			this.form.AddProgress("Create signal list " + fn);
			using (StreamWriter sw = new StreamWriter(fn, false, Encoding.Default))
			{
				sw.WriteLine("BveTs Signal Aspects List 2.00:{0}", Encoding.Default.WebName);

				// Each type writes its key and light keys on one line. If it has glares, a second
				// line follows that starts with a comma.
				foreach (KeyValuePair<string, Signs> m in this.newList)
				{
					if (m.Value.LightList != null || m.Value.GlareList != null)
					{
						sw.WriteLine("{0},{1}", m.Key, string.Join(",", m.Value.LightList ?? new string[0]));
					}
					if (m.Value.GlareList != null)
					{
						sw.WriteLine(",{0}", string.Join(",", m.Value.GlareList));
					}
				}
			}
		}

		/// <summary>
		/// Returns null for an empty path or a missing .x file; otherwise returns a 256-entry array
		/// indexed by bitmap number. The path may be relative to ImportDirectory or absolute, since
		/// Path.Combine returns an absolute second path as it is.
		/// </summary>
		private string[] convertX(StructureConverter structConv, string absXPath, string structName)
		{
         if (absXPath == string.Empty) return null;
			if (Path.GetExtension(absXPath) == string.Empty)
			{
				absXPath = absXPath + ".x";
			}

			string xFile = Path.Combine(structConv.ImportDirectory, absXPath);
			if (!File.Exists(xFile))
			{
				this.form.AddWarning("{0} '{1}'", new FileNotFoundException().Message, xFile);
				return null;
			}

			string fileNoEx = Path.GetFileNameWithoutExtension(absXPath);
			string dir = Path.GetDirectoryName(xFile);
			string[] list = new string[256];

			TextureReplacer xf = null;
			try
			{
				xf = new TextureReplacer(xFile);
			}
			catch (Exception e)
			{
				this.form.AddWarning("{0} '{1}'", e.Message, xFile);
			}

			if (xf != null)
			{
				for (int i = 0; i < list.Length; i++)
				{
					// Bitmaps are numbered after the .x base name: for sig.x it looks for sig0.bmp
					// through sig255.bmp in the same folder, and any gaps stay null.
					string fn = fileNoEx + i;
					string bmp = Path.Combine(dir, fn + ".bmp");

					if (File.Exists(bmp))
					{
						list[i] = structName + i;
						// The structure path stays relative, while the converted file is written
						// to the same relative folder under ExportDirectory.
						structConv.StructureList[list[i]] = Path.Combine(Path.GetDirectoryName(absXPath), fn + ".x");

						string xDir = Path.Combine(structConv.ExportDirectory, Path.GetDirectoryName(absXPath));
						string line = null;
						try
						{
							line = EvnoLia.xfile_parser.convert_texture_file(bmp, xDir);
						}
						catch (Exception e)
						{
							this.form.AddWarning("{0} '{1}'", e.Message, bmp);
						}

						if (line != null)
						{
							string xPath = Path.Combine(xDir, fn + ".x");
							try
							{
								xf.WriteToFile(xPath, line);
							}
							catch (Exception e)
							{
								this.form.AddWarning("{0} '{1}'", e.Message, xPath);
							}
						}
					}
				}
			}
			return list;
		}
   }
}
