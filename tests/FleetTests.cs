/*
 * Integration tests that run an ExampleDelivery mission against a fleet map reloaded from the test
 * output folder before each test, so car positions, tags and locks start over every time. A test
 * enqueues deliveries, starts the process with Execute, and polls with Eventually until the
 * deliveries reach the wanted state. It then checks callback order, the car used, car sites, tags
 * and pending locks. Park moves a car by hand before the mission starts, and Dispose stops the
 * mission loop after each test. The last test calls the Commons helpers directly, without a
 * mission.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AgvHost;
using DaldaVel.Simple.MissionTypes;
using SimpleCore;
using Xunit;

namespace Tests
{
    /// <summary>Each test runs on a fresh copy of the stand-in map: car 1 (with a fork) at site 1, car 2 at give-way site 7.</summary>
    public class FleetTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own mission
        /// object.
        /// </summary>
        readonly ExampleDelivery mission = new();

        /// <summary>
        /// The map returned by Load is not used here; two tests reload it themselves to change
        /// hopMillis.
        /// </summary>
        public FleetTests() => SimpleLib.Load(Path.Combine(AppContext.BaseDirectory, "fleet_map.json"));

        /// <summary>
        /// Stopping here ends the loop that Execute started, so it cannot act on the next test's
        /// freshly loaded map.
        /// </summary>
        public void Dispose() => mission.Stop();

        /// <summary>
        /// A direct cast: if GetCar returns anything but a Car, it throws InvalidCastException.
        /// </summary>
        static Car Car(int id) => (Car)SimpleLib.GetCar(id);

        /// <summary>
        /// Checks the condition before each 50 ms sleep and returns true on the first success.
        /// After 15 s it returns false, which the callers turn into a failure with Assert.True.
        /// </summary>
        static bool Eventually(Func<bool> condition)
        {
            for (var until = DateTime.Now.AddSeconds(15); DateTime.Now < until; Thread.Sleep(50))
                if (condition()) return true;
            return false;
        }

        /// <summary>
        /// Replaces the car's held locks with just the one site and sets its siteID, so the
        /// scheduler sees the car standing there.
        /// </summary>
        static void Park(Car car, int site)
        {
            car.status.holdingLocks = new List<int> { site };
            car.siteID = site;
        }

        [Fact]
        public void StartedProcessCarriesADeliveryEndToEnd()
        {
            var events = new List<string>();
            // The fork selector limits the choice to car 1.
            var d = new ExampleDelivery.Delivery { src = 2, dst = 5, selectorKeys = { "fork" } };
            d.onStart = _ => events.Add("start");
            d.doneFetch = _ => events.Add("fetched");
            d.donePut = _ => events.Add("put");
            d.doneMission = _ => events.Add("done");
            // The delivery is queued before Execute, so the first loop pass already sees it.
            mission.Enqueue(d);
            mission.Execute();
            Assert.StartsWith("已启动", mission.status.status);
            Assert.True(Eventually(() => d.IsFinished()));
            // Each callback fires once, in this order: start, fetch, put, finish.
            Assert.Equal(new[] { "start", "fetched", "put", "done" }, events);
            Assert.Equal((1, 5, 5), (d.usingCar.id, Car(1).GetLastSite(), Car(1).siteID));
            Assert.True(Car(1).tags.Contains("idle") && !Car(1).tags.Contains("occupied"));
            // Finished deliveries leave the default listing but are still returned with
            // includeFinished.
            Assert.Empty(mission.GetDeliveries());
            Assert.Single(mission.GetDeliveries(includeFinished: true));
            // Once the loop has run, the status gains a loop counter after the prefix it started
            // with.
            Assert.Matches("已启动-循环[0-9]+", mission.status.status);
        }

        [Fact]
        public void StoppedProcessLeavesDeliveriesWaiting()
        {
            // Stop comes straight after Execute, so the loop is shut down before any delivery
            // exists.
            mission.Execute();
            mission.Stop();
            Assert.Equal("已关闭", mission.status.status);
            Thread.Sleep(1100); // the loop ends after its pause
            var d = new ExampleDelivery.Delivery { src = 2, dst = 5 };
            mission.Enqueue(d);
            // 1.5 s is longer than one loop pause, so a loop that was still running would have
            // picked the delivery up by now.
            Thread.Sleep(1500);
            Assert.Equal(AbstractChainedDelivery.DeliveryStatus.Waiting, d.GetStatus());
        }

        [Fact]
        public void DeliveriesAreCancelledWhileWaitingAndRescheduledOrCancelledOnTheirWay()
        {
            // Reloading replaces the map the constructor loaded. Slower hops leave time for the
            // checks made between the stages of a delivery.
            SimpleLib.Load(Path.Combine(AppContext.BaseDirectory, "fleet_map.json")).hopMillis = 300; // a slow car
            var waiting = new ExampleDelivery.Delivery { src = 2, dst = 5, selectorKeys = { "lift" } }; // no car has a lift
            var moving = new ExampleDelivery.Delivery { src = 5, dst = 4, selectorKeys = { "fork" } };
            mission.Enqueue(waiting);
            mission.Enqueue(moving);
            mission.Execute();
            // A delivery that is still waiting has no running stage, so Reschedule returns false.
            Assert.False(waiting.Reschedule()); // nothing to reschedule yet
            Assert.True(waiting.Cancel());
            Assert.Equal(AbstractChainedDelivery.DeliveryStatus.Canceled, waiting.GetStatus());
            Assert.DoesNotContain(waiting, mission.GetDeliveries());
            // Cancelled deliveries are listed only when includeAborted is set.
            Assert.Contains(waiting, mission.GetDeliveries(includeAborted: true));

            // Rescheduled while fetching: the car is stopped, freed, and takes the delivery again.
            Assert.True(Eventually(() => Car(1).status.pendingLocks.Length > 0));
            // Pending locks on car 1 show that its fetch route has started, so this reschedule
            // interrupts a moving car.
            Assert.True(moving.Reschedule());
            Assert.Equal(AbstractChainedDelivery.DeliveryStatus.Waiting, moving.GetStatus());
            // preferCar keeps the car the delivery had, so car 1 is chosen again.
            Assert.Equal(1, moving.preferCar.Single().carId);
            Assert.True(Eventually(() => moving.IsFinished()));
            Assert.Equal((1, 4), (moving.usingCar.id, Car(1).GetLastSite()));

            // Rescheduled while putting: it keeps its car and puts from where the car stands.
            var putting = new ExampleDelivery.Delivery { src = 2, dst = 5, selectorKeys = { "fork" } };
            mission.Enqueue(putting);
            // Waits for the put stage while more than one lock is still pending, so the reschedule
            // lands mid-route.
            Assert.True(Eventually(() => putting.GetStatus() == AbstractChainedDelivery.DeliveryStatus.Putting && Car(1).status.pendingLocks.Length > 1));
            Assert.True(putting.Reschedule());
            Assert.True(Eventually(() => putting.IsFinished()));
            Assert.Equal((1, 5), (putting.usingCar.id, Car(1).GetLastSite()));

            // Cancelled on its way: the car is freed for the next delivery.
            var cancelled = new ExampleDelivery.Delivery { src = 2, dst = 4, selectorKeys = { "fork" } };
            mission.Enqueue(cancelled);
            Assert.True(Eventually(() => cancelled.IsActive() && Car(1).status.pendingLocks.Length > 1));
            Assert.True(cancelled.Cancel());
            // An active delivery ends as Terminated when cancelled, while a waiting one ends as
            // Canceled.
            Assert.Equal(AbstractChainedDelivery.DeliveryStatus.Terminated, cancelled.GetStatus());
            var next = new ExampleDelivery.Delivery { src = 3, dst = 5, selectorKeys = { "fork" } };
            mission.Enqueue(next);
            // This can only finish if the cancellation released car 1.
            Assert.True(Eventually(() => next.IsFinished()));
        }

        [Fact]
        public void CarBlockingTheDestinationGivesWayUnlessItCanServeAWaitingDelivery()
        {
            // With this flag on, an idle car standing on a delivery's destination is sent away.
            mission.enablePushAwayMission = true;
            // Car 2 is parked on site 5, the destination of the blocked delivery.
            Park(Car(2), 5);
            var blocked = new ExampleDelivery.Delivery { src = 2, dst = 5 };
            var liftOnly = new ExampleDelivery.Delivery { src = 4, dst = 1, selectorKeys = { "lift" } };
            mission.Enqueue(blocked);
            mission.Enqueue(liftOnly);
            mission.Execute();
            Assert.True(Eventually(() => blocked.IsFinished()));
            Assert.Equal((1, 5), (blocked.usingCar.id, Car(1).GetLastSite()));
            Assert.Equal(6, Car(2).GetLastSite()); // the nearest give-way site
            // Car 2 gave way instead of taking liftOnly, because it could not serve it.
            Assert.Null(liftOnly.usingCar); // car 2 has no lift
        }

        [Fact]
        public void GiveWayChainedBehindAPutEndsThatDeliveryAlsoWhenTheMoveIsIntercepted()
        {
            SimpleLib.Load(Path.Combine(AppContext.BaseDirectory, "fleet_map.json")).hopMillis = 300;
            // Lets a new delivery take a car whose move toward an idle or give-way site is still
            // in progress.
            mission.enableInterceptGoingIdle = true;
            Park(Car(2), 3);
            // Gives car 2 a lift, so the later lift delivery can take it away from its give-way
            // move.
            Car(2).fields["lift"] = "1";
            var first = new ExampleDelivery.Delivery { src = 4, dst = 5 }; // car 2, the nearer
            mission.Enqueue(first);
            mission.Execute();
            Assert.True(Eventually(() => first.usingCar?.id == 2));
            var blocked = new ExampleDelivery.Delivery { src = 2, dst = 5, selectorKeys = { "fork" } }; // car 2 is on its put route
            mission.Enqueue(blocked);
            // An occupied tag whose value starts with giveWay shows that car 2 has a give-way job
            // chained behind its put.
            Assert.True(Eventually(() => Car(2).tags.TryGetValue("occupied", out var job) && job.StartsWith("giveWay")));
            var lift = new ExampleDelivery.Delivery { src = 7, dst = 6, selectorKeys = { "lift" } }; // takes car 2 on its way
            mission.Enqueue(lift);
            // All three must finish; first has to end even though the lift delivery intercepted
            // car 2's give-way move.
            Assert.True(Eventually(() => first.IsFinished() && blocked.IsFinished() && lift.IsFinished()));
        }

        [Fact]
        public void HelpersReadCarValuesAndFindTheNearestFreeSite()
        {
            var car = Car(2);
            // A null car reads as "0" instead of throwing.
            Assert.Equal("0", Commons.CarStatu(null, "battery"));
            car.status.enums["battery"] = "87";
            // The same enum value is returned as the raw string by CarStatu and as a number by
            // CarValue.
            Assert.Equal(("87", 87.0), (Commons.CarStatu(car, "battery"), Commons.CarValue(car, "battery")));
            Assert.Equal(100, Commons.CarValue(car, "soc")); // a simulated car
            car.fields["soc"] = "55";
            // A field on the car overrides the default value of 100.
            Assert.Equal(55, Commons.CarValue(car, "soc"));

            Park(car, 5);
            // Local predicate: only sites with a giveWay field count as targets.
            bool GiveWay(Site s) => s.fields.ContainsKey("giveWay");
            // From site 5, site 6 is the nearest give-way site.
            Assert.Equal(6, Commons.SimpleToNearestPlan(car, GiveWay).Destination.id);
            Car(1).tags.Add("dest", "6");
            // A dest tag of "6" on car 1 removes site 6 from the choice, leaving 7.
            Assert.Equal(7, Commons.SimpleToNearestPlan(car, GiveWay).Destination.id); // 6 is another car's destination
            car.fields["areaCar"] = "A";
            SimpleLib.GetSite(7).fields["areaSite"] = "B";
            Assert.Null(Commons.SimpleToNearestPlan(car, GiveWay)); // 7 lies in another area
            car.fields.Remove("areaCar");
            car.haveCoordination = false;
            // Once the car loses coordination, no plan is returned even though no area rule
            // applies any more.
            Assert.Null(Commons.SimpleToNearestPlan(car, GiveWay)); // out of coordination
        }
    }
}
