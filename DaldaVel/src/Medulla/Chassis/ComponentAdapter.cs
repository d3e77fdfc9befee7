/*
 * Defines the hardware contract a chassis adapter implements: battery, QR, button, IO obstacle,
 * charge port and manual-mode reads and writes. It also reports stale devices. Public instance
 * fields marked with CanTimeoutAttribute hold last-update times, and ReadTimeOutDevices lists the
 * descriptions of those older than their limit. InternalLoad loads an adapter from an assembly
 * file by finding a type named MainAdapter and calling its parameterless constructor. Every
 * failure is logged and returns null.
 */
using CartActivator;
using FundamentalLib.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using Foundation;

namespace DaldaVel.Medulla.Chassis
{
    public abstract class ComponentAdapter
    {
        public abstract void CommunicationInit();

        // 同步底盘电池信息，Soc、Voltage、Current
        public abstract void ReadBatteryMessage();
        public abstract float ReadBatterySoc();
        public abstract float ReadBatteryVoltage();
        public abstract float ReadBatteryCurrent();

        // 写入音乐电机代码
        public abstract void WriteMusicCode(string code);
        // 写入灯光电机代码
        public abstract void WriteLightCode(string code);

        public abstract void ReadQrData();

        #region 读取顶视QR数据
        public abstract int ReadTopQrTag();
        public abstract float ReadTopQrX();
        public abstract float ReadTopQrY();
        public abstract float ReadTopQrTh();
        #endregion

        #region 读取底视QR数据
        public abstract int ReadDownQrTag();
        public abstract float ReadDownQrX();
        public abstract float ReadDownQrY();
        public abstract float ReadDownQrTh();
        #endregion

        #region 急停、消除碰撞
        public abstract bool ReadShutDown();
        public abstract void SendNodeProtection();
        public abstract bool ReadStartButton();
        public abstract bool ReadResetButton();
        public abstract int ReadEmergencyPressed();
        public abstract int ReadBumperTriggered();
        public abstract void ResetAction();
        #endregion

        #region 读取 IO 触边
        // IO触边读取
        public abstract bool ReadFrontIOSlow();
        public abstract bool ReadFrontIOStop();
        public abstract bool ReadFrontIOEmergency();
        public abstract bool ReadBackIOSlow();
        public abstract bool ReadBackIOStop();
        public abstract bool ReadBackIOEmergency();
        #endregion

        #region IO触边读写
        // IO触边写入
        public abstract void WriteFrontIOObstacle(int area);
        public abstract void WriteBackIOObstacle(int area);
        // IO触边掩罩屏蔽
        public abstract void ReadIOData();
        public abstract void WriteIOData();
        public abstract void ShieldSafetyDelay(bool shield);
        #endregion

        public abstract void WriteChargePort(bool open);
        public abstract int ReadChassisMode();

        #region 手控模式
        public abstract bool ReadManualForward();
        public abstract bool ReadManualBack();
        public abstract bool ReadManualLeft();
        public abstract bool ReadManualRight();
        public abstract bool ReadManualLeftRotate();
        public abstract bool ReadManualRightRotate();
        #endregion
        /// <summary>
        /// Some scenario may require to wait for initialization, 
        /// return false while waiting.
        /// </summary>
        /// <returns></returns>
        public virtual bool PrepareOnStartup()
        {
            return true;
        }

        /// <summary>
        /// Each tagged field must hold a DateTime, or the cast throws. With the default 500 ms
        /// limit, a field last set 700 ms ago is listed. Descriptions are joined with a comma and a
        /// space; with no tagged fields or no stale ones the result is an empty string.
        /// </summary>
        public string ReadTimeOutDevices()
        {
            var timeoutFields = GetFieldInfos();
            if (GetFieldInfos().Count == 0)
                return "";

            var timeoutDevices = new List<string>();
            foreach (var item in timeoutFields)
            {
                var currentTime = DateTime.Now;
                var cancount = (DateTime)item.Item2.GetValue(this);
                if (currentTime - cancount > TimeSpan.FromMilliseconds(item.Item1.TimeoutMilliseconds))
                {
                    timeoutDevices.Add(item.Item1.Description);
                }
            }
            return string.Join(", ", timeoutDevices);;
        }

