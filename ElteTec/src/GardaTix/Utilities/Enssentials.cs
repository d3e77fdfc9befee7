/*
 * Loads assemblies that are embedded as manifest resources of a given assembly. Load reads each
 * name in Loadings, then each name declared on the assembly through ResourceLoadingAttribute.
 * Load2 reads only the names in Loadings2. Each resource is copied whole into a memory buffer, and
 * those bytes go to Assembly.Load. A missing resource throws at once, so assemblies loaded before
 * it stay loaded and the names after it are never reached.
 */
using System.IO;
using System.Linq;
using System.Reflection;

namespace GardaTix.Utilities
{
    public class Enssentials
    {
        public static string[] Loadings = {
            "FundamentalLib.dll",
            "CalvanexProtect.dll"
        };

        public static string[] Loadings2 = {
            "FundamentalLib2.dll"
        };

        public static void Load2(Assembly asm)
        {
            foreach (var i1 in Loadings2)
                using (MemoryStream buffer = new MemoryStream())
                {
                    Stream st = asm.GetManifestResourceStream(i1);
                    if (st == null)
                        throw new System.Exception("Asm " + asm.FullName + " doesn't have calvanex enssentials2.");
                    st.CopyTo(buffer);
                    Assembly.Load(buffer.ToArray());
                }
        }

        [System.AttributeUsage(System.AttributeTargets.Assembly, AllowMultiple = true)]
        public class ResourceLoadingAttribute : System.Attribute
        {
            public string name;

            public ResourceLoadingAttribute(string name)
            {
                this.name = name;
            }
        }

        public static void Load(Assembly asm)
        {
            foreach (var i1 in Loadings)
                using (MemoryStream buffer = new MemoryStream())
                {
                    Stream st = asm.GetManifestResourceStream(i1);
                    if (st == null)
                        throw new System.Exception("Asm " + asm.FullName + " doesn't have calvanex enssentials");
                    st.CopyTo(buffer);
                    Assembly.Load(buffer.ToArray());
                }

            // These names come from attributes on the assembly itself, so a build can add extra
            // resources with [assembly: ResourceLoading("name")]. AllowMultiple lets it be
            // repeated once per resource.
            foreach (var atr in asm.GetCustomAttributes<ResourceLoadingAttribute>())
            {
                using (MemoryStream buffer = new MemoryStream())
                {
                    Stream st = asm.GetManifestResourceStream(atr.name);
                    if (st == null)
                        throw new System.Exception("Asm " + asm.FullName + " doesn't have necessary resource " + atr.name);
                    st.CopyTo(buffer);
                    Assembly.Load(buffer.ToArray());
                }
            }
        }
    }
}
