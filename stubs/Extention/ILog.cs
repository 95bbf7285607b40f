// Replacement for the maker's Extention.Debug log (not served anywhere): a log interface and a file log.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Extention.Debug
{
    public interface ILog
    {
        void Write(string message);

        Task WriteAsync(string message);
    }

    /// <summary>
    /// Appends each message with its time as one line of a text file.
    /// </summary>
    public class FileLog : ILog
    {
        private readonly string _Path;

        public FileLog(string path)
        {
            _Path = path;
        }

        public void Write(string message)
        {
            lock (this)
            {
                File.AppendAllText(_Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }

        public Task WriteAsync(string message) => Task.Run(() => Write(message));
    }
}