        public List<Tuple<CanTimeoutAttribute,FieldInfo>> GetFieldInfos()
        {
            // Only public instance fields are found, including public fields declared on base
            // classes. The first CanTimeoutAttribute on a field is paired with it.
            var fields = GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
            var tuples = new List<Tuple<CanTimeoutAttribute, FieldInfo>>();
            foreach (var field in fields)
            {
                var attr = field.GetCustomAttributes(typeof(CanTimeoutAttribute), false).FirstOrDefault() as CanTimeoutAttribute;
                if (attr != null)
                {
                    tuples.Add(new Tuple<CanTimeoutAttribute, FieldInfo>(attr, field));
                }
            }

            return tuples;
        }
        /// <summary>
        /// Each failure stage logs to the console and returns null, so callers must check for null
        /// and cast the result to their adapter type.
        /// </summary>
        protected static object InternalLoad(string fileName)
        {
            Console.WriteLine($"[ComponentAdapter] Loading Library {fileName}");


            Assembly assembly;
            try
            {
                // A relative name is resolved against the process's current directory.
                assembly = Assembly.LoadFrom(Path.GetFullPath(fileName));
            }
            catch (Exception e)
            {
                Console.WriteLine($"[ComponentAdapter] Load {fileName} failed:{e.FormatEx()}");
                return null;
            }

            ReflectionTypeLoadException reflectionTypeLoadException = null;
            Type[] types;
            try
            {
                // costura加以判断
                var costuraMethodInfo = assembly.GetType("Costura.AssemblyLoader", false)?.GetMethod("Attach", BindingFlags.Public | BindingFlags.Static);
                if (costuraMethodInfo != null)
                {
                    Console.WriteLine(" Costura attach required assemblies for " + fileName + "...");
                    costuraMethodInfo.Invoke(null, new object[] { });
                }
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                reflectionTypeLoadException = e;
                Console.WriteLine($"[ComponentAdapter] Load {fileName} with exception:{e.FormatEx()}");
                for (var i = 0; i < e.LoaderExceptions.Length; i++)
                {
                    var loaderException = e.LoaderExceptions[i];
                    var type = e.Types[i];
                    Console.WriteLine($"[ComponentAdapter] Load {fileName}.{type} failed:{loaderException.FormatEx()}");
                }
                types = e.Types;
            }
            catch (Exception e)
            {
                Console.WriteLine($"[ComponentAdapter] Load {fileName} failed:{e.FormatEx()}");
                return null;
            }

            Type adapterType;
            try
            {
                // Matching uses the simple type name in any namespace; if several types match, the
                // first in GetTypes order is taken.
                var typeArray = types.Where(t => t != null && t.Name.Equals("MainAdapter")).ToArray();
                if (typeArray.Length == 0)
                {
                    // When no MainAdapter is found, the user is notified and the earlier loader
                    // errors are logged again, since they may explain why it is missing.
                    Chronicle.Toast($"{fileName} didn't load MainAdapter", null);
                    if (reflectionTypeLoadException != null)
                    {
                        Console.WriteLine($"[ComponentAdapter] Load {fileName} with exception:{reflectionTypeLoadException.FormatEx()}");
                        for (var i = 0; i < reflectionTypeLoadException.LoaderExceptions.Length; i++)
                        {
                            var loaderException = reflectionTypeLoadException.LoaderExceptions[i];
                            var type = reflectionTypeLoadException.Types[i];
                            Console.WriteLine($"[ComponentAdapter] Load {fileName}.{type} failed:{loaderException.FormatEx()}");
                        }
                    }
                    return null;
                }
                adapterType = typeArray[0];
            }
            catch (Exception e)
            {
                Console.WriteLine($"[ComponentAdapter] Load {fileName}: MainAdapter failed:{e.FormatEx()}");
                return null;
            }

            try
            {
                // Only a public parameterless constructor is found. Without one, null is returned
                // and no log message is written.
                ConstructorInfo constructor = adapterType.GetConstructor(new Type[] { });
                if (constructor == null)
                    return null;
                return constructor.Invoke(new object[] { });
            }
            catch (Exception e)
            {
                Console.WriteLine($"[ComponentAdapter] {fileName} MainAdapter initialization failed:{e.Message}");
                return null;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class CanTimeoutAttribute : System.Attribute
    {
        public int TimeoutMilliseconds { get; }

        public string Description { get; }

        /// <summary>
        /// The second argument is stored unchanged in TimeoutMilliseconds, so the default of 500
        /// means 500 ms.
        /// </summary>
        public CanTimeoutAttribute(string description, int timeoutSeconds = 500)
        {
            Description = description;
            TimeoutMilliseconds = timeoutSeconds;
        }
    }
}
