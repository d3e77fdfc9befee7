/*
 * Line track that also stores an integer tag for each endpoint, set once at construction.
 */
namespace DaldaVel.Clumsy.Tracks;

using System.Numerics;
public class QrLineTrack : LineTrack {

    public int SrcTag { get; private set; }
    public int DstTag { get; private set; }

    public QrLineTrack(Vector2 src, Vector2 dst, int srcTag, int dstTag) : base(src, dst) {
        SrcTag = srcTag;
        DstTag = dstTag;
    }
}
