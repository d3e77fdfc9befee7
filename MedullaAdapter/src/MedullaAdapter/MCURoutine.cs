/*
 * Connects a cart definition to an MCU bridge and, once per control cycle, reads digital inputs,
 * drives the indicator outputs, polls a battery over a serial Modbus link and sends drive commands
 * over CAN port 0. CAN feedback comes in by callback: a dispatch table keyed by CAN ID writes
 * speed, position, current, error, steering angle and remote-status values into the cart, and
 * Operation reads those values on later cycles. Operation runs a staged enable sequence tracked in
 * _operationTime, which must reach its run stage before speed packets go out. Registration of the
 * CAN and serial callbacks is retried each cycle until the bridge reports success.
 */
using CartActivator;
using FundamentalLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using DaldaVel.Medulla.Chassis;
using MCUSerialBridgeCLR;
using System.Linq;
using System.Text;

namespace MedullaAdapter
{
	/// <summary>
	/// Ten drives are addressed by the low nibble of each CAN ID: commands go to 0x201-0x20A, and
	/// feedback comes back on 0x181-0x18A, 0x281-0x28A and 0x701-0x70A with the same nibble, so 1-8
	/// are wheels and 9/A are the arms.
	/// </summary>
	public class MCURoutine : LadderLogic<DiverCartDefinition>
	{

		// Encode code for collecting data from drivers
		private byte _resetCode = 0x86;
		// Encode code for enabling motor output
		private byte _enableCode1 = 0x06;
		/// <summary>
		/// Sent to every drive in enable stage 5; _enableCode3 is sent in stage 6 and is also the
		/// second byte of every speed packet in the run stage.
		/// </summary>
		private byte _enableCode2 = 0x07;
		private byte _enableCode3 = 0x0F;

		/// <summary>
		/// Watchdog state: if Operation is called again with an unchanged iteration, _count grows;
		/// a new iteration value resets it to zero.
		/// </summary>
		private int _lastIteration = 0;
		private int _count = 0;
		/// <summary>
		/// Stage of the enable sequence: 0 starts the CAN nodes, 1-6 clear errors and step through
		/// the enable codes, and 7 or more is the run stage that sends speeds every cycle.
		/// </summary>
		private int _operationTime = 0;

		/// <summary>
		/// Set by a disable request in the run stage; only the reset path clears it, and while it
		/// is set the eight wheel drives get enable packets instead of speed packets.
		/// </summary>
		private bool _driversDisabled = false;
		/// <summary>
		/// Both flags become true only when the bridge returns OK, so a failed registration is
		/// tried again on the next cycle.
		/// </summary>
		private bool _canCallbackRegistered = false;
		private bool _serialCallbackRegistered = false;
		/// <summary>
		/// Started and stopped by UpdateWheelSpeedDiagnosticState; Operation and the 0x281-0x288
		/// handlers feed it only through RecordSnapshot and RecordCanFeedback.
		/// </summary>
		private readonly WheelSpeedDiagnosticLogger _wheelSpeedLogger = new WheelSpeedDiagnosticLogger();

		/// <summary>
		/// Scratch bits rebuilt on every cycle that reaches the output stage and packed into
		/// outputs[0] as bits 0-4.
		/// </summary>
		private bool io_bit0;
		private bool io_bit1;
		private bool io_bit2;
		private bool io_bit3;
		private bool io_bit4;

		/// <summary>
		/// Serial port used for the battery Modbus request and reply.
		/// </summary>
		private const byte BatteryPortIndex = 3;

		
		// ==================== Unit conversion functions ====================
		
		private static float ConvertMps2Rpm(float mps)
		{
			// wheel circumference = PI * 85 mm = 267.0353755551324 mm, reduction ratio 10.5
			// motor rpm = mps / circumference [mm] * 1000 * 60 * 10.5
			return (float)(mps / 267.0353755551324 * 10.5 * 60 * 1000);

		}

		/// <summary>
		/// Inverse of ConvertMps2Rpm: 2359.2 motor rpm / 10.5 / 60 = 3.745 wheel rev/s, times
		/// 0.26704 m per revolution, gives about 1.0 m/s.
		/// </summary>
		private static float ConvertRpm2Mps(float rpm)
		{
			// wheel rpm = motor rpm / 10.5
			// mps = wheel rpm / 60 * PI * 85 mm / 1000
			return (float)(rpm / 10.5f / 60f * Math.PI * 85 / 1000);
		}

		/// <summary>
		/// Turns motor revolutions into millimetres of wheel travel: 10.5 motor revolutions give
		/// one wheel revolution, about 267.04 mm.
		/// </summary>
		private float ConvertR2MM(float r)
		{
			// motor revolutions / 10.5 = wheel revolutions
			// 1 wheel revolution = PI * 85 mm
			return (float)(r / 10.5f * Math.PI * 85);
		}

		/// <summary>
		/// Undoes the speed encoding used when sending: a raw 6442266 gives 6442266 * 1875 / 512 /
		/// 10000 = about 2359.2 rpm, which ConvertRpm2Mps turns back into about 1.0 m/s.
		/// </summary>
		private static float DecodeRpmFromPayload(byte[] payload, int offset = 4)
		{
			// rpm_active32 = rotor_rpm_800rpm_512 * 1875 / 512 / 10000
			// Primary CAN payload stores a 4-byte signed value at byte[4:8].
			return BitConverter.ToInt32(payload, offset) * 1875f / 512f / 10000f;
		}
		

