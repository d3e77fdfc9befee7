/*
 * Appends log lines to one file through a single process-wide instance created lazily with
 * double-checked locking, where volatile keeps other threads from seeing a half-built object. Each
 * Store call opens the file in append mode, writes one line and closes it again, so a Filename
 * must be set before anything is written.
 */
using System;
using System.IO;

namespace DaldaVel.Commons.Communications.Modbus.EasyModbus
{
    public sealed class StoreLogData
    {
        private string filename = null;

        private static volatile StoreLogData instance;
        private static object syncObject = new Object();

        private StoreLogData() { }

        public static StoreLogData Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncObject)
                    {
                        if (instance == null)
                            instance = new StoreLogData();
                    }
                }

                return instance;
            }
        }

        public void Store(string message)
        {
            // Without a Filename this overload returns without writing, and file errors propagate
            // to the caller.
            if (filename == null)
                return;
            using  (StreamWriter file = new StreamWriter(Filename, true))                        
                file.WriteLine(message);
        }
        /// <summary>
        /// Prefixes the message with the timestamp as day.month.year, hour without a leading zero,
        /// minutes, seconds and hundredths, then a space. The catch swallows every failure,
        /// including the one raised when Filename is null.
        /// </summary>
        public void Store(string message, DateTime timestamp)
        {
            try
            {
                using (StreamWriter file = new StreamWriter(Filename, true))
                    file.WriteLine(timestamp.ToString("dd.MM.yyyy H:mm:ss.ff ") + message);
            }
            catch (Exception)
            { }
        }
        public string Filename { get => filename; set => filename = value; }
    }
}
