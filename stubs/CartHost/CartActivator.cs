// Stands in for the cart host's plug-in API (CartActivator): the cart definition base with its
// parameter file and control priorities, the scanned ladder routines and manual panels, their
// control items and the attributes by which the host finds IO fields, routines and buttons.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CartActivator
{
    public abstract class CartDefinition
    {
        /// <summary>Where SaveParams writes and LoadParams reads the [AsInitParam] fields.</summary>
        public static string ParamFile = "cart_params.json";

        private static readonly ConcurrentDictionary<string, (int priority, DateTime time)> Claims = new();

        /// <summary>A claim on the controls lapses when its source has not renewed it for this long.</summary>
        public static TimeSpan ClaimLifetime = TimeSpan.FromMilliseconds(500);

        /// <summary>The highest priority claimed lately; 0 when only automatic control is left.</summary>
        public static int currentPriority =>
            Claims.Values.Where(c => DateTime.Now - c.time < ClaimLifetime).Select(c => c.priority).DefaultIfEmpty(0).Max();

        /// <summary>Renews who's claim at priority; true while nothing higher holds the controls.</summary>
        public static bool testPriority(int priority, string who)
        {
            Claims[who] = (priority, DateTime.Now);
            return priority >= currentPriority;
        }

        public virtual void Init()
        {
        }

        private FieldInfo[] ParamFields() =>
            GetType().GetFields().Where(f => f.IsDefined(typeof(AsInitParamAttribute))).ToArray();

        public void SaveParams()
        {
            var values = new JObject();
            foreach (var field in ParamFields())
                values[field.Name] = field.GetValue(this) == null ? null : JToken.FromObject(field.GetValue(this));
            File.WriteAllText(ParamFile, values.ToString(Formatting.Indented));
        }

        /// <summary>Sets the [AsInitParam] fields the parameter file holds; the others keep their values.</summary>
        public void LoadParams()
        {
            if (!File.Exists(ParamFile)) return;
            var values = JObject.Parse(File.ReadAllText(ParamFile));
            foreach (var field in ParamFields())
                if (values.TryGetValue(field.Name, out var value))
                    field.SetValue(this, value.ToObject(field.FieldType));
        }
    }

    /// <summary>
    /// A routine the host scans every scanInterval ms. Its helpers keep their state per call site.
    /// </summary>
    public abstract class LadderLogic<T> where T : CartDefinition
    {
        public T cart;

        private class Site
        {
            public DateTime? Since;
            public bool Done;
            public object Value;
            public int Index;
        }

        private readonly ConcurrentDictionary<string, Site> _sites = new();

        private Site At(string file, int line) => _sites.GetOrAdd(file + ":" + line, _ => new Site());

        public abstract void Operation(int iteration);

        /// <summary>Runs act once when condition has held ms milliseconds; armed again when it turns false.</summary>
        public void TriggerOnce(bool condition, int ms, Action act,
            [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            var site = At(file, line);
            if (!condition)
            {
                site.Since = null;
                site.Done = false;
                return;
            }
            site.Since ??= DateTime.Now;
            if (site.Done || (DateTime.Now - site.Since.Value).TotalMilliseconds < ms) return;
            site.Done = true;
            act();
        }

        /// <summary>Runs onChange with the new value when it differs from the one seen last scan.</summary>
        public void TriggerIfChanged<V>(Func<V> get, Action<V> onChange,
            [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            var site = At(file, line);
            var value = get();
            var changed = site.Done && !Equals(site.Value, value);
            site.Value = value;
            site.Done = true;
            if (changed) onChange(value);
        }

        /// <summary>Steps value through states, one step every ms milliseconds.</summary>
        public void FlipFlop(ref string value, int ms, string[] states,
            [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => value = Flip(ms, states, file, line);

        /// <summary>Alternates value between a and b every ms milliseconds.</summary>
        public void FlipFlop(ref int value, int ms, int a, int b,
            [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => value = Flip(ms, new[] { a, b }, file, line);

        private V Flip<V>(int ms, V[] states, string file, int line)
        {
            var site = At(file, line);
            site.Since ??= DateTime.Now;
            if ((DateTime.Now - site.Since.Value).TotalMilliseconds >= ms)
            {
                site.Index = (site.Index + 1) % states.Length;
                site.Since = DateTime.Now;
            }
            return states[site.Index % states.Length];
        }
    }

    /// <summary>An operator panel whose control items the host sets before each Operation.</summary>
    public abstract class ManualController
    {
        public string statusText = "";
        /// <summary>Milliseconds between two Operation calls.</summary>
        public double interval = 50;

        public abstract void Operation();
    }

    public abstract class ManualController<T> : ManualController where T : CartDefinition
    {
        public T cart;
    }

    public class Stick
    {
        public float x, y;
    }

    public class Throttle
    {
        public float val;
    }

    public class Switch
    {
        public bool on;
    }

    public class Button
    {
        public bool pressed;
    }

    public class DThrottle
    {
        public float dval;
    }

    public enum ControlItemLayoutPolicy
    {
        Static
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class AsControlItemAttribute : Attribute
    {
        public string name, keyboard;
        public int LayoutRow, LayoutCol;
        public ControlItemLayoutPolicy LayoutPolicy;
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class AsUpperIOAttribute : Attribute
    {
        public string desc;
        public bool timeOutReset;
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class AsLowerIOAttribute : Attribute
    {
        public string desc;
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class AsInitParamAttribute : Attribute
    {
        public string desc;
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class IOObjectMonitorAttribute : Attribute
    {
        public string desc;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class IOObjectUtilityAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class UseLadderLogicAttribute : Attribute
    {
        public Type logic;
        public int scanInterval = 100;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class UseManualControllerAttribute : Attribute
    {
        public Type manualController;
    }
}
