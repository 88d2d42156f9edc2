/*
 * Runs one encode as a command-line process and reports the outcome through the exit code: 0 means
 * success and 1 means any failure that is caught. It reads the media path, the output path without
 * an extension, the preset path and an optional duration limit. It loads or creates the shared
 * config, applies its keys and install path to the TVE4 encoder, and loads the preset. It then
 * encodes, waits for the encode to finish, flushes, and logs the result to the Application event
 * log.
 */
using Turbine;
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Threading;

namespace WindowsService
{
    // Program arguments: 0.Media Name, 1.Out File name without transport, 2.Preset file path, 3.Max duration in ms (optional)

    class Program
    {
        const int SEM_FAILCRITICALERRORS = 1;
        const int SEM_NOGPFAULTERRORBOX = 2;
        [DllImport("kernel32.dll")]
        private static extern int SetErrorMode(int uMode);
        static int SYS_CMD = 3;
        static int Main(string[] args)
        {
            //Turn off WER for this process 
            int errorMode = SetErrorMode(SEM_NOGPFAULTERRORBOX);
            // The first call returns the previous mode, so the second call keeps the old flags and
            // adds SEM_NOGPFAULTERRORBOX.
            SetErrorMode(SEM_NOGPFAULTERRORBOX | errorMode); 

            EventLog eventLog = new EventLog();
            ((System.ComponentModel.ISupportInitialize)(eventLog)).BeginInit();
            eventLog.Log = "Application";
            eventLog.Source = "Web Video Machine Worker";
            ((System.ComponentModel.ISupportInitialize)(eventLog)).EndInit();

            // Three arguments are required; a fourth one is optional.
            if (args.Length < 3)
            {
                Console.WriteLine("Web Video Machine. Open the Monitor in your start menu.");
                eventLog.WriteEntry("Not enought arguments. Exiting", EventLogEntryType.Warning);
                return 1;
            }
            String mediaFName = args[0];
            String outNoTrnsprt = args[1];
            String presetFPath = args[2];
            int maxDurationMs = -1;

            if (args.Length >= 4)
            {
                // A fourth argument that is not a base-10 integer throws here, and nothing catches
                // it. When there is no fourth argument the limit stays -1.
                maxDurationMs = Convert.ToInt32(args[3],10);
            }

            // A null result means the config file or its folder is missing. Other read or parse
            // errors throw out of Main.
            Conf configuration = Conf.Deserialize();

            if (configuration == null)
            {
                eventLog.WriteEntry("Could not find configuration file. Creating a new one");
                configuration = new Conf();
                // Writes the defaults to disk so that later runs find the file.
                Conf.Serialize(configuration); 
            }

            String turbineInstallPath = Conf.RegistryInstallPath();

            // Set up the creation parameters we want to use.
            TVE4 tve = new TVE4();
            // The cast to int applies before the division by SYS_CMD (3).
            tve.Key1 = (int) configuration.key1 / SYS_CMD ;
            tve.Key2 = (int) configuration.key2 / SYS_CMD;
            tve.BinDirectory = turbineInstallPath;
            
            try
            {
                // Loads the settings from a preset file
                tve.LoadSettings(presetFPath);
                
            }
            catch(Exception ex)
            {
                eventLog.WriteEntry("Error in LoadSettings:" + ex.ToString(),EventLogEntryType.Error);
                return 1;
            }

            String transport = tve.Transport;
            // Example: args[1] "C:\out\clip" with transport "iso" gives "C:\out\clip.MOV".
            if(transport.ToLower() == "iso"){ transport = "MOV";}
            String outFnameWTransport = outNoTrnsprt +"."+transport;
            eventLog.WriteEntry("Now encoding " + mediaFName + " to " + outFnameWTransport);
            tve.SetOutputFile(outFnameWTransport);


            bool IS_ASYNC = true;   
            bool encodeResult = false;
            
            // Start the Async Encode and wait for it to complete before exiting this process
            try
            {
                if (IS_ASYNC)
                {
                    tve.EncodeAsync(mediaFName,0, maxDurationMs);
                }
                else
                {
                    encodeResult = tve.Encode(mediaFName, 0, maxDurationMs);
                }
            }
            catch(Exception ex)
            {
                eventLog.WriteEntry("Error in Encode:" + ex.ToString() + " Media: " + mediaFName , EventLogEntryType.Error);
                return 1;
            }

            if (IS_ASYNC)
            {
                // Polls every 500 ms with no timeout, so a stalled encode keeps the process alive.
                while (tve.EncodeAsyncIsEncoding)
                {
                    Thread.Sleep(500);
                }
            }

            // The flush runs before the result is checked, so it happens on failure as well as
            // success.
            tve.EncodeFlush();

            if (IS_ASYNC)
            {
                if (tve.EncodeAsyncResult != 0)
                {
                    eventLog.WriteEntry("Error in EncodeAsync:" + tve.EncodeAsyncResultString + " Media: " + mediaFName , EventLogEntryType.Error);
                    return 1;
                }
            }
            else if (!encodeResult)
            {
                eventLog.WriteEntry("Error in Encode. Media: " + mediaFName , EventLogEntryType.Error);
                return 1;
            }

            eventLog.WriteEntry("Success encoding. Media: " + mediaFName);
            return 0;
        }
    }
}
