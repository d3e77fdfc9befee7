// The navigation host's part of the start: makes the pilot definition with its config, links its
// IO with the cart's by field name, calls Init, runs DriveStop and SecurityCheck in a loop, and
// finds the movement tests the operator can run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ClumsyCore.Pilot;
using Newtonsoft.Json;

namespace AgvHost
{
    public class PilotHost
    {
        /// <summary>Milliseconds between two IO links, and without a pilot round before the link stops.</summary>
        public const int LinkInterval = 20, LinkTimeout = 500;
        /// <summary>The pilot's settings beside the program: the config fields it names replace their defaults.</summary>
        public const string ConfigFile = "pilot_config.json";

        public readonly PilotBase Pilot;
        private DateTime _lastRound = DateTime.Now;

        public PilotHost(Type pilotType, object cart)
        {
            // The host sets the pilot's config, read from its settings file, before making it.
            foreach (var conf in pilotType.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                         .Where(f => typeof(PilotConfig).IsAssignableFrom(f.FieldType)))
            {
                var config = Activator.CreateInstance(conf.FieldType);
                if (File.Exists(ConfigFile)) JsonConvert.PopulateObject(File.ReadAllText(ConfigFile), config);
                conf.SetValue(null, config);
            }
            Pilot = (PilotBase)Activator.CreateInstance(pilotType);
            if (cart != null) Link(cart);
            Pilot.Init();
            new Thread(() =>
            {
                while (true)
                {
                    Pilot.DriveStop();
                    Pilot.SecurityCheck();
                    _lastRound = DateTime.Now;
                    Thread.Sleep(LinkInterval);
                }
            }) { IsBackground = true, Name = "Pilot-Loop" }.Start();
        }

        /// <summary>
        /// Every LinkInterval ms copies the pilot's [AsUpperIO] fields to the cart's fields of the
        /// same name, while no manual controller holds the cart, and the cart's to the pilot's
        /// [AsLowerIO] fields. Once the pilot has made no
        /// round for LinkTimeout ms the link stops, and the upper fields marked timeOutReset (on
        /// either side) go back to the values the cart started with.
        /// </summary>
        private void Link(object cart)
        {
            var links = new List<(FieldInfo pilot, FieldInfo cart, bool upper)>();
            var resets = new List<(FieldInfo field, object initial)>();
            foreach (var field in Pilot.GetType().GetFields())
            {
                var upper = field.GetCustomAttribute<AsUpperIOAttribute>();
                var lower = field.GetCustomAttribute<AsLowerIOAttribute>();
                var cartField = cart.GetType().GetField(field.Name);
                if (cartField == null || (upper == null && lower == null)) continue;
                links.Add((field, cartField, upper != null));
                if (upper?.timeOutReset == true || cartField.GetCustomAttribute<CartActivator.AsUpperIOAttribute>()?.timeOutReset == true)
                    resets.Add((cartField, cartField.GetValue(cart)));
            }
            new Thread(() =>
            {
                while (true)
                {
                    bool linked = (DateTime.Now - _lastRound).TotalMilliseconds < LinkTimeout;
                    bool automatic = CartActivator.CartDefinition.currentPriority == 0;
                    foreach (var (pilotField, cartField, upper) in links)
                    {
                        if (upper && linked && automatic) cartField.SetValue(cart, Convert.ChangeType(pilotField.GetValue(Pilot), cartField.FieldType));
                        else if (!upper) pilotField.SetValue(Pilot, Convert.ChangeType(cartField.GetValue(cart), pilotField.FieldType));
                    }
                    if (!linked)
                        foreach (var (field, initial) in resets)
                            field.SetValue(cart, initial);
                    Thread.Sleep(LinkInterval);
                }
            }) { IsBackground = true, Name = "IO-Link" }.Start();
        }

        /// <summary>The classes marked [MovementTest], by name.</summary>
        public static Dictionary<string, Type> MovementTests() =>
            Host.ProjectAssemblies.SelectMany(a => Assembly.Load(a).GetTypes())
                .Select(t => (type: t, test: t.GetCustomAttribute<MovementTestAttribute>()))
                .Where(t => t.test != null)
                .ToDictionary(t => t.test.name, t => t.type);
    }
}
