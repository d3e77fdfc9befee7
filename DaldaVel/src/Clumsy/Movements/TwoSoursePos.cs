/*
 * Combines a tag pose source with a second pose source, DFunc. The constructor records a fixed
 * transform, but only if both sources are valid at that moment. getPos then uses the tag result
 * when it is valid; otherwise it maps the DFunc pose through the stored transform. If that
 * calibration failed, getPos only ever returns the tag result. The tag number returned always
 * comes from TagFunc, even when the pose comes from DFunc.
 */
using System;
using ClumsyCore.Utilities;

namespace DaldaVel.Clumsy.Movements
{
    /// <summary>
    /// 两套定位系统位姿估计类
    /// </summary>
    public class TwoSoursePos
    {
        public Func<(bool, float, float, float, int)> TagFunc;

        public Func<(bool, float, float, float)> DFunc;

        private bool valid;

        private float tempX, tempY, tempTh;

        /// <summary>
        /// Fixed transform built from the DFunc pose composed with the tag pose at construction.
        /// </summary>
        private float wordX, wordY, wordTh;

        private bool haveGetWorld = false;

        private int tag;

        /// <summary>
        /// 两源初始化
        /// </summary>
        public TwoSoursePos(Func<(bool, float, float, float, int)> TagF, Func<(bool, float, float, float)> DF)
        {
            this.TagFunc = TagF;
            this.DFunc = DF;
            (valid, tempX, tempY, tempTh, tag) = TagFunc();

            if (valid)
            {
                (var success, var x, var y, var th) = this.DFunc();
                if (success)
                {
                    haveGetWorld = true;
                    (wordX, wordY, wordTh) = LessMath.Transform2D(Tuple.Create(x, y, th), Tuple.Create(tempX, tempY, tempTh));
                }
            }
            var str = haveGetWorld ? "成功" : "失败";
            Console.WriteLine($"双源初始化{str}");
            return;
        }

        /// <summary>
        /// 返回全局估计位姿，优先使用tag系统
        /// </summary>
        public (bool valid,float x, float y, float th, int tag) getPos()
        {
            (valid, tempX, tempY, tempTh, tag) = TagFunc();
            if (!valid)
            {
                (var success, var x, var y, var th) = DFunc();
                // SolveTransform2D reverses the constructor's composition, giving a tag-frame pose
                // from the current DFunc pose.
                if (success&&haveGetWorld)
                {
                    (var tX, var tY, var tTh) = LessMath.SolveTransform2D(Tuple.Create(x, y, th), Tuple.Create(wordX, wordY, wordTh));
                    valid = true;
                    tempX = tX;
                    tempY = tY;
                    tempTh = tTh;
                }
            }
            return (valid, tempX, tempY, tempTh, tag);
        }
    }
}
