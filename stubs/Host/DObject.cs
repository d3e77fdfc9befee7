// Stands in for the host's shared data objects (FundamentalLib.DObject): named blobs in this
// process. Post stores the latest bytes under the name; every DObject of that name reads them.
using System.Collections.Concurrent;

namespace FundamentalLib
{
    public class DObject
    {
        private static readonly ConcurrentDictionary<string, byte[]> Blobs = new();
        private readonly string _name;

        public DObject(string name, int size)
        {
            _name = name;
        }

        public void Post(byte[] data, bool wait)
        {
            Blobs[_name] = data;
        }

        public byte[] Read() => Blobs.TryGetValue(_name, out var data) ? data : null;
    }
}
