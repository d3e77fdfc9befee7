/*
 * Reads current, voltage and state of charge from a battery at Modbus station 1, opening the
 * serial port from the field defaults at construction.
 */
using DaldaVel.Commons.Communications.Modbus;
using RJCP.IO.Ports;

namespace DaldaVel.Medulla.Components.BatteryLibs
{
    public class StandardBattery
    {
        readonly ModbusRtu _batteryRtu;
        
        public string Com = "COM1";
        public int BaudRate = 9600;

        public StandardBattery()
        {
            _batteryRtu = new ModbusRtu();
            _batteryRtu.StartCom(Com, BaudRate, Parity.None, StopBits.One, 500);
        }

        public (float current, float voltage, float soc) ReadBattery()
        {
            // A single request covers registers 0 to 2; the first two are scaled by 0.01 and SOC
            // keeps only the low byte.
            var buffer = _batteryRtu.ReadRegisterBuffer_03(0x01, 0x00, 0x03);
            var current = buffer[0] * 0.01f;
            var voltage = buffer[1] * 0.01f;
            var soc1 = buffer[2];
            var low7Bits = soc1 & 0xFF;
            var soc = (float)low7Bits;
            return (current, voltage, soc);
        }
    }
}
