/*
 * Builds an EnableFeature command whose payload is the byte form that GetBytes gives for the
 * supplied Int128 key.
 */
using Cyreza.EllaNor;

namespace ZenraTo
{
    public class EnableFeatureCommand : DeviceCommand
    {
        public EnableFeatureCommand(Int128 key)
            : base(Command.EnableFeature)
        {
            Data = key.GetBytes();
        }
    }
}
