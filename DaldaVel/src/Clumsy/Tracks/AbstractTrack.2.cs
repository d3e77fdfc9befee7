/*
 * Base type for drivable tracks. Subclasses fill the protected endpoint and tangent fields, which
 * are exposed read-only, and implement the geometry queries. Driving parameters are public fields
 * set by the caller. Setting Padding stores the value and then forwards it to ChangePadding so the
 * subclass geometry follows.
 */
using ClumsyCore.DTools;
using CommonUsage.Geometries;
using System;
using System.Numerics;

namespace DaldaVel.Clumsy.Tracks
{
    /// <summary>
    /// AbstractTrack : 轨迹基类，描述起止点、切向以及行驶参数
    /// </summary>
    public abstract class AbstractTrack
    {
        /// <summary>
        /// The initializer does not call ChangePadding, so the subclass geometry keeps its own
        /// padding until the property is first assigned.
        /// </summary>
        private Padding _padding = Padding.EndAndEnd;

        public Padding Padding
        {
            get => _padding;
            set
            {
                _padding = value;
                ChangePadding(_padding);
            }
        }
        protected Vector2 SrcVal;
        protected Vector2 DstVal;
        protected float TangentSrcVal;
        protected float TangentDstVal;

        public Vector2 Src => SrcVal;
        public Vector2 Dst => DstVal;
        public float TangentSrc => TangentSrcVal;
        public float TangentDst => TangentDstVal;

        public Action Start;
        public Action Finish;

        /// <summary>
        /// Negative by default; callers in the mapping routine set it to 0.2.
        /// </summary>
        public float Speed = -1.0f;
        public bool PauseDst = false;
        public float CarDirectionBias = 0;

        public bool EnableCarAbsoluteDirection = false;
        public float CarAbsoluteDirection = 0;

        public abstract void ChangePadding(Padding padding);

        public abstract void Draw(Painter painter);

        /// <summary>
        /// Each subclass decides the meaning of the four values; BezierTrack returns its curve's
        /// tuple as is.
        /// </summary>
        public abstract (Vector2, float, float, float) QueryTangentPoint(Vector2 query);

        public abstract float QueryCurvature(float position);

        public abstract float Length();
    }
}