		/// <summary>
		/// Called once per cycle with the cycle counter; every path after the watchdog and bridge
		/// checks reads inputs, writes outputs and then advances or runs the enable stage machine
		/// by one step.
		/// </summary>
		override public void Operation(int iteration)
		{
			// Runs before the watchdog checks, so the diagnostic logger can still be started or
			// stopped while the watchdog is blocking the rest of the cycle.
			UpdateWheelSpeedDiagnosticState();
			// A repeated iteration value counts as a missed MCU cycle; for example, five calls
			// with the same iteration leave _count at 4.
			if (_lastIteration != iteration)
			{
				_lastIteration = iteration;
				_count = 0;
			}
			else
			{
				_count++;
			}

			// From 15 repeats on, the alarm level is forced to 2, which also zeroes every rpm in
			// the run stage if the cycle gets that far.
			if (_count >= 15)
			{
				cart.AlarmLevel = 2;
				Console.WriteLine("mcu lost connection \n");
			}
			// From 30 repeats on, nothing else runs until a new iteration value arrives.
			if (_count >= 30) return;

			// ==================== IO and serial input ====================
			if (cart?.Bridge == null)
				return;

			// Registration happens before any reads so the CAN callbacks can begin filling error
			// and speed values that the stage machine checks below.
			EnsureCanCallbacksRegistered();
			EnsureSerialCallbacksRegistered();
			PollBatterySerial(iteration);

			// On a failed read the cart input values keep whatever they held from the last good
			// read.
			byte[] inputs = new byte[4];
			int ioErr = (int)cart.Bridge.ReadInput(out inputs, 20);
			if (ioErr == (int)MCUSerialBridgeError.OK)
			{
				cart.test = inputs[0];
				cart.Start = (inputs[0] & 0x01) != 0;
				cart.ResetPressed = (inputs[0] & 0x02) != 0;
				cart.ChassisMode = (inputs[0] & 0x04) != 0 ? 1 : 0;
				cart.BrakeEnable = (inputs[0] & 0x08) != 0;
				// Bit 4 low sets the emergency flag, and this code never sets it back to 0 on a
				// high bit; only the reset path in the run stage clears it.
				if ((inputs[0] & 0x10) == 0)
				{
					cart.EmergencyPressed = 1;
				}
			}
			else
			{
				Console.WriteLine("IO Read FAILED");
			}

			// ==================== IO output ====================

			byte[] outputs = new byte[4];
			// Bit 0 follows the charge port and bit 1 is set while no emergency is latched.
			io_bit0 = cart.ChargePort ? true : false;                        // Charge LED
			io_bit1 = !(cart.EmergencyPressed == 1) ? true : false;          // Error LED
			// Light sync takes priority over LightMode: sync 0 turns bits 2-4 off and sync 1 sets
			// only bit 3, whatever the light mode is.
			if (cart.MultiVehicleLightSync == 0)
			{
				io_bit2 = false;
				io_bit3 = false;
				io_bit4 = false;
			}
			else if (cart.MultiVehicleLightSync == 1)
			{
				io_bit2 = false;
				io_bit3 = true;
				io_bit4 = false;
			}
			else if (cart.LightMode == 2)
			{
				// White
				io_bit2 = true;
				io_bit3 = false;
				io_bit4 = false;
			}
			else if (cart.LightMode == 3)
			{
				// Red
				io_bit2 = false;
				io_bit3 = false;
				io_bit4 = true;
			}
			else if (cart.LightMode == 1)
			{
				//Green
				io_bit2 = false;
				io_bit3 = true;
				io_bit4 = false;
			}
			else
			{
				io_bit2 = false; // Running LED
				io_bit3 = false; // Green LED
				io_bit4 = false; // Red LED
			}

			// Example: charge port on, no emergency, sync 2 and LightMode 2 give 0x01 | 0x02 |
			// 0x04 = 0x07.
			outputs[0] = (byte)((io_bit0 ? 0x01 : 0) | (io_bit1 ? 0x02 : 0) | (io_bit2 ? 0x04 : 0) | (io_bit3 ? 0x08 : 0) | (io_bit4 ? 0x10 : 0));
			int outErr = (int)cart.Bridge.WriteOutput(outputs, 20);
			if (outErr != (int)MCUSerialBridgeError.OK)
			{
				Console.WriteLine("IO Write FAILED");
			}

			// Each wheel position has two drives; the cart speed for that position is the mean of
			// the two values the CAN feedback handlers last stored.
			cart.ActualSpeedLeftFront = (cart.ActualSpeedLeftFrontLeft + cart.ActualSpeedLeftFrontRight) / 2;
			cart.ActualSpeedLeftRear = (cart.ActualSpeedLeftRearLeft + cart.ActualSpeedLeftRearRight) / 2;
			cart.ActualSpeedRightFront = (cart.ActualSpeedRightFrontLeft + cart.ActualSpeedRightFrontRight) / 2;
			cart.ActualSpeedRightRear = (cart.ActualSpeedRightRearLeft + cart.ActualSpeedRightRearRight) / 2;
			_wheelSpeedLogger.RecordSnapshot(cart);

			// ==================== MCU States handling ====================
			byte[] UnlockPacket = [253,_resetCode,0,0,0,0,0,0];
			// Every command packet starts with 253 and the code byte; the enable and unlock
			// packets keep bytes 2-7 at zero.
			byte[] Enable1Packet = [253,_enableCode1,0,0,0,0,0,0];
			byte[] Enable2Packet = [253,_enableCode2,0,0,0,0,0,0];
			byte[] Enable3Packet = [253,_enableCode3,0,0,0,0,0,0];



			// Shows the current stage number on every cycle that reaches this point.
			FundamentalLib.Zalsazo.ToastText($"_operationTime:{_operationTime}", "OperationTime");

			// Stage 0 sends a single frame on ID 0x000 and then moves on, so the node start is
			// repeated only when a reset returns the stage to 0.
			if (_operationTime == 0)
			{
				// Start all CAN nodes
				Write_MCU_CAN(0x00, 0x000, [0x01, 0, 0, 0, 0, 0, 0, 0]);
				_operationTime++;
			}
			else
			{
				// Stage 1 sends Enable1 and then the unlock packet only to drives whose last
				// reported error code is non-zero; drives without an error get nothing here.
				if (_operationTime == 1)
				{
					// Wheel First lock response handling
					if ((cart.LeftFrontLeftErrorCode != 0))
					{
						Write_MCU_CAN(0x00, 0x201, Enable1Packet);
						Write_MCU_CAN(0x00, 0x201, UnlockPacket);
					}
					if ((cart.LeftFrontRightErrorCode != 0))
					{
						Write_MCU_CAN(0x00, 0x202, Enable1Packet);
						Write_MCU_CAN(0x00, 0x202, UnlockPacket);
					}
					if ((cart.RightFrontLeftErrorCode != 0))
					{
						Write_MCU_CAN(0x00, 0x203, Enable1Packet);
						Write_MCU_CAN(0x00, 0x203, UnlockPacket);
					}
					if ((cart.RightFrontRightErrorCode != 0))
					{
						Write_MCU_CAN(0x00, 0x204, Enable1Packet);
						Write_MCU_CAN(0x00, 0x204, UnlockPacket);
					}
					if ((cart.LeftRearLeftErrorCode != 0))
					{
						Write_MCU_CAN(0x00, 0x205, Enable1Packet);
						Write_MCU_CAN(0x00, 0x205, UnlockPacket);
					}
					if ((cart.LeftRearRightErrorCode != 0))
					{
						Write_MCU_CAN(0x00, 0x206, Enable1Packet);
						Write_MCU_CAN(0x00, 0x206, UnlockPacket);
					}
					if ((cart.RightRearLeftErrorCode != 0))
					{
						Write_MCU_CAN(0x00, 0x207, Enable1Packet);
						Write_MCU_CAN(0x00, 0x207, UnlockPacket);
					}
					if ((cart.RightRearRightErrorCode != 0))
					{
						Write_MCU_CAN(0x00, 0x208, Enable1Packet);
						Write_MCU_CAN(0x00, 0x208, UnlockPacket);
					}
					if ((cart.LeftArmErrorCode != 0))
					{
						Write_MCU_CAN(0x00, 0x209, Enable1Packet);
						Write_MCU_CAN(0x00, 0x209, UnlockPacket);
					}
					if ((cart.RightArmErrorCode != 0))
					{
						Write_MCU_CAN(0x00, 0x20A, Enable1Packet);
						Write_MCU_CAN(0x00, 0x20A, UnlockPacket);
					}
					_operationTime++;
				}
				else
				{
					// Stage 2 sends nothing, which leaves one cycle for new 0x181-0x18A status
					// frames to update the error codes before stage 3 checks them.
					if (_operationTime == 2)
					{
						_operationTime++;
					}
					else
					{
						// Stage 3 checks all ten error codes together; any single non-zero code
						// sends the machine back to stage 1.
						if (_operationTime == 3)
						{
							// Wheel Second lock response handling
							// 读取电机驱动器端状态，是否硬件使能
							if ((cart.LeftFrontLeftErrorCode != 0) || (cart.LeftFrontRightErrorCode != 0) || (cart.LeftRearLeftErrorCode != 0) || (cart.LeftRearRightErrorCode != 0) || (cart.RightFrontLeftErrorCode != 0) || (cart.RightFrontRightErrorCode != 0) || (cart.RightRearLeftErrorCode != 0) || (cart.RightRearRightErrorCode != 0) || (cart.LeftArmErrorCode != 0) || (cart.RightArmErrorCode != 0))
							{
								// Returning here skips the remaining stages for this cycle, and
								// stage 1 repeats the clearing on the next cycle.
								_operationTime = 1;
								return;
							}
							_operationTime++;
						}
						else
						{
							// Stages 4, 5 and 6 each send one enable code to all ten drives, one
							// code per cycle, in the order _enableCode1, _enableCode2,
							// _enableCode3.
							if (_operationTime == 4)
							{
								// Wheel sending Qualification Request
								Write_MCU_CAN(0x00, 0x201, Enable1Packet);
								Write_MCU_CAN(0x00, 0x202, Enable1Packet);
								Write_MCU_CAN(0x00, 0x203, Enable1Packet);
								Write_MCU_CAN(0x00, 0x204, Enable1Packet);
								Write_MCU_CAN(0x00, 0x205, Enable1Packet);
								Write_MCU_CAN(0x00, 0x206, Enable1Packet);
								Write_MCU_CAN(0x00, 0x207, Enable1Packet);
								Write_MCU_CAN(0x00, 0x208, Enable1Packet);
								Write_MCU_CAN(0x00, 0x209, Enable1Packet);
								Write_MCU_CAN(0x00, 0x20A, Enable1Packet);
								_operationTime++;
							}
							else
							{
								if (_operationTime == 5)
								{
									// Wheel Qualification Request Response Processing
									Write_MCU_CAN(0x00, 0x201, Enable2Packet);
									Write_MCU_CAN(0x00, 0x202, Enable2Packet);
									Write_MCU_CAN(0x00, 0x203, Enable2Packet);
									Write_MCU_CAN(0x00, 0x204, Enable2Packet);
									Write_MCU_CAN(0x00, 0x205, Enable2Packet);
									Write_MCU_CAN(0x00, 0x206, Enable2Packet);
									Write_MCU_CAN(0x00, 0x207, Enable2Packet);
									Write_MCU_CAN(0x00, 0x208, Enable2Packet);
									Write_MCU_CAN(0x00, 0x209, Enable2Packet);
									Write_MCU_CAN(0x00, 0x20A, Enable2Packet);
									_operationTime++;
								}
								else
								{
									if (_operationTime == 6)
									{
										Write_MCU_CAN(0x00, 0x201, Enable3Packet);
										Write_MCU_CAN(0x00, 0x202, Enable3Packet);
										Write_MCU_CAN(0x00, 0x203, Enable3Packet);
										Write_MCU_CAN(0x00, 0x204, Enable3Packet);
										Write_MCU_CAN(0x00, 0x205, Enable3Packet);
										Write_MCU_CAN(0x00, 0x206, Enable3Packet);
										Write_MCU_CAN(0x00, 0x207, Enable3Packet);
										Write_MCU_CAN(0x00, 0x208, Enable3Packet);
										Write_MCU_CAN(0x00, 0x209, Enable3Packet);
										Write_MCU_CAN(0x00, 0x20A, Enable3Packet);

										// Read Driver Hardware Enable
										if ((cart.LeftFrontLeftErrorCode != 0) || (cart.LeftFrontRightErrorCode != 0) || (cart.LeftRearLeftErrorCode != 0) || (cart.LeftRearRightErrorCode != 0) || (cart.RightFrontLeftErrorCode != 0) || (cart.RightFrontRightErrorCode != 0) || (cart.RightRearLeftErrorCode != 0) || (cart.RightRearRightErrorCode != 0) || (cart.LeftArmErrorCode != 0) || (cart.RightArmErrorCode != 0))
										{
											// An error seen after the last enable code restarts
											// the clearing from stage 1, not from the node start
											// in stage 0.
											_operationTime = 1;
											return;
										}

										// After this increment _operationTime is 7 and stays in
										// the run branch on every later cycle until a reset sets
										// it to 0.
										_operationTime++;
									}
									else
									{
										// 保持下发数据
										if (cart.ResetPressed || cart.ResetFromM || cart.ResetFromC)
										{
											// A reset from the button, ResetFromM or ResetFromC
											// clears the alarm, the emergency latch, the watchdog
											// count and the disable flag, and restarts the whole
											// sequence from stage 0 on the next cycle.
											cart.AlarmLevel = -1;
											cart.EmergencyPressed = 0;
											_count = 0;
											_operationTime = 0;
											_driversDisabled = false;
											cart.WheelAbleState = true;
											cart.ResetFromM = false;
										}
										if (cart.DisableFromM || cart.DisableFromC)
										{
											// A disable request is stored in _driversDisabled, so
											// it stays in force after DisableFromM is cleared
											// here.
											_driversDisabled = true;
											cart.WheelAbleState = false;
											cart.DisableFromM = false;
										}

										// Wheel Speed settings
										double speedLFL = Math.Sign(cart.SpeedLFL) * Math.Min(Math.Max(0, cart.SendThresSpeed), Math.Abs(cart.SpeedLFL));
										// Limits each wheel speed to SendThresSpeed while keeping
										// its sign; for example, a threshold of 1.5 and a speed of
										// -2.0 give -1.5, and a negative threshold gives 0.
										double speedLFR = Math.Sign(cart.SpeedLFR) * Math.Min(Math.Max(0, cart.SendThresSpeed), Math.Abs(cart.SpeedLFR));
										double speedRFL = Math.Sign(cart.SpeedRFL) * Math.Min(Math.Max(0, cart.SendThresSpeed), Math.Abs(cart.SpeedRFL));
										double speedRFR = Math.Sign(cart.SpeedRFR) * Math.Min(Math.Max(0, cart.SendThresSpeed), Math.Abs(cart.SpeedRFR));
										double speedLRL = Math.Sign(cart.SpeedLRL) * Math.Min(Math.Max(0, cart.SendThresSpeed), Math.Abs(cart.SpeedLRL));
										double speedLRR = Math.Sign(cart.SpeedLRR) * Math.Min(Math.Max(0, cart.SendThresSpeed), Math.Abs(cart.SpeedLRR));
										double speedRRL = Math.Sign(cart.SpeedRRL) * Math.Min(Math.Max(0, cart.SendThresSpeed), Math.Abs(cart.SpeedRRL));
										double speedRRR = Math.Sign(cart.SpeedRRR) * Math.Min(Math.Max(0, cart.SendThresSpeed), Math.Abs(cart.SpeedRRR));



										// The second drive of each pair is commanded with the
										// negated speed; the matching feedback handlers negate
										// again, so commanded and reported speeds share one sign.
										float rpmLFL = ConvertMps2Rpm((float)speedLFL);
										float rpmLFR = ConvertMps2Rpm((float)-speedLFR);
										float rpmRFL = ConvertMps2Rpm((float)speedRFL);
										float rpmRFR = ConvertMps2Rpm((float)-speedRFR);
										float rpmLRL = ConvertMps2Rpm((float)speedLRL);
										float rpmLRR = ConvertMps2Rpm((float)-speedLRR);
										float rpmRRL = ConvertMps2Rpm((float)speedRRL);
										float rpmRRR = ConvertMps2Rpm((float)-speedRRR);
										// Arm speeds are neither clamped by SendThresSpeed nor
										// negated.
										float rpmLArm = ConvertMps2Rpm(cart.SpeedLeftArm);
										float rpmRArm = ConvertMps2Rpm(cart.SpeedRightArm);

										// On critical errors, stop all
										if (cart.AlarmLevel == 2 || cart.WaitStart || cart.PreparaStart)
										{
											// An alarm level of 2, WaitStart or PreparaStart
											// zeroes every wheel and arm rpm, but the packets are
											// still sent.
											rpmRArm = rpmLArm = rpmRFR = rpmRFL = rpmRRR = rpmRRL = rpmLFR = rpmLFL = rpmLRR = rpmLRL = 0;

										}

										// If an arm is out of bounds, stop that arm
										if (cart.ActualPosLeftArm <= cart.LeftArmLowerPos && cart.SpeedLeftArm < 0)
										{
											// An arm at or past a limit is stopped only when the
											// command would drive it further out, so a command
											// back toward the range still goes through.
											rpmLArm = 0;
										}
										
										if (cart.ActualPosLeftArm >= cart.LeftArmUpperPos && cart.SpeedLeftArm > 0)
										{
											rpmLArm = 0;
										}

										if (cart.ActualPosRightArm <= cart.RightArmLowerPos && cart.SpeedRightArm < 0)
										{
											rpmRArm = 0;
										}

										if (cart.ActualPosRightArm >= cart.RightArmUpperPos && cart.SpeedRightArm > 0)
										{
											rpmRArm = 0;
										}


										// convert to hex

										byte[] LFLdata = BitConverter.GetBytes((int)Math.Round(rpmLFL * 512f * 10000f / 1875f));
										// Scales rpm by 512 * 10000 / 1875 = 2730.67 and rounds to
										// an int; 2359.2 rpm becomes about 6442266, and
										// BitConverter gives its bytes in host order,
										// little-endian on common platforms.
										byte[] LFRdata = BitConverter.GetBytes((int)Math.Round(rpmLFR * 512f * 10000f / 1875f));
										byte[] RFLdata = BitConverter.GetBytes((int)Math.Round(rpmRFL * 512f * 10000f / 1875f));
										byte[] RFRdata = BitConverter.GetBytes((int)Math.Round(rpmRFR * 512f * 10000f / 1875f));
										byte[] LRLdata = BitConverter.GetBytes((int)Math.Round(rpmLRL * 512f * 10000f / 1875f));
										byte[] LRRdata = BitConverter.GetBytes((int)Math.Round(rpmLRR * 512f * 10000f / 1875f));
										byte[] RRLdata = BitConverter.GetBytes((int)Math.Round(rpmRRL * 512f * 10000f / 1875f));
										byte[] RRRdata = BitConverter.GetBytes((int)Math.Round(rpmRRR * 512f * 10000f / 1875f));
										byte[] LArmdata = BitConverter.GetBytes((int)Math.Round(rpmLArm * 512f * 10000f / 1875f));
										byte[] RArmdata = BitConverter.GetBytes((int)Math.Round(rpmRArm * 512f * 10000f / 1875f));

										// CCW is positive

										if (_driversDisabled)
										{
											// While disabled, the wheels get only Enable1 packets
											// with no speed; the arms below still receive speed
											// packets.
											Write_MCU_CAN(0x00, 0x201, Enable1Packet);
											Write_MCU_CAN(0x00, 0x202, Enable1Packet);
											Write_MCU_CAN(0x00, 0x203, Enable1Packet);
											Write_MCU_CAN(0x00, 0x204, Enable1Packet);
											Write_MCU_CAN(0x00, 0x205, Enable1Packet);
											Write_MCU_CAN(0x00, 0x206, Enable1Packet);
											Write_MCU_CAN(0x00, 0x207, Enable1Packet);
											Write_MCU_CAN(0x00, 0x208, Enable1Packet);

										}
										else
										{
											// Speed packet layout: 253, _enableCode3, 0, the four
											// bytes of the scaled int, then 0.
											byte[] speedPacketLFL = [253, _enableCode3, 0, LFLdata[0], LFLdata[1], LFLdata[2], LFLdata[3], 0x00];
											byte[] speedPacketLFR = [253, _enableCode3, 0, LFRdata[0], LFRdata[1], LFRdata[2], LFRdata[3], 0x00];
											byte[] speedPacketRFL = [253, _enableCode3, 0, RFLdata[0], RFLdata[1], RFLdata[2], RFLdata[3], 0x00];
											byte[] speedPacketRFR = [253, _enableCode3, 0, RFRdata[0], RFRdata[1], RFRdata[2], RFRdata[3], 0x00];
											byte[] speedPacketLRL = [253, _enableCode3, 0, LRLdata[0], LRLdata[1], LRLdata[2], LRLdata[3], 0x00];
											byte[] speedPacketLRR = [253, _enableCode3, 0, LRRdata[0], LRRdata[1], LRRdata[2], LRRdata[3], 0x00];
											byte[] speedPacketRRL = [253, _enableCode3, 0, RRLdata[0], RRLdata[1], RRLdata[2], RRLdata[3], 0x00];
											byte[] speedPacketRRR = [253, _enableCode3, 0, RRRdata[0], RRRdata[1], RRRdata[2], RRRdata[3], 0x00];
											
											Write_MCU_CAN(0x00, 0x201, speedPacketLFL);
											Write_MCU_CAN(0x00, 0x202, speedPacketLFR);
											Write_MCU_CAN(0x00, 0x203, speedPacketRFL);
											Write_MCU_CAN(0x00, 0x204, speedPacketRFR);
											Write_MCU_CAN(0x00, 0x205, speedPacketLRL);
											Write_MCU_CAN(0x00, 0x206, speedPacketLRR);
											Write_MCU_CAN(0x00, 0x207, speedPacketRRL);
											Write_MCU_CAN(0x00, 0x208, speedPacketRRR);

										}

										byte[] speedPacketLArm = [253, _enableCode3, 0, LArmdata[0], LArmdata[1], LArmdata[2], LArmdata[3], 0x00];
										byte[] speedPacketRArm = [253, _enableCode3, 0, RArmdata[0], RArmdata[1], RArmdata[2], RArmdata[3], 0x00];

										// Arm packets go out on every run cycle, whether or not
										// the wheels are disabled.
										Write_MCU_CAN(0x00, 0x209, speedPacketLArm); // Left Arm
										Write_MCU_CAN(0x00, 0x20A, speedPacketRArm); // Right Arm

									}
								}
							}
						}
					}
				}
			}

		}

