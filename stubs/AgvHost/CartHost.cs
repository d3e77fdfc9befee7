// The cart host's part of the start: makes the cart definition, sets its parameters from the
// parameter file, calls Init, scans each [UseLadderLogic] routine every scanInterval ms and runs
// the [UseManualController] panel, whose control items the operator sets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using CartActivator;
using FundamentalLib;

namespace AgvHost
{
    public class CartHost
    {
        public readonly CartDefinition Cart;
        public readonly ManualController Panel;
        public readonly List<object> Routines = new();

        public CartHost(Type cartType)
        {
            Cart = (CartDefinition)Activator.CreateInstance(cartType);
            Cart.LoadParams();
            Cart.Init();
            foreach (var use in cartType.GetCustomAttributes<UseLadderLogicAttribute>())
            {
                var routine = Activator.CreateInstance(use.logic);
                use.logic.GetField("cart").SetValue(routine, Cart);
                var operation = use.logic.GetMethod("Operation");
                Routines.Add(routine);
                Scan(use.logic.Name, use.scanInterval, i => operation.Invoke(routine, new object[] { i }));
            }
            var panel = cartType.GetCustomAttribute<UseManualControllerAttribute>();
            if (panel == null) return;
            Panel = (ManualController)Activator.CreateInstance(panel.manualController);
            panel.manualController.GetField("cart").SetValue(Panel, Cart);
            foreach (var item in ControlItems(Panel))
                item.SetValue(Panel, Activator.CreateInstance(item.FieldType));
            Scan(panel.manualController.Name, (int)Panel.interval, _ => Panel.Operation());
        }

        public static IEnumerable<FieldInfo> ControlItems(object panel) =>
            panel.GetType().GetFields().Where(f => f.IsDefined(typeof(AsControlItemAttribute)));

        private static void Scan(string name, int interval, Action<int> operation)
        {
            new Thread(() =>
            {
                for (int iteration = 0; ; iteration++)
                {
                    try
                    {
                        operation(iteration);
                    }
                    catch (Exception e)
                    {
                        DLog.Log(e.ToString(), name);
                    }
                    Thread.Sleep(interval);
                }
            }) { IsBackground = true, Name = name }.Start();
        }

        /// <summary>Sets a control item's values in field order: "SpeedPad 0 0.5" sets x and y.</summary>
        public void Control(string itemName, params string[] values)
        {
            var item = ControlItems(Panel).Single(f => f.Name == itemName).GetValue(Panel);
            var fields = item.GetType().GetFields();
            for (int i = 0; i < values.Length; i++)
                fields[i].SetValue(item, Convert.ChangeType(values[i], fields[i].FieldType));
        }
    }
}
