/*
 * Drives the real service in-process. Each test writes a config.xml that holds only its own jobs,
 * starts the service on that file, and polls the job folders and hook logs until an expected state
 * appears or 60 s pass, then stops it. Hook scripts record the arguments the service hands them,
 * so the tests can check which files succeeded or failed and the message given for each.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using WindowsService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The service as mono-service runs it: OnStart with the config file, OnStop, and Worker.exe from InstallPath.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Exposes the protected OnStart and OnStop, so a test can start and stop the service
        /// without a service host.
        /// </summary>
        class Service : TVE_SDK_Service
        {
            public void Start(params string[] args) { OnStart(args); }
            public void StopNow() { OnStop(); }
        }

        readonly string dir = Install.Temp();

        WorkerConf Job(string name)
        {
            WorkerConf job = new WorkerConf();
            // Each job gets its own folder tree under the test's temp folder, so jobs never share
            // in, out, done or error folders.
            string root = dir + "/" + name + "/";
            job.name = name;
            // OnStart ends each folder with a separator.
            job.inFolder = root + "in";
            job.outFolder = root + "out";
            job.doneFolder = root + "done";
            job.errorFolder = root + "error";
            foreach (string folder in new[] { job.inFolder, job.outFolder, job.doneFolder, job.errorFolder })
                Directory.CreateDirectory(folder);
            // Polling every 500 ms is what keeps the first test's 9 s bound reachable.
            job.pollingIntervalMs = 500;
            job.executeProgramSuccess = Hook(root + "success");
            job.executeProgramFail = Hook(root + "fail");
            return job;
        }

        // A hook script that appends its arguments to path.log.
        static string Hook(string path)
        {
            // $* joins all arguments with spaces, so each hook call adds one line to the log.
            File.WriteAllText(path + ".sh", "#!/bin/sh\nprintf '%s\\n' \"$*\" >> '" + path + ".log'\n");
            Install.Run("chmod", "+x \"" + path + ".sh\"");
            return path + ".sh";
        }

        static string Log(WorkerConf job, string hook)
        {
            // Both hooks live in the same folder, so the success hook's folder locates either log.
            // A log that does not exist reads as empty, which the wait conditions treat as a hook
            // not yet called.
            string log = Path.GetDirectoryName(job.executeProgramSuccess) + "/" + hook + ".log";
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        static string[] Names(string folder)
        {
            // Sorted, so the array comparisons do not depend on directory order.
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        // Starts the service on a config with these jobs, waits until done() or 60 s, and stops it.
        void Run(Func<bool> done, params WorkerConf[] jobs)
        {
            Conf c = new Conf();
            // Clear drops the default job that a new Conf carries, so only the given jobs run.
            c.workerConf.Clear();
            c.workerConf.AddRange(jobs);
            Conf.Serialize(c, dir + "/config.xml");
            Service service = new Service();
            service.Start(dir + "/config.xml");
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                // A timeout does not fail Run itself; the assertions after it report whatever
                // state was reached.
                while (!done() && watch.Elapsed.TotalSeconds < 60)
                    Thread.Sleep(200);
            }
            finally
            {
                // Placed in finally so the service is stopped even when done() throws.
                service.StopNow();
            }
        }

        [Fact]
        public void ConvertedSourcesGoToDoneFailedToErrorAndStopEndsTheWorkers()
        {
            WorkerConf job = Job("move");
            Install.Clip(job.inFolder, "clip.avi");
            Install.NoVideo(job.inFolder, "text.avi");

            Stopwatch watch = Stopwatch.StartNew();
            Run(() => Log(job, "success") != "" && Log(job, "fail") != "", job);

            // Both files and the stop take well under 9 s when the worker polls every 500 ms.
            Assert.True(watch.Elapsed.TotalSeconds < 9);
            Assert.Equal(new[] { "clip.avi" }, Names(job.doneFolder));
            Assert.Equal(new[] { "text.avi" }, Names(job.errorFolder));
            // The output name is the source file name with the preset's transport appended:
            // clip.avi becomes clip.avi.FLV.
            Assert.Equal(new[] { "clip.avi.FLV" }, Names(job.outFolder));
            // The hook arguments join the folder and the file name with a backslash, then add the
            // outcome text. The trailing newline comes from the hook's printf.
            Assert.Equal(job.outFolder + @"\clip.avi Encoding successful" + "\n", Log(job, "success"));
            Assert.Equal(job.inFolder + @"\text.avi Error encoding: ExitCode is non-zero" + "\n", Log(job, "fail"));

            Install.NoVideo(job.inFolder, "late.avi");
            // Three seconds is six polling intervals. A file still in the in folder afterwards
            // shows that no worker runs after StopNow.
            Thread.Sleep(3000);
            Assert.Equal(new[] { "late.avi" }, Names(job.inFolder));
        }

        [Fact]
        public void DeleteWhenDoneAndWhenErrorDeleteTheSource()
        {
            WorkerConf job = Job("delete");
            job.deleteWhenDone = true;
            job.deleteWhenError = true;
            Install.Clip(job.inFolder, "clip.avi");
            Install.NoVideo(job.inFolder, "text.avi");

            // With both delete flags set, nothing reaches done or error. The wait therefore looks
            // for an empty in folder and a call to the fail hook instead.
            Run(() => Names(job.inFolder).Length == 0 && Log(job, "fail") != "", job);

            Assert.Empty(Names(job.inFolder));
            Assert.Empty(Names(job.doneFolder));
            Assert.Empty(Names(job.errorFolder));
            // Deleting the source leaves the converted output in place.
            Assert.Equal(new[] { "clip.avi.FLV" }, Names(job.outFolder));
        }

        [Fact]
        public void RunWithoutOutputForProcessTimeoutIsKilled()
        {
            WorkerConf job = Job("timeout");
            job.processTimeoutMs = 1000;
            // Opening a FIFO that no process writes to blocks. Reading this preset therefore
            // hangs, and the run produces nothing until processTimeoutMs ends it.
            job.TVESDKSettingsFile = dir + "/preset.fifo";
            Install.Run("mkfifo", "\"" + job.TVESDKSettingsFile + "\"");
            Install.Clip(job.inFolder, "clip.avi");

            Run(() => Log(job, "fail") != "", job);

            Assert.Equal(job.inFolder + @"\clip.avi Worker is taking too long. Aborting" + "\n", Log(job, "fail"));
            // A killed run counts as a failure, so the source moves to the error folder.
            Assert.Equal(new[] { "clip.avi" }, Names(job.errorFolder));
        }

        [Fact]
        public void MissingConfigFileIsWrittenWithTheDefaultsAndABrokenOneIsKept()
        {
            string config = dir + "/new.xml";
            Service service = new Service();
            service.Start(config);
            service.StopNow();

            WorkerConf job = (WorkerConf)Assert.Single(Conf.Deserialize(config).workerConf);
            // Defaults are written with backslashes: folders end with a trailing backslash, and
            // the preset sits under the install path.
            Assert.Equal(Conf.DataPath() + @"\in\", job.inFolder);
            Assert.Equal(Install.Path + @"\presets\Default.settings", job.TVESDKSettingsFile);

            File.WriteAllText(dir + "/broken.xml", "<Conf>");
            // A broken file must make Start throw, and it must be left as it was rather than
            // replaced by defaults.
            Assert.Throws<InvalidOperationException>(() => new Service().Start(dir + "/broken.xml"));
            Assert.Equal("<Conf>", File.ReadAllText(dir + "/broken.xml"));
        }

        [Fact]
        public void InstallAndUninstallPrintTheirLines()
        {
            string output;
            // The flag is given once in upper case and once in mixed case, and both must be
            // recognised.
            Install.Run(Install.Path + @"\TVE_SDK_Service.exe", "/INSTALL", out output);
            Assert.Equal("Service was successfully installed", output.Trim());
            Install.Run(Install.Path + @"\TVE_SDK_Service.exe", "/Uninstall", out output);
            Assert.Equal("Service was successfully uninstalled", output.Trim());
        }
    }
}
