/*
 * Runs one watched-folder conversion loop on its own thread. ExecuteTask polls inFolder, claims
 * the first file it can lock through FileLock, and hands it to encode. It then moves or deletes
 * the source according to the result and removes partial output on failure, while an optional
 * semaphore shared with other workers bounds how many files are processed at once. encode launches
 * Worker.exe with the source, output, settings file and maximum duration, sets its affinity and
 * priority, and checks it every 5 seconds for stalled output, a hung process or a service stop.
 * Success and failure hooks from the configuration run as separate programs.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.ServiceProcess;

namespace WindowsService
{
    public class Worker
    {
        /// <summary>
        /// Volatile because OnStop clears it from the service thread while this worker's thread
        /// reads it.
        /// </summary>
        public volatile bool ServiceStarted; // Indicates if the service is started. Enables thread termination
        private WorkerConf conf;
        private EventLog eventLog;
        /// <summary>
        /// Makes encode return Neutral instead of starting a second encoder while one is running
        /// for this worker. Every return path after it is set resets it.
        /// </summary>
        private bool isEncoding; // State if converter engine is encoding already
        private Semaphore sem; // used to limit the number of processes running

        /// <summary>
        /// Success and Error decide whether the source goes to doneFolder or errorFolder. Neutral
        /// leaves the source in inFolder, so it is picked up again.
        /// </summary>
        private enum EncodeStatus
        {
            Success,
            Error,
            Neutral
        }

        /// <summary>
        /// With this constructor sem stays null, and the worker never waits for a slot.
        /// </summary>
        public Worker(WorkerConf workerConf, EventLog el)
        {
            conf = workerConf;
            eventLog = el;
            sem = null;
        }

        public Worker(WorkerConf workerConf, EventLog el, Semaphore sm)
        {
            sem = sm;
            conf = workerConf;
            eventLog = el;
        }

        /// <summary>
        /// Removes every file in outFolder whose name is filename followed by a dot and anything,
        /// so output files that add an extension to the input name are removed too. On the first
        /// failure it logs a warning and returns false, leaving any later matches in place.
        /// </summary>
        private bool deleteOutFile(string filename)
        {
            try
            {
                DirectoryInfo outDir = new DirectoryInfo(conf.outFolder);

                FileInfo[] arrFiles = outDir.GetFiles(filename + ".*");
                for (int i = 0; i < arrFiles.Length; i++)
                {
                    File.Delete(conf.outFolder + arrFiles[i].Name);
                }
            }
            catch (Exception e)
            {
                eventLog.WriteEntry(conf.name + ": Error trying to delete file: " + filename + " Exception: " + e.ToString(), EventLogEntryType.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// An empty program setting turns the hook off. Launch errors are logged rather than
        /// thrown, so a hook never changes the encode result, and the hook is not waited for.
        /// </summary>
        private void exeProgram(string program, string args)
        {
            if (program == "")
                return;

            try
            {
                Process.Start(program, args);
            }
            catch (Exception e)
            {
                eventLog.WriteEntry(conf.name + ": Error launching program:" + e.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Adds up the sizes of every file named after filename plus an extension in that file's
        /// folder. encode uses this total to tell whether the encoder is still producing output.
        /// </summary>
        private long getFilesSize(string filename)
        {
            DirectoryInfo outDir;
            FileInfo fileInfo = new FileInfo(filename);

            FileInfo[] arrFiles;

            try
            {
                outDir = new DirectoryInfo(fileInfo.DirectoryName);
                arrFiles = outDir.GetFiles(fileInfo.Name + ".*");
            }
            catch (Exception)
            {
                // return 0 if no output file exists. Maybe encoder is in during the first phase of encoding
                return 0;
            }

            long total = 0;
            for (int i = 0; i < arrFiles.Length; i++)
            {
                total += arrFiles[i].Length;
            }

            return total;
        }

        private Worker.EncodeStatus encode(string sourceFilename, string outFilename)
        {
            Process p = null;

            if (isEncoding)
                return Worker.EncodeStatus.Neutral;

            isEncoding = true;
            // Worker.exe is taken from the folder returned by Conf.RegistryInstallPath and runs
            // with that folder as its working directory.
            string installPath = Conf.RegistryInstallPath();
            string workerPath = installPath + "\\Worker.exe";

            try
            {
                p = new Process();
                p.StartInfo.FileName = workerPath;
                // Each argument is wrapped in quotes so paths with spaces stay single arguments.
                p.StartInfo.Arguments = "\"" + sourceFilename + "\" \"" + outFilename + "\" \"" + conf.TVESDKSettingsFile + "\" \"" + conf.maxDurationMs + "\"";
                p.StartInfo.UseShellExecute = true;
                p.StartInfo.WorkingDirectory = installPath;
                p.Start();

                try
                {
                    // Set after Start because affinity applies to a running process. A bad mask is
                    // only logged, and encoding goes on.
                    p.ProcessorAffinity = (IntPtr)conf.processorAffinity;
                }
                catch (Exception)
                {
                    eventLog.WriteEntry(conf.name + ": Invalid value for processorAffinity: " + conf.processorAffinity, EventLogEntryType.Warning);
                }

                // Maps -2, -1, 1 and 2 to Idle, BelowNormal, AboveNormal and RealTime. Any other
                // value, including 0, gives Normal.
                if (conf.processPriorityClass == -2)
                {
                    p.PriorityClass = ProcessPriorityClass.Idle;
                }
                else if (conf.processPriorityClass == -1)
                {
                    p.PriorityClass = ProcessPriorityClass.BelowNormal;
                }
                else if (conf.processPriorityClass == 1)
                {
                    p.PriorityClass = ProcessPriorityClass.AboveNormal;
                }
                else if (conf.processPriorityClass == 2)
                {
                    p.PriorityClass = ProcessPriorityClass.RealTime;
                }
                else
                {
                    p.PriorityClass = ProcessPriorityClass.Normal;
                }
            }
            catch (Exception e)
            {
                eventLog.WriteEntry(conf.name + ": Error encoding " + sourceFilename + ": " + e.ToString(), EventLogEntryType.Error);
                // Close releases the handle but does not stop an encoder that already started.
                if (p != null)
                    p.Close();

                isEncoding = false;
                exeProgram(conf.executeProgramFail, "\"" + sourceFilename + "\" \"Error encoding\"");

                return Worker.EncodeStatus.Error;
            }

            if (p == null)
            {
                eventLog.WriteEntry(conf.name + ": Error encoding: process is null. Media: " + sourceFilename, EventLogEntryType.Error);
                isEncoding = false;
                exeProgram(conf.executeProgramFail, "\"" + sourceFilename + "\" \"Error encoding: process is null\"");

                return Worker.EncodeStatus.Error;
            }

            int timeCount = 0;
            long lastSavedSize=0;
            Worker.EncodeStatus encodeConverted = Worker.EncodeStatus.Success;

            // WaitForExit(5000) returns false on each 5-second tick while the encoder runs. Every
            // check below therefore runs once per tick until the process exits, including after a
            // Kill.
            while (p.WaitForExit(5000) == false)
            {
                // A processTimeoutMs of 0 or less turns the stall check off.
                if (conf.processTimeoutMs > 0)
                {
                    // Check if output file has grown since last measurement
                    long currentSize = getFilesSize(outFilename);
                    if (currentSize == lastSavedSize)
                    {
                        // File has not grown, add 5 seconds to time count
                        timeCount += 5000;
                    }
                    else
                    {
                        // File has grown, start time measurement again
                        timeCount = 0;
                    }

                    lastSavedSize = currentSize;

                    // For example, with processTimeoutMs 30000, six ticks without a size change
                    // reach 30000, which is not over the limit, and the seventh reaches 35000 and
                    // aborts. Any growth resets the count, so only stalled output counts, not
                    // total run time.
                    if (timeCount > conf.processTimeoutMs)
                    {
                        eventLog.WriteEntry(conf.name + ": Worker is taking too long. Aborting. Media: " + sourceFilename, EventLogEntryType.Warning);
                        p.Kill();
                        exeProgram(conf.executeProgramFail, "\"" + sourceFilename + "\" \"Worker is taking too long. Aborting\"");
                        encodeConverted = Worker.EncodeStatus.Error;
                        continue; // no need to check the hanged status, process will die
                    }
                }

                p.Refresh();
                // Responding reports whether the process's main window answers messages. Refresh
                // comes first because Process caches that state.
                if (!p.Responding)
                {
                    eventLog.WriteEntry(conf.name + ": Worker not responding. Aborting. Media: " + sourceFilename, EventLogEntryType.Error);
                    p.Kill();
                    exeProgram(conf.executeProgramFail, "\"" + sourceFilename + "\" \"Worker not responding. Aborting\"");
                    encodeConverted = Worker.EncodeStatus.Error;
                    continue; // no need to check the hanged status, process will die
                }

                if (ServiceStarted == false)
                {
                    eventLog.WriteEntry(conf.name + ": Service stopped. Aborting", EventLogEntryType.Warning);
                    p.Kill();
                    // Neutral keeps the source in inFolder and runs no failure hook. The loop
                    // keeps ticking until the killed process has exited.
                    encodeConverted = Worker.EncodeStatus.Neutral;
                }
            }

            // Only a run that was never aborted checks ExitCode, so a killed process is not also
            // reported as a non-zero exit.
            if (encodeConverted == Worker.EncodeStatus.Success)
            {
                if (p.ExitCode != 0)
                {
                    eventLog.WriteEntry(conf.name + ": Error encoding: ExitCode: " + p.ExitCode + " Media: " + sourceFilename, EventLogEntryType.Error);
                    exeProgram(conf.executeProgramFail, "\"" + sourceFilename + "\" \"Error encoding: ExitCode is non-zero\"");
                    encodeConverted = Worker.EncodeStatus.Error;
                }
                else
                {
                    exeProgram(conf.executeProgramSuccess, "\"" + outFilename + "\" \"Encoding successful\"");
                }
            }

            isEncoding = false;
            p.Close();

            return encodeConverted;
        }

        /// <summary>
        /// Loops until ServiceStarted is cleared or inFolder cannot be listed. Each pass either
        /// sleeps pollingIntervalMs when the folder is empty or processes at most one file.
        /// </summary>
        public void ExecuteTask()
        {
            // If the service continues to be started
            while (ServiceStarted == true)
            {
                string filename = "";
                string outFilename = "";

                // Ask for input files
                DirectoryInfo inFolder;
                FileInfo[] inFiles;

                try
                {
                    inFolder = new DirectoryInfo(conf.inFolder);
                    // The results also include the .lock files left by FileLock, which the loop
                    // below skips.
                    inFiles = inFolder.GetFiles("*.*");
                }
                catch (Exception e)
                {
                    eventLog.WriteEntry(conf.name + ": Error opening directory: " + conf.inFolder + " Exception: " + e.ToString(), EventLogEntryType.Error);
                    return;
                }

                // If there are no input files, wait and check again
                if (inFiles.Length == 0)
                {
                    Thread.Sleep(TimeSpan.FromMilliseconds(conf.pollingIntervalMs));
                }
                else
                {
                    if (sem != null)
                    {
                        // Blocks until another worker releases a slot. The flag is checked again
                        // after waking because the service may have stopped during the wait, and
                        // the slot is given back before leaving.
                        sem.WaitOne(); // wait until worker position is free
                        if (ServiceStarted == false)
                        {
                            sem.Release();
                            break; // exit loop and terminate thread
                        }

                    }

                    bool locked = false;
                    FileInfo lockedFile = inFiles[0];

                    // For each file in the folder
                    for (int i = 0; i < inFiles.Length; i++)
                    {
                        // A file claimed by another worker shows up both as name.lock and as its
                        // copy under the plain name. For that copy TryEnter returns false, so the
                        // next file is tried.
                        if (inFiles[i].Extension != ".lock")
                        {
                            lockedFile = inFiles[i];
                            locked = FileLock.TryEnter(lockedFile, eventLog);
                            if (locked == true)
                            {
                                filename = inFiles[i].Name;
                                break;
                            }
                        }
                    }

                    // Reached when every file is held by other workers or could not be locked. The
                    // slot is freed before sleeping so a waiting worker can use it.
                    if (!locked)
                    {
                        if (sem != null)
                        {
                            sem.Release(); // free worker position
                        }
                        Thread.Sleep(TimeSpan.FromMilliseconds(conf.pollingIntervalMs));
                        continue;
                    }

                    // The output keeps the input's name in outFolder. getFilesSize and
                    // deleteOutFile find the encoder's output by this name followed by an
                    // extension.
                    outFilename = filename;

                    try
                    {
                        // Paths are built by concatenation, which relies on OnStart having given
                        // every folder a trailing separator.
                        EncodeStatus encodeConverted = encode(conf.inFolder + filename, conf.outFolder + outFilename);
                        if (encodeConverted == Worker.EncodeStatus.Success)
                        {
                            // encode success!
                            if (conf.deleteWhenDone == true)
                            {
                                // Deletes the copy under the plain name. The .lock file made by
                                // TryEnter is removed in finally.
                                File.Delete(conf.inFolder + filename);
                                eventLog.WriteEntry(conf.name + ": Deleting file:" + conf.inFolder + filename, EventLogEntryType.Warning);
                            }
                            else
                            {
                                string destFile = conf.doneFolder + filename;
                                if (File.Exists(destFile))
                                {
                                    // On a name clash, a random prefix from 0 to 99999 is added,
                                    // giving for example 4821_a.avi. File.Move throws if that name
                                    // exists too, and the catch below logs it.
                                    Random random = new Random();
                                    destFile = conf.doneFolder + random.Next(100000) + "_" + filename;
                                }
                                File.Move(conf.inFolder + filename, destFile);
                            }
                        }
                        else if (encodeConverted == Worker.EncodeStatus.Error)
                        {
                            // encode failure!
                            if (conf.deleteWhenError == true)
                            {
                                File.Delete(conf.inFolder + filename);
                                eventLog.WriteEntry(conf.name + ": Deleting file:" + conf.inFolder + filename, EventLogEntryType.Warning);
                            }
                            else
                            {
                                string destFile = conf.errorFolder + filename;
                                if (File.Exists(destFile))
                                {
                                    Random random = new Random();
                                    destFile = conf.errorFolder + random.Next(100000) + "_" + filename;
                                }
                                File.Move(conf.inFolder + filename, destFile);
                            }
                            // Erase out file
                            deleteOutFile(outFilename);
                        }
                        else if (encodeConverted == Worker.EncodeStatus.Neutral)
                        {
                            // encode failure due to unusual condition (Service stop or queue stop)! 
                            // Erase out file but do not delete in file.
                            deleteOutFile(outFilename);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failed file operation is logged and the loop goes on. The source
                        // then stays in inFolder and can be claimed again once its lock is
                        // removed.
                        eventLog.WriteEntry(conf.name + ": Error operating file:" + e.ToString(), EventLogEntryType.Error);
                    }
                    finally
                    {
                        // Runs on every path after a successful TryEnter. It deletes name.lock so
                        // the name can be claimed again if the file is still in inFolder.
                        FileLock.Exit(lockedFile, eventLog);
                    }

                    // Skipped after a stop so the thread can leave without waiting out a polling
                    // interval.
                    if (ServiceStarted == true)
                        Thread.Sleep(TimeSpan.FromMilliseconds(conf.pollingIntervalMs));

                    if (sem != null)
                    {
                        // Released after the sleep, so the slot stays held through the pause
                        // between files.
                        sem.Release(); // free worker position
                    }
                }
            }

            Thread.CurrentThread.Abort();
        }
    }
}
