// The start: stands in for the host programs that load the project's cart definition and pilot
// definition, link them and take the operator's commands, one per line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CartActivator;

namespace AgvHost
{
    public class Host
    {
        public static readonly string[] ProjectAssemblies = { "MedullaAdapter", "MultiWheelC", "DaldaVel" };

        public readonly Type CartType, PilotType;
        public readonly CartHost Cart;
        // A running movement test's prompts take the next input lines.
        readonly BlockingCollection<string> answers = new();
        int asked, answered;
        Thread testThread;
        ClumsyCore.Pilot.MovementTest test;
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
            if (CartType != null) Cart = new CartHost(CartType);
            if (PilotType != null) StartPilot();
            if (CartType == null) return;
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
                method.Invoke(Cart.Cart, Arguments(method, w.Skip(2).ToArray()));
            };
        }

        /// <summary>The method's arguments read from words; a float[] (params) takes the remaining words.</summary>
        static object[] Arguments(MethodInfo method, string[] words)
        {
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            return method.GetParameters().Select((p, i) => p.ParameterType == typeof(float[])
                ? words.Skip(i).Select(v => float.Parse(v, culture)).ToArray()
                : Convert.ChangeType(words[i], p.ParameterType, culture)).ToArray();
        }

        void StartPilot()
        {
            ClumsyCore.UI.ReadLine = prompt =>
            {
                output.WriteLine(prompt);
                Interlocked.Increment(ref asked);
                return answers.Take();
            };
            new PilotHost(PilotType, Cart?.Cart); // it runs on its own threads
            var tests = PilotHost.MovementTests();
            var agv = FindType("MultiWheelC.AGV");
            commands["tests"] = _ => output.WriteLine(string.Join(Environment.NewLine, tests.Keys));
            commands["test"] = w =>
            {
                var name = string.Join(' ', w.Skip(1));
                test = (ClumsyCore.Pilot.MovementTest)Activator.CreateInstance(tests[name]);
                var running = test;
                testThread = new Thread(() =>
                {
                    try
                    {
                        running.Test();
                        output.WriteLine($"test {name} done");
                    }
                    catch (Exception e)
                    {
                        output.WriteLine($"test {name} ended: {e.Message}");
                    }
                }) { IsBackground = true };
                testThread.Start();
                AwaitTest();
            };
            commands["stop"] = _ => test?.TestStop();
            commands["pose"] = _ =>
            {
                var pose = ClumsyCore.Interfaces.DetourInterface.getCartLocation();
                output.WriteLine($"{pose.x:0.0} {pose.y:0.0} {pose.th:0.0}");
            };
            // The fleet's orders to the vehicle: "agv <order> <arguments…>", the last ones filling a params array.
            if (agv == null) return;
            var orders = Activator.CreateInstance(agv);
            commands["agv"] = w =>
            {
                var order = agv.GetMethods().Single(m => m.Name == w[1]);
                order.Invoke(orders, Arguments(order, w.Skip(2).ToArray()));
            };
        }

        /// <summary>Gives a running test up to half a second to ask for its next answer.</summary>
        void AwaitTest()
        {
            for (int i = 0; i < 50 && asked == answered && testThread.IsAlive; i++) Thread.Sleep(10);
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
                if (asked > answered)
                {
                    answered++;
                    answers.Add(line);
                    AwaitTest();
                    continue;
                }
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
