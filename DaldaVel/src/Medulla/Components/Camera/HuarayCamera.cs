/*
 * Reads pose reports from a camera over TCP and turns each report into a smoothed pose event.
 * Start runs a background loop that connects through tryConnect, reads up to 200 bytes through
 * receive, raises OnRecTimeChanged and hands the bytes to Decode. A failed connect or read sets
 * connection to null, so the next pass reconnects. Decode pulls every "(x;y;theta;tag)" group out
 * of the text, scales the numbers by 1/10, filters theta over a short window and raises
 * OnPoseChanged with found set to 1. When several reads in a row bring no group, it reports found
 * 0 and empties the windows.
 */
using FundamentalLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DaldaVel.Medulla.Components.Camera
{
    public class HuarayCamera
    {
        /// <summary>
        /// found is 1 for a decoded tag and 0 when Decode gives up after repeated reads with no
        /// match; the lost report carries -1 for x, y and theta, -2 for tagNum, and the last
        /// tagTime.
        /// </summary>
        public delegate void PoseChanged(double x, double y, double theta, int tagNum, int found, DateTime dataTime);
        public delegate void RecTimeChanged(DateTime dateTime);
        public event PoseChanged OnPoseChanged;
        public event RecTimeChanged OnRecTimeChanged;
        private string ip;
        private int port;
        private string name;
        private TcpClient connection;
        /// <summary>
        /// Only Stop clears this flag. The loop in Start checks it once per pass, so a connect or
        /// read already blocking finishes before the loop ends.
        /// </summary>
        private bool running = true;
        private int readErrors = 0;
        /// <summary>
        /// Counts decoded buffers in a row that had no match; any match sets it back to 0.
        /// </summary>
        private int dataErrors = 0;
        /// <summary>
        /// Local time of the last decoded tag, also passed with the lost report.
        /// </summary>
        public DateTime tagTime;
        /// <summary>
        /// Sliding windows of recent values; Decode keeps at most one entry for x and y and four
        /// for theta.
        /// </summary>
        List<double> thetaWindow = new List<double>();
        List<double> xWindow = new List<double>();
        List<double> yWindow = new List<double>();
        /// <summary>
        /// Matches three signed integers and one unsigned integer, separated by semicolons inside
        /// parentheses, for example "(1234;-56;900;7)".
        /// </summary>
        private Regex qrPattern = new Regex(@"\((-?\d+;){3}\d+\)");
        public HuarayCamera(string ip, int port, string name)
        {
            this.ip = ip;
            this.port = port;
            this.name = name;
            // Empty handlers mean raising either event never meets a null delegate.
            OnPoseChanged += ((x, y, theta, tagNum, found, dataTime) => { });
            OnRecTimeChanged += (p => { });
        }

        public void Start()
        {
            // The loop has no delay of its own; it is paced by the blocking Connect and Read calls
            // and the 3 s receive timeout.
            Task.Factory.StartNew(() =>
            {
                Hedingben.ToastText($"{this.name} start", this.name);
                // One buffer is reused for every read. Decode only looks at the first nread bytes,
                // so bytes left over from an earlier, longer read are ignored.
                var data = new byte[200];
                while (running)
                {
                    var connected = tryConnect();
                    if (connected)
                    {
                        var nread = receive(ref data);
                        if (nread > 0)
                        {
                            DLog.Log($"nread:{nread}", "nread");
                            // Raised with the local time for every non-empty read, before
                            // decoding, so it marks data arrival even when nothing decodes.
                            this.OnRecTimeChanged(DateTime.Now);
                            Decode(data, nread);
                        }
                    }
                }
            });
        }

        public void Stop()
        {
            running = false;
        }

        /// <summary>
        /// Returns true when a connection already exists or a new one opens. It does not test
        /// whether an existing connection is still alive; receive handles that.
        /// </summary>
        private bool tryConnect()
        {
            var connected = true;
            try
            {
                if (connection == null)
                {
                    Hedingben.ToastText($"connecting to {this.name}@{this.ip}:{this.port}", this.name);
                    connection = new TcpClient();
                    // A read that waits longer than 3000 ms throws in receive, which drops the
                    // connection and forces a reconnect.
                    connection.ReceiveTimeout = 3000;
                    connection.Connect(this.ip, this.port);
                    Hedingben.ToastText($"{this.name} connected", this.name);
                }
            }
            catch (Exception e)
            {
                Hedingben.ToastText($"connect {this.name} fail:{e}", $"{this.name}ex");
                // Clearing the field makes the next call try a fresh connection.
                connection = null;
                connected = false;
            }
            return connected;
        }
        /// <summary>
        /// Wraps an angle in degrees into about [-180, 180]: 190 becomes 190 - round(0.53)*360 =
        /// -170.
        /// </summary>
        private double rangeAngle(double theta)
        {
            return theta - Math.Round(theta / 360) * 360;
        }
        /// <summary>
        /// Signed shortest difference th1 - th2 in degrees: thetaDiff(350, 10) = 340 -
        /// round(0.94)*360 = -20, not 340.
        /// </summary>
        private double thetaDiff(double th1, double th2)
        {
            return th1 - th2 - Math.Round((th1 - th2) / 360) * 360;
        }
        /// <summary>
        /// Returns the byte count, or 0 on any failure. A peer close (Read returning 0) is turned
        /// into an exception so it takes the same path, which closes and clears the connection.
        /// </summary>
        private int receive(ref byte[] buf)
        {
            int nread;
            try
            {
                nread = connection.GetStream().Read(buf, 0, 200);
                if (nread == 0)
                    throw new IOException($"{this.name} closed connection");
            }
            catch (Exception e)
            {
                nread = 0;
                Hedingben.ToastText($"fail to read {this.name} data: readError={readErrors},{e}", $"{this.name}ex");

                connection.Close();
                connection = null;
            }
            return nread;
        }

        /// <summary>
        /// Any parse error, such as a tag number out of int range, is caught and only reported. It
        /// stops the rest of this buffer but not the read loop.
        /// </summary>
        public void Decode(byte[] data, int len)
        {
            try
            {
                // Decodes with the platform default encoding; a group split across two reads
                // matches in neither.
                var rawQr = System.Text.Encoding.Default.GetString(data, 0, len);
                Hedingben.ToastText(rawQr, "rawQr_" + name);
                var matches = qrPattern.Matches(rawQr);
                if (matches.Count > 0)
                {
                    foreach (Match aMatch in matches)
                    {
                        var tokens = aMatch.Value.Replace("(", string.Empty).Replace(")", string.Empty);

                        var x = -1.0;
                        var y = -1.0;
                        var theta = -1.0;
                        var tagNum = -2;
                        // Each matched group resets the count of empty reads.
                        dataErrors = 0;

                        var data1 = tokens.Split(';');

                        // Raw values are in tenths: 1234 gives 123.4.
                        this.xWindow.Add((float.Parse(data1[0]) / 10));
                        // With a window size of one, the average is just the newest value.
                        if (this.xWindow.Count > 1) this.xWindow.RemoveAt(0);
                        x = this.xWindow.Average();

                        this.yWindow.Add((float.Parse(data1[1]) / 10));
                        if (this.yWindow.Count > 1) this.yWindow.RemoveAt(0);
                        y = this.yWindow.Average();
                        var nowTh = float.Parse(data1[2]) / 10;
                        this.thetaWindow.Add(nowTh);
                        // Theta keeps the last four readings.
                        if (this.thetaWindow.Count > 4) this.thetaWindow.RemoveAt(0);

                        /*只有window中的角度数最近的三个时，去除最大最小值*/
                        if (this.thetaWindow.Count >= 3)
                        {
                            // Works on a copy so the stored window stays intact. One smallest and
                            // one largest raw reading are removed, leaving one value out of three
                            // or two out of four.
                            List<double> th1 = this.thetaWindow.ToList();
                            double th2 = th1.Min();
                            double th3 = th1.Max();
                            th1.Remove(th2);
                            th1.Remove(th3);
                            // Averages the wrapped differences to nowTh and adds them back, so
                            // readings on both sides of ±180 don't cancel. For example, window
                            // [350, 10, 12] with nowTh 12 drops 10 and 350, leaves 12, and theta
                            // becomes -12.
                            var tmpRTh = nowTh + th1.Average((h) => thetaDiff(h, nowTh));
                            theta = -rangeAngle(tmpRTh);
                        }
                        else
                        {
                            // With one or two readings, all of them are averaged: [359, 1] with
                            // nowTh 1 gives diffs -2 and 0, mean -1, so tmpRTh is 0 rather than
                            // 180.
                            var tmpRTh = nowTh + this.thetaWindow.Average((h) => thetaDiff(h, nowTh));
                            theta = -rangeAngle(tmpRTh);
                        }
                        tagNum = int.Parse(data1[3]);
                        this.tagTime = DateTime.Now;
                        OnPoseChanged(x, y, theta, tagNum, 1, this.tagTime);
                        DLog.Log($"camera orgin data:{x},{y},{theta},{tagNum}", "HuarayCamera"+ip);
                    }
                }
                else
                {
                    // Counts buffers in a row with no group. The sixth such buffer reports the tag
                    // as lost, clears all windows and restarts the count.
                    dataErrors += 1;
                    if (dataErrors > 5)
                    {
                        this.OnPoseChanged(-1, -1, -1, -2, 0, this.tagTime);
                        this.xWindow.Clear();
                        this.yWindow.Clear();
                        this.thetaWindow.Clear();
                        dataErrors = 0;
                    }
                }
            }
            catch (Exception e)
            {
                FundamentalLib.Hedingben.ToastText($"fail to handle {this.name} data:{e}", $"{this.name}_ex");
            }
        }
    }
}
