/*
 * Reads the cart pose, resumes odometry through the local endpoint, and sleeps one second. It then
 * posts the pose read before the resume as a labelled location and waits for that reply before
 * yielding.
 */
using CartActivator;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;

namespace DaldaVel.Clumsy
{
    class LockKeyFrame : MovementDefinition
    {
        private HttpClient _hc;

        public override IEnumerable<bool> Get()
        {
            _hc = new HttpClient();
            var loc = DetourInterface.getCartLocation();
            _hc.GetStringAsync("http://127.0.0.1:4321/call?cmd=odometry_1.resume()");
            Thread.Sleep(1000);
            _hc.GetStringAsync($"http://127.0.0.1:4321/setLocation?x={loc.x}&y={loc.y}&th={loc.th}&label=true").Wait();
            yield return true;
        }
    }
}
