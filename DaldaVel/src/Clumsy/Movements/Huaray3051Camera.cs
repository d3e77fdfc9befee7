/*
 * Reads pose reports from a camera over TCP on a background task and raises one smoothed pose
 * event for each report found. Start loops until Stop is called: tryConnect creates a connection
 * only when none exists, receive reads up to 200 bytes, and Decode parses them. Decode pulls each
 * "(a;b;c;d)" group out with a regex and averages x, y and theta over sliding windows. Theta is
 * averaged as an angle. Any read failure closes the connection and sets it to null, so the next
 * loop pass reconnects. The windows, the miss counter and tagTime carry over from one Decode call
 * to the next.
 */
using Foundation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading.Tasks;
using System.Net.Sockets;
using ClumsyCore.Utilities;

namespace DaldaVel.Clumsy.Movements
{
    public class Huaray3051Camera
    {
        /// <summary>
        /// found is 1 for a decoded tag, and 0 for the lost-tag report, which sends x, y and theta
        /// as -1 and tagNum as -2.
        /// </summary>
        public delegate void PoseChanged(double x, double y, double theta, int tagNum, int found, DateTime dataTime);

        public event PoseChanged OnPoseChanged;

        private string ip;

        private int port;

        private string name;

        private TcpClient connection;

        private int readErrors;

        private int dataErrors;

        private bool running = true;

        List<double> thetaWindow = new List<double>();

        List<double> xWindow = new List<double>();

        List<double> yWindow = new List<double>();

        /// <summary>
        /// Matches three signed integers that each end in ';', then one unsigned integer, all in
        /// brackets, for example "(123;-45;900;7)".
        /// </summary>
        Regex qrPattern = new Regex(@"\((-?\d+;){3}\d+\)");

        /// <summary>
        /// Number of recent samples averaged; with 1 each value is just the latest sample.
        /// </summary>
        public int WindowSize = 1;

        /// <summary>
        /// Time of the last decoded group; the lost-tag report reuses it as its timestamp.
        /// </summary>
        public DateTime tagTime;

        public Huaray3051Camera(string ip, int port, string name)
        {
            this.ip = ip;
            this.port = port;
            this.name = name;
            // An empty handler means OnPoseChanged is never null, so Decode can invoke it
            // directly.
            this.OnPoseChanged += (x, y, theta, tagNum, found, dataTime) => { };
        }

        public void Start()
        {
            Task.Factory.StartNew(() =>
            {
                Foundation.Chronicle.Log($"Huaray3051:{name} start");
                Console.WriteLine($"Huaray3051:{name} start");

                // A group split across two reads does not match the regex in either chunk.
                var buf = new byte[200];
                while (running)
                {
                    // When connecting fails, the loop tries again at once with no pause.
                    if (tryConnect())
                    {
                        var len = receive(ref buf);
                        if (len > 0)
                        {
                            Decode(buf, len);
                        }
                    }

                }
            });
        }

        public void Stop()
        {
            this.running = false;
        }

        private bool tryConnect()
        {
            bool ret = true;
            try
            {
                // An existing client is reused as is; only a null one is replaced.
                if (connection == null)
                {
                    Foundation.Chronicle.Log($"Huaray3051:connecting to {name}@{ip}:{port}");
                    Console.WriteLine($"Huaray3051:connecting to {name}@{ip}:{port}");
                    connection = new TcpClient();
                    // Read throws after 3 s with no data, so a silent camera is treated as a
                    // failed read and reconnected.
                    connection.ReceiveTimeout = 3000;
                    connection.Connect(ip, port);
                    Foundation.Chronicle.Log($"Huaray3051:{name} connected");
                    Console.WriteLine($"Huaray3051:{name} connected");
                }
            }
            catch (Exception ee)
            {
                Foundation.Chronicle.Log($"Huaray3051:connect {name} fail:{ee}");
                Console.WriteLine($"Huaray3051:connect {name} fail:{ee}");
                // Clearing it makes the next call build a new client.
                connection = null;
                ret = false;
            }
            return ret;
        }

        private double rangeAngle(double theta)
        {
            // Wraps into about -180..180 degrees, for example 350 becomes 350 - 1*360 = -10.
            return theta - Math.Round(theta / 360) * 360;
        }

