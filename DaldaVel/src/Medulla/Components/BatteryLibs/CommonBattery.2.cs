/*
 * Reads current, voltage and state of charge from a battery over Modbus RTU, with the station and
 * each register address held in public fields. The serial port opens in the constructor from the
 * field initial values, so changing Com or BaudRate afterwards does not reopen it. StationId and
 * the start addresses are read on every call.
 */
using DaldaVel.Commons.Communications.Modbus;
using RJCP.IO.Ports;

namespace DaldaVel.Medulla.Components.BatteryLibs
{
    /*
     量产电池通讯修改ID版本
    */
    public class CommonBattery
    {
        public string Com = "COM1";
        public int BaudRate = 9600;
        public byte StationId = 1;
        public byte CurrentStartId = 0;
        public byte VoltageStartId = 1;
        public byte SocStartId = 2;
        
        readonly ModbusRtu _batteryRtu;

        public CommonBattery()
        {
            _batteryRtu = new ModbusRtu();
            _batteryRtu.StartCom(Com, BaudRate, Parity.None, StopBits.One, 500);
        }


        public (float current, float voltage, float soc) ReadBattery()
        {
            // Each value is a separate one-register read scaled by 0.01, e.g. raw 2450 gives 24.5.
            var current = _batteryRtu.ReadRegisterBuffer_03(StationId, CurrentStartId, 1)[0] * 0.01f;
            var voltage = _batteryRtu.ReadRegisterBuffer_03(StationId, VoltageStartId, 1)[0] * 0.01f;
            var rawSoc = _batteryRtu.ReadRegisterBuffer_03(StationId, SocStartId, 1)[0];
            // Keeps only the low byte of the register, e.g. 0x0164 gives 100.
            var low7Bits = rawSoc & 0xFF;
            var result = (float)low7Bits;
            return (current, voltage, result);
        }
    }
}
