/*
 * Placed on a cart definition field, it names the upper IO field that drives it and the
 * GhostComponentUpdater type that simulates it.
 */
using System;

namespace DaldaVel.Medulla.Chassis
{
    /// <summary>
    /// 为传入的下层IO变量选择响应类型
    /// </summary>
    public class GhostComponentAttribute: Attribute
    {
        public string upperIOName;
        public Type updaterType;
        public GhostComponentAttribute(string upperIOName, Type updaterType)
        {
            this.upperIOName = upperIOName;
            this.updaterType = updaterType;
        }
    }
}