		/// <summary>
		/// Starts the logger when the cart flag is set and the logger is idle, and stops it when
		/// the flag is cleared while it runs; in every other case it does nothing.
		/// </summary>
		private void UpdateWheelSpeedDiagnosticState()
		{
			if (cart == null)
			{
				return;
			}

			if (cart.WheelSpeedDiagnosticEnabled)
			{
				if (_wheelSpeedLogger.IsRunning)
				{
					return;
				}

				try
				{
					// An empty or blank directory uses the relative default, and relative paths
					// are resolved against the application base directory.
					string targetDirectory = string.IsNullOrWhiteSpace(cart.WheelSpeedDiagnosticDirectory)
						? "logs\\wheel-speed"
						: cart.WheelSpeedDiagnosticDirectory;
					string fullDirectory = Path.IsPathRooted(targetDirectory)
						? targetDirectory
						: Path.Combine(AppContext.BaseDirectory, targetDirectory);
					_wheelSpeedLogger.Start(fullDirectory, cart.CarNum);
					cart.WheelSpeedDiagnosticStatus = "记录中：" + _wheelSpeedLogger.SnapshotLogPath;
				}
				catch (Exception ex)
				{
					// Clearing the flag after a failed start stops the same start being attempted
					// again on every cycle.
					cart.WheelSpeedDiagnosticEnabled = false;
					cart.WheelSpeedDiagnosticStatus = "启动失败：" + ex.Message;
					Console.WriteLine("轮速诊断启动失败：" + ex.Message);
				}
				return;
			}

			if (!_wheelSpeedLogger.IsRunning)
			{
				return;
			}

			try
			{
				// The path is read before Stop so the status can still name the saved file.
				string savedPath = _wheelSpeedLogger.SnapshotLogPath;
				_wheelSpeedLogger.Stop();
				cart.WheelSpeedDiagnosticStatus = "已保存：" + savedPath;
			}
			catch (Exception ex)
			{
				cart.WheelSpeedDiagnosticStatus = "停止失败：" + ex.Message;
				Console.WriteLine("轮速诊断停止失败：" + ex.Message);
			}
		}

