/*
 * Abstract base for steer-wheel AGV interfaces that adds no members; everything it has comes from
 * BasicInterface.
 */
using ClumsyCore;
using ClumsyCore.Agv;
using ClumsyCore.Utilities;
using FundamentalLib;
using DaldaVel.Clumsy.MotionControllers;
using DaldaVel.Medulla.Chassis;
using OpenCvSharp;
using System.Numerics;

namespace DaldaVel.Clumsy.AgvInterfaces
{
    public abstract class SteerWheelInterface : BasicInterface
    {
    }
}
