/*
 * Abstract hardware layer that chassis code calls for battery data, sound and light codes, QR
 * readers, buttons, bumpers, obstacle IO, the charge port and manual jog inputs; concrete
 * subclasses implement each abstract member. It also gives two shared services. The first finds
 * stale devices by reflection over fields tagged with CanTimeoutAttribute: GetFieldInfos collects
 * them and ReadTimeOutDevices compares each stored time with its limit. The second, InternalLoad,
 * loads an adapter assembly from a file and instantiates its type named MainAdapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FundamentalLib;
using FundamentalLib.Utilities;

namespace DaldaVel.Medulla.Chassis
{
    public abstract class ComponentAdapter
    {
        /// <summary>
        /// 串口通讯初始化方法
        /// </summary>
        public abstract void CommunicationInit();

        /// <summary>
        /// 读取电池全部信息
        /// </summary>
        public abstract void ReadBatteryMessage();

        /// <summary>
        /// 剩余电量 SOC
        /// </summary>
        /// <returns></returns>
        public abstract float ReadBatterySoc();

        /// <summary>
        /// 电池电压
        /// </summary>
        /// <returns></returns>
        public abstract float ReadBatteryVoltage();

        /// <summary>
        /// 充电电流
        /// </summary>
        /// <returns></returns>
        public abstract float ReadBatteryCurrent();

        /// <summary>
        /// 写语音播报节点码
        /// </summary>
        /// <param name="code"></param>
        public abstract void WriteMusicCode(string code);

        /// <summary>
        /// 写灯光显示节点码
        /// </summary>
        /// <param name="code"></param>
        public abstract void WriteLightCode(string code);

        /// <summary>
        /// 读取QR码数据
        /// </summary>
        public abstract void ReadQrData();
        /// <summary>
        /// 读取上QR码 Tag
        /// </summary>
        /// <returns></returns>
        public abstract int ReadTopQrTag();

        /// <summary>
        /// 读取上QR x
        /// </summary>
        /// <returns></returns>
        public abstract float ReadTopQrX();

        /// <summary>
        /// 读取上QR y
        /// </summary>
        /// <returns></returns>
        public abstract float ReadTopQrY();

        /// <summary>
        /// 读取上QR th
        /// </summary>
        /// <returns></returns>
        public abstract float ReadTopQrTh();

        /// <summary>
        /// 读取下QR码 Tag
        /// </summary>
        /// <returns></returns>
        public abstract int ReadDownQrTag();
        /// <summary>
        /// 读取下QR x
        /// </summary>
        /// <returns></returns>
        public abstract float ReadDownQrX();

        /// <summary>
        /// 读取下QR y
        /// </summary>
        /// <returns></returns>
        public abstract float ReadDownQrY();

        /// <summary>
        /// 读取下QR th
        /// </summary>
        /// <returns></returns>
        public abstract float ReadDownQrTh();

        /// <summary>
        /// 读取节点保护请求
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadShutDown();

        /// <summary>
        /// 写节点保护确认
        /// </summary>
        public abstract void SendNodeProtection();

        /// <summary>
        /// 读取启动按钮
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadStartButton();

        /// <summary>
        /// 读取急停按钮
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadStopButton();

        /// <summary>
        /// 读取复位按钮
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadResetButton();

        /// <summary>
        /// 读取急停状态
        /// </summary>
        /// <returns></returns>
        public abstract int ReadEmergencyPressed();

        /// <summary>
        /// 读取触边信号
        /// </summary>
        /// <returns></returns>
        public abstract int ReadBumperTriggered();

        /// <summary>
        /// 读取触边保险信号
        /// </summary>
        public abstract bool ReadBumperFuse();

        /// <summary>
        /// 复位
        /// </summary>
        public abstract void ResetAction();

        /// <summary>
        /// 前避障 减速 
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadFrontIOSlow();

        /// <summary>
        /// 前避障 停止
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadFrontIOStop();

        /// <summary>
        /// 前避障 直接停 
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadFrontIOEmergency();

        /// <summary>
        /// 后避障 减速
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadBackIOSlow();

        /// <summary>
        /// 后避障 停止
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadBackIOStop();

        /// <summary>
        /// 后避障 直接停
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadBackIOEmergency();

        /// <summary>
        /// 写前避障告警信号
        /// </summary>
        /// <param name="area"></param>
        public abstract void WriteFrontIOObstacle(int area);

        /// <summary>
        /// 写后避障告警信号
        /// </summary>
        /// <param name="area"></param>
        public abstract void WriteBackIOObstacle(int area);

        /// <summary>
        /// 读取IO数据
        /// </summary>
        public abstract void ReadIOData();

        /// <summary>
        /// 写IO数据
        /// </summary>
        public abstract void WriteIOData();

        /// <summary>
        /// 屏蔽安全时延
        /// </summary>
        /// <param name="shield"></param>
        public abstract void ShieldSafetyDelay(bool shield);

        /// <summary>
        /// 充电口状态
        /// </summary>
        /// <param name="open"></param>
        public abstract void WriteChargePort(bool open);

        /// <summary>
        /// 写低功耗
        /// </summary>
        /// <param name="value"></param>
        public abstract void WriteSleepRelayValue(bool value);

        /// <summary>
        /// 写亚健康关机
        /// </summary>
        public abstract void WriteShutDownValue(bool value);

        /// <summary>
        /// 转运车模式
        /// </summary>
        public abstract int ReadChassisMode();
        
        /// <summary>
        /// 手动前
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadManualForward();
        
        /// <summary>
        /// 手动后
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadManualBack();
        
        /// <summary>
        /// 手动左
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadManualLeft();
        
        /// <summary>
        /// 手动右
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadManualRight();
        
        /// <summary>
        /// 手动左转
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadManualLeftRotate();
        
        /// <summary>
        /// 手动右转
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadManualRightRotate();
        
        /// <summary>
        /// 启动子组件运行状态，如果返回假则阻止小车启动
        /// </summary>
        /// <returns></returns>
        public virtual bool PrepareOnStartup()
        {
            // The default lets startup proceed; an override returns false to keep the cart from
            // starting.
            return true;
        }

        /// <summary>
        /// Builds a comma-separated list of the descriptions of every tagged field whose stored
        /// time is older than its limit.
        /// </summary>
        public string ReadTimeOutDevices()
        {
            var fieldInfos = GetFieldInfos();
            // No tagged fields gives an empty string.
            if (GetFieldInfos().Count == 0) return "";

            var res = new List<string>();
            foreach (var (attr, info) in fieldInfos)
            {
                var now = DateTime.Now;
                // The cast requires every tagged field to hold a DateTime, and a field of any
                // other type throws InvalidCastException; a DateTime left at its default counts as
                // stale.
                var time = (DateTime) info.GetValue(this);

                // The comparison is strictly greater. With a 500 ms limit, a time set 700 ms ago
                // is listed, while one set 300 ms ago or exactly 500 ms ago is not.
                if ((now - time) > (TimeSpan.FromMilliseconds(attr.TimeoutMilliseconds)))
                {
                    res.Add(attr.Description);
                }
            }

            // Two stale fields described as A and B give "A, B"; none gives an empty string.
            return string.Join(", ", res);
        }

        /// <summary>
        /// Scans the runtime type, so public fields declared in concrete subclasses are found along
        /// with inherited ones; each result pairs the attribute with its field.
        /// </summary>
        public List<Tuple<CanTimeoutAttribute, FieldInfo>> GetFieldInfos()
        {
            // Only public instance fields count; a private or static field carrying the attribute
            // is ignored.
            var fieldInfos = this.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);

            var foundFieldInfos = new List<Tuple<CanTimeoutAttribute, FieldInfo>>();

            foreach (var field in fieldInfos)
            {
                // A field carries at most one CanTimeoutAttribute, since the attribute does not
                // allow multiple use.
                var attr = field.GetCustomAttributes(typeof(CanTimeoutAttribute), false).FirstOrDefault() as CanTimeoutAttribute;
                if (attr != null)
                {
                    foundFieldInfos.Add(Tuple.Create(attr, field));
                }
            }

            return foundFieldInfos;
        }

        /// <summary>
        /// 默认Load行为
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        protected static object InternalLoad(string fileName)
        {
            // Returns a new instance of the library's MainAdapter type as an object, and the
            // caller must cast it. It logs and returns null when the file cannot be loaded, its
            // types cannot be read, no MainAdapter exists or construction fails.
            Console.WriteLine(@"[ComponentAdapter] Loading Library " + fileName);

            System.Reflection.Assembly assembly;
            try
            {
                // GetFullPath resolves a relative fileName against the current working directory;
                // LoadFrom failures, such as a missing file or a bad image, end in the catch
                // below.
                assembly = System.Reflection.Assembly.LoadFrom(System.IO.Path.GetFullPath(fileName));
            }
            catch (Exception e)
            {
                Console.WriteLine(@"[ComponentAdapter] Load " + fileName + @" failed:" + e.FormatEx());
                return null;
            }
            
            Type mainAdapterType;
            Type[] types;
            System.Reflection.ReflectionTypeLoadException exception = null;

            try
            {
                // Assemblies packed with Costura.Fody carry their dependencies as embedded
                // resources. Calling its public static Attach, when present, lets those resolve
                // before GetTypes touches types that need them.
                var fody = assembly.GetType("Costura.AssemblyLoader", false);
                var attachMethod = fody?.GetMethod("Attach",
                    BindingFlags.Static | BindingFlags.Public);
                if (attachMethod != null)
                {
                    Console.WriteLine($" Costura attach required assemblies for {fileName}...");
                    attachMethod.Invoke(null, new object[0]);
                }

                // A ReflectionTypeLoadException means only some types failed; the catch below
                // continues with the ones that loaded instead of giving up.
                types = assembly.GetTypes();
            }
            catch (System.Reflection.ReflectionTypeLoadException e)
            {
                exception = e;
                Console.WriteLine(@"[ComponentAdapter] Load " + fileName + @" with exception:" + e.FormatEx());
                // Logs every loader exception to the console so the failing dependency can be
                // traced.
                for (int i = 0; i < e.LoaderExceptions.Length; i++)
                {
                    Exception e1 = e.LoaderExceptions[i];
                    Type type = e.Types[i];
                    Console.WriteLine($@"[ComponentAdapter] Load {fileName}.{type} failed:{e1.FormatEx()}");
                }
                // e.Types holds null wherever a type failed to load, which is why the search below
                // skips null entries.
                types = e.Types;
            }
            catch (Exception e)
            {
                Console.WriteLine(@"[ComponentAdapter] Load " + fileName + @" failed:" + e.FormatEx());
                return null;
            }

            try
            {
                // Matching is by simple name in any namespace; if several types are called
                // MainAdapter, the first in GetTypes order is used.
                var ta = types.Where(t => t!=null && t.Name.Equals("MainAdapter")).ToArray();
                if (ta.Length == 0)
                {
                    // Besides the toast, the earlier partial-load exception, if any, is logged
                    // again, because MainAdapter may be among the types that failed to load.
                    Hedingben.ToastText(fileName + " didn't load MainAdapter");
                    if (exception != null)
                    {
                        Console.WriteLine(@"[ComponentAdapter] Load " + fileName + @" with exception:" + exception.FormatEx());
                        for (int i = 0; i < exception.LoaderExceptions.Length; i++)
                        {
                            Exception e1 = exception.LoaderExceptions[i];
                            Type type = exception.Types[i];
                            Console.WriteLine($@"[ComponentAdapter] Load {fileName}.{type} failed:{e1.FormatEx()}");
                        }
                    }
                    return null;
                }
                mainAdapterType = ta[0];
            }
            catch (Exception e)
            {
                Console.WriteLine(@"[ComponentAdapter] Load " + fileName + @": MainAdapter failed:" + e.FormatEx());
                return null;
            }

            try
            {
                // Only a public parameterless constructor is found; without one the method returns
                // null without logging.
                var ctor = mainAdapterType.GetConstructor(Type.EmptyTypes);
                if (ctor == null) return null;
                // Exceptions thrown by the constructor arrive wrapped in TargetInvocationException
                // and are logged by the catch below.
                var adapterObject = ctor.Invoke(new object[0]);
                return adapterObject;
            }
            catch (Exception e)
            {
                Console.WriteLine(@"[ComponentAdapter] " + fileName + @" MainAdapter initialization failed:" + e.FormatEx());
            }

            return null;
        }
    }
}
