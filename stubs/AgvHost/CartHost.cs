// The cart host's part of the start: makes the cart definition, sets its parameters from the
// parameter file, calls Init, scans each [UseLadderLogic] routine every scanInterval ms and runs
// the [UseManualController] panel while the operator holds its control items.
using System;
using System.Collections.Generic;
using System.IO;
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
        /// <summary>The panel's claim on the controls: below the RC transmitter's 5.</summary>
        public const int PanelPriority = 4;

        public CartHost(Type cartType)
        {
            // A cart that ships its chassis file (<cart>.chassis.json beside the program) finds it
            // where its chassis is read from, unless one is there already.
            var chassis = Path.Combine(AppContext.BaseDirectory, cartType.Name + ".chassis.json");
            if (File.Exists(chassis) && !File.Exists("../chassis.json")) File.Copy(chassis, "../chassis.json");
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
            // While its stick is off centre or a button is pressed the panel claims the controls and
            // runs; once released it runs one last time (the stop) and leaves the cart alone.
            bool held = false;
            var items = ControlItems(Panel).Select(f => f.GetValue(Panel)).ToArray();
            Scan(panel.manualController.Name, (int)Panel.interval, _ =>
            {
                bool wasHeld = held;
                held = items.Any(item =>
                    item is Stick stick && (stick.x != 0 || stick.y != 0) || item is Button button && button.pressed);
                if ((held || wasHeld) && CartDefinition.testPriority(PanelPriority, panel.manualController.Name))
                    Panel.Operation();
            });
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
