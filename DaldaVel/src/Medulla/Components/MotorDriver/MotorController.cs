/*
 * Turns a motor speed, a state bit field and a 16-bit error mask into a pair made of an alarm
 * report and a control byte. MotorControl builds the report by joining the ErrorDictionary text
 * for each set error bit, and it picks the control code from the speed and the two low state bits,
 * with BitIsTrue doing the bit tests.
 */
using System.Collections.Generic;
using static DaldaVel.Commons.LadderLogic;
using System.ComponentModel.DataAnnotations;

namespace DaldaVel.Medulla.Components.MotorDriver
{
    public class MotorController
    {
        /// <summary>
        /// True when bit position of num is set; for num 3 and position 1, 3 &amp; 2 is 2, so the
        /// result is true.
        /// </summary>
        static bool BitIsTrue(int num, int position)
        {
            return (num & (1 << position)) != 0;
        }
        static Dictionary<int, string> ErrorDictionary = new()
        {
            {0, "内部错误报警" },
            {1, "编码器ABZ连接报警" },
            { 2, "编码器UVW连接报警" },
            { 3, "编码器计数报警" },
            { 4, "驱动器高温报警" },
            { 5, "驱动器高压报警" },
            { 6, "驱动器低压报警" },
            { 7, "驱动器过流报警" },
            { 8, "吸收电阻报警" },
            { 9, "位置误差过大报警" },
            { 10, "逻辑低压报警" },
            { 11, "电机或驱动器iit报警" },
            { 12, "脉冲频率过高报警" },
            { 13, "电机高温报警" },
            { 14, "电机励磁报警" },
            { 15, "存储器报警" },
        };
        public static (string, byte) MotorControl(float speed, int state, uint error)
        {
            int controlCode = 6;
            string report = "正常";
            if (error != 0)
            {
                report = "";
                // Only bits 0 to 15 are checked, one for each dictionary key, and the texts are
                // joined with no separator, so error 0b101 gives entry 0 followed by entry 2.
                for (int i = 0; i < 16; i++)
                {
                    if ((error & (1 << i)) != 0)
                    {
                        report += ErrorDictionary[i];
                    }
                }
            }

            TriggerOnce(speed == 0, 1000, () =>
            {
                controlCode = 6;
            });
            if (speed != 0)
            {
                // Requires a nonzero speed and state bit 0 set: state 1 gives 7 and state 3 gives
                // 15, while state 0 or 2 keeps the default 6.
                if (BitIsTrue(state, 0) && BitIsTrue(state, 1) == false)
                {
                    controlCode = 7;
                }
                if (BitIsTrue(state, 0) && BitIsTrue(state, 1))
                {
                    controlCode = 15;
                }

            }

            return (report, (byte)controlCode);
        }
    }
}
