/*
 * Base for updaters that implement Init and Update; CartDefinition is static and shared by every
 * instance. For example, ComponentName Lift in class LiftUpdater with identifier Speed gives
 * Ghost_Lift_LiftUpdater_Speed.
 */
using CartActivator;
using System.Reflection;

namespace DaldaVel.Medulla.Chassis
{
    public abstract class GhostComponentUpdater
    {
        public static BasicCartDefinition CartDefinition;
        public string UpperIOName;
        public string ComponentName;
        protected FieldInfo UpperIOFieldInfo;
        protected FieldInfo ComponentFieldInfo;
        public abstract void Init();
        public abstract void Update();

        protected string GenParameterIdentifier(string identifier)
        {
            return  $"Ghost_{ComponentName}_{GetType().Name}_{identifier}";
        }
    }
}
