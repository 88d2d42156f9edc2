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
        /// false.
        /// </summary>
        public static bool TryEnter(FileInfo lockObj, EventLog eventLog)
        {
            if (File.Exists(lockObj.FullName + ".lock"))
                return false;

            bool ret = true;

            try
            {
                File.Move(lockObj.FullName, lockObj.FullName + ".lock");
                File.Copy(lockObj.FullName + ".lock", lockObj.FullName);
            }
            catch (Exception)
            {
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
