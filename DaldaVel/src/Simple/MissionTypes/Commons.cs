/*
 * Reads car status values and chooses a route to the nearest matching site. CarStatu and CarValue
 * look up a key in car.status.enums and fall back to "0"; CarValue parses the result as a double.
 * SimpleToNearestPlan goes through every site that passes the test and skips sites in conflict
 * with other cars or with the car's area. For each remaining site it builds a SegmentPlan and
 * keeps the one with the shortest route.
 */
using DaldaVel.Simple.MissionTypes;
using FundamentalLib;
using SimpleComposer.Compiler;
using SimpleComposer.RCS;
using SimpleCore;
using SimpleCore.App;
using SimpleCore.Backend;
using SimpleCore.Compiler;
using SimpleCore.PropType;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DaldaVel.Simple.MissionTypes
{
    public class Commons
    {
        public static String CarStatu(Car car, String key)
        {
            String result = "0";
            // A null car yields "0" rather than throwing.
            if (car == null) return result;
            if (car.status.enums.TryGetValue(key, out var r)) result = r;
            return result;
        }

        public static double CarValue(Car car, String key)
        {
            // For cars whose name holds either marker string, soc is read from the car's fields
            // and defaults to 100 when absent.
            if (key == "soc" && (car.name.Contains("模拟") || car.name.ToLower().Contains("sim"))) return car.fields.TryGetValue("soc", out var a) ? double.Parse(a) : 100;
            String result = "0";
            if (car.status.enums.TryGetValue(key, out var r)) result = r;
            // A missing key parses "0" and returns 0.
            return double.Parse(result);
        }
       
        public static object PlanSession = new();

        public static SegmentPlan SimpleToNearestPlan(AbstractCar car, Func<Site, bool> test, int srcID = -1, bool disableConfliction = false)
        {
            var minDist = float.MaxValue;
            SegmentPlan plan = null;
            foreach (var dest in SimpleLib.GetAllSites())
            {
                if (!test(dest)) continue; var lockConflict = false;
                foreach (var v in SimpleLib.GetAllCars())
                {
                    // A site conflicts when another car carries it as its "dest" tag or holds a
                    // lock on it.
                    if (v != car) if ((v.tags.Contains("dest") && v.tags.IsEqual("dest", dest.id.ToString())) || v.status.holdingLocks.Contains(dest.id)) lockConflict = true;
                    // Unless the name holds the marker, a car without haveCoordination makes every
                    // site conflict while any car exists.
                    if (!car.name.Contains("模拟")/*如果目标车是模拟车就无所谓其他的情况*/) if (!((Car)car).haveCoordination/*和协调控制上下线冲突的情况*/) lockConflict = true;
                    if (((Car)car).fields.ContainsKey("areaCar"))/*和库区工单冲突的情况*/
                    {
                        string destArea = dest.fields.ContainsKey("areaSite") ? dest.fields["areaSite"] : "-1";
                        // A site with no areaSite, or "-1", skips the area check.
                        if (((Car)car).fields["areaCar"] != destArea && destArea != "-1"/*-1表示无需判断*/&&!car.name.Contains("模拟车")) lockConflict = true;
                    }
                }
                if (lockConflict) continue; var tempPlan = new SegmentPlan() { usingCar = car };
                if (disableConfliction) tempPlan.fields["forbid_cross"] = "false";
                try
                {
                    // srcID of -1 means the route starts at the car's last site.
                    var dist = tempPlan.FindRoute(SimpleLib.GetSite(srcID == -1 ? car.GetLastSite() : srcID), SimpleLib.GetSite(dest.id));
                    Hedingben.ToastText($"find route {dist} of car{car.id}[src={car.GetLastSite()},dest={dest.id}]");


                    // Example: distances 12, 8 and 15 keep the plan for 8; a site whose FindRoute
                    // throws is skipped.
                    if (dist < minDist) { minDist = dist; plan = tempPlan; }
                }
                catch { }
            }
            // Null when no site passes the test, avoids conflict and yields a route.
            return plan;
        }
    }
}
