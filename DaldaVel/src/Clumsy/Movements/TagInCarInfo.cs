namespace DaldaVel.Clumsy.Movements
{
    /// <summary>
    /// Pose of a detected tag in the vehicle frame; Id stays -1 and valid stays false until a tag
    /// is read.
    /// </summary>
    public class TagInCarInfo
    {
        /// <summary>
        /// 是否获取到识别码和坐标
        /// </summary>
        public bool valid;
        /// <summary>
        /// 识别码Id
        /// </summary>
        public int Id = -1;
        /// <summary>
        /// 在车身坐标系下的x
        /// </summary>
        public float X;
        /// <summary>
        /// 在车身坐标系下的y
        /// </summary>
        public float Y;
        /// <summary>
        /// 在车身坐标系下的th
        /// </summary>
        public float Th;

        public TagInCarInfo(bool valid = false, int id = -1, float x = 0, float y = 0, float th = 0)
        {
            this.valid = valid;
            Id = id;
            X = x;
            Y = y;
            Th = th;
        }
    }
}