		private static bool IsNodeOperational(byte remoteCode)
		{
			return remoteCode == 0x05 || remoteCode == 0x85;
		}

		private bool AreAllNodesOperational()
		{
			return IsNodeOperational(cart.LFLRemoteCode) &&
				IsNodeOperational(cart.LFRRemoteCode) &&
				IsNodeOperational(cart.RFLRemoteCode) &&
				IsNodeOperational(cart.RFRRemoteCode) &&
				IsNodeOperational(cart.LRLRemoteCode) &&
				IsNodeOperational(cart.LRRRemoteCode) &&
				IsNodeOperational(cart.RRLRemoteCode) &&
				IsNodeOperational(cart.RRRRemoteCode) &&
				IsNodeOperational(cart.LArmRemoteCode) &&
				IsNodeOperational(cart.RArmRemoteCode);
		}

		private static void SendNodeGuardRequests(Func<byte, ushort, byte[], bool, uint, MCUSerialBridgeError> sendCan)
		{
			sendCan(0x00, 0x709, Array.Empty<byte>(), true, 2);
			sendCan(0x00, 0x70A, Array.Empty<byte>(), true, 2);
			sendCan(0x00, 0x701, Array.Empty<byte>(), true, 2);
			sendCan(0x00, 0x702, Array.Empty<byte>(), true, 2);
			sendCan(0x00, 0x703, Array.Empty<byte>(), true, 2);
			sendCan(0x00, 0x704, Array.Empty<byte>(), true, 2);
			sendCan(0x00, 0x705, Array.Empty<byte>(), true, 2);
			sendCan(0x00, 0x706, Array.Empty<byte>(), true, 2);
			sendCan(0x00, 0x707, Array.Empty<byte>(), true, 2);
			sendCan(0x00, 0x708, Array.Empty<byte>(), true, 2);
		}

