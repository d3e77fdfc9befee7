/*
 * Runs a background loop that keeps trying to assign queued fetch-and-put deliveries to cars, plan
 * their routes and dispatch the compiled car programs. Callers add deliveries with Enqueue.
 * Execute starts a thread that, once a second, takes a snapshot of the waiting deliveries and
 * passes them in priority order to ExecuteSingle. ExecuteSingle picks the car with the cheapest
 * fetch route, clears cars that block the fetch or put site, compiles the programs and fires them
 * asynchronously. Cars are coordinated through string tags such as occupied, redirect, dest, idle,
 * intercept and pendingput, changed under the Commons.PlanSession lock, while each delivery's own
 * flags sit behind its syncStatus lock. A delivery that cannot start in a pass gets a stuck reason
 * and stays waiting for the next pass.
 */
using Foundation;
using Newtonsoft.Json;
using SimpleComposer.RCS;
using SimpleCore;
using SimpleCore.Compiler;
using SimpleCore.Compiler.BasicHeuristics;
using SimpleCore.Library;
using SimpleCore.PropType;
using SimpleCore.Traffic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Car = SimpleComposer.RCS.Car;

// ReSharper disable MethodHasAsyncOverload

#pragma warning disable IDE0007,CS4014
// ReSharper disable UnreachableCode
#pragma warning disable CS0162
// ReSharper disable RemoveRedundantBraces
// ReSharper disable PossibleNullReferenceException
namespace DaldaVel.Simple.MissionTypes
{
    /// <summary>
    /// Subclasses can change behaviour through DefineGiveWayType, CustomCarSelectLogic and
    /// UpdateDisplay; everything else about selection, give-way and dispatch is fixed here.
    /// </summary>
    public abstract class AbstractChainedDelivery : Mission
    {
        /// <summary>
        /// The loop and the completion code cast status to DeliverMissionStatus, so a status of any
        /// other type would make those casts throw InvalidCastException.
        /// </summary>
        public override MissionStatus status { get; set; } = new DeliverMissionStatus();

        /// <summary>
        /// Counters shown to observers: enqueued is the pending count after the latest pass,
        /// performed counts completed deliveries, JPH is a smoothed rate of jobs per hour, and
        /// stuckN and stuckInfo describe the deliveries that could not start in the last pass.
        /// </summary>
        public class DeliverMissionStatus : MissionStatus
        {
            public int enqueued;
            public int performed;
            public double JPH;
            public int stuckN;
            /// <summary>
            /// Holds "/" until the first pass replaces it with "id:stuckTime " pairs for each stuck
            /// delivery.
            /// </summary>
            public string stuckInfo = "/";
            /// <summary>
            /// Refreshed on every pass from the mission field of the same name, and reset to 300
            /// when that field is missing or does not parse.
            /// </summary>
            public double mustArrangeThreshold = 300;
        }

        /// <summary>
        /// One request to move a load from site src to site dst. GetStatus folds the lifecycle
        /// flags into a single DeliveryStatus, and only Waiting deliveries are handed to
        /// ExecuteSingle by the loop.
        /// </summary>
        public abstract class AbstractDelivery
        {
            /// <summary>
            /// A static counter shared by every subclass, so ids are unique within the process and
            /// start at 0. The id is embedded in car tag values such as CDM_{id}, toCDM_{id} and
            /// giveWay_{id}, which is how cars are traced back to deliveries.
            /// </summary>
            private static int IDs;
            public int id { get; } = IDs++;

            /// <summary>
            /// Checked by ExecuteSingle before any planning. A null delegate or a true result lets
            /// planning go ahead; only false holds the delivery.
            /// </summary>
            public Func<bool> startCondition;
            /// <summary>
            /// onStart runs just before the program is queued, doneFetch when the fetch leg hands
            /// over to the put leg, donePut after the put, doneMission at the very end, and failed
            /// when dispatch or a prefetch fails.
            /// </summary>
            [JsonIgnore] public Action<AbstractDelivery> failed, donePut, doneFetch, doneMission, onStart;
            /// <summary>
            /// With skipFetch set, no fetch is planned and the put starts from the current site of
            /// usingCar, which must already be assigned. With skipPut set, no put route is
            /// searched.
            /// </summary>
            public int src;
            public bool skipFetch, skipPut;
            public int dst;
            /// <summary>
            /// A predecessor delivery. This one is not started until the predecessor is both active
            /// and finished.
            /// </summary>
            [JsonIgnore] public AbstractDelivery former;
            /// <summary>
            /// Assigned when the delivery is dispatched. If it is set beforehand, IsCandidate
            /// accepts only this car.
            /// </summary>
            [JsonIgnore] public Car usingCar;
            /// <summary>
            /// A higher value is handled earlier in a pass; a delivery that already has a fetchPlan
            /// gets one extra point.
            /// </summary>
            public int priority;
            public DateTime createTime,
                startTime,
                finishTime;

            /// <summary>
            /// These flags are read and written under syncStatus. Only the combination shown in
            /// GetStatus decides the reported state.
            /// </summary>
            internal bool active;
            internal bool putting;
            internal bool finished;
            internal bool error;
            internal bool canceled;
            internal bool terminated;
            /// <summary>
            /// A give-way action attached by another delivery's planning when this delivery's car
            /// blocks it. AsyncFire runs it after this delivery's put completes, so the car moves
            /// aside only once it has delivered.
            /// </summary>
            [JsonIgnore] public Action appendedEscape;
            /// <summary>
            /// Set when this delivery was handed to a blocking car as a push-away task. The car
            /// then fetches from its current position through fetchCode, and ExecuteSingle only has
            /// to plan the put.
            /// </summary>
            [JsonIgnore] public SegmentPlan fetchPlan;
            [JsonIgnore] public CarProgram fetchCode;

            /// <summary>
            /// Every entry is copied onto each fetch SegmentPlan built for this delivery, so
            /// callers can add routing fields; the "action" entry repeats the value the planner
            /// sets anyway.
            /// </summary>
            [JsonIgnore]
            public Dictionary<string, string> fetchPlanInfo = new Dictionary<string, string>()
            {
                {"action", "fetch"}
            };

            [JsonIgnore]
            public Dictionary<string, string> putPlanInfo = new Dictionary<string, string>()
            {
                {"action", "put"}
            };

            /// <summary>
            /// Progress of a pre-assigned fetch: 0 means not queued, 1 means the fetch is running,
            /// 333 means the fetch is done, 3 means the loaded car is heading to a standby site,
            /// and 666 means it has reached one. ExecuteSingle waits while the value is 1 or 3.
            /// </summary>
            public int redirect_fetched = 0;
            /// <summary>
            /// A car qualifies only if its fields contain every key in this list, so an empty list
            /// accepts every car.
            /// </summary>
            public List<string> selectorKeys = new List<string>();
            /// <summary>
            /// Counts the passes in which ExecuteSingle returned false for this delivery; it is
            /// shown in stuckInfo.
            /// </summary>
            public int stuckTime;
            private string _stuckReason;

            /// <summary>
            /// Lock for the lifecycle flags. Callers keep this lock around flag changes so
            /// GetStatus never sees a half-updated set.
            /// </summary>
            [JsonIgnore]
            public object syncStatus = new object();

            /// <summary>
            /// While this list is not empty, only the cars in it are candidates. Reschedule adds
            /// the old car when switching is not allowed, and ExecuteSingle adds a going-idle car
            /// it has asked to intercept for this delivery.
            /// </summary>
            public List<(int carId, DateTime banTime)> preferCar = new List<(int carId, DateTime banTime)>();

            /// <summary>
            /// The loop compares createTime with mustArrangeThreshold to find deliveries that have
            /// waited too long.
            /// </summary>
            protected AbstractDelivery()
            {
                createTime = DateTime.Now;
            }

            public void SetFinished()
            {
                lock (syncStatus)
                {
                    finished = true;
                }
            }

            public void SetCanceled()
            {
                lock (syncStatus)
                {
                    canceled = true;
                }
            }

            /// <summary>
            /// The setter reports only real changes, so a delivery stuck for the same reason on
            /// every pass produces one status push and one toast rather than one per pass.
            /// </summary>
            public string stuckReason
            {
                get => _stuckReason;
                set
                {
                    if (_stuckReason == value)
                        return;
                    G.pushStatus(value);
                    Chronicle.Toast($"CDM_{id} stuck reason: {value}");
                    _stuckReason = value;
                }
            }

            /// <summary>
            /// The checks run in priority order, so a finished delivery reports Finished even if
            /// other flags are set. For example, active with putting set gives Putting, and no
            /// flags at all gives Waiting.
            /// </summary>
            public DeliveryStatus GetStatus()
            {
                lock (syncStatus)
                {
                    if (finished) return DeliveryStatus.Finished;
                    if (canceled) return DeliveryStatus.Canceled;
                    if (terminated) return DeliveryStatus.Terminated;
                    if (error) return DeliveryStatus.Error;
                    if (active) return putting ? DeliveryStatus.Putting : DeliveryStatus.Fetching;
                    return DeliveryStatus.Waiting;
                }
            }

