using System.Reflection;

namespace DaldaVel.Medulla.Chassis
{
    /// <summary>
    /// 上层IO更新基类
    /// </summary>
    public abstract class GhostComponentUpdater
    {
        /// <summary>
        /// 车体定义的静态实例
        /// </summary>
        public static BasicCartDefinition CartDefinition;

        /// <summary>
        /// 上层IO变量名称
        /// </summary>
        public string UpperIOName;

        /// <summary>
        /// 响应类型Response 变量名称
        /// </summary>
        public string ComponentName;

        /// <summary>
        /// 上层IO的变量反射
        /// </summary>
        protected FieldInfo UpperIOFieldInfo;

        /// <summary>
        /// 响应变量的反射
        /// </summary>
        protected FieldInfo ComponentFieldInfo;

        /// <summary>
        /// 初始化
        /// </summary>
        public abstract void Init();
        /// <summary>
        /// 在IO更新前执行
        /// </summary>
        public abstract void Update();

        /// <summary>
        /// 利用属性反射生成相应的参数标识符
        /// </summary>
        /// <param name="identifier"></param>
        /// <returns></returns>
        protected string GenParameterIdentifier(string identifier)
        {
            // Builds the name of the cart field that holds a tuning value, for example
            // "Ghost_ActualSpeed_GhostPIDUpdater_kp". Renaming the component field or the updater
            // class silently breaks the lookup, and the default is used instead.
            return "Ghost_" + this.ComponentName + "_" + this.GetType().Name + "_" + identifier;
        }
    }
}
