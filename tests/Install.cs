/*
 * Holds the helpers every test class shares: the install folder read through Conf, a fresh random
 * temp folder per call, media files that ffmpeg can or cannot encode, and a way to run a program
 * to completion while capturing its standard output.
 */
using System.Diagnostics;
using System.IO;
using WindowsService;
using Xunit;

// Worker.exe runs share the data folder's config.xml, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The install that stubs/setup.sh made: programs run from InstallPath, on clips made with ffmpeg.
    /// </summary>
    static class Install
    {
        public static readonly string Path = Conf.RegistryInstallPath();

        public static string Temp()
        {
            // The random name gives each test class instance, which xUnit creates for every test,
            // its own folder.
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Clip(string dir, string name)
        {
            string clip = dir + "/" + name;
            // lavfi testsrc renders a 2 s pattern at 10 fps, which is 20 frames of 160x120 with no
            // audio. ffmpeg picks the container from the clip's extension.
            Run("ffmpeg", "-v error -y -f lavfi -i testsrc=duration=2:size=160x120:rate=10 \"" + clip + "\"");
            return clip;
        }

        public static string NoVideo(string dir, string name)
        {
            // Plain text under a video extension, so any encode of it fails.
            File.WriteAllText(dir + "/" + name, "no video");
            return dir + "/" + name;
        }

        public static int Run(string program, string args)
        {
            string output;
            return Run(program, args, out output);
        }

        public static int Run(string program, string args, out string output)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process p = Process.Start(info))
            {
                // Standard output is read to its end before WaitForExit, so a child that fills the
                // pipe cannot leave both processes waiting. Standard error is not redirected.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
