/*
 * Declares the steer-wheel chassis interface as an abstract subclass of BasicInterface.
 */
using System.Net.Sockets;

using FundamentalLib.MotionFeedbackControllers;
using MedullaCore.AGV;
using DaldaVel.Clumsy.MotionControllers;
using DaldaVel.Clumsy.Tracks;
using ClumsyCore;

using DaldaVel.Medulla.Chassis.DiffWheeled;
using DaldaVel.Medulla.Chassis.DiffWheeled.ErrorHandling;

using DaldaVel.Medulla.Chassis.SteerWheeled;
using DaldaVel.Medulla.Chassis.SteerWheeled.ErrorHandling;

using DaldaVel.Medulla.Sensors.PositionSensors.FN1970;
using DaldaVel.Medulla.Chassis.Holonomic;

using System.Numerics;
using FundamentalLib;
using DaldaVel.Medulla.Sensors.PositionSensors;
using ClumsyCore.Tracks;
using ClumsyCore.Utilities;
using DaldaVel.Clumsy.MotorControllers;
using static DaldaVel.Clumsy.Utilities.RecipeUtility;
using ClumsyDance.Utilities;

namespace DaldaVel.Clumsy.AgvInterfaces
{
    /// <summary>
    /// The class adds no members of its own. It must be subclassed, and everything it offers is
    /// inherited from BasicInterface.
    /// </summary>
    public abstract class SteerWheelInterface : BasicInterface
    {
    }
}
