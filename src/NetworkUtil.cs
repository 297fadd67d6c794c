/*
 * Adds a check for whether a network command has reached a final status; a null command or null
 * status counts as not finished.
 */
using com.torvinex.network;
using com.torvinex.pangolin.commands;
using com.torvinex.rpc;
using com.torvinex.settings;

public static class NetworkUtil
{
    public static bool IsFinished(this INetworkCommand call)
    {
        return call != null &&
               call.CallStatus != null &&
               (call.CallStatus.Status == NetworkCallStatus.STATUS_SUCCESS ||
                call.CallStatus.Status == NetworkCallStatus.STATUS_ERROR);
    }
}
