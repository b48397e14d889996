/*
 * Serializes access to a file across processes by holding a named mutex from construction until
 * Dispose. The constructor blocks until it owns the mutex, and Dispose releases it.
 */
using System;
using System.Globalization;

namespace Pritatro.Common.LogUtility
{
    /// <summary>
    /// Cross-process file lock based on a named mutex.
    /// </summary>
    public class FileLocker : IDisposable
    {
        private System.Threading.Mutex mtx;

        public FileLocker(string fileName)
        {
            // Mutex names may not contain backslashes beyond the prefix, so backslashes and colons
            // become underscores: "C:\a.log" gives "C__a.log".
            fileName = fileName.Replace("\\", "_");
            fileName = fileName.Replace(":", "_");
            string mutexName = string.Format(CultureInfo.InvariantCulture, @"Global\{0}", fileName);
            mtx = new System.Threading.Mutex(false, mutexName);
            mtx.WaitOne();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && mtx != null)
            {
                mtx.ReleaseMutex();
                mtx.Close();
                mtx = null;
            }
        }
    }
}
