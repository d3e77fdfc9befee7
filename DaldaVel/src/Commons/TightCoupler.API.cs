/*
 * Serializes one pose sample and posts it through a shared static DObject channel.
 * PostExternalFeed creates externalFeed on its first call, using that call's name and a size of
 * 1024. Later calls reuse the same channel and ignore their name argument. Fields are written with
 * BinaryWriter in a fixed order, so a reader must decode them in that same order.
 */
using System.IO;
using System.Linq;
using FundamentalLib;
using Medulla;
using Medulla.GUI;
using CartActivator;
namespace DaldaVel.Commons
{
    public class TightCoupler
    {
        public static DObject externalFeed = null;

        public static void PostExternalFeed(ExternalFeed obj, string name)
        {
            if (externalFeed == null)
                externalFeed = new DObject(name, 1024);

            // The MemoryStream wraps this fixed array and cannot grow, so a record over 1024 bytes
            // throws. A very long name is one way to exceed it.
            var data = new byte[1024];
            using (Stream stream = new MemoryStream(data))
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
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
                    // Only the bytes written so far, up to stream.Position, are posted, not the
                    // whole 1024-byte buffer.
                    externalFeed.Post(data.Take((int)stream.Position).ToArray(), false);
                }
            }
        }

        /// <summary>
        /// Fields left unset keep their defaults of zero or false. For example, the wheel feed
        /// sends z, pitch and roll as 0.
        /// </summary>
        public class ExternalFeed
        {
            public string name;
            public long counter;
            public bool hasTranslation;
            public bool hasRotation;
            public bool is3D;
            public bool is2D;
            public bool integrated;
            public bool toRemap;
            public long startingTick;

            public float x, y, z, th, pitch, roll;
        }
    }
}
