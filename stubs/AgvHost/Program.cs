// The start: stands in for the host programs that load the project's cart definition and pilot
// definition, link them and take the operator's commands, one per line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CartActivator;

namespace AgvHost
{
    public class Host
    {
        static readonly string[] ProjectAssemblies = { "MedullaAdapter", "MultiWheelC", "DaldaVel" };

        public readonly Type CartType, PilotType;
        public readonly CartHost Cart;
        readonly TextWriter output;
        readonly Dictionary<string, Action<string[]>> commands = new();
        bool running = true;

        public Host(string cartName, string pilotName, TextWriter output)
        {
            this.output = output;
            CartType = FindType(cartName);
            PilotType = FindType(pilotName);
            output.WriteLine("cart definition: " + (CartType?.FullName ?? "none (" + cartName + " is not built)"));
            output.WriteLine("pilot definition: " + (PilotType?.FullName ?? "none (" + pilotName + " is not built)"));
            commands["quit"] = _ => running = false;
            FleetHost.AddCommands(commands, output);
            if (CartType == null) return;
            Cart = new CartHost(CartType);
            commands["get"] = w => output.WriteLine(CartField(w[1]).GetValue(Cart.Cart));
            commands["set"] = w => CartField(w[1]).SetValue(Cart.Cart, Convert.ChangeType(w[2], CartField(w[1]).FieldType));
            commands["utility"] = w => CartType.GetMethods().Single(m => m.Name == w[1] && m.IsDefined(typeof(IOObjectUtilityAttribute))).Invoke(Cart.Cart, null);
            if (Cart.Panel != null)
                commands["control"] = w => Cart.Control(w[1], w.Skip(2).ToArray());
            // The pilot side's commands, "cart <method> <args…>", call a method of the cart.
            ClumsyCore.Pilot.PilotBase.CommandHandler = line =>
            {
                var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var method = CartType.GetMethods().Single(m => m.Name == w[1] && m.GetParameters().Length == w.Length - 2);
                method.Invoke(Cart.Cart, method.GetParameters().Select((p, i) => Convert.ChangeType(w[i + 2], p.ParameterType, System.Globalization.CultureInfo.InvariantCulture)).ToArray());
            };
        }

        FieldInfo CartField(string name) => CartType.GetField(name) ?? throw new ArgumentException("no cart field " + name);

        public static Type FindType(string name) =>
            ProjectAssemblies.Select(a => Assembly.Load(a).GetType(name)).FirstOrDefault(t => t != null) ?? Type.GetType(name);

        /// <summary>Reads commands until "quit" or the end of the input.</summary>
        public void Run(TextReader input)
        {
            string line;
            while (running && (line = input.ReadLine()) != null)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (!commands.TryGetValue(words[0], out var command))
                {
                    output.WriteLine("commands: " + string.Join(", ", commands.Keys));
                    continue;
                }
                try
                {
                    command(words);
                }
                catch (Exception e)
                {
                    output.WriteLine(words[0] + " failed: " + (e.InnerException ?? e).Message);
                }
            }
        }

        public static void Main(string[] args)
        {
            // The program's files (settings, cart parameters, ../chassis.json, logs) live beside it.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            FundamentalLib.PicoHttpServer.Port = ClumsyCore.Configuration.conf.HttpPort;
            try
            {
                ClumsyCore.LocalisationService.Start();
            }
            catch (System.Net.HttpListenerException e)
            {
                Console.WriteLine("localisation service not started: " + e.Message);
            }
            var host = new Host(args.ElementAtOrDefault(0) ?? "MedullaAdapter.DiverCartDefinition",
                args.ElementAtOrDefault(1) ?? "MultiWheelC.PilotDefinition", Console.Out);
            host.Run(Console.In);
            // The plug-ins' threads run for as long as the host does.
            Environment.Exit(0);
        }
    }
}
