/*
 * Switches the graph optimizer setting on or off through a local HTTP endpoint, sending IsOpen as
 * lower-case "true" or "false", then yields once.
 */
using ClumsyCore.Pilot;
using System.Collections.Generic;
using System.Net.Http;

namespace DaldaVel.Clumsy
{
    class GraphOptimizer : MovementDefinition
    {
        public bool IsOpen;
        private HttpClient _hc;

        public override IEnumerable<bool> Get()
        {
            _hc = new HttpClient();
            // The request is not awaited, so Get yields before any reply arrives.
            _hc.GetStringAsync("http://127.0.0.1:4321/set?path=graphoptimizer.Use&val=" + IsOpen.ToString().ToLower());
            yield return true;
        }
    }
}
