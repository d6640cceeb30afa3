/*
 * Exception naming an unavailable media by product id and optionally a version. It sets no message
 * of its own, so callers read both properties.
 */
using System;

using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Systems.Gandalf
{
    public class RpkNotAvailableException : Exception
    {
        public string Version { get; private set; }

        public string ProductId { get; private set; }

        public RpkNotAvailableException(string productId)
        {
            ProductId = productId;
        }

        public RpkNotAvailableException(string productId, string version) : this(productId)
        {
            Version = version;
        }
    }
}