		/// <summary>
		/// The dispatch table is rebuilt on each attempt; its handlers read cart when a message
		/// arrives, and IDs not in the table are ignored.
		/// </summary>
		private void EnsureCanCallbacksRegistered()
		{
			if (_canCallbackRegistered)
				return;
			if (cart?.Bridge == null)
				return;

			var dispatch = BuildCanDispatchTable();

			var result = cart.Bridge.RegisterCANPortCallback(0x00, msg =>
			{
				if (msg == null)
					return;
				if (dispatch.TryGetValue(msg.ID, out var handler))
					handler(msg);
			});
			// Only an OK result marks the callback as registered; any other result leaves the flag
			// false for a retry.
			_canCallbackRegistered = result == MCUSerialBridgeError.OK;
		}

		/// <summary>
		/// The port 1 callback only shows the received bytes as hex; it does not change cart state.
		/// </summary>
		private void EnsureSerialCallbacksRegistered()
		{
			if (_serialCallbackRegistered)
				return;
			if (cart?.Bridge == null)
				return;

			var msgErr = cart.Bridge.RegisterSerialPortCallback(0x01, msg =>
			{
				if (msg == null)
					return;
				Zalsazo.ToastText($"Callback Serial 1 Callback Received: " + BitConverter.ToString(msg), "Serial 1");
			});
			Zalsazo.ToastText($"Register Serial 1: {msgErr}", "Register Serial");
			_serialCallbackRegistered = msgErr == MCUSerialBridgeError.OK;
		}