            /// <summary>
            /// Interrupts the car running this delivery and resets the delivery so that a later
            /// pass plans it again. Returns true once the reset is done, and false when the
            /// delivery is still Waiting, the car has no pending locks, or an exception occurs.
            /// </summary>
            public bool Reschedule(bool allowSwitchCar = false)
            {
                try
                {
                    var status = GetStatus();
                    if (status == DeliveryStatus.Waiting)
                    {
                        Chronicle.Toast($"skip reschedule delivery id{id}, because status {GetStatus()}", "block");
                        return false;
                    }

                    // A car with no pending locks is treated as already committed to its
                    // destination. CommandToIntercept refuses such a car in the same way, so the
                    // delivery is left untouched.
                    if (usingCar.status.pendingLocks.Length == 0)
                    {
                        Chronicle.Toast($"cannot reschedule delivery {id}, destination already locked", "block");
                        return false;
                    }

                    Chronicle.Toast($"reschedule delivery id{id}, status {status}, old car is {usingCar?.id}", "block");
                    lock (syncStatus)
                    {
                        // Once putting, the load is on the old car, so switching cars is forced
                        // off and that car is put in preferCar, which limits later selection to
                        // it.
                        if (putting)
                            allowSwitchCar = false;
                        if (!allowSwitchCar)
                            preferCar.Add((usingCar.id, DateTime.Now));
                    }

                    // The intercept is requested outside syncStatus; CommandToIntercept only tags
                    // the car and issues the request, and the program clearing happens later in
                    // its callback.
                    CommandToIntercept(usingCar.id);

                    lock (syncStatus)
                    {
                        usingCar = null;
                        appendedEscape = null;
                        fetchPlan = null;
                        fetchCode = null;
                        // If the put had already started, the next plan skips the fetch because
                        // the load was already picked up.
                        if (putting)
                            skipFetch = true;
                        // Clearing every flag makes GetStatus report Waiting, so the next loop
                        // pass picks this delivery up again.
                        active = putting = finished = error = canceled = terminated = false;
                    }

                    return true;
                }
                catch (Exception e)
                {
                    Chronicle.Toast("Reschedule err: " + e.FormatEx());
                    return false;
                }
            }

            /// <summary>
            /// A delivery that has not started is only marked canceled. A running one is marked
            /// terminated and its car is intercepted. Returns true when the delivery was already
            /// canceled or terminated, and otherwise the result of the intercept request.
            /// </summary>
            public bool Cancel()
            {
                lock (syncStatus)
                {
                    if (canceled || terminated)
                    {
                        Chronicle.Toast($"Delivery {id} already canceled", "block");
                        return true;
                    }

                    if (!active)
                    {
                        canceled = true;
                        return true;
                    }

                    if (!terminated)
                    {
                        // These flags change before the intercept is attempted, so the delivery
                        // counts as terminated even if CommandToIntercept then returns false.
                        active = false;
                        terminated = true;
                    }
                }

                // An active delivery is expected to have a car; if it has none, this throws after
                // the terminated flag is already set.
                if (usingCar == null)
                    throw new Exception($"no using car assigned to Delivery{id}, nothing to terminate");
                var ucar = (Car) SimpleLib.GetCar(usingCar.id);
                Chronicle.Toast($"cancel {id}, {ucar.name}({ucar.id})", "block");

                return CommandToIntercept(ucar.id);
            }

            /// <summary>
            /// Each of these accessors reads one flag under syncStatus, so it sees a value
            /// consistent with concurrent updates from AsyncFire, Reschedule and Cancel.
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
        /// The values GetStatus returns. The loop plans Waiting deliveries; Finished, Canceled,
        /// Terminated and Error are filtered out by GetDeliveries unless the caller asks for them.
        /// </summary>
        public enum DeliveryStatus
        {
            Waiting,
            Fetching,
            Putting,
            Finished,
            Canceled,
            Terminated,
            Error
        }

        /// <summary>
        /// Result of ChainedDeliveryMissionSelectCar. Only Idle and GoingIdle make a car usable in
        /// CarUsable.
        /// </summary>
        public enum CarSelectStatus
        {
            ShouldCharge,
            Idle,
            GoingIdle,
            Intercepted,
            Busy,
            Error,
        }

        /// <summary>
        /// When true, a car blocking a fetch or put site may be given another waiting delivery to
        /// fetch, instead of being sent only to a give-way site.
        /// </summary>
        public bool enablePushAwayMission = false;

        /// <summary>
        /// A push-away delivery is picked only if the fetch route cost from the blocking car is
        /// below this value, in the same units as FindRoute's result.
        /// </summary>
        public double pushAwayMissionTriggerDistanceThreshold = 10000;

        /// <summary>
        /// 是否测试抢占正在GoingIdle的小车
        /// </summary>
        public bool enableInterceptGoingIdle = false;

        /// <summary>
        /// Guards allDeliveries, pendings, executed, aborted and checking, which are shared between
        /// the loop thread and callers of Enqueue and GetDeliveries.
        /// </summary>
        [JsonIgnore] private object sync = new object();
        /// <summary>
        /// Deliveries are never removed from this set here; finished and aborted ones stay in it
        /// and are filtered out by status.
        /// </summary>
        [JsonIgnore] private HashSet<AbstractDelivery> allDeliveries = new HashSet<AbstractDelivery>();
        /// <summary>
        /// Rebuilt on every pass from the Waiting deliveries, then merged with the ones that got
        /// stuck in that pass.
        /// </summary>
        [JsonIgnore] private List<AbstractDelivery> pendings = new List<AbstractDelivery>();
        [JsonIgnore] private HashSet<AbstractDelivery> executed = new HashSet<AbstractDelivery>();
        [JsonIgnore] private HashSet<AbstractDelivery> aborted = new HashSet<AbstractDelivery>();
        /// <summary>
        /// The array the pass iterates over; it is also passed to ExecuteSingle as the pool of
        /// push-away deliveries.
        /// </summary>
        [JsonIgnore] private AbstractDelivery[] checking = new AbstractDelivery[0];

        protected AbstractChainedDelivery()
        {
        }

        /// <summary>
        /// Only records the delivery; because the set ignores duplicates, adding the same instance
        /// twice has no effect. Planning starts on the next loop pass.
        /// </summary>
        public void Enqueue(AbstractDelivery d)
        {
            lock (sync)
            {
                allDeliveries.Add(d);
            }
        }

        /// <summary>
        /// Sorts out a failed car program. If the error says "not allowed to lock", or the car has
        /// an intercept tag, the failure counts as an intercept: the routing tags are removed and
        /// the car is marked doneIntercept or idle. Any other failure wipes all tags and sets
        /// error, which makes ChainedDeliveryMissionSelectCar return Error for that car from then
        /// on.
        /// </summary>
        private void ProcessIntercept(Car car, Exception e, string interceptedInfo, string errorInfo, string errorTagContent)
        {
            // The message checks need the underlying exception, so an AggregateException is
            // unwrapped first through GetExact.
            var exact = (e as AggregateException)?.GetExact() ?? e;
            lock (Commons.PlanSession)
            {
                // Only logs the odd combination; the branch below still treats the car as
                // intercepted because of its tag.
                if (car.tags.Contains("intercept") && !exact.Message.Contains("not allowed to lock"))
                {
                    Chronicle.Toast($"strange, {car.name}({car.id}) has intercept tag, but ex msg not match");
                }

                if (exact.Message.Contains("not allowed to lock") || car.tags.Contains("intercept"))
                {
                    Chronicle.Toast(interceptedInfo, "intercept");
                    car.tags.Remove("dest");
                    car.tags.Remove("occupied");
                    car.tags.Remove("redirect");
                    // A doneIntercept tag lets MatchIntercept report the car as Idle to the
                    // delivery that asked for the intercept. Otherwise the car is released as idle
                    // with a timestamp.
                    if (car.tags.Contains("intercept"))
                        car.tags.Add("doneIntercept", "true");
                    else
                        car.tags.Add("idle", DateTime.Now.ToString());
                }
                else
                {
                    Chronicle.Toast(errorInfo + ": " + e.FormatEx());
                    car.tags.Clear();
                    car.tags.Add("error", errorTagContent);
                }
            }
        }

        /// <summary>
        /// The set is copied under the lock and filtered afterwards, so GetStatus is called without
        /// holding sync and the result reflects each delivery at the moment it was checked.
        /// </summary>
        public List<AbstractDelivery> GetDeliveries(bool includeFinished = false, bool includeAborted = false)
        {
            List<AbstractDelivery> cpy;
            lock (sync)
            {
                cpy = allDeliveries.ToList();
            }

            if (!includeFinished)
            {
                cpy = cpy.Where(p => p.GetStatus() != DeliveryStatus.Finished).ToList();
            }

            if (!includeAborted)
            {
                cpy = cpy.Where(p =>
                        p.GetStatus() != DeliveryStatus.Error && p.GetStatus() != DeliveryStatus.Canceled &&
                        p.GetStatus() != DeliveryStatus.Terminated)
                    .ToList();
            }

            return cpy.ToHashSet().ToList();
        }

