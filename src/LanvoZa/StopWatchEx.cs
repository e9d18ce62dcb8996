/*
 * Times a using block: the stopwatch starts at construction, and Dispose logs the message with the
 * elapsed milliseconds at Info level.
 */
using System;

namespace LanvoZa
{
    public class StopWatchEx : IDisposable
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(StopWatchEx));
        private string message;
        System.Diagnostics.Stopwatch sw = null;
        public StopWatchEx(string msg = null)
        {
            sw = System.Diagnostics.Stopwatch.StartNew();
            message = msg;
        }

        public void Dispose()
        {
            sw.Stop();
            Logger.Info(message + " - " + sw.ElapsedMilliseconds.ToString());
        }
    }
}