		/// <summary>
		/// Built once when the class is first used, with its CRC already filled in.
		/// </summary>
		private static readonly byte[] BatteryRequest = BuildBatteryRequest();
		/// <summary>
		/// Runs only on iterations divisible by 20, including 0; it writes one request and reads
		/// one reply within the same call.
		/// </summary>
		private void PollBatterySerial(int iteration)
		{
			if (cart?.Bridge == null)
				return;
			if (iteration % 20 != 0)
				return;

			var writeErr = cart.Bridge.WriteSerial(BatteryPortIndex, BatteryRequest, 60);
			if (writeErr != MCUSerialBridgeError.OK)
			{
				Zalsazo.ToastText($"Battery write err: {writeErr}", "Serial 2");
				return;
			}

			// NoData returns quietly, while other read errors are shown; an empty reply leaves the
			// battery values unchanged.
			var readErr = cart.Bridge.ReadSerial(BatteryPortIndex, out var resp, 40);
			if (readErr == MCUSerialBridgeError.NoData)
				return;
			if (readErr != MCUSerialBridgeError.OK)
			{
				Zalsazo.ToastText($"Battery read err: {readErr}", "Serial 2");
				return;
			}

			if (resp == null || resp.Length == 0)
				return;

			Zalsazo.ToastText("Serial 2 RX: " + BitConverter.ToString(resp), "Serial 2");
			TryUpdateBatteryData(resp);
		}

		/// <summary>
		/// Accepts only a reply at least 13 bytes long from address 0x01 with function 0x03 and a
		/// byte count of 8 or more, that is 3 header bytes, 8 data bytes and 2 CRC bytes.
		/// </summary>
		private void TryUpdateBatteryData(byte[] msg)
		{
			if (msg.Length < 5 + 8 || msg[0] != 0x01 || msg[1] != 0x03 || msg[2] < 8)
				return;

			// The CRC covers every byte except the last two, and the received CRC is read low byte
			// first.
			var calc = ComputeModbusCrc(msg, msg.Length - 2);
			var recv = (ushort)(msg[msg.Length - 2] | (msg[msg.Length - 1] << 8));
			if (calc != recv)
				return;

			// Data starts at byte 3 as four big-endian 16-bit values; for example, 0x02 0x0A gives
			// 522, which becomes a voltage of 52.2, and the current is negated after scaling by
			// 0.1.
			cart.Voltage = ReadInt16BE(msg, 3) * 0.1f;
			cart.Soc = ReadUInt16BE(msg, 5);
			cart.SOH = ReadUInt16BE(msg, 7);
			cart.ElectricCurrent = -ReadInt16BE(msg, 9) * 0.1f;
		}

		/// <summary>
		/// Modbus read request to unit 1, function 3, for four registers starting at register 3;
		/// bytes 6 and 7 take the CRC, low byte first.
		/// </summary>
		private static byte[] BuildBatteryRequest()
		{
			byte[] req =
			[
				0x01, 0x03, 0x00, 0x03, 0x00, 0x04, 0x00, 0x00
			];
			var crc = ComputeModbusCrc(req, 6);
			req[6] = (byte)(crc & 0xFF);
			req[7] = (byte)((crc >> 8) & 0xFF);
			return req;
		}

		/// <summary>
		/// CRC-16 as used by Modbus RTU: it starts at 0xFFFF and shifts each bit out with the
		/// reflected polynomial 0xA001; a length of 0 returns 0xFFFF.
		/// </summary>
		private static ushort ComputeModbusCrc(byte[] data, int length)
		{
			ushort crc = 0xFFFF;
			for (int i = 0; i < length; i++)
			{
				crc ^= data[i];
				for (int b = 0; b < 8; b++)
				{
					bool lsb = (crc & 0x0001) != 0;
					crc >>= 1;
					if (lsb)
						crc ^= 0xA001;
				}
			}
			return crc;
		}

		/// <summary>
		/// Big-endian signed read: 0xFF 0x38 gives -200, and the unsigned version below reads the
		/// same bytes as 65336.
		/// </summary>
		private static short ReadInt16BE(byte[] data, int offset)
		{
			return (short)((data[offset] << 8) | data[offset + 1]);
		}

		private static ushort ReadUInt16BE(byte[] data, int offset)
		{
			return (ushort)((data[offset] << 8) | data[offset + 1]);
		}

