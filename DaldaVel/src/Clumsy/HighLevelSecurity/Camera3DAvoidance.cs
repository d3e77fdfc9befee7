/*
 * Every 100 ms, reads the commanded velocity and the chosen area through caller-supplied
 * delegates, gathers the group tags of triggered 3D camera sensors in that area, and then stops,
 * slows or recovers. The result is written into the caller's thresSpeed through ref, so the caller
 * sees each update while the loop runs; the loop never returns.
 */
using ClumsyCore;
using ClumsyDance.Sensors;
using System;
using System.Linq;
using System.Threading;

namespace DaldaVel.Clumsy.HighLevelSecurity {
    public class Camera3DAvoidance {
        public Action<bool> Starting;
        public Action<string> AvoidanceStatus;
        /// <summary>
        /// SendVx, SendVy, SendW, ShieldObstacle, AreaChoose and TargetSpeed are called without
        /// null checks, so all must be assigned before CameraAvoidance starts.
        /// </summary>
        public Func<float> SendVx = null;
        public Func<float> SendVy = null;
        public Func<float> SendW = null;
        public Func<bool> ShieldObstacle = null;
        public Func<int> AreaChoose = null;
        public Func<float> TargetSpeed = null;
        public Func<int> RecoveryTime = () => 2000;
        public Func<float> MaxSpeed = () => 1;
        public void CameraAvoidance(ref float thresSpeed) {
            DateTime startTime, lastTime;
            startTime = lastTime = DateTime.Now;
            while (true) {
                string res = "";
                Thread.Sleep(100);
                float vx = SendVx();
                float vy = SendVy();
                float w = SendW();
                int areaChoose = AreaChoose();
                float targetSpeed = TargetSpeed();
                var filter = new[] { areaChoose.ToString() };
                // Keeps the triggered sensors that list the area number among their group tags,
                // then unions all their tags. For area 2 and one triggered sensor tagged
                // {"2","fstop"}, groups is {"2","fstop"}.
                var groups = Configuration.conf.layout.components.OfType<Camera3DSSC>().Where(p => ((Camera3DSSCStat)p.getStatus()).triggered && p.group != null && p.group.Intersect(filter).Any()).Select(p => p.group).SelectMany(p => p).ToHashSet().ToArray();
                // Directional tags count only when motion matches: f and b go with the sign of vx,
                // l and r with the sign of vy. A plain stop or slow tag counts in any direction,
                // and a true ShieldObstacle suppresses both.
                var stop = !ShieldObstacle() && ((
                    (groups.Contains("stop") || (groups.Contains("stop") && groups.Contains("slow"))) || ((groups.Contains("fstop") || (groups.Contains("fstop") && groups.Contains("fslow"))) && vx > 0) || ((groups.Contains("bstop") || (groups.Contains("bstop") && groups.Contains("bslow"))) && vx < 0)
                    || ((groups.Contains("lstop") || (groups.Contains("lstop") && groups.Contains("lslow"))) && vy > 0) || ((groups.Contains("rstop") || (groups.Contains("rstop") && groups.Contains("rslow"))) && vy < 0)));
                var slow = !ShieldObstacle() && ((groups.Contains("slow") || (groups.Contains("fslow") && vx > 0) || (groups.Contains("bslow") && vx < 0) || (groups.Contains("lslow") && vy > 0) || (groups.Contains("rslow") && vy < 0)));
                targetSpeed = Math.Min(targetSpeed, MaxSpeed());
                if (stop) {
                    thresSpeed = 0;
                    // Restarting startTime on each stop pass means recovery waits RecoveryTime ms
                    // after the last stop pass, not the first.
                    startTime = DateTime.Now;
                }
                else if (slow) {
                    // Each slow pass lowers the speed by 0.05 but not below 0.1: 0.3 becomes 0.25,
                    // 0.12 becomes 0.1, and 0 after a stop is raised to 0.1.
                    thresSpeed = (float)(Math.Max(0, thresSpeed - 0.05));
                    thresSpeed = Math.Max(thresSpeed, 0.1f);
                }
                else if ((DateTime.Now - startTime).TotalMilliseconds > RecoveryTime()) {
                    if (Math.Abs(targetSpeed) > Math.Abs(thresSpeed)) {
                        // Ramps at targetSpeed/5 per elapsed second, so with targetSpeed 1 and 0.1
                        // s passes each step adds about 0.02, and a full ramp from 0 takes about 5
                        // s.
                        thresSpeed = thresSpeed + targetSpeed / 5 * (float)(DateTime.Now - lastTime).TotalSeconds;
                    }
                    else {
                        thresSpeed = MaxSpeed();
                    }
                    // lastTime also moves on every pass, so a ramp step after a hold counts only
                    // the time since the previous pass.
                    lastTime = DateTime.Now;
                    Starting?.Invoke(false);
                }
                else if ((DateTime.Now - startTime).TotalMilliseconds <= RecoveryTime()) {
                    Starting?.Invoke(true);
                }

                if (stop) {
                    res = "相机触发停车";
                }
                else {
                    res = "";
                }


                AvoidanceStatus?.Invoke(res);
                lastTime = DateTime.Now;
            }
        }

    }
}
