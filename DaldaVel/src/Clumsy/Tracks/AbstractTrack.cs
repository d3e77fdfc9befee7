/*
 * Base for path tracks: Src, Dst and the two end tangents are read-only views of protected fields
 * that subclasses fill, and setting Padding stores the value and passes it to ChangePadding.
 * Subclasses supply drawing, tangent-point queries, curvature by position and total length.
 */
using ClumsyCore.DTools;
using CommonUsage.Geometries;
using System;
using System.Numerics;

namespace DaldaVel.Clumsy.Tracks
{
    public abstract class AbstractTrack
    {
        public Vector2 Src
        {
            get { return SrcVal; }
        }
        public Vector2 Dst
        {
            get { return DstVal; }
        }
        public float TangentSrc
        {
            get { return TangentSrcVal; }
        }
        public float TangentDst
        {
            get { return TangentDstVal; }
        }
        private Padding _padding = Padding.Zero;
        public Padding Padding
        {
            get { return _padding; }
            // ChangePadding runs on every assignment, even of the same value; the initial
            // Padding.Zero never goes through it.
            set { _padding = value; ChangePadding(_padding); }
        }
        public bool PauseDst = false;
        public float Speed = -1;
        public float CarDirectionBias = 0;
        public bool EnableCarAbsoluteDirection = false;
        public float CarAbsoluteDirection = 0;
        public Action Start = null;
        public Action Finish = null;
        protected Vector2 SrcVal, DstVal;
        protected float TangentSrcVal, TangentDstVal;

        public abstract void ChangePadding(Padding padding);
        public abstract void Draw(Painter painter);
        public abstract (Vector2 tangentPoint, float directionValue, float bias, float distance) QueryTangentPoint(Vector2 query);
        public abstract float QueryCurvature(float position); // This route's curvature at position (in meters).
        public abstract float Length();
    }
}