		/// <summary>
		/// Maps each CAN ID to a handler, and each handler checks the payload length before it
		/// reads anything.
		/// </summary>
		private Dictionary<ushort, Action<CANMessage>> BuildCanDispatchTable()
		{
			return new Dictionary<ushort, Action<CANMessage>>
			{
				{ 0x281, msg =>
					{
						// Bytes 0-3 hold position in ten-thousandths of a motor revolution, and
						// bytes 4-7 hold speed; a raw position of 105000 is 10.5 revolutions,
						// about 267.04 mm.
						var payload = msg.Payload;
						if (payload == null || payload.Length < 8)
							return;

						float rpm = DecodeRpmFromPayload(payload);
						float mps = ConvertRpm2Mps(rpm);
						cart.ActualSpeedLeftFrontLeft = mps;
						_wheelSpeedLogger.RecordCanFeedback(0x281, "LFL", rpm, mps);
						cart.LFLActualPos = ConvertR2MM(BitConverter.ToInt32(payload, 0) / 10000.0f);
					}
				},
				{ 0x282, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 8)
							return;

						float rpm = DecodeRpmFromPayload(payload);
						// The second drive of each pair reports mirrored speed and position, so
						// both are negated to match the negated command in Operation.
						float mps = -ConvertRpm2Mps(rpm);
						cart.ActualSpeedLeftFrontRight = mps;
						_wheelSpeedLogger.RecordCanFeedback(0x282, "LFR", rpm, mps);
						cart.LFRActualPos = ConvertR2MM(-BitConverter.ToInt32(payload, 0) / 10000.0f);
					}
				},
				{ 0x283, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 8)
							return;

