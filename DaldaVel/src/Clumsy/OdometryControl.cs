/*
 * Pauses the odometry module when IsOpen is false and resumes it when true, through the local HTTP
 * endpoint; the request is not awaited, so Get yields before it completes.
 */
using ClumsyCore.Pilot;
using System.Collections.Generic;
using System.Net.Http;

namespace DaldaVel.Clumsy
{
    class OdometryControl : MovementDefinition
    {
        public bool IsOpen;
        private HttpClient _hc;

        public override IEnumerable<bool> Get()
        {
            _hc = new HttpClient();
            if (IsOpen == false)
            {
                _hc.GetStringAsync("http://127.0.0.1:4321/call?cmd=odometry_1.pause()");
            }
            else
            {
                _hc.GetStringAsync("http://127.0.0.1:4321/call?cmd=odometry_1.resume()");
            }
            yield return true;
        }
    }
}
