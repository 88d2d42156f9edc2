/*
 * Tests two parts of the service library on their own. The first checks that a Conf holding two
 * jobs survives an XML round trip through a file in a fresh temp folder. The second checks that
 * FileLock claims a file by adding a sibling .lock file.
 */
using System.IO;
using WindowsService;
using Xunit;

namespace Tests
{
    public class ConfTests
    {
        readonly string dir = Install.Temp();

        [Fact]
        public void ConfWritesTwoJobsAndReadsThemBack()
        {
            Conf c = new Conf();
            // A new Conf must already hold one job, because after this single Add the test reads
            // index 1.
            c.workerConf.Add(new WorkerConf());
            ((WorkerConf)c.workerConf[0]).name = "first";
            ((WorkerConf)c.workerConf[1]).name = "second";
            Conf.Serialize(c, dir + "/config.xml");

            Conf read = Conf.Deserialize(dir + "/config.xml");
            Assert.Equal(2, read.workerConf.Count);
            Assert.Equal("first", ((WorkerConf)read.workerConf[0]).name);
            Assert.Equal("second", ((WorkerConf)read.workerConf[1]).name);
        }

        [Fact]
        public void FileLockClaimsAFileOnceUntilReleased()
        {
            FileInfo file = new FileInfo(dir + "/clip.avi");
            File.WriteAllText(file.FullName, "clip");

            // Claiming adds the .lock file and leaves the clip's contents unchanged. A second
            // TryEnter must fail while the lock exists, and must succeed again once Exit has
            // removed it.
            Assert.True(FileLock.TryEnter(file, null));
            Assert.True(File.Exists(file.FullName + ".lock"));
            Assert.Equal("clip", File.ReadAllText(file.FullName));
            Assert.False(FileLock.TryEnter(file, null));

            FileLock.Exit(file, null);
            Assert.False(File.Exists(file.FullName + ".lock"));
            Assert.True(FileLock.TryEnter(file, null));
        }
    }
}
