/*
 * Hosts the folder-conversion workers as a Windows service and can also install or remove itself
 * from the command line. Main picks the mode from its first argument, compared case-insensitively:
 * /install and /uninstall run a ProjectInstaller through a TransactedInstaller pointed at this
 * executable, and anything else hands a new instance to ServiceBase.Run. OnStart loads the
 * configuration, makes every folder path end in a separator, creates an optional semaphore shared
 * by all workers, and starts one thread per enabled WorkerConf. OnStop clears each worker's
 * ServiceStarted flag and waits for the enabled threads to finish.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Collections;

namespace WindowsService
{
    public class TVE_SDK_Service : ServiceBase
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Writes to the Application log under the source set in InitializeComponent, and is passed
        /// to every Worker so all threads log through this one instance.
        /// </summary>
        System.Diagnostics.EventLog eventLog;
        /// <summary>
        /// workerThreads and arrWorkers are parallel arrays indexed like c.workerConf, and OnStop
        /// relies on that to pair each worker's flag with its thread.
        /// </summary>
        Thread[] workerThreads;
        Worker[] arrWorkers;
        Conf c;
        /// <summary>
        /// Stays null when maxNumProcesses is 0 or less, which Worker treats as no limit on how
        /// many files are processed at once.
        /// </summary>
        Semaphore sem;

        public TVE_SDK_Service()
        {
            InitializeComponent();
        }

        static void Main(string[] args)
        {
            // Defaults to empty so that, with no argument, both ToLower checks below fail and the
            // service runs.
            string parameter = "";

            if (args.Length > 0)
            {
                parameter = args[0];
            }

            if (parameter.ToLower() == "/install")
            {
                // Install service

                TransactedInstaller transactedInstaller = new TransactedInstaller();
                ProjectInstaller myProjectInstaller = new ProjectInstaller();
                transactedInstaller.Installers.Add(myProjectInstaller);
                // The installer takes the service binary location from the assemblypath entry of
                // its context, so it is set to this executable's own path.
                String path = String.Format("/assemblypath={0}",
                System.Reflection.Assembly.GetExecutingAssembly().Location);
                String[] cmdline = { path };
                InstallContext ctx = new InstallContext("", cmdline);
                transactedInstaller.Context = ctx;
                // A TransactedInstaller rolls back the whole installation if any installer in it
                // fails.
                transactedInstaller.Install(new Hashtable());
                Console.WriteLine("Service was successfully installed");
            }
            else if (parameter.ToLower() == "/uninstall")
            {
                // Uninstall service

                TransactedInstaller transactedInstaller = new TransactedInstaller();
                ProjectInstaller myProjectInstaller = new ProjectInstaller();
                transactedInstaller.Installers.Add(myProjectInstaller);
                String path = String.Format("/assemblypath={0}",
                System.Reflection.Assembly.GetExecutingAssembly().Location);
                String[] cmdline = { path };
                InstallContext ctx = new InstallContext("", cmdline);
                transactedInstaller.Context = ctx;
                transactedInstaller.Uninstall(null);
                Console.WriteLine("Service was successfully uninstalled");
            }
            else
            {
                // Run service

                ServiceBase[] ServicesToRun;

                ServicesToRun = new ServiceBase[] { new TVE_SDK_Service() };
                ServiceBase.Run(ServicesToRun);
            }
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            // The event log named Application will be used to write info to the windows event viewer
            this.eventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).BeginInit();
            this.eventLog.Log = "Application";
            this.eventLog.Source = "Web Video Machine Service";
            this.ServiceName = Conf.LocalServiceName;

            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).EndInit();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        /// <summary>
        /// Appends a backslash unless the path already ends in '\' or '/', so file names can later
        /// be joined by plain concatenation; for example C:\in becomes C:\in\ while C:/in/ is
        /// unchanged. An empty string throws when the last character is read.
        /// </summary>
        private string normalizePath(string str)
        {
            char lastChar = str[str.Length - 1];

            if (lastChar != '\\' && lastChar != '/')
            {
                str = str + '\\';
            }

            return str;
        }

        /// <summary>
        /// The first start parameter, if given, names the config file; otherwise null is passed on.
        /// If the config file does not exist, a default one is written so later starts find it; one
        /// that cannot be read or parsed makes the start throw.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            string configFile = null;
            if (args.Length > 0)
            {
                configFile = args[0];
            }


            c = Conf.Deserialize(configFile);

            // The defaults are used for this run as well as being saved.
            if (c == null)
            {
                eventLog.WriteEntry("Could not find configuration file. Creating a new one", EventLogEntryType.Warning);
                c = new Conf();
                Conf.Serialize(c, configFile);
            }

            // Normalize '\' or '/' at end of paths
            int count = c.workerConf.Count;
            for (int numJob = 0; numJob < count; numJob++)
            {
                WorkerConf workerConf = (WorkerConf)c.workerConf[numJob];
                workerConf.inFolder = normalizePath(workerConf.inFolder);
                workerConf.outFolder = normalizePath(workerConf.outFolder);
                workerConf.doneFolder = normalizePath(workerConf.doneFolder);
                workerConf.errorFolder = normalizePath(workerConf.errorFolder);
            }

            // Create semaphore to control the maximum number of processes running
            if (c.maxNumProcesses > 0)
            {
                // The initial and maximum counts are equal, so up to maxNumProcesses workers can
                // hold a slot at once; with 2, two files are processed while a third worker waits.
                sem = new Semaphore(c.maxNumProcesses, c.maxNumProcesses);
            }
            

            // Create worker threads
            arrWorkers = new Worker[count];
            workerThreads = new Thread[count];
            for (int numJob = 0; numJob < count; numJob++)
            {
                eventLog.WriteEntry("Creating worker thread: " + numJob);
                arrWorkers[numJob] = new Worker((WorkerConf)c.workerConf[numJob], eventLog, sem);
                // Set before the thread starts so the loop condition in ExecuteTask is already
                // true on its first check.
                arrWorkers[numJob].ServiceStarted = true; // Tell the threads to run
                ThreadStart start = new ThreadStart(arrWorkers[numJob].ExecuteTask);
                workerThreads[numJob] = new Thread(start);
            }

            // Start worker threads
            for (int numJob = 0; numJob < count; numJob++)
            {
                // Disabled workers still get a Worker and an unstarted Thread, which keeps both
                // arrays aligned with c.workerConf.
                if (((WorkerConf)c.workerConf[numJob]).enabled == true)
                {
                    workerThreads[numJob].Start();
                }
            }
        }

        protected override void OnStop()
        {
            // These arrays are null when OnStart threw before creating them, and then there is
            // nothing to stop.
            if (arrWorkers != null && workerThreads != null)
            {
                int count = c.workerConf.Count;
                for (int numJob = 0; numJob < count; numJob++)
                {
                    eventLog.WriteEntry("Stopping worker thread: " + numJob);
                    // Worker reads this flag on each loop pass and on every 5-second tick of a
                    // running encode, killing the encoder process once it is cleared.
                    arrWorkers[numJob].ServiceStarted = false; // Make the threads stop in the next service status request
                    if (((WorkerConf)c.workerConf[numJob]).enabled == true)
                    {
                        // Threads that were never started are skipped because Join throws on them.
                        // A worker still running after two minutes is left running and OnStop
                        // moves on.
                        workerThreads[numJob].Join(new TimeSpan(0, 2, 0)); // Wait up to 2 minutes for it
                    }
                }
            }
        }
    }
}
