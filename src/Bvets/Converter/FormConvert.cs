/*
 * Converts background and signal images of an imported route into PNG textures and .x structures
 * under the export directory, and registers each produced structure in the StructureConverter's
 * StructureList. BackgroundConverter converts each background texture to PNG and builds its .x
 * file from two template text files plus generated texture coordinates. SignalConverter first
 * fills seven default signal types, lets converted types of the same index replace them, and
 * writes the result to Signals.csv. Progress goes to the IAppendText passed in, and a failure on
 * one file during conversion is reported there as a warning while the loop goes on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Text;
using Evtarel.Bvets.Parsing;
using EvnoLia;
namespace Evtarel.Bvets.Converter
{
  /// <summary>背景の画像ファイルを変換する。</summary>
  public class BackgroundConverter
  {
    private IAppendText form;
    /// <summary>
    /// Number of columns the background coordinates are divided into; the coordinate loop writes
    /// faceCount + 1 columns so both ends are included.
    /// </summary>
    const int faceCount = 24;
    #region Constractor

    public BackgroundConverter(IAppendText form)
    {
      this.form = form;
    }
    #endregion

    /// <summary>
    /// For each non-null entry i, maps key "Background" + i to the texture path with its extension
    /// changed to .x, converts the texture into the folder of that export path, then writes the .x
    /// file. Null entries are skipped.
    /// </summary>
    public void Convert(BackgroundParams[] bgList, StructureConverter structConv)
    {
      // An empty culture name gives the invariant culture, so coordinates are always written with
      // a '.' decimal point whatever the system locale.
      System.Globalization.CultureInfo founCulInfo = new System.Globalization.CultureInfo("");
      string bgyDirectory = Parser.CombinePath(Application.StartupPath, StructureConverter.StructDirectory);
      for (int i = 0; i < bgList.Length; i++)
      {
        if (bgList[i] != null)
        {
          string newXPath = Path.ChangeExtension(bgList[i].TexturePath, "x");
          structConv.StructureList["Background" + i.ToString()] = newXPath;
          string exportPath = Parser.CombinePath(structConv.ExportDirectory, newXPath);
          form.AddProgress("Convert background texture " + bgList[i].TexturePath);
          string newName = string.Empty;//新しいファイル名を取得する。
          try
          {
            // Color.FromArgb(0) has alpha 0, so no transparency is applied to background textures;
            // the returned PNG file name is what the structure refers to.
            newName = xfile_parser.convert_texture_file(Parser.CombinePath(structConv.ImportDirectory, bgList[i].TexturePath), Path.GetDirectoryName(exportPath), Color.FromArgb(0));
          }
          catch (Exception ex)
          {
            form.AddWarning(ex.Message, Path.GetFileName(bgList[i].TexturePath));
          }
          form.AddProgress("Creating background structure " + exportPath);
          try
          {
            // The output is bg0.txt, then the quoted PNG name with a semicolon, then bg1.txt, then
            // the coordinate list and closing braces; both templates come from the structure
            // directory under the application start-up path.
            using (StreamWriter writer = new StreamWriter(exportPath))
            {
              using (StreamReader reader = new StreamReader(Parser.CombinePath(bgyDirectory, "bg0.txt")))
              {
                string data = reader.ReadToEnd();
                writer.Write(data);
              }
              writer.Write(string.Format("    \"{0}\";\r\n", newName));
              using (StreamReader reader = new StreamReader(Parser.CombinePath(bgyDirectory, "bg1.txt")))
              {
                string data = reader.ReadToEnd();
                writer.Write(data);
              }
              int tmpInt = bgList[i].RepeatCount;
              // A repeat count of 0 falls back to 6, so u then runs from 0 to 6.
              if (tmpInt == 0) tmpInt = 6;
              // Runs for j = 0 through faceCount, 25 times, writing u with v = 0 and u with v = 1
              // each time. With RepeatCount 6, j = 4 gives 4 * 6 / 24 = 1.000000 and j = 24 gives
              // 6.000000. The comma comes after the break check, so the last pair has none.
              for (int j = 0; ; j++)
              {
                string item = (j * tmpInt / (float)faceCount).ToString("0.000000", founCulInfo);
                writer.Write(string.Format("  {0};0.000000;,\r\n", item));
                writer.Write(string.Format("  {0};1.000000;", item));
                if (j >= faceCount)
                {
                  break;
                }
                writer.Write(",\r\n");
              }
              writer.Write(";\r\n }\r\n}\r\n");
            }
          }
          catch (Exception ex)
          {
            // Covers a missing template as well as a failed write; the next background is still
            // processed.
            form.AddWarning(ex.Message, exportPath);
          }
        }
      }
    }
  }
  /// <summary>信号の画像ファイルを変換する。</summary>
  public class SignalConverter
  {
    private IAppendText form;

    /// <summary>
    /// Signal types keyed "Type" + index; being a SortedList, Signals.csv lists them in string
    /// order, which puts "Type10" before "Type2".
    /// </summary>
    private SortedList<string, Signs> newList = new SortedList<string, Signs>();
    #region Constractor

    public SignalConverter(IAppendText form)
    {
      this.form = form;
    }
    #endregion

    /// <summary>
    /// Rows of isOn mark which of the five slots gets a model; false slots stay null. For i = 1,
    /// number "4yg" and slot 0 give Signal1L0 mapped to signal4yg0.x in the default structure
    /// directory.
    /// </summary>
    private void createDefault(StructureConverter structConv)
    {
      bool[] on0 = new bool[] { true, false, false, false, true };
      bool[] on1 = new bool[] { true, false, true, true, true };
      bool[] on2 = new bool[] { true, false, true, false, false };
      bool[] on3 = new bool[] { true, false, true, false, true };
      bool[] on4 = new bool[] { true, true, true, false, true };
      bool[] on5 = new bool[] { true, true, true, true, true };
      bool[] on6 = new bool[] { true, true, false, false, true };
      bool[][] isOn = new bool[][] { on0, on1, on2, on3, on4, on5, on6 };
      string[] number = new string[] { "2", "4yg", "2", "3", "4yy", "5", "rep" };
      for (int i = 0; i < number.Length; i++)
      {
        Signs tmpSigns = new Signs();
        tmpSigns.LightList = new string[5];
        for (int j = 0; j < 5; j++)
        {
          if (isOn[i][j])
          {
            string structName = "Signal" + i.ToString() + "L" + j.ToString();
            structConv.StructureList[structName] = Parser.CombinePath(StructureConverter.DefaultDirectory, "signal" + number[i] + j.ToString() + ".x");
            tmpSigns.LightList[j] = structName;
          }
        }
        // Only the first six types get glare structures; the "rep" type keeps GlareList null and
        // so has no glare row.
        if (i < 6)
        {
          tmpSigns.GlareList = new string[5];
          for (int j = 0; j < 5; j++)
          {
            if (isOn[i][j])
            {
              string structName = "Signal" + i.ToString() + "G" + j.ToString();
              structConv.StructureList[structName] = Parser.CombinePath(StructureConverter.DefaultDirectory, "glare" + number[i] + j.ToString() + ".x");
              tmpSigns.GlareList[j] = structName;
            }
          }
        }
        // Default keys use the same "Type" as converted signals, which replace them.
        newList["Type" + i.ToString()] = tmpSigns;
      }
    }//createDefault

    /// <summary>
    /// createDefault must run first so that indices whose path is null keep their default type. The
    /// list is written in the system default encoding, whose web name goes into the header line.
    /// </summary>
    public void Convert(SignalPath[] list, StructureConverter structConv, string listDirectory)
    {
      createDefault(structConv);
      for (int i = 0; i < list.Length; i++)
      {
        if (list[i] != null)
        {
          Signs newSigns = new Signs();
          form.AddProgress("Convert signal light " + list[i].LightPath);
          newSigns.LightList = convertX(structConv, list[i].LightPath, "Signal" + i.ToString() + "L");
          form.AddProgress("Convert signal glare " + list[i].GlarePath);
          newSigns.GlareList = convertX(structConv, list[i].GlarePath, "Signal" + i.ToString() + "G");
          newList["Type" + i.ToString()] = newSigns;
        }
      }
      string exportPath = Parser.CombinePath(listDirectory, "Signals.csv");
      form.AddProgress("Create signal list " + exportPath);
      using (StreamWriter writer = new StreamWriter(exportPath, false, Encoding.Default))
      {
        writer.WriteLine("BveTs Signal Aspects List 2.00:{0}", Encoding.Default.WebName);
        foreach (KeyValuePair<string, Signs> signsPair in newList)
        {
          // string.Join turns null slots into empty fields, e.g. Type0 gives
          // "Type0,Signal0L0,,,,Signal0L4"; converted types have 256 slots. With only a GlareList
          // the light row is the key and a comma, and a glare row starts with an empty first
          // field.
          if (signsPair.Value.LightList != null || signsPair.Value.GlareList != null)
          {
            writer.WriteLine(signsPair.Key + "," + string.Join(",", signsPair.Value.LightList ?? new string[0]));
          }
          if (signsPair.Value.GlareList != null)
          {
            writer.WriteLine("," + string.Join(",", signsPair.Value.GlareList));
          }
        }
      }
    }

    /// <summary>
    /// An empty path returns null, a path without extension gets ".x", and a missing file warns and
    /// returns null. Otherwise bitmaps named after the model plus 0 to 255 are probed beside it,
    /// e.g. "light.x" looks for light0.bmp, light1.bmp and so on; each one found fills slot i with
    /// structName + i, registers a matching .x path, and gets a PNG plus a copy of the model
    /// pointing at it.
    /// </summary>
    private string[] convertX(StructureConverter structConv, string absXPath, string structName)
    {
      if (absXPath == string.Empty) return null;
      if (Path.GetExtension(absXPath) == string.Empty) absXPath += ".x";
      string xPath = Parser.CombinePath(structConv.ImportDirectory, absXPath);
      if (!File.Exists(xPath))
      {
        form.AddWarning(new FileNotFoundException().Message, xPath);
        return null;
      }
      string xName = Path.GetFileNameWithoutExtension(absXPath);
      string bmpDirectory = Path.GetDirectoryName(xPath);
      // One slot per probed number; if TextureReplacer cannot be created the array is still
      // returned, with every slot null.
      string[] newList = new string[0x100];
      TextureReplacer replacer = null;
      try
      {
        replacer = new TextureReplacer(xPath);
      }
      catch (Exception ex)
      {
        form.AddWarning(ex.Message, xPath);
      }
      if (replacer != null)
      {
        for (int i = 0; i < newList.Length; i++)
        {
          string newName = xName + i.ToString();
          string bmpPath = Parser.CombinePath(bmpDirectory, newName + ".bmp");
          if (File.Exists(bmpPath))
          {
            newList[i] = structName + i.ToString();
            structConv.StructureList[newList[i]] = Parser.CombinePath(Path.GetDirectoryName(absXPath), newName + ".x");
            string pngDirectory = Parser.CombinePath(structConv.ExportDirectory, Path.GetDirectoryName(absXPath));
            string pngName = null;
            try
            {
              // Color.Black has alpha 255, so black pixels of signal bitmaps become transparent.
              pngName = xfile_parser.convert_texture_file(bmpPath, pngDirectory, Color.Black);
            }
            catch (Exception ex)
            {
              form.AddWarning(ex.Message, bmpPath);
            }
            if (pngName != null)
            {
              string exportPath = Parser.CombinePath(pngDirectory, newName + ".x");
              try
              {
                replacer.WriteToFile(exportPath, pngName);
              }
              catch (Exception ex)
              {
                form.AddWarning(ex.Message, exportPath);
              }
            }
          }
        }
      }
      return newList;
    }
  }
}
