// Stand-in for the encoder SDK's TVE4 class, which no registry serves: only the members that
// Program.cs calls. It reads a preset's transport and hands the encode on to Debian's ffmpeg,
// which picks the output format from the extension. Key1 and Key2 are kept and checked against nothing.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Turbine
{
  public class TVE4
  {
    public int Key1;
    public int Key2;
    public String BinDirectory;
    private String transport;
    private String outputFile;
    private Process ffmpeg;

    public String Transport
    {
      get { return transport; }
    }

    /// <summary>
    /// A preset is a text file with a line such as Transport=FLV. Throws when the file is missing
    /// or names no transport.
    /// </summary>
    public void LoadSettings(String file)
    {
      transport = null;
      foreach (String line in File.ReadAllLines(file))
      {
        String[] pair = line.Split(new char[] { '=' }, 2);
        if (pair.Length == 2 && pair[0].Trim().ToLower() == "transport" && pair[1].Trim() != "")
        {
          transport = pair[1].Trim();
        }
      }
      if (transport == null)
      {
        throw new InvalidDataException("No transport in preset " + file);
      }
    }

    public void SetOutputFile(String file)
    {
      outputFile = file;
    }

    /// <summary>
    /// Starts ffmpeg and returns at once. A positive maxDurationMs limits the output to that many
    /// milliseconds; -1 encodes the whole file.
    /// </summary>
    public void EncodeAsync(String media, int index, int maxDurationMs)
    {
      String limit = "";
      if (maxDurationMs > 0)
      {
        limit = "-t " + (maxDurationMs / 1000.0).ToString(CultureInfo.InvariantCulture) + " ";
      }
      ProcessStartInfo info = new ProcessStartInfo("ffmpeg", "-nostdin -loglevel error -y -i \"" + media.Replace('\\', '/') + "\" " + limit + "\"" + outputFile.Replace('\\', '/') + "\"");
      info.UseShellExecute = false;
      ffmpeg = Process.Start(info);
    }

    public bool Encode(String media, int index, int maxDurationMs)
    {
      EncodeAsync(media, index, maxDurationMs);
      EncodeFlush();
      return EncodeAsyncResult == 0;
    }

    public bool EncodeAsyncIsEncoding
    {
      get { return ffmpeg != null && !ffmpeg.HasExited; }
    }

    /// <summary>
    /// Waits until ffmpeg has ended, so the output file is complete.
    /// </summary>
    public void EncodeFlush()
    {
      if (ffmpeg != null)
      {
        ffmpeg.WaitForExit();
      }
    }

    public int EncodeAsyncResult
    {
      get { return ffmpeg.ExitCode; }
    }

    public String EncodeAsyncResultString
    {
      get { return "ffmpeg exit code " + ffmpeg.ExitCode; }
    }
  }
}