        private double thetaDiff(double th1, double th2)
        {
            // Signed shortest angle from th2 to th1, for example 10 - 350 = -340 becomes -340 +
            // 360 = 20.
            double diff = th1 - th2;
            diff = (diff - Math.Round(diff / 360) * 360);
            return diff;
        }

        private int receive(ref byte[] buf)
        {
            int count;
            try
            {
                count = connection.GetStream().Read(buf, 0, 200);
                // A read of 0 bytes means the peer closed the socket; throwing sends it through
                // the same reset path as other errors.
                if (count == 0)
                {
                    throw new IOException($"{name} closed connection");
                }
            }
            catch (Exception ee)
            {
                count = 0;
                Foundation.Chronicle.Log($"Huaray3051:fail to read {name} data: readError={readErrors}" + ee);
                Console.WriteLine($"Huaray3051:fail to read {name} data: readError={readErrors}" + ee);
                connection.Close();
                connection = null;
            }
            return count;
        }

        public void Decode(byte[] data, int len)
        {
            try
            {
                
                var dataStr = Encoding.Default.GetString(data, 0, len);
                Chronicle.Toast(dataStr??"", $"rawQr_{name}");

                MatchCollection values = qrPattern.Matches(dataStr);
                if (values.Count > 0)
                {
                    foreach (Match m in values)
                    {

                        double x = -1;
                        double y = -1;
                        double theta = -1;
                        int tagNum = -2;
                        float nowTh;
                        // Reset on every match, so the miss counter counts only chunks in a row
                        // that have no match.
                        dataErrors = 0;

                        var mm = m.Value.Replace("(", String.Empty).Replace(")", String.Empty);
                        var tmp = mm.Split(';');

                        //计算x均线
                        xWindow.Add((int.Parse(tmp[0]) / 10f));
                        // Raw values are tenths, for example 1234 becomes 123.4; the oldest sample
                        // is dropped once the window holds more than WindowSize.
                        if (xWindow.Count > WindowSize)
                        {
                            xWindow.RemoveAt(0);
                        }
                        x = xWindow.Average();

                        //计算y均线
                        yWindow.Add((int.Parse(tmp[1]) / 10f));
                        if (yWindow.Count > WindowSize)
                        {
                            yWindow.RemoveAt(0);
                        }
                        y = yWindow.Average();

                        //计算theta均值
                        nowTh = int.Parse(tmp[2]) / 10f;
                        thetaWindow.Add(nowTh);
                        if (thetaWindow.Count > WindowSize)
                        {
                            thetaWindow.RemoveAt(0);
                        }

                        // Circular mean: the average offset of each sample from the newest one is
                        // added back and wrapped, then the sign is flipped. For example, a window
                        // of {350, 10} with nowTh 10 gives offsets -20 and 0, a mean of -10, and a
                        // result of 0, where a plain mean would give 180.
                        theta = -rangeAngle(nowTh + thetaWindow.Average(h => thetaDiff(h,nowTh)));

                        // Long tag fields keep their first 4 and last 5 digits, for example
                        // "1234567890" becomes 123467890, which still fits in Int32.
                        if (tmp[3].Length >= 10)
                        {
                            tagNum = Int32.Parse(tmp[3].Substring(0, 4) + tmp[3].Substring(tmp[3].Length - 5));
                        }
                        else
                        {
                            tagNum = Int32.Parse(tmp[3]);
                        }
                        tagTime = DateTime.Now;
                        OnPoseChanged(x, y, theta, tagNum, 1, tagTime);
                    }
                }
                else
                { 
                    // On a second chunk in a row with no match, a lost-tag report is sent and all
                    // windows are emptied, so old samples do not smooth the next sighting.
                    dataErrors = dataErrors + 1;
                    if (dataErrors > 1)
                    {
                        OnPoseChanged(-1, -1, -1, -2, 0, tagTime);
                        xWindow.Clear();
                        yWindow.Clear();
                        thetaWindow.Clear();

                        dataErrors = 0;
                    }
                }
            }
            catch (Exception ee)
            {
                // Parse errors drop the rest of the chunk; windows that were already updated for
                // that group keep their new samples.
                Foundation.Chronicle.Log($"Huaray3051:fail to handle {name} data" + ee);
                Console.WriteLine($"Huaray3051:fail to handle {name} data" + ee);
            }
        }
    }
}
