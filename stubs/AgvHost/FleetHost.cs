// The fleet host's part of the start: runs the mission on the stand-in map and takes the operator's
// mission commands: its buttons, new deliveries, their cancelling and rescheduling.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DaldaVel.Simple.MissionTypes;
using SimpleCore;

namespace AgvHost
{
    public static class FleetHost
    {
        public static void AddCommands(Dictionary<string, Action<string[]>> commands, TextWriter output)
        {
            var mission = new ExampleDelivery();
            AbstractChainedDelivery.AbstractDelivery Delivery(string id) => mission.GetDeliveries(true, true).Single(d => d.id == int.Parse(id));
            commands["mission"] = w => mission.GetType().GetMethods()
                .Single(m => m.GetCustomAttribute<MethodMemberAttribute>()?.Name == w[1]).Invoke(mission, null);
            commands["deliver"] = w =>
            {
                var d = new ExampleDelivery.Delivery { src = int.Parse(w[1]), dst = int.Parse(w[2]), selectorKeys = w.Skip(3).ToList() };
                mission.Enqueue(d);
                output.WriteLine("delivery " + d.id);
            };
            commands["deliveries"] = _ =>
            {
                output.WriteLine(mission.status.status);
                foreach (var d in mission.GetDeliveries(true, true))
                    output.WriteLine($"{d.id} {d.src}->{d.dst} {d.GetStatus()} car:{d.usingCar?.id} {d.stuckReason}");
            };
            commands["cancel"] = w => output.WriteLine(Delivery(w[1]).Cancel());
            commands["reschedule"] = w => output.WriteLine(Delivery(w[1]).Reschedule(w.Length > 2 && bool.Parse(w[2])));
            commands["cars"] = _ =>
            {
                foreach (var car in SimpleLib.GetAllCars())
                    output.WriteLine($"{car.id} {car.name} at {car.GetLastSite()} {car.tags}");
            };
        }
    }
}