        /// <summary>
        /// Tags the car with intercept (the value is blockTag, which may be null) and asks it to
        /// intercept. Returns false only when the car has no pending locks; true means the request
        /// was sent, not that it has finished. On success the callback waits for the current
        /// program task and clears the programs, retrying every 100 ms until that works, and then
        /// runs postIntercept.
        /// </summary>
        private static bool CommandToIntercept(int carId, string blockTag = null, Action<Car> postIntercept = null)
        {
            var ucar = (Car) SimpleLib.GetCar(carId);
            if (ucar.status.pendingLocks.Length == 0)
            {
                Chronicle.Toast($"cannot intercept {ucar.name}({ucar.id}), approaching destination", "intercept");
                return false;
            }

            lock (Commons.PlanSession)
            {
                // The tag is set before the request, so selection already sees the car as being
                // intercepted; it is removed again if Intercept reports failure.
                ucar.tags.Add("intercept", blockTag);
            }
            
            var _ = ucar.status.holdingLocks.Last(); // get last site before planning task
            Chronicle.Toast($"CommandToIntercept {ucar.name}({ucar.id})", "intercept");
            ucar.Intercept(success =>
            {
                if (!success)
                {
                    lock (Commons.PlanSession)
                    {
                        ucar.tags.Remove("intercept");
                    }
                    return;
                }

                ucar.NoSchedule(true, true);
                // Each failed wait or clear is logged and retried after 100 ms; the loop has no
                // retry limit and leaves only after Clear succeeds.
                while (true)
                {
                    try
                    {
                        ucar.status.programs.task.Wait();
                        ucar.status.programs.Clear(ucar);
                    }
                    catch (Exception e)
                    {
                        Chronicle.Toast($"block fail, ucar:{ucar?.id}, status:{ucar?.status}, "+
                                        $"programs:{ucar?.status?.programs}, task:{ucar?.status?.programs?.task}: {e.FormatEx()}", 
                            "block");
                        Thread.Sleep(100);
                        continue;
                    }

                    break;
                }

                postIntercept?.Invoke(ucar);
            }, false); // will do clear, which ends this plan
            return true;
        }

        /// <summary>
        /// Returns the delivery id from an occupied tag of the form CDM_&lt;id&gt;, or -1. For
        /// example "CDM_42" splits on '_' into "CDM" and "42" and gives 42, while "giveWay_7" or
        /// "DeliverFetch5" give -1 because they lack "CDM_".
        /// </summary>
        private static int GetOccupiedCdmId(Car car)
        {
            string v;
            lock (Commons.PlanSession)
            {
                if (!car.tags.TryGetValue("occupied", out v) || v == null)
                    return -1;
            }

            if (!v.Contains("CDM_"))
                return -1;

            if (int.TryParse(v.Split('_')[1], out var i2))
                return i2;

            return -1;
        }

        /// <summary>
        /// A null list accepts the car. Otherwise the first key missing from car.fields rejects it.
        /// </summary>
        private bool MeetSelectorKey(Car car, List<string> selectorKeys)
        {
            if (selectorKeys == null) return true;
            var pass = true;
            foreach (var selectorKey in selectorKeys)
            {
                if (!car.fields.ContainsKey(selectorKey))
                {
                    pass = false;
                    break;
                }
            }

            return pass;
        }
        
        private bool CarUsable(Car car, AbstractDelivery delivery, bool allowBlockGoingStandby = false)
        {
            var status = ChainedDeliveryMissionSelectCar(car, delivery, allowBlockGoingStandby);
            return status == CarSelectStatus.Idle || status == CarSelectStatus.GoingIdle;
        }

        /// <summary>
        /// The site field key that marks give-way and standby sites, used both to find give-way
        /// targets and to spot cars heading to one.
        /// </summary>
        public virtual string DefineGiveWayType(Car car)
        {
            return "giveWay";
        }
        
        /// <summary>
        /// True only when the car's intercept tag reads toCDM_&lt;id&gt; for this delivery and the
        /// car is also in the delivery's preferCar. For example "toCDM_12" splits into "toCDM" and
        /// "12", which matches delivery 12.
        /// </summary>
        private bool MatchIntercept(Car car, AbstractDelivery delivery)
        {
            string content;
            lock (Commons.PlanSession)
            {
                if (!car.tags.TryGetValue("intercept", out content) || content == null)
                {
                    return false;
                }
            }

            if (!content.Contains("toCDM_"))
            {
                return false;
            }

            if (int.TryParse(content.Split('_')[1], out var res))
            {
                if (res == delivery.id)
                {
                    return delivery.preferCar.Exists(pp => pp.carId == car.id);
                }
            }

            return false;
        }

        /// <summary>
        /// A subclass hook; returning false makes the car Busy for this delivery.
        /// </summary>
        public virtual bool CustomCarSelectLogic(Car car, AbstractDelivery delivery)
        {
            return true;
        }
        
        /// <summary>
        /// Checks run in this order: the car must be coordinated (or a DummyCar) and have a known
        /// last site, pass the custom hook, carry no error tag, and then be handled as a matched
        /// intercept, an occupied car, a car with stray pending locks, or a car that should charge.
        /// Anything left is Idle.
        /// </summary>
        private CarSelectStatus ChainedDeliveryMissionSelectCar(
            Car car, AbstractDelivery delivery, bool allowInterceptGoingIdle = false)
        {
            // GetLastSite returning -1 means the car's position is not initialized, so it cannot
            // be planned from.
            if (!(car is DummyCar || car.haveCoordination) || car.GetLastSite() == -1)
            {
                return CarSelectStatus.Error;
            }

            if (!CustomCarSelectLogic(car, delivery))
            {
                return CarSelectStatus.Busy;
            }
            
            lock (Commons.PlanSession)
            {
                if (car.tags.Contains("error"))
                {
                    return CarSelectStatus.Error;
                }

                // A car being intercepted for this delivery counts as Busy until the intercept
                // finishes and doneIntercept is "true".
                if (MatchIntercept(car, delivery))
                {
                    return car.tags.IsEqual("doneIntercept", "true")
                        ? CarSelectStatus.Idle
                        : CarSelectStatus.Busy;
                }
                
                if (car.tags.Contains("occupied"))
                {
                    // allow GoingIdle to intercept other tasks
                    if (GetOccupiedCdmId(car) == -1 & allowInterceptGoingIdle)
                    {
                        if (car.tags.IsEqual("occupied", "toStandby"))
                            return CarSelectStatus.GoingIdle;
                        if (car.tags.TryGetValue("dest", out var s) && int.TryParse(s, out var dest) &&
                            SimpleLib.GetSite(dest).fields.ContainsKey(DefineGiveWayType(car)))
                            return CarSelectStatus.GoingIdle;
                    }

                    return CarSelectStatus.Busy;
                }
                else if (car.status.pendingLocks.Length != 0)
                {
                    Chronicle.Toast($"{car.name}({car.id}) strange pendingLocks, no occupied but has pendingLocks");
                    return CarSelectStatus.Busy;
                }
                
                {
                    // A car tagged shouldCharge is not Idle, so CarUsable rejects it.
                    if (car.tags.Contains("shouldCharge"))
                    {
                        return CarSelectStatus.ShouldCharge;
                    }
                }
            }
            return CarSelectStatus.Idle;
        }

