/*
 * Line track that also records an integer tag for each end, set once in the constructor.
 */
using System.Numerics;

namespace DaldaVel.Clumsy.Tracks
{
    public class QrLineTrack : LineTrack
    {
        public int SrcTag { get; private set; }
        public int DstTag { get; private set; }
        public QrLineTrack(Vector2 src, Vector2 dst, int srcTag, int dstTag) : base(src, dst)
        {
            SrcTag = srcTag;
            DstTag = dstTag;
        }
    }
}
