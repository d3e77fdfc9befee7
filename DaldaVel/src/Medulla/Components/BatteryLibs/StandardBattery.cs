using DaldaVel.Commons.Communications.Modbus;
using RJCP.IO.Ports;

namespace DaldaVel.Medulla.Components.BatteryLibs
{
    public class StandardBattery
    {
        private readonly ModbusRtu _batteryRtu;
        public string Com = "COM1";
        public int BaudRate = 9600;

        /// <summary>
        /// The port opens on the first read, so Com and BaudRate set in an object initializer
        /// apply.
        /// </summary>
        public StandardBattery()
        {
            _batteryRtu = new ModbusRtu();
        }

        /// <summary>
        /// 返回电池状态:电流,电压,SOC
        /// </summary>
        /// <returns></returns>
        public (float current, float voltage, float soc) ReadBattery()
        {
            if (!_batteryRtu.isConnected) _batteryRtu.StartCom(Com, BaudRate, Parity.None, StopBits.One, 500);
            // One read of three consecutive registers from station 1, starting at 0. They hold
            // current, voltage and SOC in that order.
            var r = _batteryRtu.ReadRegisterBuffer_03(1, 0, 3);
            var current = r[0] * 0.01f;
            var voltage = r[1] * 0.01f;
            var soc = r[2] & 0xFF;
            return (current, voltage, soc);
        }
    }
}
