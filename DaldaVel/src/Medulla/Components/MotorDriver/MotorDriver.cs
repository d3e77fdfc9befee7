/*
 * Drives one motor controller over CAN through a LAIKECAN object, addressed by SalveId.
 * DriverControl is called repeatedly. Each call reads the latest status and speed frames the CAN
 * object has stored, works out a state, picks a command code and a result code, and sends one
 * command frame with the speed limited to thresSpeed. A count of warning or reset calls persists
 * between calls and can force the fault path. ControlWordChange is a separate static helper that
 * picks a control byte from a state byte, an error value and the requested speed.
 */
using FundamentalLib;
using DaldaVel.Commons.Communications.CAN;
using RJCP.IO.Ports;
using System;
using System.Linq;
using System.Text;
namespace DaldaVel.Medulla.Components.MotorDriver
{
    public class MotorDriver
    {
        /// <summary>
        /// Close means the first status byte is 0; the others come from bits of the status word in
        /// driveState.
        /// </summary>
        private enum DriverStateEnum
        {
            Close,
            NoEnable,
            Enable,
            TimeOut,
            Warning,
            Error
        }
        public uint SalveId;
        public LAIKECAN LaikeCan;
        /// <summary>
        /// Sent as the first byte of every command frame.
        /// </summary>
        public byte OperationMode = 253;
        /// <summary>
        /// Counts DriverControl calls that took the warning or reset path; only the Enable and
        /// NoEnable branches set it back to 0.
        /// </summary>
        int resetCount = 0;
        /// <summary>
        /// Sends the same { 1, SalveId } frame on CAN id 0 that DriverControl sends for a closed
        /// driver, but only if LaikeCan is non-null at this point.
        /// </summary>
        public MotorDriver()
        {
            if (LaikeCan == null)
            {
                Console.WriteLine("未设置can卡");
            }
            else
            {
                LaikeCan.SendCan1(0, new byte[] { 1, (byte)(SalveId) });
            }
        }
        (byte[], byte[], DateTime, DateTime) readMessage()
        {
            // Looks up the stored frames keyed 0x180 + SalveId (status) and 0x280 + SalveId
            // (speed), e.g. 0x182 and 0x282 for id 2. A missing frame yields 8 zero bytes and
            // DateTime.MinValue, which the 2000 ms check in DriverControl treats as a timeout.
            var statusMessage = new byte[8];
            var speedMessage = new byte[8];
            var statusTime = DateTime.MinValue;
            var speedTime = DateTime.MinValue;
            if (LaikeCan.canRecv.TryGetValue(0x180 + SalveId, out var bytes))
            {
                statusMessage = bytes.Item1;
                statusTime = bytes.Item2;
            }
            if (LaikeCan.canRecv.TryGetValue(0x280 + SalveId, out var bytes1))
            {
                speedMessage = bytes1.Item1;
                speedTime = bytes1.Item2;
            }
            return (statusMessage, speedMessage, statusTime, speedTime);
        }
        /// <summary>
        /// Commands go to id 0x200 + SalveId.
        /// </summary>
        void writeMessage(byte[] sendMessage)
        {
            LaikeCan.SendCan1((int)(0x200 + SalveId), sendMessage);
        }
        /// <summary>
        /// Checks in priority order: first byte 0 is Close, then bit 3 is Error, bit 7 Warning, bit
        /// 1 Enable, and anything else NoEnable. The word is read in host byte order, so on a
        /// little-endian host a first byte of 0x0A (bits 1 and 3) gives Error.
        /// </summary>
        DriverStateEnum driveState(byte[] bytes)
        {
            var statusDes = BitConverter.ToInt16(bytes, 0);
            var stateEnum = DriverStateEnum.Close;
            if (bytes[0] == 0)
                stateEnum = DriverStateEnum.Close;
            else if (bitIsTrue(statusDes, 3))
                stateEnum = DriverStateEnum.Error;
            else if (bitIsTrue(statusDes, 7))
                stateEnum = DriverStateEnum.Warning;
            else if (bitIsTrue(statusDes, 1))
                stateEnum = DriverStateEnum.Enable;
            else if (!bitIsTrue(statusDes, 1))
                stateEnum = DriverStateEnum.NoEnable;
            return stateEnum;
        }
        bool bitIsTrue(int num, int position)
        {
            return (num & (1 << position)) != 0;
        }
        /// <summary>
        /// 驱动控制器
        /// </summary>
        /// <param name="velocity">目标转速</param>
        /// <param name="fac">换算因子</param>
        /// <param name="haveBreak">抱闸状态</param>
        /// <param name="cartFault">安全</param>
        /// <param name="resetButton">故障重置状态</param>
        /// <param name="thresSpeed">速度阈值</param>
        /// <param name="actualVelocity">返回参数，实际转速</param>
        /// <param name="isFault">关节错误状态</param>
        /// <param name="errorCode">错误码</param>
        /// <returns>状态码</returns>
        public int DriverControl(float velocity, float fac, bool haveBreak, bool cartFault, bool resetButton, float thresSpeed, ref float actualVelocity, ref bool isFault, ref string errorCode)
        {
            // Starts as 0x0F and is replaced only by the branches below; Close and the moving
            // cases keep it.
            byte cmdCode = 0x0F;
            int resCode = 0;
            isFault = false;
            var (statusMessage, speedMessage, statusTime, speedTime) = readMessage();
            // The speed frame's first four bytes are divided by fac as a float, so a fac of 0
            // gives infinity or NaN rather than an exception.
            actualVelocity = BitConverter.ToInt32(speedMessage, 0) / fac;
            var stateEnum = driveState(statusMessage);
            // Branch order sets priority: stale frames, then Close, then Warning or resetButton,
            // then Error, resetCount > 10 or cartFault, then Enable, then NoEnable. Only one
            // branch runs, and the command frame below is sent in every case.
            if ((DateTime.Now - statusTime).TotalMilliseconds > 2000 || (DateTime.Now - speedTime).TotalMilliseconds > 2000)
            {
                velocity = 0;
                cmdCode = 0x06;
                // On the timeout and fault paths errorCode is appended to, not replaced, so texts
                // build up if the caller passes the same string each time.
                errorCode += "驱动器通信超时";
                resCode = 3;
            }
            else if (stateEnum == DriverStateEnum.Close)
            {
                // Resends the { 1, SalveId } frame on id 0 and leaves velocity and cmdCode as
                // given, so the speed command below still goes out.
                LaikeCan.SendCan1(00, new byte[] { 01, (byte)SalveId });
                resCode = 0;
            }
            else if (stateEnum == DriverStateEnum.Warning || resetButton)
            {
                velocity = 0;
                cmdCode = 0x86;
                // Once this passes 10, every call that gets past this branch takes the fault path.
                // It then stays above 10, since only the later Enable and NoEnable branches set it
                // back to 0.
                resetCount++;
                resCode = 4;
            }
            else if (stateEnum == DriverStateEnum.Error || resetCount > 10 || cartFault)
            {
                velocity = 0;
                cmdCode = 0x06;
                isFault = true;
                // Reads two 16-bit error codes at bytes 4 and 6 of the status frame and appends a
                // text for each known code; unknown codes add nothing.
                var error1Code = BitConverter.ToUInt16(statusMessage, 4);
                var error2Code = BitConverter.ToUInt16(statusMessage, 6);
                switch (error1Code)
                {
                    case 0x7380:
                        errorCode += " 编码器ABZ信号错误 ";
                        break;
                    case 0x7381:
                        errorCode += " 编码器故障UVW信号错误 ";
                        break;
                    case 0x7306:
                        errorCode += " 编码器计数错误 ";
                        break;
                    case 0x4210:
                        errorCode += " 驱动器温度过高 ";
                        break;
                    case 0x3210:
                        errorCode += " 驱动器总线电压过高 ";
                        break;
                    case 0x3220:
                        errorCode += " 驱动器总线电压过低 ";
                        break;
                    case 0x2320:
                        errorCode += " 驱动器输出短路 ";
                        break;
                    case 0x7110:
                        errorCode += " 驱动器制动电阻异常 ";
                        break;
                    case 0x8611:
                        errorCode += " 实际跟踪误差超过允许 ";
                        break;
                    case 0x5122:
                        errorCode += " 逻辑电压过低 ";
                        break;
                    case 0x2350:
                        errorCode += " 电机或驱动器IIT错误 ";
                        break;
                    case 0x8A80:
                        errorCode += " 输入脉冲频率过高 ";
                        break;
                    case 0x4310:
                        errorCode += " 电机温度过高 ";
                        break;
                    case 0x7122:
                        errorCode += " 电机励磁错误 ";
                        break;
                    case 0x6310:
                        errorCode += " EEPROM数据错误 ";
                        break;
                }
                switch (error2Code)
                {
                    case 0x5210:
                        errorCode += " 电流传感器故障 ";
                        break;
                    case 0x6010:
                        errorCode += " 看门狗报错 ";
                        break;
                    case 0x6011:
                        errorCode += " 异常中断 ";
                        break;
                    case 0x7400:
                        errorCode += " MCU故障 ";
                        break;
                    case 0x6320:
                        errorCode += " 电机配置错误 ";
                        break;
                    case 0x5443:
                        errorCode += " 预使能报警 ";
                        break;
                    case 0x5442:
                        errorCode += " 正限位报错 ";
                        break;
                    case 0x5441:
                        errorCode += " 负限位报错 ";
                        break;
                    case 0x6012:
                        errorCode += " SPI故障 ";
                        break;
                    case 0x8A81:
                        errorCode += " 全闭环故障 ";
                        break;
                    case 0x7306:
                        errorCode += " 主编码器计数错误 ";
                        break;
                }
                resCode = 5;
            }
            else if (stateEnum == DriverStateEnum.Enable)
            {
                // With a brake present and a zero target, sends 0x06 and returns 1; otherwise it
                // sets errorCode to a single space and returns 2.
                if (haveBreak && velocity == 0)
                {
                    cmdCode = 0x06;
                    resCode = 1;
                }
                else
                {
                    errorCode = " ";
                    resCode = 2;
                }
                resetCount = 0;
            }
            else if (stateEnum == DriverStateEnum.NoEnable)
            {
                // A nonzero target returns 2; a zero target returns 1 and sets errorCode to a
                // space. Both send 0x0F.
                if (velocity != 0)
                {
                    cmdCode = 0x0F;
                    resCode = 2;
                }
                else
                {
                    errorCode = " ";
                    resCode = 1;
                }
                resetCount = 0;
            }
            // Clamps the magnitude to |thresSpeed| and keeps the sign: velocity -150 with
            // thresSpeed 100 gives -100, and with fac 10 the frame carries -1000.
            var thresVelocity = Math.Sign(velocity) * Math.Min(Math.Abs(velocity), Math.Abs(thresSpeed));
            thresVelocity = isFault ? 0 : thresVelocity;
            var myRpm = (int)(thresVelocity * fac);
            var buffer = BitConverter.GetBytes(myRpm);
            // Frame: OperationMode, command code, 0, the four bytes of myRpm in BitConverter
            // order, then 0.
            byte[] message = new byte[] { OperationMode, cmdCode, 0x00, buffer[0], buffer[1], buffer[2], buffer[3], 0x00 };
            writeMessage(message);
            return resCode;
        }
        /// <summary>
        /// 根据条件改变控制字，避免驱动器通讯故障
        /// </summary>
        /// <param name="stateCode">状态码</param>
        /// <param name="errorCoder">错误码</param>
        /// <param name="resetCode">操作码</param>
        /// <returns></returns>
        public static byte ControlWordChange(byte stateCode, int errorCoder, byte resetCode, byte enableCode = 0x0F, float sendSpeed = 0)
        {
            Hedingben.ToastText($"statusCode:{stateCode},error:{errorCoder},sendSpeed:{sendSpeed}", "state");
            // Any nonzero errorCoder returns resetCode whatever the other inputs. With no error
            // and a speed above 0.00001 in magnitude, state 0x31 gives 0x07, 0x33 or 0x37 gives
            // enableCode, and any other state gives 0x06. With no error and a near-zero speed the
            // result is 0x05.
            byte cmd08 = 0x06;
            if (errorCoder == 0 && Math.Abs(sendSpeed) > 0.00001)
            {
                if (stateCode != 0x37 && stateCode != 0x31 && stateCode != 0x33)
                    cmd08 = 0x06;
                if (stateCode == 0x31)
                    cmd08 = 0x07;
                if (stateCode == 0x33 || stateCode == 0x37)
                {
                    // sendSpeed can't be 0 here because of the outer check, so this always picks
                    // enableCode.
                    cmd08 = (byte)((sendSpeed == 0) ? 0x05 : enableCode);
                }
            }
            else
            {
                cmd08 = 0x05;
            }
            if (errorCoder != 0)
            {
                cmd08 = resetCode;
            }
            return cmd08;
        }
    }
}
