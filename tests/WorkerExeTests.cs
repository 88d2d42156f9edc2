/*
 * Runs Worker.exe directly with a source, an output path without an extension and a preset, then
 * checks its exit code and files. A good run returns 0 and writes an output named after the
 * preset's transport. Wrong arguments, a missing preset or a source that cannot be encoded each
 * return 1.
 */
using System.IO;
using WindowsService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Worker.exe started as the service starts it: InstallPath + "\Worker.exe" MEDIA OUT PRESET.
    /// </summary>
    public class WorkerExeTests
    {
        readonly string dir = Install.Temp();
        /// <summary>
        /// The default preset that the service writes into new configs.
        /// </summary>
        readonly string preset = Install.Path + @"\presets\Default.settings";

        int Worker(string args, out string output)
        {
            return Install.Run(Install.Path + @"\Worker.exe", args, out output);
        }

        int Worker(string media, string outNoTransport, string presetFile)
        {
            string output;
            // Each argument is quoted, so paths containing spaces stay single arguments.
            return Worker("\"" + media + "\" \"" + outNoTransport + "\" \"" + presetFile + "\"", out output);
        }

        [Fact]
        public void ClipEncodesToThePresetsTransport()
        {
            string clip = Install.Clip(dir, "clip.avi");
            Assert.Equal(0, Worker(clip, dir + "/clip", preset));
            string streams;
            // ffprobe prints one codec_type per stream. The testsrc clip has no audio, so the
            // single expected line is video.
            Install.Run("ffprobe", "-v error -show_entries stream=codec_type -of csv=p=0 \"" + dir + "/clip.FLV\"", out streams);
            Assert.Equal("video", streams.Trim());

            File.WriteAllText(dir + "/iso.settings", "Transport=iso\n");
            Assert.Equal(0, Worker(clip, dir + "/iso", dir + "/iso.settings"));
            // Transport iso produces a .MOV file, so the extension is not always the transport
            // text.
            Assert.True(File.Exists(dir + "/iso.MOV"));
        }

        [Fact]
        public void FailuresReturnOne()
        {
            string output;
            // Two arguments instead of three is a usage error, and the worker prints a hint.
            Assert.Equal(1, Worker("a b", out output));
            Assert.Contains("Open the Monitor", output);

            string clip = Install.Clip(dir, "clip.avi");
            Assert.Equal(1, Worker(clip, dir + "/clip", dir + "/missing.settings"));
            Assert.Equal(1, Worker(Install.NoVideo(dir, "text.avi"), dir + "/text", preset));
            // The run with the missing preset must leave no output behind.
            Assert.False(File.Exists(dir + "/clip.FLV"));
        }

        [Fact]
        public void WithoutAConfigARunEncodesAndLeavesTheDefaults()
        {
            string config = Conf.DataPath() + @"\config.xml";
            // With no config file present, the run must still encode and must write a config whose
            // first job uses the default preset.
            File.Delete(config);
            Assert.Equal(0, Worker(Install.Clip(dir, "clip.avi"), dir + "/clip", preset));
            Assert.True(File.Exists(dir + "/clip.FLV"));
            Assert.Equal(preset, ((WorkerConf)Conf.Deserialize().workerConf[0]).TVESDKSettingsFile);
        }
    }
}