        /// <summary>
        /// Tries to start one delivery. Returns true when it is already active, when it was
        /// dispatched, or when a prefetch failed at once and the delivery was discarded as an
        /// error. Returns false when it must wait, after setting stuckReason. There are three
        /// routes to a car: a preassigned fetchPlan (prefetch), selecting the cheapest candidate,
        /// or skipFetch with usingCar. deliveries is the pass snapshot used when choosing push-away
        /// tasks.
        /// </summary>
        private bool ExecuteSingle(AbstractDelivery currentDelivery, AbstractDelivery[] deliveries)
        {
            if (currentDelivery.IsActive())
            {
                return true;
            }

            // Because the active flag stays set after completion, a finished predecessor passes
            // both checks. A predecessor that never started holds this delivery at the first
            // check.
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

            // With a null delegate the comparison is null == false, which is false, so planning
            // continues.
            if (currentDelivery.startCondition?.Invoke() == false)
            {
                currentDelivery.stuckReason = $"{currentDelivery.id} does not meet startCondition";
                return false;
            }

            // minEt, ucar and fetchPlan together keep the best candidate found during the fetch
            // route search.
            var minEt = float.MaxValue;
            SegmentPlan fetchPlan = default;
            Car ucar = default;
            var tBegin = G.watch.ElapsedMilliseconds;

            long tFetch, tPut, tTotal;
            // Prefetch path: a push-away assignment already chose the car and compiled its fetch,
            // so this only starts the fetch and later plans the put from wherever the car ends up.
            if (currentDelivery.fetchPlan != null)
            {
                ucar = (Car) currentDelivery.fetchPlan.usingCar;
                if (currentDelivery.redirect_fetched == 0)
                {
                    lock (Commons.PlanSession)
                    {
                        // The car may still be finishing the work it was doing when it was pushed
                        // away; the fetch waits until that work releases the occupied tag.
                        if (ucar.tags.Contains("occupied"))
                        {
                            currentDelivery.stuckReason =
                                $"preassigned car {ucar.name}({ucar.id}) still occupied";
                            return false;
                        }

                        // Marking 1 before queuing makes later passes wait at the 1-or-3 check
                        // instead of queuing the fetch again.
                        currentDelivery.redirect_fetched = 1;
                        G.pushStatus($"{ucar.id}({ucar.name})上一任务执行完毕，开始延续任务");
                        ucar.tags.Add("occupied", $"DeliverFetch{currentDelivery.id}");
                        ucar.tags.Remove("idle");
                    }

                    Task task = null;
                    try
                    {
                        // If queueing throws at once, the delivery is discarded as an error and
                        // its car goes back to idle. failed is raised after one second, and true
                        // is returned so this pass does not count it as stuck.
                        task = currentDelivery.fetchCode.Queue(true, true);
                        // AwaitPrefetch is async void, so it returns at its first await and the
                        // fetch completes in the background.
                        AwaitPrefetch();
                    }
                    catch
                    {
                        Chronicle.Toast(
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
                        {
                            Task.Delay(1000).ContinueWith(a => { currentDelivery.failed(currentDelivery); });
                        }

                        return true;
                    }

                    // Even with the fetch under way, the put cannot be planned yet, so the pass
                    // counts the delivery as stuck and retries it later.
                    currentDelivery.stuckReason = "prefetching";

                    return false;

                    // When the fetch completes, doneFetch is raised, putting is set, the car's
                    // site becomes src, and pendingput=<id> replaces occupied and redirect. That
                    // tag blocks other deliveries in IsCandidate and give-way in
                    // CarGiveWayToTargetSite. A failed fetch marks the delivery as an error, frees
                    // the car and raises failed.
                    async void AwaitPrefetch()
                    {
                        try
                        {
                            await task;
                            currentDelivery.doneFetch?.Invoke(currentDelivery);
                            currentDelivery.putting = true;
                        }
                        catch (Exception e)
                        {
                            G.pushStatus($"Send Prefetch Script to {ucar.id} exception:{e.FormatEx()}, fallback...");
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
                                ucar.tags.Add("idle", DateTime.Now.AddSeconds(-2).ToString());
                            }

                            currentDelivery.failed?.Invoke(currentDelivery);
                            return;
                        }

                        // siteID is set to src because the car stopped at the fetch site, so
                        // beginSite for the put is taken from the car.
                        ucar.siteID = currentDelivery.src;
                        lock (Commons.PlanSession)
                        {
                            ucar.tags.Remove("occupied");
                            ucar.tags.Remove("redirect");
                            ucar.tags.Add("pendingput", currentDelivery.id.ToString());
                        }

                        G.pushStatus($"延续的任务{currentDelivery.id}取货任务已由{ucar.id}({ucar.name})执行完毕，等待放货");
                        currentDelivery.redirect_fetched = 333;
                    }
                }

                // 1 means the fetch is still running and 3 means the loaded car is still on its
                // way to standby; 333 and 666 fall through to put planning.
                if (currentDelivery.redirect_fetched == 1 || currentDelivery.redirect_fetched == 3)
                {
                    currentDelivery.stuckReason = "redirect fetching or redirect giveWay";
                    return false;
                }
            }
            else
            {
                if (!currentDelivery.skipFetch)
                {
                    // prefered cars (redirect due to pushaway) meet block tag means no escape is found
                    if (currentDelivery.preferCar.Any())
                    {
                        // Newest bans come first. If any preferred car is still being intercepted,
                        // the delivery waits rather than choosing a car too early.
                        currentDelivery.preferCar = currentDelivery.preferCar.OrderByDescending(pp => pp.banTime).ToList();
                        foreach (var pp in currentDelivery.preferCar)
                        {
                            var preferCarId = pp.carId;
                            var preferCar = SimpleLib.GetCar(preferCarId);
                            lock (Commons.PlanSession)
                            { 
                                if (preferCar.tags.Contains("intercept") && !preferCar.tags.Contains("doneIntercept"))
                                {
                                    currentDelivery.stuckReason =
                                        $"potential car {preferCar.name}({preferCar.id}) intercepting";
                                    return false;
                                }
                            }
                        }
                    }

                    // Candidates are counted first so that an empty pool gets its own clear stuck
                    // reason before any blocking or route work is done.
                    var possibleCarCnt = 0;
                    foreach (var car in SimpleLib.GetAllCars().OfType<Car>())
                    {
                        if (IsCandidate(car, currentDelivery))
                        {
                            possibleCarCnt++;
                        }
                    }

                    if (possibleCarCnt == 0)
                    {
                        currentDelivery.stuckReason =
                            $"no potential car, {currentDelivery.src}->{currentDelivery.dst}, use selector:{string.Join(",", currentDelivery.selectorKeys)}";
                        return false;
                    }

                    // Cars heading for, or sitting near, a site paired with src are moved first.
                    // actionType 2 means a push-away delivery was assigned while allowUseD was
                    // true, so this pass stops and the prefetch path takes over later; actionType
                    // 0 or 1 moves on to the next blocking car.
                    var blockingCars = SimpleLib.GetAllCars().Where(c => RedirectExistChecker(c)).ToArray();
                    if (blockingCars.Length > 0)
                    {
                        foreach (var c in blockingCars)
                        {
                            int cSite;
                            lock (Commons.PlanSession)
                            {
                                if (c.tags.Contains("redirect"))
                                {
                                    currentDelivery.stuckReason = $"{currentDelivery.id}搬运任务取货点{currentDelivery.src}上有车，且该车{c.id}已正在避让其它车/延续任务";
                                    return false;
                                }

                                cSite = c.GetLastSite();
                                if (cSite == -1)
                                {
                                    currentDelivery.stuckReason = $"{currentDelivery.id}搬运任务取货点{currentDelivery.src}上有车，且该车{c.id}尚未初始化";
                                    return false;
                                }
                            }

                            var giveWayResult = CarGiveWayToTargetSite(c, cSite, currentDelivery.src, true, "取货");
                            if (!giveWayResult.success)
                            {
                                currentDelivery.stuckReason = $"fetch point blocked";
                                return false;
                            }

                            if (giveWayResult.success && giveWayResult.actionType == 2)
                                return false;
                        }
                    }

                    // For each candidate with a known site, the fetch route from its last site to
                    // src is estimated, and the lowest estimate wins. cnt counts the cars actually
                    // tried, and exs collects their planning conflicts.
                    var cnt = 0;
                    var exs = new List<PlanningConflictException>();
                    Chronicle.Toast($"CDM_{currentDelivery.id} find car , {currentDelivery.src}->{currentDelivery.dst}");
                    
                    foreach (var car in SimpleLib.GetAllCars().OfType<Car>())
                    {
                        if (IsCandidate(car, currentDelivery))
                        {
                            var p = new SegmentPlan {usingCar = car};
                            if (!currentDelivery.skipPut)
                            {
                                // When a put follows, the fetch route may end on a site that lies
                                // on another car's route.
                                p.fields["allow_destination_on_route"] = "true";
                            }

                            p.fields["action"] = "fetch";
                            foreach (var kvp in currentDelivery.fetchPlanInfo)
                            {
                                p.fields[kvp.Key] = kvp.Value;
                            }

                            try
                            {
                                var id = car.GetLastSite();
                                if (id == -1)
                                    continue;
                                cnt++;
                                var et = p.FindRoute(SimpleLib.GetSite(id), SimpleLib.GetSite(currentDelivery.src), false);
                                if (et < minEt)
                                {
                                    minEt = et;
                                    ucar = car;
                                    fetchPlan = p;
                                }
                            }
                            catch (PlanningConflictException ex)
                            {
                                exs.Add(ex);
                                Chronicle.Toast(
                                    $"D{currentDelivery.id} {car.name}({car.id}) at {car.GetLastSite()} PlanningConflictException: {ex.FormatEx()}");
                            }
                            catch (Exception ex)
                            {
                                Chronicle.Toast(
                                    $"D{currentDelivery.id} {car.name}({car.id}) at {car.GetLastSite()} other Exception: {ex.FormatEx()}");
                            }
                        }
                    }

                    // If every tried car failed with a conflict, the cars that appear in every
                    // conflict block all candidates, and each of them is asked to give way. For
                    // example, conflicts {3,5} and {5,8} leave {5}. ucar stays null, so the pass
                    // ends at the null check below.
                    if (exs.Count == cnt && cnt > 0)
                    {
                        var possibles = exs[0].conflictedCars;
                        for (var i = 1; i < exs.Count; i++)
                        {
                            possibles = possibles.Intersect(exs[i].conflictedCars).ToArray();
                        }

                        foreach (var car in possibles)
                        {
                            var res = CarGiveWayToTargetSite(car, car.GetLastSite(), currentDelivery.src, true, "取货");
                            if (!res.success)
                            {
                                currentDelivery.stuckReason = $"car {car.id}({car.name}) blocked all way fetch";
                                return false;
                            }

                            if (res.success && res.actionType == 2)
                                return false;
                        }
                    }
                }
            }

            // With skipFetch, the put is planned for the car already holding the load.
            if (currentDelivery.skipFetch)
            {
                ucar = currentDelivery.usingCar;
            }

            if (ucar == null)
            {
                if (currentDelivery.skipFetch) // in this scenario we should gurantee the using car is defined
                    throw new Exception($"{currentDelivery.id} skip fetch, but no using car assigned for put");
                currentDelivery.stuckReason =
                    $"ucar null, {currentDelivery.src}->{currentDelivery.dst}, use selector:{string.Join(",", currentDelivery.selectorKeys)}";
                return false;
            }

            // If the chosen car is only going idle, it is intercepted on behalf of this delivery
            // and added to preferCar. Later passes treat it as Idle once MatchIntercept sees
            // doneIntercept.
            lock (Commons.PlanSession)
            {
                if (this.ChainedDeliveryMissionSelectCar(ucar, currentDelivery, this.enableInterceptGoingIdle) ==
                    CarSelectStatus.GoingIdle && !ucar.tags.Contains("intercept"))
                {
                    if (!CommandToIntercept(ucar.id, $"toCDM_{currentDelivery.id}"))
                    {
                        return false;
                    }

                    var time = DateTime.Now;
                    currentDelivery.preferCar.Add((ucar.id, time));
                    currentDelivery.stuckReason = $"intercept {ucar.name}({ucar.id}) {time:HH:mm:ss}";
                    return false;
                }
            }

            G.pushStatus(
                $"运输任务{currentDelivery.id}已选择小车{ucar.name}({ucar.id})取货，开始规划放货路径");

            // tFetch, tPut and tTotal are milliseconds since tBegin, reported in the dispatch
            // status message.
            tFetch = G.watch.ElapsedMilliseconds - tBegin;

            // escPlan2 is the put plan; useMustCanGo is "true" only on the prefetch path.
            var escPlan2 = new SegmentPlan {usingCar = ucar};
            escPlan2.fields["action"] = "put";
            foreach (var kvp in currentDelivery.putPlanInfo)
            {
                escPlan2.fields[kvp.Key] = kvp.Value;
            }
            escPlan2.fields["useMustCanGo"] = currentDelivery.fetchPlan != null ? "true" : "false";

            var prefetch = currentDelivery.fetchPlan != null;

            SegmentPlan escPlan = null;

            // The put starts at src after a fresh fetch, but at the car's current site after a
            // prefetch or with skipFetch, because the car may be parked at standby.
            var beginSite = currentDelivery.src;
            if (prefetch)
            {
                beginSite = ucar.GetLastSite();
            }

            if (currentDelivery.skipFetch)
            {
                beginSite = ucar.GetLastSite();
                if (beginSite == -1)
                {
                    Chronicle.Toast("Selected using car is not reset");
                    throw new Exception("Selected bad car, it's not initialized");
                }
            }

            // Put route search. DestinationOnRouteException switches on allow_destination_on_route
            // and retries, giving up after 101 retries. A conflict moves the conflicting cars away
            // and then tries once more. Any other exception leaves the delivery stuck with no
            // route.
            if (!currentDelivery.skipPut)
            {
                var cnt = 0;
                while (true)
                {
                    try
                    {
                        escPlan2.FindRoute(SimpleLib.GetSite(beginSite), SimpleLib.GetSite(currentDelivery.dst), false);
                    }
                    catch (DestinationOnRouteException)
                    {
                        G.pushStatus(
                            $"本次运输任务{currentDelivery.id}终点{currentDelivery.dst}停在其他车路径上，重试");
                        escPlan2.fields["allow_destination_on_route"] = "true";
                        ++cnt;
                        if (cnt > 100)
                        {
                            Chronicle.Toast($"strange, retry too many times CDM_{currentDelivery.id}:{beginSite}->{currentDelivery.dst}");

                            return false;
                        }

                        continue;
                    }
                    catch (PlanningConflictException chp)
                    {
                        G.pushStatus(
                            $"运输任务{currentDelivery.id}终点{currentDelivery.dst}有阻碍，为阻碍车寻找新路径");
                        foreach (var car in chp.conflictedCars)
                        {
                            G.pushStatus(
                                $" * {car.id} conflict with {ucar.id}, direct {car.id} to new dest");
                            if (car.id == ucar.id)
                            {
                                G.pushStatus("WTF?");
                            }

                            int cSite;
                            lock (Commons.PlanSession)
                            {
                                // A conflicting car that is already giving way cannot be moved
                                // again. For a prefetched load, if the carrying car's idle tag is
                                // more than DDL (60) seconds old, FetchedStandby parks the car at
                                // a give-way site.
                                if (car.tags.Contains("redirect"))
                                {
                                    currentDelivery.stuckReason =
                                        $"CDM_{currentDelivery.id}终点{currentDelivery.dst}被{car.name}({car.id})阻拦，且该车已正在避让";
                                    const int DDL = 60;
                                    if (prefetch)
                                    {
                                        if (ucar.tags.TryGetValue("idle", out var t))
                                        {
                                            if (DateTime.Parse(t).AddSeconds(
                                                DDL) < DateTime.Now)
                                            {
                                                FetchedStandby();
                                            }
                                        }
                                    }
                                    return false;
                                }

                                cSite = car.GetLastSite();
                                if (cSite == -1)
                                {
                                    currentDelivery.stuckReason = $"CDM_{currentDelivery.id}搬运任务放货点{currentDelivery.src}上有车，且该车{car.name}({car.id})尚未初始化";
                                    return false;
                                }
                            }

                            // allowUseD is false here, so any push-away task must be a different
                            // delivery whose src is not this dst and is not paired with the put
                            // site.
                            var res = CarGiveWayToTargetSite(car, cSite, currentDelivery.dst, false, "放货");
                            if (!res.success)
                            {
                                return false;
                            }
                        }

                        G.pushStatus($"运输任务{currentDelivery.id}终点{currentDelivery.dst}阻碍解决完毕，重新下发任务");
                        try
                        {
                            escPlan2.fields["allow_destination_on_route"] = "true";
                            escPlan2.FindRoute(SimpleLib.GetSite(beginSite), SimpleLib.GetSite(currentDelivery.dst),
                                false);
                        }
                        catch
                        {
                            currentDelivery.stuckReason = $"destiniation {currentDelivery.dst} occupied, no escape";
                            return false;
                        }
                    }
                    catch (Exception)
                    {
                        currentDelivery.stuckReason =
                            $"fetch point to put point ({currentDelivery.src} -> {currentDelivery.dst}), no route is found";
                        return false;
                    }

                    break;
                }
            }

            // tPut is measured from tBegin, so it includes the fetch planning time.
            tPut = G.watch.ElapsedMilliseconds - tBegin;

            // Final claim under PlanSession. The car must not be occupied, and any pendingput must
            // belong to this delivery. On the prefetch path this throws; otherwise the delivery
            // waits.
            lock (Commons.PlanSession)
            {
                ucar.AppendDebug(
                    $"plan Delivery {currentDelivery.id} precheck, tags={ucar.tags}", "S");
                if (ucar.tags.Contains("occupied")
                    || ucar.tags.TryGetValue("pendingput", out var t) && t != null && int.Parse(t) != currentDelivery.id
                )
                {
                    if (currentDelivery.fetchPlan != null)
                        throw new Exception($"Escaped to this plan but car is not available?");
                    currentDelivery.stuckReason = $"CDM_{currentDelivery.id}选择了{ucar.name}({ucar.id})，但该车此时已不再可用";
                    return false;
                }

                ucar.tags.Remove("intercept");
                ucar.tags.Remove("doneIntercept");
                ucar.tags.Remove("idle");

                // This occupied value is what GetOccupiedCdmId parses, so a later give-way request
                // can be attached to this delivery as appendedEscape.
                ucar.tags.Add("occupied", $"CDM_{currentDelivery.id}");
            }

            // With escPlan null, a prefetched delivery compiles only its put. A fresh fetch
            // compiles fetch and put together, and the hand-off callback raises doneFetch and sets
            // putting before letGo lets the put run. Otherwise only the put plan is compiled.
            CarProgram allCode = null;
            try
            {
                if (escPlan == null)
                {
                    if (currentDelivery.fetchPlan != null && !currentDelivery.skipPut)
                    {
                        allCode = escPlan2.Compile($"D{currentDelivery.id}put");
                    }
                    else if (fetchPlan != null)
                    {
                        allCode = fetchPlan
                            .Compile($"D{currentDelivery.id}", false)
                            .Append(escPlan2, letGo => { currentDelivery.doneFetch?.Invoke(currentDelivery); currentDelivery.putting = true; letGo(); })
                            .Forecast();
                    }
                    else
                    {
                        allCode = escPlan2.Compile($"D{currentDelivery.id}");
                    }
                }
                else
                {
                    if (currentDelivery.fetchPlan != null)
                    {
                        allCode = escPlan2.Compile($"D{currentDelivery.id}putEsc", false)
                            .Append(escPlan, letGo => { currentDelivery.finishTime = DateTime.Now; currentDelivery.donePut?.Invoke(currentDelivery); letGo(); }).Forecast();
                    }
                    else if (fetchPlan != null)
                    {
                        allCode = fetchPlan.Compile($"D{currentDelivery.id}Esc", false)
                            .Append(escPlan2, letGo => { currentDelivery.doneFetch?.Invoke(currentDelivery); currentDelivery.putting = true; letGo(); })
                            .Append(escPlan, letGo => { currentDelivery.finishTime = DateTime.Now; currentDelivery.donePut?.Invoke(currentDelivery); letGo(); })
                            .Forecast();
                    }
                    else
                    {
                        allCode = escPlan2.Compile($"D{currentDelivery.id}Esc", false)
                            .Append(escPlan, letGo => { currentDelivery.finishTime = DateTime.Now; currentDelivery.donePut?.Invoke(currentDelivery); letGo(); }).Forecast();
                    }
                }

                // pendingput is dropped once the put is compiled, because from here the put is
                // part of allCode.
                ucar.tags.Remove("pendingput");
            }
            catch (Exception e)
            {
                G.pushStatus(
                    $"任务{currentDelivery.id}指派给{ucar.id}由于路线冲突无法生成代码，回滚，ex={e.FormatEx()}");
                // Compile failure undoes the claim: occupied and dest are removed and the car is
                // marked idle so other deliveries can select it.
                lock (Commons.PlanSession)
                {
                    ucar.tags.Remove("occupied");
                    ucar.tags.Remove("dest");
                    ucar.tags.Add("idle", DateTime.Now.ToString());
                }

                currentDelivery.stuckReason =
                    $"任务{currentDelivery.id}指派给{ucar.id}路线冲突，已取货？{prefetch}";

                return false;
            }

            if (escPlan == null)
            {
                // The dest tag lets RedirectExistChecker and push-away freeness checks see where
                // this car is headed.
                ucar.tags.Add("dest", currentDelivery.dst.ToString());
            }
            else
            {
                ucar.tags.Add("dest", escPlan.segments.Last().id.ToString());
            }

            tTotal = G.watch.ElapsedMilliseconds - tBegin;
            G.pushStatus(
                $"指令小车{ucar.name}({ucar.id})执行任务{currentDelivery.id}：{currentDelivery.src}取货，{currentDelivery.dst}放货。规划时间：取货{tFetch}ms/放货{tPut}ms/全{tTotal}ms");
            // usingCar is set before firing so Reschedule and Cancel can find the car as soon as
            // the delivery is active.
            currentDelivery.usingCar = ucar;
            lock (Commons.PlanSession)
            {
                ucar.tags.Remove("redirect");
            }
            currentDelivery.stuckReason = $"{ucar.id}正在运行";

            // AsyncFire returns at its first await; true tells the loop the delivery has started,
            // and completion is handled in the background.
            AsyncFire();

            return true;

            // A car qualifies if it is usable, is among the preferred cars when there are any,
            // holds no pending put, matches a preassigned usingCar, and has every selector key.
            // The preference and car checks read currentDelivery rather than the delivery
            // argument; every call passes currentDelivery.
            bool IsCandidate(Car car, AbstractDelivery delivery)
            {
                if (!CarUsable(car, delivery, enableInterceptGoingIdle))
                    return false;
                if (currentDelivery.preferCar.Count > 0 &&
                    !currentDelivery.preferCar.Exists(prefer => prefer.carId == car.id))
                    return false;
                if (car.tags.Contains("pendingput"))
                    return false;
                if (currentDelivery.usingCar != null && currentDelivery.usingCar != car)
                    return false;
                if (!MeetSelectorKey(car, currentDelivery.selectorKeys))
                    return false;
                return true;
            }

            // With a dest tag naming an existing site, the car counts as blocking when it runs a
            // program and that dest is paired with src. Without a dest tag, it counts when its
            // last site differs from siteID, is known, is paired with src, and it holds more than
            // 20 pending locks.
            bool RedirectExistChecker(AbstractCar car)
            {
                if (car.tags.TryGetValue("dest", out var destStr))
                {
                    int.TryParse(destStr, out var dest);
                    if (SimpleLib.GetSite(dest) == null)
                        return false;
                    return car.status.programs.now != null &&
                           car.status.programs.now.status.state == CarProgram.StatusEnum.Running &&
                           TrafficControl.IsPairAtomic(dest, currentDelivery.src);
                }

                var lastSite = car.GetLastSite();
                if (((Car) car).siteID == lastSite)
                    return false;
                if (lastSite == -1)
                    return false;
                return TrafficControl.IsPairAtomic(lastSite, currentDelivery.src) && car.status.pendingLocks.Length > 20;
            }

            (bool success, int actionType) CarGiveWayToTargetSite(AbstractCar c, int hd, int toAvoid, bool allowUseD = false, string method = "?")
            {
                // Moves car c, now at site hd, clear of site toAvoid. It returns (false,-1) on
                // failure, (true,0) or (true,2) when a push-away delivery was assigned (2 only
                // when allowUseD is true), and (true,1) when the car is sent to a give-way site. A
                // car that is already redirected or loaded awaiting a put is not moved.
                if (c.tags.Contains("redirect"))
                {
                    G.pushStatus($"小车{c.name}({c.id})已经被推挤");
                    return (false, -1);
                }

                if (c.tags.Contains("pendingput"))
                {
                    G.pushStatus($"小车{c.name}({c.id})已载货，还未下发放货任务");
                    return (false, -1);
                }

                G.pushStatus($"推挤小车{c.name}({c.id})，从{hd}出发避免阻挡{toAvoid}, 是否允许抢当前任务?{allowUseD}");
                AbstractDelivery pushAway = null;
                SegmentPlan pushAwayPlan = null;
                if (enablePushAwayMission)
                {
                    var minDist = float.MaxValue;
                    // Every non-active, unassigned delivery in the snapshot with a started or no
                    // predecessor is considered; the closest one within the threshold becomes the
                    // push-away task.
                    foreach (var d in deliveries)
                    {
                        if (d.IsActive())
                            continue;
                        if (d.former != null && !d.former.IsActive())
                            continue;
                        if (d.usingCar != null || d.skipFetch)
                            continue;
                        // allowUseD accepts any delivery, including the current one. Otherwise the
                        // delivery must be a different one, its src must not be the current dst,
                        // and its src must not be paired with toAvoid.
                        if (!(allowUseD || d.id != currentDelivery.id && d.src != currentDelivery.dst &&
                              !TrafficControl.IsPairAtomic(toAvoid, d.src)))
                            continue;
                        if (!MeetSelectorKey((Car) c, d.selectorKeys))
                            continue;

                        // A site is free only if no other car has it as dest and no other car is
                        // redirected to a delivery fetching from the same src.
                        var free = true;
                        foreach (var other in SimpleLib.GetAllCars().OfType<Car>())
                        {
                            if (other == c)
                                continue;
                            if (other.tags.TryGetValue("dest", out var otherDest) && int.Parse(otherDest) == d.src)
                                free = false;
                            if (other.tags.TryGetValue("redirect", out var otherRedirect) &&
                                int.TryParse(otherRedirect, out var ddid) &&
                                deliveries.Any(dd => dd.id == ddid) &&
                                deliveries.First(dd => dd.id == ddid).src == d.src)
                                free = false;
                        }

                        if (!free)
                            continue;

                        try
                        {
                            var plan = new SegmentPlan {usingCar = c};
                            plan.fields["action"] = "fetch";
                            foreach (var info in d.fetchPlanInfo)
                            {
                                plan.fields[info.Key] = info.Value;
                            }

                            var dist = plan.FindRoute(SimpleLib.GetSite(hd), SimpleLib.GetSite(d.src), false);
                            if (dist < pushAwayMissionTriggerDistanceThreshold && dist < minDist)
                            {
                                minDist = dist;
                                pushAwayPlan = plan;
                                pushAway = d;
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Assigning fetchPlan, fetchCode and usingCar moves that delivery onto the
                    // prefetch path in ExecuteSingle. The redirect tag holds its id, and dest its
                    // src.
                    if (pushAway != null)
                    {
                        try
                        {
                            var code = pushAwayPlan.Compile($"preD{pushAway.id}fetch");
                            pushAway.fetchPlan = pushAwayPlan;
                            pushAway.fetchCode = code;
                            pushAway.usingCar = (Car) c;
                            c.tags.Add("redirect", pushAway.id.ToString());
                            c.tags.Add("dest", pushAway.src.ToString());
                            G.pushStatus($"小车{c.name}({c.id})挡住了{currentDelivery.id}{method}，追加路径：从{hd}继续做任务{pushAway.id}，去{pushAway.src}取货");
                            return allowUseD ? (true, 2) : (true, 0);
                        }
                        catch
                        {
                            G.pushStatus($"小车{c.name}({c.id})追加路径失败：从{hd}继续做任务{pushAway.id}去{pushAway.src}取货");
                            // If compiling the push-away fetch fails, the car falls back to the
                            // give-way search below.
                            pushAway = null;
                        }
                    }
                }

                G.pushStatus($"没有任务可执行，禁用推挤任务？{enablePushAwayMission}，为小车{c.name}({c.id})寻找最近的可达避让点。");
                // Looks for the nearest give-way site reachable from hd that is not paired with
                // toAvoid.
                var giveWayPlan = Commons.SimpleToNearestPlan(
                    (Car) c,
                    site => site.fields.ContainsKey(DefineGiveWayType((Car) c)) &&
                            !TrafficControl.IsPairAtomic(site.id, toAvoid),
                    hd,
                    false);
                if (giveWayPlan == null)
                {
                    currentDelivery.stuckReason =
                        $"CDM_{currentDelivery.id}取货点{currentDelivery.src}有车阻拦，且该车{c.name}({c.id})找不到去避让点的路径.";
                    c.tags.Remove("redirect");
                    return (false, -1);
                }

                var targetSite = giveWayPlan.Destination;
                var cdelivering = -1;
                lock (Commons.PlanSession)
                {
                    // A car busy with non-CDM work cannot be given an extra move here, so the
                    // give-way fails.
                    if (c.tags.TryGetValue("occupied", out var occupied) && occupied != null && !occupied.Contains("CDM_"))
                    {
                        c.tags.Remove("redirect");
                        currentDelivery.stuckReason =
                            $"CDM_{currentDelivery.id}取货终点{currentDelivery.src}被小车{c.name}({c.id})的其它类型任务占用，无法前往";
                        c.AppendDebug($"plan F{currentDelivery.id}giveWay, tags={c.tags}, failed", "S");
                        return (false, -1);
                    }

                    // cdelivering is the id of the CDM delivery the car is running, or -1, and
                    // decides below whether the move is attached or started at once.
                    cdelivering = GetOccupiedCdmId((Car) c);
                    c.tags.Remove("idle");
                }

                G.pushStatus($"小车{c.name}({c.id})挡住了{currentDelivery.id}取货，追加路径：从{hd}去避让点{targetSite.id}");
                CarProgram planCode = null;
                try
                {
                    planCode = giveWayPlan.Compile($"giveWay_{currentDelivery.id}_fetch");
                    // Here the redirect tag holds the target site id, not a delivery id.
                    c.tags.Add("redirect", $"{targetSite.id}");
                    c.tags.Add("dest", targetSite.id.ToString());
                    c.AppendDebug($"plan F{currentDelivery.id}giveWay compile success, tags={c.tags}", "S");
                }
                catch (Exception)
                {
                    var failure = $"任务{currentDelivery.id}：取货终点{targetSite.id}有车阻拦，该车{c.id}去避让点" +
                                  $"Compile({giveWayPlan.Source.id}->{giveWayPlan.Destination.id})失败。";
                    G.pushStatus(failure);
                    currentDelivery.stuckReason = failure;
                    lock (Commons.PlanSession)
                    {
                        c.tags.Remove("redirect");
                        // occupied is removed only when the car is not on a CDM delivery; a CDM's
                        // own occupied tag is kept.
                        if (cdelivering == -1)
                            c.tags.Remove("occupied");
                    }

                    return (false, -1);
                }

                Chronicle.Toast($" - {hd} to {targetSite.id}, giveWay code:{planCode}");
                if (planCode == null)
                {
                    c.tags.Remove("redirect");
                    throw new Exception("* empty redirecting code");
                }

                lock (Commons.PlanSession)
                {
                    // If the car is running a delivery that is still listed, the give-way is
                    // attached as that delivery's appendedEscape and runs after its put. Otherwise
                    // it starts at once on a pool thread.
                    var delivering = GetDeliveries().FirstOrDefault(p => p.id == cdelivering);
                    if (delivering != null)
                        delivering.appendedEscape = () => GiveWay(true);
                    else
                        Task.Run(() => GiveWay(false));
                }

                return (true, 1);

                // Marks the car occupied, waits for the give-way program, records the new site and
                // releases the car as idle. On failure, ProcessIntercept sets the car's tags and
                // the exception is rethrown to the caller.
                void GiveWay(bool extended)
                {
                    lock (Commons.PlanSession)
                    {
                        c.tags.Add("occupied", $"giveWay_{currentDelivery.id}");
                    }

                    G.pushStatus($"{c.name}({c.id})从{hd}去避让点{targetSite.id}");
                    try
                    {
                        planCode.Queue(true, true).Wait();
                        ((Car) c).siteID = targetSite.id;
                        lock (Commons.PlanSession)
                        {
                            c.tags.Remove("occupied");
                            c.tags.Remove("redirect");
                            c.tags.Remove("dest");
                            c.tags.Add("idle", DateTime.Now.ToString());
                        }

                        G.pushStatus($"小车{c.id}已避让{currentDelivery.id}取货任务，并已到达避让点{targetSite.id}。");
                    }
                    catch (Exception ex)
                    {
                        ProcessIntercept((Car) c, ex,
                            $"car {c.name}({c.id}) giveWay_{currentDelivery.id} intercepted",
                            $"小车{c.id}未能执行避让{currentDelivery.id}取货任务去避让点{targetSite.id}",
                            $"giveWay_{currentDelivery.id}");
                        throw;
                    }
                }
            }

            // Parks a prefetched, loaded car at the nearest give-way site while the put site stays
            // blocked. Returns true at once if the car already sits on such a site. Otherwise it
            // claims the car, plans from its last holding lock, sets redirect_fetched to 3 and
            // starts GoStandby. Returns false if the car is occupied or planning fails.
            bool FetchedStandby()
            {
                if (SimpleLib.GetSite(ucar.siteID).fields.ContainsKey(DefineGiveWayType(ucar)))
                    return true;
                lock (Commons.PlanSession)
                {
                    if (ucar.tags.Contains("occupied"))
                        return false;
                    ucar.tags.Add("occupied", $"FetchedStandby{currentDelivery.id}");
                    ucar.tags.Remove("idle");
                }

                Site targetSite = null;
                CarProgram planCode = null;
                try
                {
                    var standbyPlan = Commons.SimpleToNearestPlan(
                        ucar,
                        site => site.fields.ContainsKey(DefineGiveWayType(ucar)),
                        ucar.status.holdingLocks.Last(),
                        false);

                    if (standbyPlan == null)
                    {
                        G.pushStatus(
                            $"任务{currentDelivery.id}：终点{currentDelivery.dst}有车阻拦，且本车{ucar.id}找不到去避让点的路径.");
                        currentDelivery.stuckReason =
                            $"任务{currentDelivery.id}：终点{currentDelivery.dst}有车阻拦，且本车{ucar.id}找不到去避让点的路径.";
                        ucar.tags.Remove("occupied");
                        return false;
                    }

                    targetSite = standbyPlan.Destination;
                    G.pushStatus(
                        $"已经载货{currentDelivery.id}的小车{ucar.id}追加路径：去避让点{targetSite.id}");
                    planCode = standbyPlan.Compile($"D{currentDelivery.id}FetchedStandby");
                    ucar.tags.Add("dest", targetSite.id.ToString());
                }
                catch (Exception)
                {
                    G.pushStatus($"任务{currentDelivery.id}：车{ucar.id}取货后去避让点逃逸路径编程失败。");
                    currentDelivery.stuckReason = $"任务{currentDelivery.id}：车{ucar.id}取货后去避让点逃逸路径编程失败。";
                    lock (Commons.PlanSession)
                    {
                        ucar.tags.Remove("occupied");
                    }

                    return false;
                }

                Chronicle.Toast($" - prefetched to {targetSite.id}, standby code:{planCode}");
                ucar.AppendDebug($"FetchedStandbyTarget={targetSite.id}", "S");

                currentDelivery.redirect_fetched = 3;
                GoStandby();
                return true;

                // Once the car arrives, siteID and occupied are updated and redirect_fetched
                // becomes 666. The next pass then plans the put from the standby site. If the move
                // fails, only a status message is pushed.
                async void GoStandby()
                {
                    ucar.AppendDebug($"go FetchedStandbyTarget={targetSite.id}", "S");
                    G.pushStatus($"小车从去避让点{targetSite.id}");
                    try
                    {
                        await planCode.Queue(true, true);
                    }
                    catch
                    {
                        G.pushStatus(
                            $"小车{ucar.id}未能避让{ucar.id}的{currentDelivery.id}任务，无法到达避让点{targetSite.id}，小车已出错");
                        return;
                    }

                    ucar.siteID = targetSite.id;
                    G.pushStatus($"小车{ucar.id}已载货{currentDelivery.id}，并已到达避让点{targetSite.id}，等待放货点可用");
                    lock (Commons.PlanSession)
                    {
                        ucar.AppendDebug($"go FetchedStandbyTarget={targetSite.id} done", "S");
                        ucar.tags.Remove("occupied");
                    }

                    currentDelivery.redirect_fetched = 666;
                }
            }

            // Marks the delivery active, raises onStart (its errors are only logged) and awaits
            // the compiled program. On success it updates the car's site, counters and tags and
            // raises donePut and doneMission. On a lock refusal inside an AggregateException it
            // returns and leaves the car occupied. Any other failure marks an error, frees the car
            // and raises failed.
            async void AsyncFire()
            {
                try
                {
                    try
                    {
                        lock (currentDelivery.syncStatus) currentDelivery.active = true;
                        currentDelivery.startTime = DateTime.Now;
                        try
                        {
                            currentDelivery.onStart?.Invoke(currentDelivery);
                        }
                        catch (Exception e)
                        {
                            Chronicle.Toast("onStart event trigger error: " + e.FormatEx(), "CMD");
                        }

                        await allCode.Queue(true, true);
                    }
                    catch (Exception e)
                    {
                        if (((e as AggregateException)?.GetExact() ?? e).Message.Contains("not allowed to lock"))
                        {
                            Chronicle.Toast("after intercept going idle", "intercept");
                        }

                        if (e is AggregateException aggEx)
                        {
                            var msg = aggEx.InnerExceptions[0].Message;
                            Chronicle.Toast("runner ex: " + msg, "block");

                            if (msg.Contains("not allowed to lock"))
                            {
                                Chronicle.Toast($"after block D{currentDelivery.id}", "block");
                                return; // block here, stay in state occupied, pending
                            }
                        }

                        G.pushStatus(
                            $"Send Script to {ucar.id} exception:{e.FormatEx()}, fallback...");
                        lock (currentDelivery.syncStatus)
                        {
                            currentDelivery.error = true;
                            currentDelivery.active = false;
                        }
                        currentDelivery.usingCar = null;

                        lock (Commons.PlanSession)
                        {
                            ucar.tags.Remove("occupied");
                            if (prefetch)
                                ucar.tags.Remove("redirect");
                            ucar.tags.Remove("dest");
                            ucar.tags.Add("idle", DateTime.Now.AddSeconds(-2).ToString());
                        }

                        currentDelivery.failed?.Invoke(currentDelivery);
                        return;
                    }

                    if (escPlan == null)
                    {
                        ucar.siteID = currentDelivery.dst;
                    }
                    else
                    {
                        ucar.siteID = escPlan.segments.Last().id;
                    }

                    G.pushStatus(
                        $"{ucar.name}({ucar.id})完成CDM_{currentDelivery.id}, {currentDelivery.src}->{currentDelivery.dst}");
                    // JPH blends the previous rate with the jobs done since stTime, weighted by
                    // the hours elapsed. For example, prevJPH 40, 0.5 h elapsed and 20 jobs give
                    // 40*0.5 + 20*0.5 = 30. After more than an hour the window restarts from this
                    // point.
                    ++((DeliverMissionStatus) status).performed;
                    var medH = (DateTime.Now - stTime).TotalHours;
                    ((DeliverMissionStatus) status).JPH =
                        prevJPH * (1 - medH) + (((DeliverMissionStatus) status).performed - stPerformed) * medH;
                    if (medH > 1)
                    {
                        stTime = DateTime.Now;
                        stPerformed = ((DeliverMissionStatus) status).performed;
                        prevJPH = ((DeliverMissionStatus) status).JPH;
                    }

                    ucar.AppendDebug("dd,esc=" + (currentDelivery.appendedEscape == null ? "no" : "yes"), "S");
                    // With an appended escape, donePut fires before the escape runs, because
                    // GiveWay waits for the car's whole move. Without one, donePut fires after the
                    // car has been released.
                    if (currentDelivery.appendedEscape != null)
                    {
                        currentDelivery.finishTime = DateTime.Now;
                        currentDelivery.donePut?.Invoke(currentDelivery);
                    }

                    try
                    {
                        currentDelivery.appendedEscape?.Invoke();
                    }
                    catch
                    {
                        // ProcessIntercept has reported the failed give-way and set its car's
                        // tags; the put is done, so the delivery still finishes.
                    }

                    // finished is set before the car's tags are released, so GetStatus reports
                    // Finished before the car becomes selectable again.
                    lock (currentDelivery.syncStatus)
                    {
                        currentDelivery.finished = true;
                    }

                    lock (Commons.PlanSession)
                    {
                        ucar.tags.Remove("occupied");
                        // A redirect naming another delivery, set by a push-away assignment, is
                        // kept so that delivery's prefetch path still owns the car.
                        if (ucar.tags.TryGetValue("redirect", out var cdm))
                        {
                            if (cdm == null || cdm == currentDelivery.id.ToString())
                                ucar.tags.Remove("redirect");
                        }

                        ucar.tags.Add("idle", DateTime.Now.ToString());
                        ucar.tags.Remove("dest");
                    }

                    if (currentDelivery.appendedEscape == null)
                    {
                        currentDelivery.finishTime = DateTime.Now;
                        currentDelivery.donePut?.Invoke(currentDelivery);
                    }

                    currentDelivery.doneMission?.Invoke(currentDelivery);
                }
                catch (Exception e)
                {
                    // The serialized delivery leaves out JsonIgnore fields such as callbacks,
                    // plans and the car.
                    Chronicle.Toast(
                        $"Delivery {currentDelivery.id} from {currentDelivery.src}->{currentDelivery.dst} fault:{e.FormatEx()}, d={JsonConvert.SerializeObject(currentDelivery)}",
                        "ChainedDelivery");
                }
            }
        }

        /// <summary>
        /// A subclass hook that receives the loop iteration and, for each delivery, either its
        /// processing mark or the seconds its last check took.
        /// </summary>
        public virtual void UpdateDisplay(string str)
        {
        }

        /// <summary>
        /// Sets the status text even if the loop is already running, then starts at most one loop
        /// thread per started cycle.
        /// </summary>
        [MethodMember(name = "启动进程", desc = "开始处理搬运队列")]
        public override void Execute()
        {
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
                    var threadSt = new Dictionary<int, string>();
                    try
                    {
                        threadSt = new Dictionary<int, string>();
                        // mustArrangeThreshold is read again on every pass, so a field change
                        // takes effect without a restart.
                        if (!fields.TryGetValue("mustArrangeThreshold", out var v) ||
                            !double.TryParse(v, out var mustArrangeThreshold))
                            mustArrangeThreshold = 300;
                        stat.mustArrangeThreshold = mustArrangeThreshold;

                        var toSchedule = new List<AbstractDelivery>();
                        lock (sync)
                        {
                            // Only Waiting deliveries are planned; active ones are followed by
                            // their own AsyncFire tasks.
                            pendings = allDeliveries.Where(p => p.GetStatus() == DeliveryStatus.Waiting).ToList();

                            var toForceChecks = pendings
                                .Where(p => (DateTime.Now - p.createTime).TotalSeconds > mustArrangeThreshold)
                                .ToArray();

                            checking = pendings.ToArray();
                            executed = allDeliveries.Where(p => p.GetStatus() == DeliveryStatus.Finished).ToHashSet();
                            aborted = allDeliveries.Where(p => p.IsCanceled() || p.IsTerminated()).ToHashSet();
                        }

                        stat.enqueued = checking.Length;
                        var strStat = "";
                        var cnt = 0;
                        // Sorted by priority plus one for a prepared fetchPlan, so priority 2 with
                        // a prefetch (3) runs before plain priority 2. Ties keep snapshot order.
                        foreach (var d in checking.OrderByDescending(
                            p => p.priority + (p.fetchPlan != null ? 1 : 0)))
                        {
                            threadSt[d.id] = "处理中";
                            UpdateDisplay(
                                $"CDM循环数：{iteration}\n{string.Join("\n", threadSt.Select(kvp => $"{kvp.Key}\t{kvp.Value}"))}");

                            // This local stTime is per delivery and hides the JPH window field of
                            // the same name.
                            var stTime = DateTime.Now;
                            if (!ExecuteSingle(d, checking))
                            {
                                ++d.stuckTime;
                                cnt++;
                                strStat += $"{d.id}:{d.stuckTime} ";
                                toSchedule.Add(d);
                            }

                            threadSt[d.id] = $"{(DateTime.Now - stTime).TotalSeconds:0.0}s";
                            UpdateDisplay(
                                $"CDM循环数：{iteration}\n{string.Join("\n", threadSt.Select(kvp => $"{kvp.Key}\t{kvp.Value}"))}");
                        }

                        stat.stuckN = cnt;
                        stat.stuckInfo = strStat;
                        lock (sync)
                        {
                            // Stuck deliveries are merged with the pass's pending list through a
                            // HashSet, so each appears once in pendings and in the enqueued count.
                            var prevPendings = pendings;
                            pendings = new HashSet<AbstractDelivery>(toSchedule.Concat(prevPendings))
                                .ToList();

                            stat.enqueued = pendings.Count;
                        }

                        status.status = $"已启动-循环{iteration++}";
                    }
                    catch (Exception e)
                    {
                        // An exception ends only the current pass; the loop logs it, sleeps one
                        // second and tries again.
                        Chronicle.Toast("CDM error:" + e.FormatEx(), "error");
                    }

                    UpdateDisplay(
                        $"CDM循环数：{iteration}\n{string.Join("\n", threadSt.Select(kvp => $"{kvp.Key}\t{kvp.Value}"))}");
                    Thread.Sleep(1000);
                }
            }) {Name = "CDM"};
            myThread.Start();
        }

        [MethodMember(name = "关闭进程", desc = "开始处理充电维护进程")]
        public void Stop()
        {
            myThread?.Abort();
            started = false;
            status.status = "已关闭";
        }

        /// <summary>
        /// stPerformed, prevJPH and stTime hold the current JPH window: the performed count and
        /// rate at its start, and its start time.
        /// </summary>
        private int stPerformed;
        private double prevJPH;

        [JsonIgnore] private Thread myThread;
        /// <summary>
        /// started decides whether Execute creates a thread and keeps the loop running; myThread is
        /// the loop thread Stop aborts.
        /// </summary>
        [JsonIgnore] private bool started;
        private DateTime stTime = DateTime.Now;
    }
}
