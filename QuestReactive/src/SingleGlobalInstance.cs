/*
 * Gives one caller at a time, across processes, exclusive use of a lock file. The file is opened
 * with FileShare.None, and the lock lasts until Dispose closes the stream. Log uses it to
 * serialize writes.
 */
using Quest.Reactive.Utils;
using System;
using System.Threading;
using System.IO;

namespace Quest.Reactive
{
    internal class SingleGlobalInstance : IDisposable
    {
        FileStream lockFileStream;
        private FileStream TryCreateOrOpenLockFile()
        {
            var lockFileName = PathUtils.GetLockFileFullPath();
            if (!Directory.Exists(PathUtils.GetLocalApplicationDataFolderOfReactive()))
                Directory.CreateDirectory(PathUtils.GetLocalApplicationDataFolderOfReactive());
            // FileShare.None makes any other open of the same file fail until this stream is
            // closed, which is what provides the lock.
            return File.Open(lockFileName, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None);
        }
        public SingleGlobalInstance(int timeOut)
        {
            try
            {
                lockFileStream = TryCreateOrOpenLockFile();
            }
            catch (Exception)
            {
                // Only one retry, after sleeping the full timeout. A timeout of zero or less gives
                // up immediately.
                if (timeOut > 0)
                {
                    Thread.Sleep(timeOut);

                    //try again
                    try
                    {
                        lockFileStream = TryCreateOrOpenLockFile();
                    }
                    catch
                    {
                    }
                }
            }

            // The caller either holds the lock or receives this exception, never an instance
            // without a stream.
            if (lockFileStream == null)
            {
                throw new TimeoutException("Timeout waiting for exclusive access on SingleInstance");
            }
        }

        /// <summary>
        /// Closing the stream releases the lock. The file itself stays on disk for the next caller.
        /// </summary>
        public void Dispose()
        {
            if (lockFileStream != null)
                lockFileStream.Dispose();
        }
    }
}
