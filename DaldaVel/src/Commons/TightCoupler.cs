/*
 * Serializes an ExternalFeed record to bytes and posts them on a DObject held in a static field.
 * PostExternalFeed creates that DObject on its first call, writes the fields in a fixed order with
 * BinaryWriter, and sends only the bytes written. Readers must decode the same order: name,
 * counter, six flags, startingTick, then six floats.
 */
using FundamentalLib;
using System.IO;
using System.Linq;

namespace DaldaVel.Commons
{
    public class TightCoupler
    {
        public class ExternalFeed
        {
            public string name;
            public long counter = 0;
            public bool hasTranslation = false;
            public bool hasRotation = false;
            public bool is3D = false;
            public bool is2D = false;
            public bool integrated = false;
            public bool toRemap = false;
            public long startingTick = 0;
            public float x;
            public float y;
            public float z;
            public float th;
            public float pitch;
            public float roll;
        }
        public static DObject externalFeed = null;
        public static void PostExternalFeed(ExternalFeed obj, string name)
        {
            // Created on the first call and kept in the static field, so only the first call's
            // name is used; later calls reuse the same object whatever name they pass.
            if (externalFeed == null)
                externalFeed = new DObject(name, 1024);

            // The MemoryStream over this fixed buffer cannot grow, so output longer than 1024
            // bytes makes the write throw; the part after the name is always 8 + 6 + 8 + 24 = 46
            // bytes.
            var size = 1024;
            var array = new byte[size];

            using (Stream sout = new MemoryStream(array))
            using (BinaryWriter writer = new BinaryWriter(sout))
            {
                writer.Write(obj.name);
                writer.Write(obj.counter);
                writer.Write(obj.hasTranslation);
                writer.Write(obj.hasRotation);
                writer.Write(obj.is3D);
                writer.Write(obj.is2D);

                writer.Write(obj.integrated);
                writer.Write(obj.toRemap);
                writer.Write(obj.startingTick);

                writer.Write(obj.x);
                writer.Write(obj.y);
                writer.Write(obj.z);
                writer.Write(obj.th);
                writer.Write(obj.pitch);
                writer.Write(obj.roll);

                // Position is the count of bytes written, e.g. the name "wheel" gives 1 + 5 + 46 =
                // 52, so only those bytes are posted, not the whole buffer.
                byte[] data = array.Take((int)sout.Position).ToArray();
                externalFeed.Post(data, false);
            }
        }
    
    }
}
