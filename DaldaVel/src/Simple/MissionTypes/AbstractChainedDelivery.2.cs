/*
 * Runs a background loop that, about once a second, takes the waiting deliveries in priority order
 * and tries to start each one with a car. For each delivery, ExecuteSingle picks a car and moves
 * cars that block the fetch or put point, either by handing them another waiting delivery or by
 * sending them to a give-way site. It then compiles the fetch and put route into one car program
 * and queues it without waiting. Car state lives in string tags such as occupied, idle, dest,
 * redirect, pendingput, intercept and error, which are read and written under the
 * Commons.PlanSession lock. Each delivery's progress is kept in flags under its own syncStatus
 * lock, and the delivery set itself is guarded by sync. Deliveries are added with Enqueue, the
 * loop starts with Execute and ends after its current pass once Stop is called.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using SimpleCore;
using SimpleCore.Library;
using SimpleCore.PropType;
using SimpleCore.Serializer;
using SimpleComposer.RCS;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SimpleCore.Compiler;
using SimpleCore.Compiler.BasicHeuristics;
using FundamentalLib;
using System.Threading.Tasks;
using SimpleCore.Traffic;
namespace DaldaVel.Simple.MissionTypes
{
    public abstract class AbstractChainedDelivery : Mission
    {
        /// <summary>
        /// Counters the loop and the completion handler write: performed grows once per completed
        /// delivery and feeds the JPH blend, while stuckN, stuckInfo and enqueued are rewritten on
        /// every pass of the Execute loop.
        /// </summary>
        public class DeliverMissionStatus : MissionStatus
        {
            /// <summary>
            /// Number of deliveries for which ExecuteSingle returned false during the latest pass.
            /// </summary>
            public int stuckN;
            public int enqueued = 0;
            public int performed = 0;
            public double JPH = 0;
            /// <summary>
            /// Space-separated "id:stuckTime" pairs from the latest pass, for example "4:2 7:15 ".
            /// It holds "/" until the first pass completes.
            /// </summary>
            public String stuckInfo = "/";
            /// <summary>
            /// Age in seconds; the loop copies it from fields["mustArrangeThreshold"] on every pass
            /// and falls back to 300 when the field is missing or not a number.
            /// </summary>
            public double mustArrangeThreshold = 300;
            public DeliverMissionStatus() : base()
            {
            }
        }

        /// <summary>
        /// Result of ChainedDeliveryMissionSelectCar. CarUsable accepts only Idle and GoingIdle;
        /// GoingIdle cars are intercepted before use instead of being claimed directly.
        /// </summary>
        public enum CarSelectStatus
        {
            ShouldCharge,
            Idle,
            GoingIdle,
            Intercepted,
            Busy,
            Error
        }
        /// <summary>
        /// Computed by AbstractDelivery.GetStatus from its flags. The loop only plans deliveries
        /// that read Waiting.
        /// </summary>
        public enum DeliveryStatus
        {
            Waiting,
            Fetching,
            Putting,
            Finished,
            Canceled,
            Terminated,
            Error,
        }

        /// <summary>
        /// The single loop thread, created by the first call to Execute; it is left out of JSON
        /// serialization.
        /// </summary>
        [JsonIgnore]
        private Thread myThread;
        protected AbstractChainedDelivery() : base()
        {
        }

        /// <summary>
        /// Execute and the completion handler cast this to DeliverMissionStatus, so replacing it
        /// with another MissionStatus type would make those casts throw.
        /// </summary>
        public override MissionStatus status { get; set; } = new DeliverMissionStatus();
        /// <summary>
        /// When true, ChoosePassPlan first tries to give a blocking car a waiting delivery whose
        /// fetch route scores under pushAwayMissionTriggerDistanceThreshold, and only then falls
        /// back to a give-way site.
        /// </summary>
        public bool enablePushAwayMission = false;
        /// <summary>
        /// Compared with the value FindRoute returns for the blocking car's route to a candidate
        /// fetch site; only routes scoring strictly below it qualify.
        /// </summary>
        public double pushAwayMissionTriggerDistanceThreshold = 10000;
        /// <summary>
        /// Passed on as allowInterceptGoingIdle. When true, cars heading to standby or to a
        /// give-way site count as GoingIdle and can be intercepted for a delivery.
        /// </summary>
        public bool enableInterceptGoingIdle = false;

        /// <summary>
        /// Guards allDeliveries and the pendings, executed, aborted and checking snapshots.
        /// Delivery flags use each delivery's syncStatus, and car tags use Commons.PlanSession.
        /// </summary>
        [JsonIgnore]
        private object sync = new object();
        /// <summary>
        /// Every enqueued delivery. Finished and aborted ones stay in the set, and callers filter
        /// them by GetStatus.
        /// </summary>
        [JsonIgnore]
        private HashSet<AbstractDelivery> allDeliveries = new HashSet<AbstractDelivery>();
        /// <summary>
        /// Rebuilt at the start of every pass from the deliveries that read Waiting.
        /// </summary>
        [JsonIgnore]
        private List<AbstractDelivery> pendings = new List<AbstractDelivery>();
        /// <summary>
        /// Recomputed on every pass as the finished deliveries, and aborted as the canceled or
        /// terminated ones.
        /// </summary>
        [JsonIgnore]
        private HashSet<AbstractDelivery> executed = new HashSet<AbstractDelivery>();
        [JsonIgnore]
        private HashSet<AbstractDelivery> aborted = new HashSet<AbstractDelivery>();
        /// <summary>
        /// The array the loop iterates. It is also passed to ExecuteSingle as deliveries, where
        /// ChoosePassPlan looks for a job to hand to a blocking car.
        /// </summary>
        [JsonIgnore]
        private AbstractDelivery[] checking = new AbstractDelivery[0];
        /// <summary>
        /// Start of the current throughput window. Together with stPerformed and prevJPH it holds
        /// the base values for the JPH blend, and the three are reset once the window passes one
        /// hour.
        /// </summary>
        private DateTime stTime = DateTime.Now;
        private int stPerformed = 0;
        private double prevJPH = 0;
        [JsonIgnore]
        private bool started = false;

        /// <summary>
        /// Interrupts a moving car and clears its queued programs, tagging it "intercept" with
        /// blockTag so the selection logic can tie it to a delivery. This is refused when the car
        /// has no pending locks, because it is already approaching its final destination.
        /// </summary>
        private static bool CommandToIntercept(int carId, string blockTag = null, Action<Car> postIntercept = null)
        {
            // The cast to Car throws InvalidCastException if GetCar returns another car type.
            var car = (Car)SimpleLib.GetCar(carId);

            if (car.status.pendingLocks.Length == 0)
            {
                Hedingben.ToastText($"cannot intercept {car.name}({car.id}), approaching destination", "intercept");
                return false;
            }

            // The tag is written before Intercept is asked, so while the interception runs,
            // MatchIntercept and the preferred-car check in ExecuteSingle already see this car as
            // intercepted.
            lock (Commons.PlanSession)
            {
                car.tags.Add("intercept", blockTag);
            }

            var lastLockedSite = car.status.holdingLocks.Last();
            Hedingben.ToastText($"CommandToIntercept {car.name}({car.id})", "intercept");
            // The callback reports whether the interception happened. When it failed, the tag is
            // removed again, so the car goes back to being selected as before.
            car.Intercept(success =>
            {
                if (!success)
                {
                    lock (Commons.PlanSession)
                    {
                        car.tags.Remove("intercept");
                    }

                    return;
                }

                // Waiting on the running program's task before Clear ensures the current program
                // has ended, so clearing does not race with it.
                car.NoSchedule();
                // Clearing is retried every 100 ms until it succeeds. postIntercept only runs once
                // the car's program queue is empty.
                while (true)
                {
                    try
                    {
                        car.status.programs.task.Wait();
                        car.status.programs.Clear(car);
                    }
                    catch (Exception ex)
                    {
                        Hedingben.ToastText($"block fail, ucar:{car?.id}, status:{car?.status}, " +
                                            $"programs:{car?.status?.programs}, task:{car?.status?.programs?.task}: {ex.FormatEx()}",
                            "block");
                        Thread.Sleep(100);
                        continue;
                    }

                    break;
                }
                
                postIntercept?.Invoke(car);
            });
            // True only means the interception was requested; whether it succeeded is known only
            // inside the callback above.
            return true;
        }

        /// <summary>
        /// Returns the delivery id from an "occupied" tag of the form CDM_&lt;id&gt;, or -1 when
        /// the tag is missing, null, of another kind, or not numeric.
        /// </summary>
        private static int GetOccupiedCdmId(Car car)
        {
            // The tag is read under the lock, but the parsing below works on a local copy and
            // needs no lock.
            string content;
            lock (Commons.PlanSession)
            {
                if (!car.tags.TryGetValue("occupied", out content) || content == null)
                    return -1;
            }

            // Contains is used rather than a prefix test, and the value is split at underscores.
            // For example "CDM_12" gives "12" and then 12, while tags such as "giveWay_5" or
            // "DeliverFetch3" give -1.
            if (!content.Contains("CDM_")) return -1; 

            var mid = content.Split('_')[1];
            if (int.TryParse(mid, out var id))
                return id;

            return -1;
        }

        /// <summary>
        /// Requires every selector key to exist in car.fields; the values are not compared. A null
        /// or empty list matches any car.
        /// </summary>
        private bool MeetSelectorKey(Car car, List<string> selectorKeys)
        {
            if (selectorKeys == null)
                return true;

            var meet = true;
            foreach (var selectorKey in selectorKeys)
            {
                if (!car.fields.ContainsKey(selectorKey))
                {
                    meet = false;
                    break;
                }
            }

            return meet;
        }

        /// <summary>
        /// Collapses the select status into a yes/no answer, so ShouldCharge, Busy and Error cars
        /// are skipped as candidates.
        /// </summary>
        private bool CarUsable(Car car, AbstractDelivery delivery, bool allowBlockGoingStandby = false)
        {
            var status = ChainedDeliveryMissionSelectCar(car, delivery, allowBlockGoingStandby);
            return status == CarSelectStatus.Idle || status == CarSelectStatus.GoingIdle;
        }

        /// <summary>
        /// The field key that marks give-way sites. It is used for the GoingIdle destination test,
        /// for ChoosePassPlan's nearest give-way search and for TryGiveWayToStandby, and subclasses
        /// may return a different key for each car.
        /// </summary>
        public virtual string DefineGiveWayType(Car car)
        {
            return "giveWay";
        }

        /// <summary>
        /// True only when the car's intercept tag reads toCDM_&lt;this delivery id&gt; and the car
        /// is among the delivery's preferred cars.
        /// </summary>
        private bool MatchIntercept(Car car, AbstractDelivery delivery)
        {
            // The lock is taken again when this is called from ChainedDeliveryMissionSelectCar,
            // which already holds it; .NET monitors are re-entrant, so this does not deadlock.
            string content;
            lock (Commons.PlanSession)
            {
                if (!car.tags.TryGetValue("intercept", out content) || content == null)
                    return false;
            }

            if (!content.Contains("toCDM_"))
                return false;
            
            // For "toCDM_7" the second part is "7", so the car matches only delivery 7, and only
            // if the car is also in that delivery's preferCar list.
            var indexStr = content.Split('_')[1];
            return int.TryParse(indexStr, out int cdmIndex) 
                && cdmIndex == delivery.id 
                && delivery.preferCar.Exists(pp=>pp.carId==car.id);
        }

        /// <summary>
        /// Extension point called before any tag is looked at; returning false makes the car Busy
        /// for that delivery.
        /// </summary>
        public virtual bool CustomCarSelectLogic(Car car, AbstractDelivery delivery)
        {
            return true;
        }
        
        /// <summary>
        /// The order of checks matters: an intercept matching this delivery is tested before
        /// "occupied", so an intercepted car can be released to its own delivery.
        /// </summary>
        private CarSelectStatus ChainedDeliveryMissionSelectCar(Car car, AbstractDelivery delivery, bool allowInterceptGoingIdle = false)
        {
            // DummyCar instances skip the coordination requirement, but any car whose last site is
            // -1 is reported as Error.
            if ((!(car is DummyCar) && !car.haveCoordination) || car.GetLastSite() == -1)
                return CarSelectStatus.Error;

            if(!CustomCarSelectLogic(car,delivery))
                return CarSelectStatus.Busy;
            
            lock (Commons.PlanSession)
            {
                if (car.tags.Contains("error"))
                    return CarSelectStatus.Error;
                
                if (MatchIntercept(car, delivery)) // this car is intercepted for current delivery
                    return car.tags.IsEqual("doneIntercept","true") ? CarSelectStatus.Idle : CarSelectStatus.Busy;

                if (car.tags.Contains("occupied"))
                {
                    // Non-short-circuit & is used, so GetOccupiedCdmId always runs. A car occupied
                    // by a CDM job is never treated as going idle.
                    if (GetOccupiedCdmId(car) == -1 & allowInterceptGoingIdle)
                    {
                        if (car.tags.IsEqual("occupied", "toStandby"))
                            return CarSelectStatus.GoingIdle;
                        // The dest tag is parsed as a site id. Reaching a site that carries the
                        // give-way field counts as going idle, the same as heading to standby.
                        if (car.tags.TryGetValue("dest", out var destStr) &&
                            int.TryParse(destStr, out var destId) && SimpleLib.GetSite(destId).fields.ContainsKey(DefineGiveWayType(car)))
                        {
                            return CarSelectStatus.GoingIdle;
                        }
                    }
                    
                    return CarSelectStatus.Busy;
                }

                // A car with no occupied tag but with pending locks is moving for a reason this
                // class does not track, so it is treated as Busy.
                if (car.status.pendingLocks.Length != 0)
                {
                    Hedingben.ToastText(
                        $"{car.name}({car.id}) strange pendingLocks, no occupied but has pendingLocks");
                    return CarSelectStatus.Busy;
                }

                // Charging is checked last, so error, intercept, occupied and pending-lock states
                // all take precedence over ShouldCharge.
                if (car.tags.Contains("shouldCharge"))
                    return CarSelectStatus.ShouldCharge;
            }

            return CarSelectStatus.Idle;
        }

        /// <summary>
        /// True means the delivery is already active, has just been dispatched, or was dropped
        /// after its pre-assigned fetch could not be queued. False keeps it waiting, with
        /// stuckReason saying why, and the loop counts the false results as stuck.
        /// </summary>
        private bool ExecuteSingle(AbstractDelivery currentDelivery, AbstractDelivery[] deliveries)
        {
            if (currentDelivery.IsActive())
            {
                return true;
            }

            // A delivery waits for its former to be both active and finished. The completion
            // handler sets finished without clearing active, so a completed former passes both
            // checks.
            if (currentDelivery.former != null && !currentDelivery.former.IsActive())
            {
                currentDelivery.stuckReason = $"depends on {currentDelivery.former.id} not started";
                return false;
            }

            if (currentDelivery.former != null && !currentDelivery.former.IsFinished())
            {
                currentDelivery.stuckReason = $"depends on {currentDelivery.former.id} not finished";
                return false;
            }

            // Evaluated on every pass until it returns true; a null condition never holds the
            // delivery back.
            if (!(currentDelivery.startCondition is null) && !currentDelivery.startCondition())
            {
                currentDelivery.stuckReason = $"{currentDelivery.id} does not meet startCondition";
                return false;
            }
            
            // Starting at float.MaxValue lets the first route found win. Lower FindRoute values
            // are treated as better.
            var profit = float.MaxValue;
            SegmentPlan choosePreFetchPlan = null;
            Car ucar = null;

            // All three timings in the status message below are measured from this point, so each
            // is cumulative: the put time includes the fetch time, and the total includes both.
            var st = G.watch.ElapsedMilliseconds;
            // fetchPlan, fetchCode and usingCar are filled in by ChoosePassPlan when a blocking
            // car was pushed into this delivery, so the fetch is already planned for that car.
            if (currentDelivery.fetchPlan != null) // pre-assigned fetch plan
            {
                ucar = (Car)currentDelivery.fetchPlan.usingCar;
                if (currentDelivery.redirect_fetched == 0)
                {
                    lock (Commons.PlanSession)
                    {
                        if (ucar.tags.Contains("occupied"))
                        {
                            currentDelivery.stuckReason = $"preassigned car {ucar.name}({ucar.id}) still occupied";
                            return false;
                        }

                        // Marked as started inside the same lock that checked "occupied", so a
                        // second loop pass cannot queue the pre-assigned fetch twice.
                        currentDelivery.redirect_fetched = 1;
                        G.pushStatus($"{ucar.id}({ucar.name})上一任务执行完毕，开始延续任务");
                        ucar.tags.Add("occupied", $"DeliverFetch{currentDelivery.id}");
                        ucar.tags.Remove("idle");
                    }
                    Task task = null;
                    try
                    {
                        // The fetch is queued and awaited inside the local async void function, so
                        // the loop thread does not block. Failures of the awaited task go to its
                        // own catch, while a synchronous throw from Queue goes to the outer catch.
                        task = currentDelivery.fetchCode.Queue(notifyErr: true);
                        async void Anon()
                        {
                            try
                            {
                                await task;
                                // After the fetch completes, doneFetch fires and putting is set,
                                // but active stays false, so the delivery still reads Waiting and
                                // the loop returns to it for put planning.
                                currentDelivery.doneFetch?.Invoke(currentDelivery);
                                currentDelivery.putting = true;
                            }
                            catch (Exception ex)
                            {
                                G.pushStatus(
                                    $"Send Prefetch Script to {ucar.id} exception:{ex.FormatEx()}, fallback...");

                                lock (currentDelivery.syncStatus)
                                {
                                    currentDelivery.error = true;
                                    currentDelivery.active = false;
                                }

                                currentDelivery.usingCar = null;
                                lock (Commons.PlanSession)
                                {
                                    ucar.tags.Remove("redirect");
                                    ucar.tags.Remove("occupied");
                                    ucar.tags.Remove("dest");
                                    // The idle timestamp is backdated by two seconds so that
                                    // anything ordering or aging cars by idle time sees this car
                                    // as already waiting.
                                    ucar.tags.Add("idle", DateTime.Now.AddSeconds(-2).ToString()); // put it back to idle queue now
                                }

                                //mission failed
                                currentDelivery.failed?.Invoke(currentDelivery);
                                return;
                            }

                            // Recording src as the car's site makes the put route start at the
                            // fetch point.
                            ucar.siteID = currentDelivery.src;
                            lock (Commons.PlanSession)
                            {
                                ucar.tags.Remove("occupied");
                                ucar.tags.Remove("redirect");
                                // The pendingput tag carrying this delivery id keeps the car out
                                // of every other delivery's candidate filter and out of
                                // ChoosePassPlan's push. The later claim precheck accepts it only
                                // for this same id.
                                ucar.tags.Add("pendingput", currentDelivery.id.ToString());
                            }

                            G.pushStatus($"延续的任务{currentDelivery.id}取货任务已由{ucar.id}({ucar.name})执行完毕，等待放货");
                            // 333 lets the next pass skip both the "not sent" and the "in
                            // progress" branches and go on to plan the put from the car's current
                            // site.
                            currentDelivery.redirect_fetched = 333;
                        }

                        Anon();
                    }
                    catch
                    {
                        Hedingben.ToastText(
                            $"pre-fetching of {currentDelivery.id} by {ucar.id} failed, discard delivery");
                        lock (currentDelivery.syncStatus)
                        {
                            currentDelivery.error = true;
                        }

                        lock (Commons.PlanSession)
                        {
                            ucar.tags.Remove("redirect");
                            ucar.tags.Remove("occupied");
                            ucar.tags.Remove("dest");
                            ucar.tags.Add("idle", DateTime.Now.ToString());
                        }

                        if (currentDelivery.failed != null)
                            Task.Delay(1000).ContinueWith(t => currentDelivery.failed(currentDelivery));
                        return true;
                    }

                    // Returning false while the fetch is in flight counts the delivery as stuck
                    // for this pass, and the stuckReason says it is prefetching.
                    currentDelivery.stuckReason = "prefetching";
                    return false; // not started
                }

                // redirect_fetched values seen here: 0 means the pre-assigned fetch has not been
                // sent, 1 means it is running, 333 means the car has fetched and waits to put, 3
                // means the loaded car is on its way to a give-way site, 666 means it reached one.
                // This branch only holds back states 1 and 3; any other value falls through to put
                // planning.
                if (currentDelivery.redirect_fetched == 1 || currentDelivery.redirect_fetched == 3)
                {
                    currentDelivery.stuckReason = "redirect fetching or redirect giveWay";
                    return false;
                }
            }
            else if (!currentDelivery.skipFetch)// look for a car
            {
                
                // 优先用白名单的车
                if (currentDelivery.preferCar.Any())
                {
                    // Preferred cars are sorted newest first. If any of them is still in the
                    // middle of an intercept, the whole delivery waits, which keeps it from
                    // grabbing another car while its own is being freed.
                    currentDelivery.preferCar = currentDelivery.preferCar.OrderByDescending(pp => pp.time).ToList();
                    foreach (var (carId, time) in currentDelivery.preferCar)
                    {
                        var preferCar = SimpleLib.GetCar(carId);
                        
                        lock (Commons.PlanSession)
                        {
                            if (preferCar.tags.Contains("intercept") && !preferCar.tags.Contains("doneIntercept"))
                            {
                                currentDelivery.stuckReason = $"potential car {preferCar.name}({preferCar.id}) intercepting";
                                return false;
                            }
                        }
                    }
                }

                // This first pass only counts cars that could take the job. Blockers at the fetch
                // point are cleared before any route is planned, but only when at least one car
                // could serve.
                var potentialCars = 0;

                // The filter here is the same one used by the planning loop below, so
                // potentialCars counts exactly the cars that loop will try.
                foreach (var pendingCar in SimpleLib.GetAllCars().OfType<Car>())
                {
                    if(!CarUsable(pendingCar,currentDelivery, enableInterceptGoingIdle)) continue;
                    // A non-empty preferCar list restricts the candidates to those cars, and a set
                    // usingCar restricts them to that one car.
                    if (currentDelivery.preferCar.Count > 0 && !currentDelivery.preferCar.Exists(prefer => prefer.carId == pendingCar.id))
                        continue;
                    if (pendingCar.tags.Contains("pendingput")) // do not use vehicles that preparing to put onto -> put tasks have to go
                        continue;
                    if(currentDelivery.usingCar != null && currentDelivery.usingCar != pendingCar)
                        continue;
                    
                    if (!MeetSelectorKey(pendingCar, currentDelivery.selectorKeys))
                        continue;
                    
                    potentialCars++;
                }

                if (potentialCars == 0)
                {
                    currentDelivery.stuckReason = $"no potential car, {currentDelivery.src}->{currentDelivery.dst}" +
                                                  $", use selector:{string.Join(",", currentDelivery.selectorKeys)}";
                    return false;
                }

                // A car counts as blocking the fetch point when it is running toward a destination
                // that is atomic with src, or when it has no destination, is away from its
                // recorded site, and holds more than 20 pending locks toward a site atomic with
                // src.
                var incoming = SimpleLib.GetAllCars().Where(car =>
                {
                    // Only a car that is currently running a program toward a destination atomic
                    // with src counts as blocking. A dest that names no site, or a car that is not
                    // running, is ignored.
                    if (car.tags.TryGetValue("dest", out var destIdStr))
                    {
                        int.TryParse(destIdStr, out var destId);
                        if (SimpleLib.GetSite(destId) == null)
                            return false;
                        if (car.status.programs.now != null &&
                            car.status.programs.now.status.state == CarProgram.StatusEnum.Running)
                            return TrafficControl.IsPairAtomic(destId, currentDelivery.src);
                        return false;
                    }

                    var underFetch = car.GetLastSite();
                    // A car that stands on its recorded site (siteID equals its last site) is not
                    // treated as blocking by this branch.
                    if (((Car)car).siteID == underFetch) return false;
                    if (underFetch == -1) return false;
                    return TrafficControl.IsPairAtomic(underFetch, currentDelivery.src) && car.status.pendingLocks.Length > 20;
                });
                var blockCars = incoming as Car[] ?? incoming.ToArray();
                if (blockCars.Length != 0)
                {
                    // Each blocker is handled in turn; the first one that cannot be moved stops
                    // this pass for the delivery.
                    foreach (var car in blockCars) // assume none of these is occupied
                    {
                        int site;
                        lock (Commons.PlanSession)
                        {
                            if (car.tags.Contains("redirect"))
                            {
                                currentDelivery.stuckReason = $"{currentDelivery.id}搬运任务取货点{currentDelivery.src}上有车，且该车{car.id}已正在避让其它车/延续任务";
                                return false;
                            }
                            
                            site = car.GetLastSite();
                            if (site == -1)
                            {
                                currentDelivery.stuckReason = $"{currentDelivery.id}搬运任务取货点{currentDelivery.src}上有车，且该车{car.id}尚未初始化";
                                return false;
                            }
                        }
                        
                        // allowUseD is true, so the blocking car may be given this very delivery.
                        // That is how the car already sitting at the fetch point can end up doing
                        // the fetch itself.
                        var (success, reason) = ChoosePassPlan(car, site, currentDelivery.src, true, "取货");
                        if (!success)
                        {
                            currentDelivery.stuckReason = "fetch point blocked";
                            return false;
                        }

                        // Reason 2 means the blocking car was handed another waiting job, possibly
                        // this one, so this pass stops and the next pass re-evaluates.
                        if (success && reason == 2)
                        {
                            return false;
                        }
                    }
                }

                // valid counts the candidates that reached FindRoute, and confs collects their
                // planning conflicts. The push-away step below compares the two counts.
                var valid = 0;
                var confs = new List<PlanningConflictException>();
                
                Hedingben.ToastText($"CDM_{currentDelivery.id} find car , {currentDelivery.src}->{currentDelivery.dst}");
                foreach (var pendingCar in SimpleLib.GetAllCars().OfType<Car>())
                {
                    if(!CarUsable(pendingCar,currentDelivery, enableInterceptGoingIdle)) continue;
                    if (currentDelivery.preferCar.Count > 0 && !currentDelivery.preferCar.Exists(prefer => prefer.carId == pendingCar.id))
                        continue;
                    if (pendingCar.tags.Contains("pendingput")) // do not use vehicles that preparing to put onto -> put tasks have to go
                        continue;
                    if(currentDelivery.usingCar != null && currentDelivery.usingCar != pendingCar)
                        continue;
                    
                    if (!MeetSelectorKey(pendingCar, currentDelivery.selectorKeys))
                        continue;
                    
                    // Each candidate gets its own plan. fetchPlanInfo is copied last, so its
                    // entries override the "action" and "allow_destination_on_route" values set
                    // just before.
                    var best = new SegmentPlan {usingCar = pendingCar};
                    if (!currentDelivery.skipPut)
                        best.fields["allow_destination_on_route"] = "true";
                    best.fields["action"] = "fetch";
                    foreach (var kvp in currentDelivery.fetchPlanInfo)
                        best.fields[kvp.Key] = kvp.Value;
                    try
                    {
                        var st1 = pendingCar.GetLastSite();
                        if (st1 == -1)
                            continue;
                        valid++;
                        var pf2 = best.FindRoute(SimpleLib.GetSite(st1), SimpleLib.GetSite(currentDelivery.src));
                        
                        // For example, if car A scores 120 and car B scores 80, B replaces A and
                        // its plan becomes choosePreFetchPlan.
                        if (pf2 < profit)
                        {
                            profit = pf2;
                            ucar = pendingCar;
                            choosePreFetchPlan = best;
                        }
                    }
                    catch (PlanningConflictException ex)
                    {
                        confs.Add(ex);
                        Hedingben.ToastText($"D{currentDelivery.id} {pendingCar.name}({pendingCar.id}) at " +
                                            $"{pendingCar.GetLastSite()} PlanningConflictException: {ex.FormatEx()}");
                    }
                    catch (Exception ex)
                    {
                        Hedingben.ToastText($"D{currentDelivery.id} {pendingCar.name}({pendingCar.id}) at " +
                                            $"{pendingCar.GetLastSite()} other Exception: {ex.FormatEx()}");
                    }
                }

                // Blockers are pushed away only when every candidate car failed with a planning
                // conflict. The cars pushed are those named in every conflict, since moving them
                // is the only thing that would help all candidates.
                if (confs.Count == valid && valid > 0)
                {
                    // Example: two candidates conflicting with cars {3,5} and {5,7} intersect to
                    // {5}, so only car 5 is pushed.
                    var ks = confs[0].conflictedCars;
                    for (var i = 1; i < confs.Count; i++)
                        ks = ks.Intersect(confs[i].conflictedCars).ToArray();
                    foreach (var car in ks)
                    {
                        var (success, reason) = ChoosePassPlan(car, car.GetLastSite(), currentDelivery.src, true, "取货");
                        if (!success)
                        {
                            currentDelivery.stuckReason = $"car {car.id}({car.name}) blocked all way fetch";
                            return false;
                        }

                        if (success && reason == 2)
                        {
                            return false;
                        }
                    }
                }
            }
            
            // With skipFetch no candidate search runs, and the car is the one Reschedule kept in
            // usingCar.
            if (currentDelivery.skipFetch)
                ucar = currentDelivery.usingCar;

            // ucar stays null when every candidate was skipped or every route attempt threw.
            if (ucar == null)
            {
                if (currentDelivery.skipFetch)
                {
                    throw new Exception($"{currentDelivery.id} skip fetch, but no using car assigned for put");
                }

                currentDelivery.stuckReason = $"ucar null, {currentDelivery.src}->{currentDelivery.dst}" +
                                              $", use selector:{string.Join(",", currentDelivery.selectorKeys)}";
                return false;
            }

            lock (Commons.PlanSession)
            {
                // The chosen car's status is read again under the lock, because candidate
                // selection ran while other work could change its tags.
                var status = ChainedDeliveryMissionSelectCar(ucar, currentDelivery, enableInterceptGoingIdle);
                
                // A car heading to standby or a give-way site is not taken straight away. It is
                // first intercepted and pinned to this delivery through preferCar, and a later
                // pass picks it up once "doneIntercept" is set.
                if (status == CarSelectStatus.GoingIdle)
                {
                    if (!ucar.tags.Contains("intercept"))
                    {
                        var success = CommandToIntercept(ucar.id, $"toCDM_{currentDelivery.id}");
                        if (!success)
                            return false;
                        
                        var currTime = DateTime.Now;
                        currentDelivery.preferCar.Add((ucar.id,currTime));
                        currentDelivery.stuckReason = $"intercept {ucar.name}({ucar.id}) {currTime:HH:mm:ss}";
                        return false;
                    }
                }
            }

            G.pushStatus($"运输任务{currentDelivery.id}已选择小车{ucar.name}({ucar.id})取货，开始规划放货路径");
            // The three timings are differences of G.watch.ElapsedMilliseconds from st; this one
            // covers car selection and fetch planning.
            var directFetchMillis = G.watch.ElapsedMilliseconds - st;
            var putPlan = new SegmentPlan {usingCar = ucar};
            putPlan.fields["action"] = "put";
            foreach (var kvp in currentDelivery.putPlanInfo)
                putPlan.fields[kvp.Key] = kvp.Value;
            // With a pre-assigned fetch the car already holds the load, so the put plan is built
            // with useMustCanGo.
            putPlan.fields["useMustCanGo"] = currentDelivery.fetchPlan != null ? "true" : "false";
            var prefetch = currentDelivery.fetchPlan != null;

            SegmentPlan escPlan = null;

            // The put route normally starts at src. After a pre-assigned fetch, or with skipFetch,
            // it starts from wherever the car last is.
            var srcSite = currentDelivery.src;
            if (prefetch)
                srcSite = ucar.GetLastSite();

            if (currentDelivery.skipFetch)
            {
                srcSite = ucar.GetLastSite();
                if (srcSite == -1)
                {
                    Hedingben.ToastText("Selected using car is not reset");
                    throw new Exception("Selected bad car, it's not initialized");
                }
            }

            // With skipPut no put route is searched; putPlan is still handed to the compile step
            // below.
            if (!currentDelivery.skipPut)
            {
                var reTriedTimes = 0;
                // On DestinationOnRouteException the plan is retried with destination-on-route
                // allowed. The 100-retry cap stops the loop if the same exception keeps recurring.
                while (true)
                {
                    try
                    {
                        putPlan.FindRoute(SimpleLib.GetSite(srcSite), SimpleLib.GetSite(currentDelivery.dst));
                    }
                    catch (DestinationOnRouteException ex)
                    {
                        // After allow_destination_on_route is set, the next pass through the loop
                        // retries the same route.
                        G.pushStatus($"本次运输任务{currentDelivery.id}终点{currentDelivery.dst}停在其他车路径上，重试");
                        putPlan.fields["allow_destination_on_route"] = "true";
                        reTriedTimes++;
                        if (reTriedTimes > 100)
                        {
                            Hedingben.ToastText($"strange, retry too many times CDM_{currentDelivery.id}:{srcSite}->{currentDelivery.dst}");
                            return false;
                        }

                        continue;
                    }
                    catch (PlanningConflictException ex)
                    {
                        // Every car named in the conflict is pushed with allowUseD false, so it
                        // cannot take this delivery or any delivery fetching at this dst. The
                        // route is then tried once more with destination-on-route allowed.
                        G.pushStatus($"运输任务{currentDelivery.id}终点{currentDelivery.dst}有阻碍，为阻碍车寻找新路径");
                        foreach (var gsite in ex.conflictedCars)
                        {
                            G.pushStatus($" * {gsite.id} conflict with {ucar.id}, direct {gsite.id} to new dest");
                            if (gsite.id == ucar.id)
                            {
                                G.pushStatus("WTF?");
                            }
                            
                            int giveWayGuyLastSite;
                            lock (Commons.PlanSession)
                            {
                                if (gsite.tags.Contains("redirect"))
                                {
                                    currentDelivery.stuckReason = $"CDM_{currentDelivery.id}终点{currentDelivery.dst}被{gsite.name}({gsite.id})阻拦，且该车已正在避让";
                                    var timeout = 60;
                                    // A loaded car waiting on a blocked destination is sent to a
                                    // give-way site once it has been idle for more than 60
                                    // seconds, so it does not keep occupying its current site.
                                    if (prefetch && 
                                        ucar.tags.TryGetValue("idle", out var exitTime) && DateTime.Parse(exitTime).AddSeconds(timeout) < DateTime.Now)
                                    {
                                        TryGiveWayToStandby();
                                    }
                                    return false;
                                }
                                giveWayGuyLastSite = gsite.GetLastSite();
                                if (giveWayGuyLastSite == -1)
                                {
                                    currentDelivery.stuckReason = $"CDM_{currentDelivery.id}搬运任务放货点{currentDelivery.src}上有车，且该车{gsite.name}({gsite.id})尚未初始化";
                                    return false;
                                }
                            }

                            // One unmovable blocker ends the attempt, and cars already pushed
                            // earlier in this loop keep their new orders.
                            if (!ChoosePassPlan(gsite, giveWayGuyLastSite, currentDelivery.dst, false, "放货").success)
                                return false;
                        }

                        G.pushStatus($"运输任务{currentDelivery.id}终点{currentDelivery.dst}阻碍解决完毕，重新下发任务");
                        try
                        {
                            putPlan.fields["allow_destination_on_route"] = "true";
                            putPlan.FindRoute(SimpleLib.GetSite(srcSite), SimpleLib.GetSite(currentDelivery.dst));
                        }
                        catch
                        {
                            currentDelivery.stuckReason = $"destiniation {currentDelivery.dst} occupied, no escape";
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        currentDelivery.stuckReason =
                            $"fetch point to put point ({currentDelivery.src} -> {currentDelivery.dst}), no route is found";
                        return false;
                    }

                    break;
                }
            }
            

            var directPathPlanMillis = G.watch.ElapsedMilliseconds - st;

            lock (Commons.PlanSession)
            {
                ucar.AppendDebug($"plan Delivery {currentDelivery.id} precheck, tags={ucar.tags}");
                // The car is checked again under the lock because the selection above happened
                // outside it. The car may have been claimed since, or may hold a pendingput for a
                // different delivery.
                if (ucar.tags.Contains("occupied") || (ucar.tags.TryGetValue("pendingput",out var pendingContent) && 
                                                       pendingContent != null && 
                                                       int.Parse(pendingContent)!=currentDelivery.id))
                {
                    // A pre-assigned car should still be free at this point. The throw leaves
                    // ExecuteSingle and is caught by the loop, which ends the rest of that pass.
                    if (currentDelivery.fetchPlan != null)
                        throw new Exception("Escaped to this plan but car is not available?");
                    currentDelivery.stuckReason =
                        $"CDM_{currentDelivery.id}选择了{ucar.name}({ucar.id})，但该车此时已不再可用";
                    return false;
                }
                
                // Claiming the car clears its intercept markers and writes "CDM_<id>" into
                // occupied, which is the form GetOccupiedCdmId parses later.
                ucar.tags.Remove("intercept");
                ucar.tags.Remove("doneIntercept");
                ucar.tags.Remove("idle");
                ucar.tags.Add("occupied", $"CDM_{currentDelivery.id}");
            }

            CarProgram allCode = null;
            
            try
            {
                // escPlan is never assigned in this method, so only the first branch runs.
                // Callbacks passed to Append fire between segments: doneFetch and putting mark the
                // switch from fetching to putting.
                if (escPlan == null)
                {
                    // After a pre-assigned fetch only the put is compiled. Otherwise the fetch
                    // plan is compiled and the put is appended with a callback that fires
                    // doneFetch and sets putting between the two segments. With no fetch plan, as
                    // under skipFetch, only the put is compiled.
                    if (currentDelivery.fetchPlan != null && !currentDelivery.skipPut)
                        allCode = putPlan.Compile($"D{currentDelivery.id}put", true);
                    else
                        allCode = choosePreFetchPlan != null
                            ? choosePreFetchPlan.Compile($"D{currentDelivery.id}", false).Append(putPlan, pr =>
                            {
                                currentDelivery.doneFetch?.Invoke(currentDelivery);
                                currentDelivery.putting = true;
                                pr();
                            }, null).Forecast()
                            : putPlan.Compile($"D{currentDelivery.id}", true);
                }
                else
                {
                    if (currentDelivery.fetchPlan != null)
                    {
                        allCode = putPlan.Compile($"D{currentDelivery.id}putEsc", false).Append(escPlan, proceed =>
                        {
                            currentDelivery.finishTime = DateTime.Now;
                            currentDelivery.donePut?.Invoke(currentDelivery);
                            proceed();
                        }, null).Forecast();
                    }
                    else
                    {
                        allCode = choosePreFetchPlan != null ? 
                            choosePreFetchPlan.Compile($"D{currentDelivery.id}Esc", false)
                            .Append(putPlan, proceed =>
                            {
                                currentDelivery.doneFetch?.Invoke(currentDelivery);
                                currentDelivery.putting = true;
                                proceed();
                            },null)
                            .Append(escPlan, proceed =>
                            {
                                currentDelivery.finishTime = DateTime.Now;
                                currentDelivery.donePut?.Invoke(currentDelivery);
                                proceed();
                            },null).Forecast() : 
                            putPlan.Compile($"D{currentDelivery.id}Esc", false).Append(escPlan, proceed =>
                            {
                                currentDelivery.finishTime = DateTime.Now;
                                currentDelivery.donePut?.Invoke(currentDelivery);
                                proceed();
                            }, null).Forecast();
                    }
                }


                // The put is now compiled, so the pendingput tag left by a pre-assigned fetch is
                // no longer needed.
                ucar.tags.Remove("pendingput");
            }
            catch (Exception ex)
            {
                // Rollback: the car goes back to idle and the delivery stays waiting, so a later
                // pass can pick another car.
                G.pushStatus($"任务{currentDelivery.id}指派给{ucar.id}由于路线冲突无法生成代码，回滚，ex={ex.FormatEx()}");
                lock (Commons.PlanSession)
                {
                    ucar.tags.Remove("occupied");
                    ucar.tags.Remove("dest");
                    ucar.tags.Add("idle", DateTime.Now.ToString());
                }

                currentDelivery.stuckReason = $"任务{currentDelivery.id}指派给{ucar.id}路线冲突，已取货？{prefetch}";
                return false;
            }

            // The dest tag records where the car will end up. The blocker search and
            // ChoosePassPlan's competing-pickup check both read it.
            if (escPlan == null)
                ucar.tags.Add("dest", currentDelivery.dst.ToString());
            else
                ucar.tags.Add("dest", escPlan.segments.Last().id.ToString());

            var digcodeGenMillis = G.watch.ElapsedMilliseconds - st;

            G.pushStatus(
                $"指令小车{ucar.name}({ucar.id})执行任务{currentDelivery.id}：" +
                $"{currentDelivery.src}取货，{currentDelivery.dst}放货。规划时间：" +
                $"取货{directFetchMillis}ms/放货{directPathPlanMillis}ms/全{digcodeGenMillis}ms");

            currentDelivery.usingCar = ucar;
            lock (Commons.PlanSession)
            {
                ucar.tags.Remove("redirect");
            }

            currentDelivery.stuckReason = $"{ucar.id}正在运行";
            // Runs synchronously up to the first await. Setting active before queueing makes the
            // delivery read Fetching, so later passes no longer list it as Waiting, and
            // ExecuteSingle can return as soon as the program is queued.
            async void CodeQueueingAction()
            {
                try
                {
                    try
                    {
                        lock (currentDelivery.syncStatus)
                        {
                            currentDelivery.active = true; // fetching started
                        }

                        currentDelivery.startTime = DateTime.Now;
                        try
                        {
                            currentDelivery.onStart?.Invoke(currentDelivery);
                        }
                        catch (Exception ex)
                        {
                            Hedingben.ToastText("onStart event trigger error: " + ex.FormatEx(), "CMD");
                        }

                        // The awaited task finishes when the whole compiled program has run on the
                        // car, covering both fetch and put.
                        await allCode.Queue(true, true);
                    }
                    catch (Exception ex)
                    {
                        var exactEx = ex is AggregateException ae ? ae.GetExact() : ex;
                        // A "not allowed to lock" failure is what an intercept produces. When it
                        // shows up as the first inner exception, the interceptor owns the delivery,
                        // so this handler frees the car and returns without marking an error.
                        if (exactEx.Message.Contains("not allowed to lock"))
                        {
                            Hedingben.ToastText("after intercept going idle", "intercept");
                        }

                        // Only the first inner exception is inspected. On an intercept the
                        // delivery's flags are left as they are, and the car's tags are settled by
                        // ProcessIntercept.
                        if (ex is AggregateException aggregateEx)
                        {
                            var msg = ((AggregateException)ex).InnerExceptions[0].Message;
                            Hedingben.ToastText("runner ex: " + msg, "block");
                            if (msg.Contains("not allowed to lock"))
                            {
                                Hedingben.ToastText($"after block D{currentDelivery.id}", "block");
                                ProcessIntercept(ucar, ex, $"car {ucar.name}({ucar.id}) D{currentDelivery.id} intercepted",
                                    $"小车{ucar.id}未能执行任务{currentDelivery.id}", $"CDM_{currentDelivery.id}");
                                return;
                            }
                        }

                        G.pushStatus($"Send Script to {ucar.id} exception:{ex.FormatEx()}, fallback...");
                        lock (currentDelivery.syncStatus)
                        {
                            currentDelivery.error = true;
                            currentDelivery.active = false;
                        }

                        currentDelivery.usingCar = null;
                        lock (Commons.PlanSession)
                        {
                            ucar.tags.Remove("occupied");
                            // The redirect tag is removed only when the car had come through a
                            // pre-assigned fetch.
                            if (prefetch)
                                ucar.tags.Remove("redirect");
                            ucar.tags.Remove("dest");
                            ucar.tags.Add("idle", DateTime.Now.AddSeconds(-2).ToString()); // put it back to idle queue now
                        }

                        //mission failed
                        currentDelivery.failed?.Invoke(currentDelivery);
                        return;
                    }

                    // The car's recorded site becomes the final site of the program, which is the
                    // put point when there is no escape plan.
                    if (escPlan == null)
                        ucar.siteID = currentDelivery.dst;
                    else
                        ucar.siteID = escPlan.segments.Last().id;

                    G.pushStatus($"{ucar.name}({ucar.id})完成CDM_{currentDelivery.id}, {currentDelivery.src}->{currentDelivery.dst}");

                    ((DeliverMissionStatus) status).performed++;

                    // Throughput estimate blended over the current window: passTime is hours since
                    // stTime, so at 0.5 h with 10 jobs done since the window start and prevJPH 16,
                    // JPH = 16*0.5 + 10*0.5 = 13. The weight passTime is not clamped, so until the
                    // reset below it can exceed 1.
                    var passTime = (DateTime.Now - stTime).TotalHours;
                    ((DeliverMissionStatus) status).JPH =
                        prevJPH * (1 - passTime) + (((DeliverMissionStatus) status).performed - stPerformed) * passTime;
                    // Once more than an hour has passed, the window restarts: the current count
                    // and estimate become the base for the next blend.
                    if (passTime > 1)
                    {
                        stTime = DateTime.Now;
                        stPerformed = ((DeliverMissionStatus) status).performed;
                        prevJPH = ((DeliverMissionStatus) status).JPH;
                    }

                    ucar.AppendDebug("dd,esc=" + (currentDelivery.appendedEscape == null ? "no" : "yes"));
                    // If the car has a give-way move chained behind this job, donePut fires here,
                    // before that move runs. Otherwise it fires after the car's tags are reset.
                    if (currentDelivery.appendedEscape != null)
                    {
                        currentDelivery.finishTime = DateTime.Now;
                        currentDelivery.donePut?.Invoke(currentDelivery);
                    }

                    try
                    {
                        // MoveToApplicationAction waits on its own program, so when an escape is
                        // appended, finished is set only after the give-way move ends or fails.
                        currentDelivery.appendedEscape?.Invoke();
                    }
                    catch
                    {
                        // ProcessIntercept has reported the failed give-way and set its car's
                        // tags; the put is done, so the delivery still finishes.
                    }

                    lock (currentDelivery.syncStatus)
                    {
                        currentDelivery.finished = true;
                    }

                    // Tags are reset before doneMission, so callbacks see the car as idle again.
                    lock (Commons.PlanSession)
                    {
                        ucar.tags.Remove("occupied");
                        // The redirect tag is cleared only when it is empty or points at this
                        // delivery, so a redirect that another job set on this car stays in place.
                        if (ucar.tags.TryGetValue("redirect", out var rid) && (rid == null || rid == currentDelivery.id.ToString()))
                            ucar.tags.Remove("redirect");
                        ucar.tags.Add("idle", DateTime.Now.ToString());
                        ucar.tags.Remove("dest");
                    }

                    if (currentDelivery.appendedEscape == null)
                    {
                        currentDelivery.finishTime = DateTime.Now;
                        currentDelivery.donePut?.Invoke(currentDelivery);
                    }

                    // doneMission always fires last, after finished is set and the tags are
                    // released.
                    currentDelivery.doneMission?.Invoke(currentDelivery);
                }
                catch (Exception ex)
                {
                    Hedingben.ToastText($"Delivery {currentDelivery.id} from {currentDelivery.src}->{currentDelivery.dst} " +
                                        $"fault:{ex.FormatEx()}, d={JsonConvert.SerializeObject(currentDelivery)}", "ChainedDelivery");
                }
            }

            // Called without awaiting, so ExecuteSingle returns true once the synchronous part has
            // set active.
            CodeQueueingAction();

            return true;

            (bool success, int reason) ChoosePassPlan(AbstractCar c, int hd,int toAvoid, bool allowUseD = false, string method = "?")
            {
                // A car already redirected, or one holding a load that waits for its put, is never
                // pushed a second time.
                if (c.tags.Contains("redirect"))
                {
                    G.pushStatus($"小车{c.name}({c.id})已经被推挤");
                    return (false,-1);
                }
                
                if (c.tags.Contains("pendingput"))
                {
                    G.pushStatus($"小车{c.name}({c.id})已载货，还未下发放货任务");
                    return (false,-1);
                }

                G.pushStatus($"推挤小车{c.name}({c.id})，从{hd}出发避免阻挡{toAvoid}, 是否允许抢当前任务?{allowUseD}");
                AbstractDelivery chosenDelivery = null;
                SegmentPlan pushPlan = null;
                
                if (enablePushAwayMission)
                {
                    var minProfit = float.MaxValue;
                    // Candidate jobs must be waiting, have their former active, and have no car
                    // assigned and no skipFetch, since a push works by handing over the fetch.
                    foreach (var delivery in deliveries)
                    {
                        if (delivery.IsActive())
                        {
                            continue;
                        }

                        if (delivery.former != null && !delivery.former.IsActive())
                        {
                            continue;
                        }

                        if (delivery.usingCar != null)
                        {
                            continue;
                        }

                        if (delivery.skipFetch)
                        {
                            continue;
                        }

                        // Without allowUseD the push may not take the current delivery or one that
                        // fetches at the current dst. It also skips deliveries whose src is atomic
                        // with toAvoid, which would send the car back into the spot it is
                        // clearing.
                        if (!allowUseD)
                        {
                            if (delivery.id == currentDelivery.id)
                            {
                                continue;
                            }

                            if (delivery.src == currentDelivery.dst)
                            {
                                continue;
                            }

                            if (TrafficControl.IsPairAtomic(toAvoid, delivery.src))
                            {
                                continue;
                            }
                        }

                        if (!MeetSelectorKey((Car)c, delivery.selectorKeys))
                        {
                            continue;
                        }
                
                        // Skips jobs whose pickup another car is already heading to through its
                        // dest tag, or is redirected to through its redirect tag.
                        var meetOtherSelector = true;
                        foreach (var gcar in SimpleLib.GetAllCars().OfType<Car>())
                        {
                            if (gcar == c)
                                continue;
                            if (gcar.tags.TryGetValue("dest", out var gdest))
                            {
                                // Jobs whose fetch site another car is already heading to, or
                                // already redirected toward, are skipped so that two pushed cars
                                // do not compete for the same pickup.
                                if (int.Parse(gdest) == delivery.src) // that one is already pushed by other vehicles
                                    meetOtherSelector = false;
                            }

                            if (gcar.tags.TryGetValue("redirect", out var gredir))
                            {
                                // A redirect value that parses as a delivery id in deliveries is
                                // compared by that delivery's src; other values match nothing.
                                var ddid = int.TryParse(gredir, out var did) && 
                                           deliveries.Any(dd => dd.id == did) && 
                                           deliveries.First(dd => dd.id == did).src == delivery.src;
                                if (ddid)
                                    meetOtherSelector = false;
                            }
                        }

                        if (!meetOtherSelector)
                        {
                            continue;
                        }

                        try
                        {
                            var pushMiniPlan = new SegmentPlan {usingCar = c};
                            pushMiniPlan.fields["action"] = "fetch";
                            foreach (var kvp in delivery.fetchPlanInfo)
                                pushMiniPlan.fields[kvp.Key] = kvp.Value;
                            var prof = pushMiniPlan.FindRoute(SimpleLib.GetSite(hd), SimpleLib.GetSite(delivery.src));
                            // Example: with threshold 10000 and routes scoring 12000 and 4000,
                            // only the 4000 route qualifies and wins. If every route scores 10000
                            // or more, no job is chosen.
                            if (prof < pushAwayMissionTriggerDistanceThreshold && prof < minProfit)
                            {
                                minProfit = prof;
                                pushPlan = pushMiniPlan;
                                chosenDelivery = delivery;
                            }
                        }
                        catch
                        {
                        }
                    }

                    if (chosenDelivery != null)
                    {
                        try
                        {
                            // Filling fetchPlan, fetchCode and usingCar hands the job to the
                            // pre-assigned branch of ExecuteSingle, and the loop's ordering gives
                            // it +1 priority.
                            var prefetchCode = pushPlan.Compile($"preD{chosenDelivery.id}fetch");
                            chosenDelivery.fetchPlan = pushPlan;
                            chosenDelivery.fetchCode = prefetchCode;
                            chosenDelivery.usingCar = (Car)c;
                            c.tags.Add("redirect", chosenDelivery.id.ToString());
                            c.tags.Add("dest", chosenDelivery.src.ToString());

                            G.pushStatus(
                                $"小车{c.name}({c.id})挡住了{currentDelivery.id}{method}，追加路径：从{hd}继续做任务{chosenDelivery}，去{chosenDelivery.src}取货");
                            // Code 2 tells the fetch-side caller to end this pass, since the car
                            // may now be doing the caller's own delivery.
                            if (allowUseD)
                                return (true, 2);
                            else
                                return (true, 0);
                        }
                        catch
                        {
                            G.pushStatus($"小车{c.name}({c.id})追加路径失败：从{hd}继续做任务{chosenDelivery.id}去{chosenDelivery.src}取货");
                            chosenDelivery = null;
                        }
                    }
                }

                if (chosenDelivery == null)
                {
                    G.pushStatus($"没有任务可执行，禁用推挤任务？{enablePushAwayMission}，为小车{c.name}({c.id})寻找最近的可达避让点。");
                    // The nearest reachable site that carries the give-way field and is not atomic
                    // with toAvoid, with the route starting at hd.
                    var nextPlan = Commons.SimpleToNearestPlan((Car)c, site => site.fields.ContainsKey(DefineGiveWayType((Car)c)) && !TrafficControl.IsPairAtomic(site.id,toAvoid), hd, false);
                    if (nextPlan == null)
                    {
                        currentDelivery.stuckReason =
                            $"CDM_{currentDelivery.id}取货点{currentDelivery.src}有车阻拦，且该车{c.name}({c.id})找不到去避让点的路径.";
                        c.tags.Remove("redirect");
                        return (false,-1);
                    }

                    var targetSite = nextPlan.Destination;

                    var cdelivering = -1;
                    lock (Commons.PlanSession)
                    {
                        // A car occupied by a job other than a CDM delivery, such as giveWay_ or
                        // FetchedStandby, cannot be redirected.
                        if (c.tags.TryGetValue("occupied", out var coccupied) && coccupied != null && !coccupied.Contains("CDM_"))
                        {
                            c.tags.Remove("redirect");
                            currentDelivery.stuckReason =
                                $"CDM_{currentDelivery.id}取货终点{currentDelivery.src}被小车{c.name}({c.id})的其它类型任务占用，无法前往";
                            c.AppendDebug($"plan F{currentDelivery.id}giveWay, tags={c.tags}, failed");
                            return (false,-1);
                        }

                        // Records which CDM delivery c is running, or -1 if none, so the move can
                        // be queued behind that delivery.
                        cdelivering = GetOccupiedCdmId((Car)c);
                        c.tags.Remove("idle");
                    }

                    G.pushStatus($"小车{c.name}({c.id})挡住了{currentDelivery.id}取货，追加路径：从{hd}去避让点{targetSite.id}");

                    CarProgram planCode = null;
                    try
                    {
                        planCode = nextPlan.Compile($"giveWay_{currentDelivery.id}_fetch");
                        // For a give-way move the redirect tag holds the target site id, not a
                        // delivery id.
                        c.tags.Add("redirect", $"{targetSite.id}");
                        c.tags.Add("dest", targetSite.id.ToString());
                        c.AppendDebug($"plan F{currentDelivery.id}giveWay compile success, tags={c.tags}");
                    }
                    catch (Exception ex)
                    {
                        G.pushStatus($"任务{currentDelivery.id}：取货终点{targetSite.id}有车阻拦，该车{c.id}去避让点" +
                                        $"Compile({nextPlan.Source.id}->{nextPlan.Destination.id})失败。");
                        currentDelivery.stuckReason =
                            $"任务{currentDelivery.id}：取货终点{targetSite.id}有车阻拦，该车{c.id}去避让点" +
                            $"Compile({nextPlan.Source.id}->{nextPlan.Destination.id})失败。";
                        lock (Commons.PlanSession)
                        {
                            c.tags.Remove("redirect");
                            // occupied is cleared only when c was not on a CDM delivery, so a
                            // running job keeps its claim.
                            if (cdelivering == -1)
                                c.tags.Remove("occupied");
                        }
                        return (false,-1);
                    }

                    Hedingben.ToastText($" - {hd} to {targetSite.id}, giveWay code:{planCode}");
                    if (planCode == null)
                    {
                        c.tags.Remove("redirect");
                        throw new Exception("* empty redirecting code");
                    }

                    // Blocks its thread until the give-way program ends. On success the car
                    // becomes idle at the target. On failure ProcessIntercept sets the tags and
                    // the exception is rethrown.
                    void MoveToApplicationAction()
                    {
                        lock (Commons.PlanSession)
                        {
                            c.tags.Add("occupied", $"giveWay_{currentDelivery.id}");
                        }

                        G.pushStatus($"{c.name}({c.id})从{hd}去避让点{targetSite.id}");
                        try
                        {
                            var q = planCode.Queue(notifyErr: true);
                            q.Wait();
                            ((Car)c).siteID = targetSite.id;
                            lock (Commons.PlanSession)
                            {
                                c.tags.Remove("occupied");
                                c.tags.Remove("redirect");
                                c.tags.Remove("dest");
                                c.tags.Add("idle",DateTime.Now.ToString());
                            }

                            G.pushStatus($"小车{c.id}已避让{currentDelivery.id}取货任务，并已到达避让点{targetSite.id}。");
                        }
                        catch (Exception ex)
                        {
                            ProcessIntercept((Car)c, ex,
                                $"car {c.name}({c.id}) giveWay_{currentDelivery.id} intercepted",
                                $"小车{c.id}未能执行避让{currentDelivery.id}取货任务去避让点{targetSite.id}",
                                $"giveWay_{currentDelivery.id}");
                            // Under Task.Run the rethrown exception is kept in the returned task.
                            // Under appendedEscape it reaches the empty catch in the completion
                            // handler.
                            throw;
                        }
                    }

                    // If c is still running a CDM job, the give-way move is chained to run after
                    // that job ends. Otherwise the move starts at once on the thread pool.
                    lock (Commons.PlanSession)
                    {
                        // The lookup uses GetDeliveries, which takes sync while
                        // Commons.PlanSession is held here.
                        var occuD = GetDeliveries().FirstOrDefault(p => p.id == cdelivering);
                        if (occuD != null)
                            occuD.appendedEscape = MoveToApplicationAction;
                        else
                            Task.Run(MoveToApplicationAction);
                    }

                    return (true,1);
                }
                return (false,-1);
            }

            // Moves the already-loaded ucar to the nearest give-way site. It returns true straight
            // away if the car already stands on one, and false if the car is occupied or no route
            // can be compiled.
            bool TryGiveWayToStandby()
            {
                // Uses the car's recorded siteID. If that site already carries the give-way field,
                // nothing is queued and redirect_fetched is left as it is.
                if (SimpleLib.GetSite(ucar.siteID).fields.ContainsKey(DefineGiveWayType(ucar)))
                    return true;

                lock (Commons.PlanSession)
                {
                    if (ucar.tags.Contains("occupied"))
                        return false;
                    
                    // "FetchedStandby<id>" contains no "CDM_", so GetOccupiedCdmId reads -1 for
                    // the car while it moves.
                    ucar.tags.Add("occupied", $"FetchedStandby{currentDelivery.id}");
                    ucar.tags.Remove("idle");
                }

                Site targetSite = null;
                CarProgram planCode = null;
                try
                {
                    // The route starts from the car's last held lock. If it holds none, Last
                    // throws and the catch below removes the occupied tag again.
                    var nextPlan = Commons.SimpleToNearestPlan(ucar, site => site.fields.ContainsKey(DefineGiveWayType(ucar)),
                        ucar.status.holdingLocks.Last(), false);
                    if (nextPlan == null)
                    {
                        G.pushStatus($"任务{currentDelivery.id}：终点{currentDelivery.dst}有车阻拦，且本车{ucar.id}找不到去避让点的路径.");
                        currentDelivery.stuckReason =
                            $"任务{currentDelivery.id}：终点{currentDelivery.dst}有车阻拦，且本车{ucar.id}找不到去避让点的路径.";
                        ucar.tags.Remove("occupied");
                        return false;
                    }

                    targetSite = nextPlan.Destination;
                    G.pushStatus($"已经载货{currentDelivery.id}的小车{ucar.id}追加路径：去避让点{targetSite.id}");
                    planCode = nextPlan.Compile($"D{currentDelivery.id}FetchedStandby");
                    ucar.tags.Add("dest", targetSite.id.ToString());
                }
                catch (Exception ex)
                {
                    G.pushStatus($"任务{currentDelivery.id}：车{ucar.id}取货后去避让点逃逸路径编程失败。");
                    currentDelivery.stuckReason = $"任务{currentDelivery.id}：车{ucar.id}取货后去避让点逃逸路径编程失败。";
                    lock (Commons.PlanSession)
                    {
                        ucar.tags.Remove("occupied");
                    }
                    return false;
                    
                }

                Hedingben.ToastText($" - prefetched to {targetSite.id}, standby code:{planCode}");
                ucar.AppendDebug($"FetchedStandbyTarget={targetSite.id}");
                // If the move fails, the tags and redirect_fetched are left as they are, so the
                // delivery keeps reading 3 and stays held back.
                async void AsyncAction()
                {
                    ucar.AppendDebug($"go FetchedStandbyTarget={targetSite.id}");
                    G.pushStatus($"小车从去避让点{targetSite.id}");
                    try
                    {
                        await planCode.Queue(notifyErr: true);
                    }
                    catch
                    {
                        G.pushStatus($"小车{ucar.id}未能避让{ucar.id}的{currentDelivery.id}任务，无法到达避让点{targetSite.id}，小车已出错");
                        return;
                    }

                    ucar.siteID = targetSite.id;
                    G.pushStatus($"小车{ucar.id}已载货{currentDelivery.id}，并已到达避让点{targetSite.id}，等待放货点可用");
                    
                    lock (Commons.PlanSession)
                    {
                        ucar.AppendDebug($"go FetchedStandbyTarget={targetSite.id} done");
                        ucar.tags.Remove("occupied");
                    }

                    // 666 marks that the loaded car has reached the give-way site and is waiting
                    // for the put point.
                    currentDelivery.redirect_fetched = 666;
                }

                // 3 is written before AsyncAction starts, so a queue that finishes synchronously
                // sets 666 afterwards instead of being overwritten by it.
                currentDelivery.redirect_fetched = 3;
                AsyncAction();
                return true;
            }
        }

        /// <summary>
        /// Intercept-caused failures release the car: it gets doneIntercept when it was intercepted
        /// on purpose, or idle when another job intercepted it. Any other failure wipes all tags
        /// and leaves only "error", which takes the car out of selection.
        /// </summary>
        private void ProcessIntercept(Car car, Exception e, string interceptedInfo, string errorInfo, string errorTagContent)
        {
            // AggregateException is unwrapped with GetExact before its message is tested.
            var exactException = e is AggregateException ae ? ae.GetExact() : e;
            lock (Commons.PlanSession)
            {
                // A car carrying an intercept tag whose exception does not match is only reported;
                // the intercept path below still handles it.
                if (car.tags.Contains("intercept") && !exactException.Message.Contains("not allowed to lock"))
                    Hedingben.ToastText(
                        $"strange, {car.name}({car.id}) has intercept tag, but ex msg not match");
                if (exactException.Message.Contains("not allowed to lock") || car.tags.Contains("intercept"))
                {
                    Hedingben.ToastText(interceptedInfo, "intercept");
                    car.tags.Remove("dest");
                    car.tags.Remove("occupied");
                    car.tags.Remove("redirect");
                    if (car.tags.Contains("intercept"))
                        car.tags.Add("doneIntercept", "true");
                    else // intercept by others
                        car.tags.Add("idle", DateTime.Now.ToString()); // let it go
                }
                else
                {
                    Hedingben.ToastText(errorInfo + ": " + e.FormatEx());
                    car.tags.Clear();
                    car.tags.Add("error", errorTagContent);
                }
            }
        }

        /// <summary>
        /// A HashSet keeps one entry when the same delivery object is enqueued twice. The loop sees
        /// new entries on its next pass.
        /// </summary>
        public void Enqueue(AbstractDelivery d)
        {
            lock (sync)
            {
                allDeliveries.Add(d);
            }
        }

        /// <summary>
        /// The set is copied under sync and then filtered outside the lock. Each GetStatus call
        /// takes that delivery's syncStatus lock.
        /// </summary>
        public List<AbstractDelivery> GetDeliveries(bool includeFinished = false, bool includeAborted = false)
        {
            List<AbstractDelivery> deliveries;
            lock (sync)
            {
                deliveries = allDeliveries.ToList();
            }

            // By default finished deliveries are removed, and so are those that read Error,
            // Canceled or Terminated.
            if (!includeFinished)
                deliveries = deliveries.Where(p => p.GetStatus() != DeliveryStatus.Finished).ToList();
            if (!includeAborted)
                deliveries = deliveries.Where(p => p.GetStatus() != DeliveryStatus.Error &&
                                                   p.GetStatus() != DeliveryStatus.Canceled
                                                   && p.GetStatus() != DeliveryStatus.Terminated).ToList();
            // The result is de-duplicated once more through a set, but the lists come from a
            // HashSet, so the order is not defined.
            return deliveries.ToHashSet().ToList();
        }

        /// <summary>
        /// One job that moves a load from site src to site dst. ExecuteSingle plans it, the
        /// completion handler records the outcome in the flags under syncStatus, and the callbacks
        /// report each stage to the owner.
        /// </summary>
        public abstract class AbstractDelivery
        {
            private static int IDs;
            /// <summary>
            /// Ids come from a static counter that is not synchronised, so deliveries built on
            /// several threads at once could share an id.
            /// </summary>
            public int id { get; } = IDs++;
            /// <summary>
            /// failed fires when queueing or running the program fails, onStart just before
            /// queueing, doneFetch between fetch and put, donePut after the put, and doneMission at
            /// the very end.
            /// </summary>
            [JsonIgnore]
            public Action<AbstractDelivery> failed;
            [JsonIgnore]
            public Action<AbstractDelivery> donePut;
            [JsonIgnore]
            public Action<AbstractDelivery> doneFetch;
            [JsonIgnore]
            public Action<AbstractDelivery> doneMission;
            [JsonIgnore]
            public Action<AbstractDelivery> onStart;
            /// <summary>
            /// Site ids. src is the fetch point and dst is the put point.
            /// </summary>
            public int src;
            
            /// <summary>
            /// Set by Reschedule for a job that was already putting. ExecuteSingle then takes the
            /// car from usingCar and starts the put from the car's last site.
            /// </summary>
            public bool skipFetch = false;
            public bool skipPut = false;
            public int dst;
            /// <summary>
            /// Delivery that must be active and finished before this one may start.
            /// </summary>
            [JsonIgnore]
            public AbstractDelivery former;
            /// <summary>
            /// Set when the program is queued, by ChoosePassPlan for a pushed car, or kept by
            /// Reschedule. A non-null value restricts candidate selection to this car.
            /// </summary>
            [JsonIgnore]
            public Car usingCar;
            /// <summary>
            /// Checked on every pass before any car search; null means there is no condition.
            /// </summary>
            public Func<bool> startCondition = null;
            public DateTime createTime;
            public DateTime startTime;
            public DateTime finishTime;
            /// <summary>
            /// active is set when the program is queued, putting when the fetch segment ends, and
            /// finished when the whole job completes; GetStatus combines these flags.
            /// </summary>
            internal bool active;
            internal bool putting;
            internal bool finished;
            /// <summary>
            /// A give-way move that ChoosePassPlan chains behind this job. It runs in the
            /// completion handler after the put, and Reschedule clears it.
            /// </summary>
            [JsonIgnore]
            public Action appendedEscape;

            /// <summary>
            /// Copied into the fetch plan's fields after the defaults are set, so its entries
            /// override them.
            /// </summary>
            [JsonIgnore]
            public Dictionary<string, string> fetchPlanInfo = new Dictionary<string, string>
            {
                ["action"] = "fetch"
            };
            [JsonIgnore]
            public Dictionary<string, string> putPlanInfo = new Dictionary<string, string>
            {
                ["action"] = "put"
            };

            /// <summary>
            /// Every key must be present in the car's fields. The list is also joined into
            /// stuckReason messages.
            /// </summary>
            public List<string> selectorKeys = new List<string>();

            [JsonIgnore]
            public SegmentPlan fetchPlan;
            [JsonIgnore]
            public CarProgram fetchCode;

            /// <summary>
            /// Higher values are tried first in each pass.
            /// </summary>
            public int priority = 0;

            public int redirect_fetched;

            [JsonIgnore]
            public object syncStatus = new object();
            internal bool error = false;
            internal bool canceled = false;
            internal bool terminated = false;

            /// <summary>
            /// Counts the passes in which ExecuteSingle returned false for this job.
            /// </summary>
            public int stuckTime = 0;

            /// <summary>
            /// Cars this job should use, each with the time it was added. It is filled by the
            /// intercept path and by Reschedule, sorted newest first, and while it is non-empty
            /// only these cars are candidates.
            /// </summary>
            public List<(int carId, DateTime time)> preferCar = new List<(int carId, DateTime time)>();

            protected AbstractDelivery()
            {
                createTime = DateTime.Now;
            }

            [Obsolete]
            public void SetFinished()
            {
                lock (syncStatus)
                {
                    finished = true;
                }
            }

            [Obsolete]
            public void SetCanceled()
            {
                lock (syncStatus)
                {
                    canceled = true;
                }
            }

            private string _stuckReason;
            /// <summary>
            /// Only a changed value is reported, so a job stuck for the same reason on every pass
            /// produces one message.
            /// </summary>
            public string stuckReason
            {
                get => _stuckReason;
                set
                {
                    if (_stuckReason == value)
                        return;
                    G.pushStatus(value);
                    Hedingben.ToastText($"CDM_{id} stuck reason: {value}");
                    _stuckReason = value;
                }
            }

            /// <summary>
            /// Flags are tested in a fixed order. For example, a job with both finished and error
            /// set reads Finished, and an active job reads Putting or Fetching depending on
            /// putting.
            /// </summary>
            public DeliveryStatus GetStatus()
            {
                lock (syncStatus)
                {
                    if (finished)
                        return DeliveryStatus.Finished;
                    if (canceled)
                        return DeliveryStatus.Canceled;
                    if (terminated)
                        return DeliveryStatus.Terminated;
                    if (error)
                        return DeliveryStatus.Error;
                    if (active)
                        return putting ? DeliveryStatus.Putting : DeliveryStatus.Fetching;
                    return DeliveryStatus.Waiting;
                }
            }

            /// <summary>
            /// Releases the job from its car so the loop plans it again. A job already putting
            /// keeps its car through preferCar and continues with skipFetch from where the car
            /// stands. Waiting jobs and cars with no pending locks are refused.
            /// </summary>
            public bool Reschedule(bool allowSwitchCar = false)
            {
                try
                {
                    var status = GetStatus();
                    if (status == DeliveryStatus.Waiting)
                    {
                        Hedingben.ToastText($"skip reschedule delivery id{id}," +
                                            $" because status {GetStatus()}", "block");
                        return false;
                    }

                    // A null usingCar throws here, and the catch below turns that into false.
                    if (usingCar.status.pendingLocks.Length == 0)
                    {
                        Hedingben.ToastText($"cannot reschedule delivery {id}, destination already locked", "block");
                        return false;
                    }

                    Hedingben.ToastText($"reschedule delivery id{id}, status {status}, old car is {usingCar?.id}", "block");
                    lock (syncStatus)
                    {
                        // A job that is putting always stays with its car, because the load is
                        // already on board.
                        if (putting)
                            allowSwitchCar = false;
                        if (!allowSwitchCar)
                            preferCar.Add((usingCar.id, DateTime.Now));
                    }

                    // The flags are reset whatever CommandToIntercept returns.
                    CommandToIntercept(usingCar.id);
                    
                    lock (syncStatus)
                    {
                        if (!putting)
                            usingCar = null;
                        appendedEscape = null;
                        fetchPlan = null;
                        fetchCode = null;
                        if (putting)
                            skipFetch = true;
                        // Clearing every flag makes GetStatus read Waiting, so the loop plans the
                        // job again on its next pass.
                        terminated = active = error = finished = putting = canceled = false;
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    Hedingben.ToastText("Reschedule err: " + ex.FormatEx());
                    return false;
                }
            }

            /// <summary>
            /// A job that has not started is simply marked canceled. A running job is marked
            /// terminated and its car is intercepted. Calling this again returns true without doing
            /// anything.
            /// </summary>
            public bool Cancel()
            {
                lock (syncStatus)
                {
                    if (canceled || terminated)
                    {
                        Hedingben.ToastText($"Delivery {id} already canceled", "block");
                        return true;
                    }

                    if (!active)
                    {
                        canceled = true;
                        return true;
                    }

                    if (!terminated)
                    {
                        active = false;
                        terminated = true;
                    }
                }

                // When this throws, terminated has already been set under the lock above, so the
                // job stays terminated.
                if (usingCar == null)
                    throw new Exception($"no using car assigned to Delivery{id}, nothing to terminate");
                var car = (Car) SimpleLib.GetCar(usingCar.id);

                Hedingben.ToastText($"cancel {id}, {car.name}({car.id})", "block");

                return CommandToIntercept(car.id);
            }

            /// <summary>
            /// These getters read one flag each under syncStatus, so they agree with GetStatus at
            /// the moment of the call.
            /// </summary>
            public bool IsActive()
            {
                lock (syncStatus)
                {
                    return active;
                }
            }

            public bool IsFinished()
            {
                lock (syncStatus)
                {
                    return finished;
                }
            }

            public bool IsError()
            {
                lock (syncStatus)
                {
                    return error;
                }
            }

            public bool IsCanceled()
            {
                lock (syncStatus)
                {
                    return canceled;
                }
            }

            public bool IsTerminated()
            {
                lock (syncStatus)
                {
                    return terminated;
                }
            }
        }

        /// <summary>
        /// Receives the pass counter and per-delivery timing text three times for each processed
        /// delivery; the base class ignores it.
        /// </summary>
        public virtual void UpdateDisplay(string str)
        {
        }

        [SimpleCore.MethodMember(Name = "启动进程", Description = "开始处理搬运队列")]
        public override void Execute()
        {
            // The status text is written before the started test, so a second call only refreshes
            // the text and does not start another thread.
            status.status = "已启动";
            if (started)
                return;
            started = true;

            var stat = (DeliverMissionStatus) status;
            var iteration = 0;
            myThread = new Thread(() =>
            {
                while (started)
                {
                    Dictionary<int, string> display = new Dictionary<int, string>();
                    try
                    {
                        display = new Dictionary<int, string>();
                        
                        double mustArrangeThreshold;
                        // The threshold is re-read on every pass, so changes to fields take effect
                        // without a restart.
                        if (!fields.TryGetValue("mustArrangeThreshold", out var arrget) || 
                            !double.TryParse(arrget,out mustArrangeThreshold))
                            mustArrangeThreshold = 300;
                        ((DeliverMissionStatus)status).mustArrangeThreshold = mustArrangeThreshold;

                        var mandatoryUnprefetched = new List<AbstractDelivery>();
                        
                        lock (sync)
                        {
                            // All snapshots are taken in one sync block, so they describe the same
                            // moment; deliveries enqueued afterwards wait for the next pass.
                            pendings = allDeliveries.Where(p => p.GetStatus() == DeliveryStatus.Waiting).ToList();
                            var mustDoBeforePrefetch =
                                pendings.Where(p => (DateTime.Now - p.createTime).TotalSeconds > mustArrangeThreshold)
                                    .ToArray();
                            checking = pendings.ToArray();
                            executed = allDeliveries.Where(p => p.GetStatus() == DeliveryStatus.Finished).ToHashSet();
                            aborted = allDeliveries.Where(p => p.IsCanceled() || p.IsTerminated()).ToHashSet();
                        }

                        stat.enqueued = checking.Length;
                        var suspect = "";
                        var failed = 0;
                        // Jobs are tried by priority, and those with a pre-assigned fetch get a +1
                        // so a pushed car's work runs first.
                        foreach (var d in checking.OrderByDescending(p =>
                            p.priority + (p.fetchPlan == null ? 0 : 1)))
                        {
                            display[d.id] = "处理中";
                            UpdateDisplay($"CDM循环数：{iteration}\n" +
                                          $"{string.Join("\n", display.Select(kvp=>$"{kvp.Key}\t{kvp.Value}"))}");
                            var st = DateTime.Now;
                            // An exception thrown out of ExecuteSingle skips the rest of this pass
                            // and is caught below; the loop continues after the sleep.
                            if (!ExecuteSingle(d, checking))
                            {
                                d.stuckTime++;
                                failed++;
                                suspect += $"{d.id}:{d.stuckTime} ";
                                mandatoryUnprefetched.Add(d);
                            }
                            // Time spent on this delivery in seconds with one decimal, for example
                            // "0.4s".
                            display[d.id] = $"{(DateTime.Now - st).TotalSeconds:0.0}s";
                            UpdateDisplay($"CDM循环数：{iteration}\n" +
                                          $"{string.Join("\n", display.Select(kvp=>$"{kvp.Key}\t{kvp.Value}"))}");
                        }

                        stat.stuckN = failed;
                        stat.stuckInfo = suspect;
                        
                        List<AbstractDelivery> snapshot;
                        lock (sync)
                        {
                            snapshot = pendings;
                            // Stuck jobs are placed first in the pending list, though the next
                            // pass rebuilds it from allDeliveries anyway.
                            pendings = new List<AbstractDelivery>(mandatoryUnprefetched.Concat(snapshot).ToHashSet());
                            stat.enqueued = pendings.Count;
                        }

                        status.status = $"已启动-循环{iteration++}";
                    }
                    catch (Exception ex)
                    {
                        Hedingben.ToastText("CDM error:" + ex.FormatEx(), "error");
                    }

                    UpdateDisplay($"CDM循环数：{iteration}\n" +
                                  $"{string.Join("\n", display.Select(kvp=>$"{kvp.Key}\t{kvp.Value}"))}");
                    // Passes are spaced by one second of sleep plus their own run time.
                    Thread.Sleep(1000);
                }
            })
            {
                Name = "CDM"
            };
            myThread.Start();
        }

        [SimpleCore.MethodMember(Name = "关闭进程", Description = "开始处理充电维护进程")]
        public void Stop()
        {
            // The thread is not joined. It ends after the pass in progress, once the loop sees
            // started is false.
            started = false;
            status.status = "已关闭";
        }
    }
}
