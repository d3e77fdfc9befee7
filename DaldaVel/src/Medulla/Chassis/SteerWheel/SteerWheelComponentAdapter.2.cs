using CartActivator;

namespace DaldaVel.Medulla.Chassis.SteerWheel
{
    public abstract class SteerWheelComponentAdapter : ComponentAdapter
    {

        /// <summary>
        /// 写角度
        /// </summary>
        /// <param name="angle"></param>
        public abstract void WriteAngle(float angle);

        /// <summary>
        /// 读取当前角度
        /// </summary>
        /// <returns></returns>
        public abstract float ReadAngle();


        /// <summary>
        /// 写速度
        /// </summary>
        /// <param name="speed"></param>
        public abstract void WriteSpeed(float speed);


        /// <summary>
        /// 读取当前速度
        /// </summary>
        /// <returns></returns>
        public abstract float ReadSpeed();



        /// <summary>
        /// 读取轮编码器数据
        /// </summary>
        /// <returns></returns>
        public abstract float ReadWheelEncoder();

        /// <summary>
        /// 读取行驶驱动器状态字
        /// </summary>
        /// <returns></returns>
        public abstract int ReadSpeedMotorStateCode();

        /// <summary>
        /// 读取行驶驱动器错误码
        /// </summary>
        /// <returns></returns>
        public abstract int ReadSpeedMotorErrorCode();

        /// <summary>
        /// 读取转向驱动器状态字
        /// </summary>
        /// <returns></returns>
        public abstract int ReadAngleMotorStateCode();

        /// <summary>
        /// 读取转向驱动器错误码
        /// </summary>
        /// <returns></returns>
        public abstract int ReadAngleMotorErrorCode();

        /// <summary>
        /// 读取行驶电机电流
        /// </summary>
        /// <returns></returns>
        public abstract float ReadSpeedMotorElectircCurrent();

        /// <summary>
        /// 读取转向电机电流
        /// </summary>
        /// <returns></returns>
        public abstract float ReadAngleMotorElectircCurrent();
    }
}
