/*
 * Reads current, voltage and state of charge from a Modbus RTU battery using three single-register
 * function-03 reads at configurable addresses.
 */
using DaldaVel.Commons.Communications.Modbus;
using RJCP.IO.Ports;

namespace DaldaVel.Medulla.Components.BatteryLibs
{
    public class CommonBattery
    {
        private readonly ModbusRtu _batteryRtu;

        public string Com = "COM1";
        public int BaudRate = 9600;
        public byte StationId = 1;
        /// <summary>
        /// Left at the byte default of 0 unless set.
        /// </summary>
        public byte CurrentStartId;
        public byte VoltageStartId = 1;
        public byte SocStartId = 2;

        /// <summary>
        /// The port opens on the first read, so Com and BaudRate set in an object initializer
        /// apply.
        /// </summary>
        public CommonBattery()
        {
            _batteryRtu = new ModbusRtu();
        }

        /// <summary>
        /// 读取电池信息
        /// </summary>
        /// <returns>电流,电压,SOC</returns>
        public (float current, float voltage, float soc) ReadBattery()
        {
            // Checked on every call, so StartCom runs whenever isConnected is false.
            if (!_batteryRtu.isConnected) _batteryRtu.StartCom(Com, BaudRate, Parity.None, StopBits.One, 500);
            var r = _batteryRtu.ReadRegisterBuffer_03(StationId, CurrentStartId, 1)[0];
            // Raw registers are in hundredths: 2450 becomes 24.50.
            var current = r * 0.01f;
            r = _batteryRtu.ReadRegisterBuffer_03(StationId, VoltageStartId, 1)[0];
            var voltage = r * 0.01f;
            r = _batteryRtu.ReadRegisterBuffer_03(StationId, SocStartId, 1)[0];
            // Only the low byte carries SOC: raw 0x0150 gives 0x50, i.e. 80.
            var soc = r & 0xFF;
            return (current, voltage, soc);
        }
    }
}
