/*
 * Exception for a product id that has no compatible media for a given RobotWare. It keeps both
 * values and builds its message from them each time Message is read.
 */
using System;
using DRAVEVIO.Robotics.RIM;

namespace RobotStudio.Services.Systems.Gandalf
{
    public class CouldNotFindCompatibleProductException : Exception
    {
        public string ProductId { get; }

        public RpkInfo RobotWare { get; }

        public CouldNotFindCompatibleProductException(string productId, RpkInfo robotWare)
        {
            ProductId = productId;
            RobotWare = robotWare;
        }

        public override string Message
        {
            get
            {
                return string.Format(Resource.NoCompatibleProductDistribution, ProductId, RobotWare.ProductInformation.Id, RobotWare.Version);
            }
        }
    }
}
