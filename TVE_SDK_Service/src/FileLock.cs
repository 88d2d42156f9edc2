using System;
using System.IO;
using System.Diagnostics;

namespace WindowsService
{
    public class FileLock
    {
        /// <summary>
        /// Claims a file by renaming it to name.lock and copying it back under its own name. While
        /// the .lock file exists, other callers get false. Any move or copy failure also returns
        /// false, and a failed copy back is undone.
        /// </summary>
        public static bool TryEnter(FileInfo lockObj, EventLog eventLog)
        {
            if (File.Exists(lockObj.FullName + ".lock"))
                return false;

            bool ret = true;
            bool moved = false;

            try
            {
                File.Move(lockObj.FullName, lockObj.FullName + ".lock");
                moved = true;
                File.Copy(lockObj.FullName + ".lock", lockObj.FullName);
            }
            catch (Exception)
            {
                // A failed copy back would leave the file only as .lock: rename it back.
                if (moved && !File.Exists(lockObj.FullName))
                    File.Move(lockObj.FullName + ".lock", lockObj.FullName);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Removes only the .lock copy. Errors are swallowed.
        /// </summary>
        public static void Exit(FileInfo lockObj, EventLog eventLog)
        {
            try
            {
                FileInfo lockFile = new FileInfo(lockObj.FullName + ".lock");
                lockFile.Delete();
            }
            catch (Exception)
            {

            }
        }
    }
}
