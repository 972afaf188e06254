/*
 * Gets log4net loggers named by the connection id, so each cloud connection logs under its own
 * name.
 */
using log4net;
using Meltara.CloudMounter.Cloud;

namespace Meltara.CloudMounter.Mounter
{
    internal static class ICloudConnection_GetLogger
    {
        internal static ILog GetLogger(this ICloudConnection cloud) => cloud.BasicOptions.GetLogger();
    }
    
    public static class BasicOptions_GetLogger
    {
        public static ILog GetLogger(this BasicOptions options) => LogManager.GetLogger(options.ConnectionId);
    }
}
