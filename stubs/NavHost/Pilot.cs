// Stands in for the navigation host's pilot framework (ClumsyCore.Pilot): the pilot definition it
// loads, the movements it drives and the movement tests it offers the operator, and the attributes
// by which it links the pilot's IO with the cart's.
using System;
using System.Collections.Generic;

namespace ClumsyCore.Pilot
{
    /// <summary>
    /// A pilot definition: the host calls Init once, then DriveStop and SecurityCheck in a loop.
    /// </summary>
    public abstract class PilotBase
    {
        /// <summary>What the pilot last reported of its drive.</summary>
        public string driveStatus;

        /// <summary>The host's command line; "cart Method args" calls a method of the cart.</summary>
        public static Action<string> CommandHandler;

        public virtual void Init()
        {
        }

        public virtual void DriveStop()
        {
        }

        public virtual void SecurityCheck()
        {
        }

        /// <summary>Hands a command to the host.</summary>
        public static void Call(string command)
        {
            if (CommandHandler == null) throw new InvalidOperationException("no host takes commands: " + command);
            CommandHandler(command);
        }
    }

    /// <summary>The operator-tunable settings of a pilot.</summary>
    public class PilotConfig
    {
    }

    /// <summary>A movement: its steps run by a DriveTask until one yields false; a movement that defines none has none.</summary>
    public abstract class MovementDefinition
    {
        public virtual IEnumerable<bool> Get()
        {
            yield break;
        }
    }

    /// <summary>A movement that hands its caller a ready object.</summary>
    public abstract class MovementDefinition<T>
    {
        public abstract T Get();
    }

    /// <summary>A test the operator starts by its [MovementTest] name.</summary>
    public abstract class MovementTest
    {
        public abstract void Test();

        public virtual void TestStop()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class MovementTestAttribute : Attribute
    {
        public string name;
    }

    /// <summary>A field the pilot writes and the cart reads.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class AsUpperIOAttribute : Attribute
    {
        public string desc;
        public bool upload;
        /// <summary>The field goes back to its default when the link stops.</summary>
        public bool timeOutReset;
    }

    /// <summary>A field the cart writes and the pilot reads.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class AsLowerIOAttribute : Attribute
    {
        public string desc;
        public bool upload;
        public bool timeOutReset;
    }
}