						float rpm = DecodeRpmFromPayload(payload);
						float mps = ConvertRpm2Mps(rpm);
						cart.ActualSpeedRightFrontLeft = mps;
						_wheelSpeedLogger.RecordCanFeedback(0x283, "RFL", rpm, mps);
						cart.RFLActualPos = ConvertR2MM(BitConverter.ToInt32(payload, 0) / 10000.0f);
					}
				},
				{ 0x284, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 8)
							return;

						float rpm = DecodeRpmFromPayload(payload);
						float mps = -ConvertRpm2Mps(rpm);
						cart.ActualSpeedRightFrontRight = mps;
						_wheelSpeedLogger.RecordCanFeedback(0x284, "RFR", rpm, mps);
						cart.RFRActualPos = ConvertR2MM(-BitConverter.ToInt32(payload, 0) / 10000.0f);
					}
				},
				{ 0x285, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 8)
							return;

						float rpm = DecodeRpmFromPayload(payload);
						float mps = ConvertRpm2Mps(rpm);
						cart.ActualSpeedLeftRearLeft = mps;
						_wheelSpeedLogger.RecordCanFeedback(0x285, "LRL", rpm, mps);
						cart.LRLActualPos = ConvertR2MM(BitConverter.ToInt32(payload, 0) / 10000.0f);
					}
				},
				{ 0x286, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 8)
							return;

						float rpm = DecodeRpmFromPayload(payload);
						float mps = -ConvertRpm2Mps(rpm);
						cart.ActualSpeedLeftRearRight = mps;
						_wheelSpeedLogger.RecordCanFeedback(0x286, "LRR", rpm, mps);
						cart.LRRActualPos = ConvertR2MM(-BitConverter.ToInt32(payload, 0) / 10000.0f);
					}
				},
				{ 0x287, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 8)
							return;

						float rpm = DecodeRpmFromPayload(payload);
						float mps = ConvertRpm2Mps(rpm);
						cart.ActualSpeedRightRearLeft = mps;
						_wheelSpeedLogger.RecordCanFeedback(0x287, "RRL", rpm, mps);
						cart.RRLActualPos = ConvertR2MM(BitConverter.ToInt32(payload, 0) / 10000.0f);
					}
				},
				{ 0x288, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 8)
							return;

						float rpm = DecodeRpmFromPayload(payload);
						float mps = -ConvertRpm2Mps(rpm);
						cart.ActualSpeedRightRearRight = mps;
						_wheelSpeedLogger.RecordCanFeedback(0x288, "RRR", rpm, mps);
						cart.RRRActualPos = ConvertR2MM(-BitConverter.ToInt32(payload, 0) / 10000.0f);
					}
				},
				{ 0x289, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 8)
							return;

						float rpm = DecodeRpmFromPayload(payload);
						// Arm feedback updates speed and position without logging and without
						// negation.
						cart.ActualSpeedLeftArm = ConvertRpm2Mps(rpm);
						cart.ActualPosLeftArm = ConvertR2MM(BitConverter.ToInt32(payload, 0) / 10000.0f);
					}
				},
				{ 0x28A, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 8)
							return;

						float rpm = DecodeRpmFromPayload(payload);
						cart.ActualSpeedRightArm = ConvertRpm2Mps(rpm);
						cart.ActualPosRightArm = ConvertR2MM(BitConverter.ToInt32(payload, 0) / 10000.0f);

					}
				},
				{ 0x181, msg =>
					{
						var payload = msg.Payload;
						// The current is read from bytes 5 and 6 as a 0.001-scaled value, so 7 bytes
						// are needed.
						if (payload == null || payload.Length < 7)
							return;

						// Bytes 0-1 hold the state, 2-3 the error code and 5-6 the current; byte 4
						// is not read, and a non-zero error code here holds the enable sequence
						// back at stage 1.
						cart.LeftFrontLeftStateCode = BitConverter.ToInt16(payload, 0);
						cart.LeftFrontLeftErrorCode = BitConverter.ToInt16(payload, 2);
						cart.LeftFrontLeftElectric = BitConverter.ToInt16(payload, 5) * 0.001f;

					}
				},
				{ 0x182, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 7)
							return;

						cart.LeftFrontRightStateCode = BitConverter.ToInt16(payload, 0);
						cart.LeftFrontRightErrorCode = BitConverter.ToInt16(payload, 2);
						cart.LeftFrontRightElectric = BitConverter.ToInt16(payload, 5) * 0.001f;
					}
				},
				{ 0x183, msg =>
					{

						var payload = msg.Payload;
						if (payload == null || payload.Length < 7)
							return;

						cart.RightFrontLeftStateCode = BitConverter.ToInt16(payload, 0);
						cart.RightFrontLeftErrorCode = BitConverter.ToInt16(payload, 2);
						cart.RightFrontLeftElectric = BitConverter.ToInt16(payload, 5) * 0.001f;
					}
				},
				{ 0x184, msg =>
					{

						var payload = msg.Payload;
						if (payload == null || payload.Length < 7)
							return;

						cart.RightFrontRightStateCode = BitConverter.ToInt16(payload, 0);
						cart.RightFrontRightErrorCode = BitConverter.ToInt16(payload, 2);
						cart.RightFrontRightElectric = BitConverter.ToInt16(payload, 5) * 0.001f;
					}
				},
				{ 0x185, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 7)
							return;

						cart.LeftRearLeftStateCode = BitConverter.ToInt16(payload, 0);
						cart.LeftRearLeftErrorCode = BitConverter.ToInt16(payload, 2);
						cart.LeftRearLeftElectric = BitConverter.ToInt16(payload, 5) * 0.001f;
					}
				},
				{ 0x186, msg =>
					{

						var payload = msg.Payload;
						if (payload == null || payload.Length < 7)
							return;

						cart.LeftRearRightStateCode = BitConverter.ToInt16(payload, 0);
						cart.LeftRearRightErrorCode = BitConverter.ToInt16(payload, 2);
						cart.LeftRearRightElectric = BitConverter.ToInt16(payload, 5) * 0.001f;
					}
				},
				{ 0x187, msg =>
					{

						var payload = msg.Payload;
						if (payload == null || payload.Length < 7)
							return;

						cart.RightRearLeftStateCode = BitConverter.ToInt16(payload, 0);
						cart.RightRearLeftErrorCode = BitConverter.ToInt16(payload, 2);
						cart.RightRearLeftElectric = BitConverter.ToInt16(payload, 5) * 0.001f;
					}
				},
				{ 0x188, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 7)
							return;

						cart.RightRearRightStateCode = BitConverter.ToInt16(payload, 0);
						cart.RightRearRightErrorCode = BitConverter.ToInt16(payload, 2);
						cart.RightRearRightElectric = BitConverter.ToInt16(payload, 5) * 0.001f;

					}
				},
				{ 0x189, msg =>
					{

						var payload = msg.Payload;
						if (payload == null || payload.Length < 7)
							return;

						cart.LeftArmStateCode = BitConverter.ToInt16(payload, 0);
						cart.LeftArmErrorCode = BitConverter.ToInt16(payload, 2);
						cart.LeftArmElectric = BitConverter.ToInt16(payload, 5) * 0.001f;
					}
				},
				{ 0x18A, msg =>
					{

						var payload = msg.Payload;
						if (payload == null || payload.Length < 7)
							return;

						cart.RightArmStateCode = BitConverter.ToInt16(payload, 0);
						cart.RightArmErrorCode = BitConverter.ToInt16(payload, 2);
						cart.RightArmElectric = BitConverter.ToInt16(payload, 5) * 0.001f;
					}
				},
				{ 0x18B, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 4)
							return;

						cart.ActualThLeftFront = BitConverter.ToInt32(payload, 0);
						// A raw value below 16384 maps linearly, so 2048 gives 2048 / 4096 / 5 *
						// 360 = 36 degrees before the bias is subtracted; values of 16384 or more
						// are offset first.
						cart.ActualThLeftFront = (cart.ActualThLeftFront >= 16384) ? ((cart.ActualThLeftFront - 98303f) / 4096f) / 5 * 360f - cart.ThBiasLeftFront : (cart.ActualThLeftFront / 4096f) / 5 * 360f - cart.ThBiasLeftFront;
					}
				},
				{ 0x18C, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 4)
							return;

						int data = BitConverter.ToInt32(payload, 0);
						// Same mapping as 0x18B, but the raw int is kept in a local instead of
						// being stored in the cart first.
						cart.ActualThRightFront = (data >= 16384) ? ((data - 98303) / 4096f) / 5 * 360f - cart.ThBiasRightFront: ((data) / 4096f) / 5 * 360f - cart.ThBiasRightFront;
					}
				},
				{ 0x18D, msg =>
					{

						var payload = msg.Payload;
						if (payload == null || payload.Length < 4)
							return;

						cart.ActualThLeftRear = BitConverter.ToInt32(payload, 0);
						cart.ActualThLeftRear = (cart.ActualThLeftRear >= 16384) ? (cart.ActualThLeftRear - 98303f) / 4096f / 5 * 360f - cart.ThBiasLeftRear: (cart.ActualThLeftRear) / 4096f / 5 * 360f - cart.ThBiasLeftRear;
						
					}
				},
				{ 0x18E, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 4)
							return;

						cart.ActualThRightRear = BitConverter.ToInt32(payload, 0);
						cart.ActualThRightRear = (cart.ActualThRightRear >= 16384) ? (cart.ActualThRightRear - 98303f) / 4096f / 5 * 360f - cart.ThBiasRightRear : (cart.ActualThRightRear) / 4096f / 5 * 360f - cart.ThBiasRightRear;
					}
				},
				{ 0x701, msg =>
					{
						// Keeps only the first byte of each 0x701-0x70A frame as that drive's
						// remote code.
						var payload = msg.Payload;
						if (payload == null || payload.Length < 1)
							return;
						cart.LFLRemoteCode = payload[0];
					}
				},
				{ 0x702, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 1)
							return;
						cart.LFRRemoteCode = payload[0];
					}
				},
				{ 0x703, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 1)
							return;
						cart.RFLRemoteCode = payload[0];
					}
				},
				{ 0x704, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 1)
							return;
						cart.RFRRemoteCode = payload[0];
					}
				},
				{ 0x705, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 1)
							return;
						cart.LRLRemoteCode = payload[0];
					}
				},
				{ 0x706, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 1)
							return;
						cart.LRRRemoteCode = payload[0];
					}
				},
				{ 0x707, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 1)
							return;
						cart.RRLRemoteCode = payload[0];
					}
				},
				{ 0x708, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 1)
							return;
						cart.RRRRemoteCode = payload[0];
					}
				},
				{ 0x709, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 1)
							return;
						cart.LArmRemoteCode = payload[0];
					}
				},
				{ 0x70A, msg =>
					{
						var payload = msg.Payload;
						if (payload == null || payload.Length < 1)
							return;
						cart.RArmRemoteCode = payload[0];
					}
				}
			};
		}

		
		/// <summary>
		/// Builds one standard-ID frame; a data frame always declares 8 bytes, an RTR frame
		/// declares 0, and a null payload becomes an empty array.
		/// </summary>
		private MCUSerialBridgeError Write_MCU_CAN(byte port, ushort standardId, byte[] data, bool RTR = false, uint timeout = 2)
		{

			CANMessage sendMsg = new CANMessage
			{
				ID = standardId,
				RTR = RTR,
				DLC = RTR ? (byte)0 : (byte)8,
				Payload = data ?? new byte[] { }
			};
			// The bridge result is returned, but the calls in Operation discard it, so a failed
			// write is not retried within that cycle.
			return cart.Bridge.WriteCAN(port, sendMsg, timeout);
		}
	}
}
