using System;
using System.Collections;
using System.IO;
using Microsoft.Win32;
using System.Xml.Serialization;


namespace WindowsService
{
  [Serializable()]
  public class Conf
  {
    const string configFilename = "config.xml";
    // These two NUMBERS will be the obfuscation mask for the SDK Key keys.
    public long key1;
    public long key2;
    public int maxNumProcesses = -1;

    /// <summary>
    /// XmlSerializer skips the ArrayList, so Serialize fills this array from workerConf before
    /// writing and Deserialize copies it back after reading.
    /// </summary>
    public WorkerConf[] workerConfA; // cannot be serialized, so workerConf is copied to this
    [XmlIgnore()]
    public ArrayList workerConf;
    

    // Local Name will be the name that this service will be seen inside the services applet
    [XmlIgnore()]
    public static String LocalServiceName = "Web Video Machine";

    public Conf()
    {
      workerConf = new ArrayList();
      workerConf.Add(new WorkerConf());
    }

    public static String DataPath()
    {
      String path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Web Video Machine";
      return path;
    }

    public static String RegistryInstallPath()
    {
      RegistryKey key = Registry.LocalMachine;
      // OpenSubKey returns null when the key is absent, and GetValue returns null when the value
      // is absent; either makes the next lines throw.
      key = key.OpenSubKey(@"SOFTWARE\BrivaZo Software\Web Video Machine");
      Object o = key.GetValue("InstallPath");
      key.Close();
      return o.ToString();
    }

    public static void Serialize(Conf c, String filename)
    {
      if (null == filename) filename = DataPath() + @"\" + configFilename;
      // Must run before serializing, or the file would keep a stale or null worker list.
      c.workerConfA = (WorkerConf[]) c.workerConf.ToArray(typeof(WorkerConf));
      XmlSerializer Serializer = new XmlSerializer(c.GetType()); 
      StreamWriter stream = File.CreateText(filename);
      Serializer.Serialize(stream, c);
      stream.Flush();
      stream.Close();
    }
   
    public static void Serialize(Conf c)
    {
      Serialize(c, null);
    }

    public static Conf Deserialize(String filename)
    {
      if (null == filename) filename = DataPath() + @"\" + configFilename;
      XmlSerializer Serializer = new XmlSerializer(typeof(Conf)); 
      StreamReader stream = null;
      Conf c;
      try
      {
        stream = File.OpenText(filename);
        c = (Conf) Serializer.Deserialize(stream);
      } 
      catch(Exception e)
      {
          if (stream != null) stream.Close();
          // Only a missing file returns null; the caller treats null as "create defaults". Any
          // other read or parse failure is thrown, so an existing file is never overwritten.
          if (e is FileNotFoundException || e is DirectoryNotFoundException) return null;
          throw;
      }
      stream.Close();
      // Clear drops the default worker the constructor added during deserialization, so the list
      // holds only the workers read from the file.
      c.workerConf.Clear();
      for(int i =0; i < c.workerConfA.Length; i++)
      {
        c.workerConf.Add(c.workerConfA[i]);
      }
      return c;
    }

    public static Conf Deserialize()
    {
      return Deserialize(null);
    }
  }

  [Serializable()]
  public class WorkerConf
  {
    public bool deleteWhenDone;
    public bool deleteWhenError;
    public int TVESDKEncodeProcessPriority;
    // This is the affinity mask setting is used when starting each process.
    public int processorAffinity;
    public int processPriorityClass;
    public String name;

    public String inFolder;
    public String outFolder;
    public String doneFolder;
    public String errorFolder;
    public String TVESDKSettingsFile;
    public long pollingIntervalMs;
    public String executeProgramSuccess;
    public String executeProgramFail;
    public long processTimeoutMs;
    public bool enabled;
    public long maxDurationMs;

    /// <summary>
    /// Reads the registry install path, so building a default WorkerConf, or a Conf, throws when
    /// the install key is missing.
    /// </summary>
    public WorkerConf()
    {
      String iPath = Conf.RegistryInstallPath();
      String dPath = Conf.DataPath();
      inFolder = dPath + @"\in\";
      outFolder = dPath + @"\out\";
      doneFolder = dPath + @"\done\";
      errorFolder = dPath + @"\error\";
      TVESDKSettingsFile = iPath + @"\presets\Default.settings";
      name = "";
      pollingIntervalMs = 10000;
      executeProgramSuccess = "";
      executeProgramFail = "";
      processTimeoutMs = 60000;
      enabled = true;
      maxDurationMs = -1;
      System.Random rnd = new System.Random();

      // Next(100) gives 0 to 99, so two workers can end up with the same name.
      name = "Worker " + rnd.Next(100);
      // Create a bitmask indicating which processors to run each spawned process on
      processorAffinity = 0;
      // One bit per logical processor, so 4 processors give 0b1111 = 15. With 32 or more the shift
      // wraps, because int shifts use only the low five bits.
      for (int i = 0; i < System.Environment.ProcessorCount; i++)
      {
        processorAffinity |= (1 << i);
      }
    }
  }
}
