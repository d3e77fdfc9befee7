/*
 * Keeps one shared logger for the process that appends lines to the file named by Filename,
 * opening and closing the file on every write.
 */
using System;
using System.IO;

namespace DaldaVel.Commons.Communications.Modbus.EasyModbus
{
    public sealed class StoreLogData
    {
        private String filename;
        /// <summary>
        /// volatile together with the lock in Instance gives double-checked locking: the outer
        /// check skips the lock once the instance exists, and the inner check stops two racing
        /// threads from both constructing one.
        /// </summary>
        static volatile StoreLogData instance;
        static object syncObject = new object();

        /// <summary>
        /// Private, so Instance is the only way to get an object.
        /// </summary>
        StoreLogData()
        {
        }

        public static StoreLogData Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncObject)
                    {
                        if (instance == null)
                        {
                            instance = new StoreLogData();
                        }
                    }
                }

                return instance;
            }
        }


        public void Store(String message)
        {
            // With no Filename set, the message is dropped silently.
            if (filename == null)
                return;

            // Append mode creates the file if it is missing and adds to its end.
            using (StreamWriter writer = new StreamWriter(Filename, true))
            {
                writer.WriteLine(message);
            }
        }

        /// <summary>
        /// Prefixes the line with day.month.year, 24-hour time with hundredths of a second, and a
        /// space. Any exception, including the one StreamWriter throws when Filename is null, is
        /// swallowed and the line is lost.
        /// </summary>
        public void Store(String message, DateTime timestamp)
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(Filename, true))
                {
                    writer.WriteLine(timestamp.ToString("dd.MM.yyyy H:mm:ss.ff ") + message);
                }
            }catch(Exception ex)
            { }
        }

        /// <summary>
        /// FilePath and Filename to store data
        /// </summary>
        public string Filename
        {
            get { return filename; }
            set { filename = value; }
        }
    }
}
