/*
 * Copies the top and bottom QR readings onto the cart on each pass unless ghost mode or UseLessTag
 * is set. ReadQrData is called first, so the tag and pose reads that follow use fresh data. A tag
 * id of -1 means no tag was seen. In that case the pose fields for that side are set to -1 instead
 * of keeping the last pose.
 */
using CartActivator;
using DaldaVel.Core;

namespace DaldaVel.Medulla.Chassis
{
    public class BasicQrRoutine<T> : LadderLogic<T> where T : BasicCartDefinition
    {

        public override void Operation(int iteration)
        {
            if (!cart.GhostMode&& !cart.UseLessTag)
            {
                cart.ComponentAdapter.ReadQrData();

                //读取上方识别到的id
                cart.TopQrTagLower = cart.ComponentAdapter.ReadTopQrTag();
                //读取下方识别到的id
                cart.DownQrTagLower = cart.ComponentAdapter.ReadDownQrTag();

                // Pose values are read only when a tag was seen.
                if (cart.TopQrTagLower != -1)
                {
                    var posX = cart.ComponentAdapter.ReadTopQrX();
                    var posY = cart.ComponentAdapter.ReadTopQrY();
                    var posTh = cart.ComponentAdapter.ReadTopQrTh();
                    //ui侧值必须赋值
                    cart.TopQrX = posX;
                    cart.TopQrY = posY;
                    cart.TopQrTh = posTh;
                }
                else
                {
                    cart.TopQrX = -1;
                    cart.TopQrY = -1;
                    cart.TopQrTh = -1;
                }

                if (cart.DownQrTagLower != -1)
                {
                    var posX = cart.ComponentAdapter.ReadDownQrX();
                    var posY = cart.ComponentAdapter.ReadDownQrY();
                    var posTh = cart.ComponentAdapter.ReadDownQrTh();
                    //ui侧值必须赋值
                    cart.DownQrX = posX;
                    cart.DownQrY = posY;
                    cart.DownQrTh = posTh;
                }
                else
                {
                    cart.DownQrX = -1;
                    cart.DownQrY = -1;
                    cart.DownQrTh = -1;
                }
            }
        }
    }
}
