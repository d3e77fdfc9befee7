// Stands in for the cart host's IO object registry (Medulla.Core): the IO objects the host runs,
// by name, and the attribute that marks a member's healthy value. The other host namespaces that
// cart files import (Medulla.*, SosCore.V1, DetourCore.*, Ghost) hold nothing that they use; each
// gets one empty marker type so that the imports resolve.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Medulla.Core
{
    public class IOObject
    {
    }

    public static class MedullaScriptEngine
    {
        private static readonly ConcurrentDictionary<string, IOObject> Registered = new();

        public static IEnumerable<KeyValuePair<string, IOObject>> Objects => Registered;

        public static void Register(string name, IOObject ioObject) => Registered[name] = ioObject;
    }

    /// <summary>A member whose value differs from watchVal marks its IO object as timed out.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class IOObjectWatch : Attribute
    {
        public object watchVal;
    }
}

namespace Medulla.Types { public static class HostNamespace { } }
namespace Medulla.Config { public static class HostNamespace { } }
namespace Medulla.Common { public static class HostNamespace { } }
namespace Medulla.Communication { public static class HostNamespace { } }
namespace Medulla.Connector.Manager { public static class HostNamespace { } }
namespace Medulla.Util.Log { public static class HostNamespace { } }
namespace SosCore.V1 { public static class HostNamespace { } }
namespace DetourCore.Basic { public static class HostNamespace { } }
namespace DetourCore.Debug { public static class HostNamespace { } }
namespace Ghost { public static class HostNamespace { } }
