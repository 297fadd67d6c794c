// Stand-in for the maker's config library (com.torvinex.cms): asks the server for the version of
// each config and hands a loader with the new data for every one that differs.
using System;
using System.Collections;
using com.torvinex.network;
using com.torvinex.rpc;
using UnityEngine;

namespace com.torvinex.cms
{
    public class BatchRequestHeader
    {
    }

    public class BatchResponseHeader
    {
    }

    public class RequestHeader
    {
    }

    public class ResponseHeader
    {
    }

    public class CMSService : AbstractRpcService<BatchRequestHeader, BatchResponseHeader, RequestHeader, ResponseHeader>
    {
        public CMSService(Services services) : base("cms", services)
        {
        }
    }

    public abstract class ConfigHandleBase
    {
        public int version;

        public abstract string Name { get; }

        public abstract void Load(string data, int version);
    }

    public class ConfigInfo
    {
        public string type;
        public int version;
    }

    public class ConfigLoader
    {
        public ConfigHandleBase Handler;
        public ConfigInfo ClientInfo;
        public ConfigInfo ServerInfo;
        public string Data;

        public void Apply() => Handler.Load(Data, ServerInfo.version);
    }

    public class CMSManager
    {
        private class CmsCall : INetworkCommand
        {
            public NetworkCallStatus CallStatus { get; set; }
            public string Method { get; set; }
            public object[] Args { get; set; }
            public byte[] AttachedProfile => null;
            public object Response;

            public void HandleResponse(object response) => Response = response;
        }

        private readonly CMSService service;

        public Func<long> GetPlayerRegistrationDate;

        public CMSManager(CMSService service)
        {
            this.service = service;
        }

        public IEnumerator Fetch(MonoBehaviour runner, ConfigHandleBase[] handlers, bool requireDownloadOnUpdateAvailable,
            Action<ConfigLoader> onCompleteCB)
        {
            foreach (var handler in handlers)
            {
                var check = new CmsCall { Method = "GetConfigVersion", Args = new object[] { handler.Name, GetPlayerRegistrationDate() } };
                yield return Execute(check);
                if (check.Response == null || (int)check.Response == handler.version)
                {
                    continue;
                }
                var download = new CmsCall { Method = "DownloadConfig", Args = new object[] { handler.Name } };
                yield return Execute(download);
                onCompleteCB(new ConfigLoader
                {
                    Handler = handler,
                    ClientInfo = new ConfigInfo { type = handler.Name, version = handler.version },
                    ServerInfo = new ConfigInfo { type = handler.Name, version = (int)check.Response },
                    Data = (string)download.Response
                });
            }
        }

        private IEnumerator Execute(CmsCall call)
        {
            yield return service.ExecuteCoroutine(call);
            if (call.CallStatus.Status != NetworkCallStatus.STATUS_SUCCESS)
            {
                // Ends the fetch, and the caller's loop with it, so the fetch is asked for again.
                throw new InvalidOperationException("Config fetch failed at " + call.Method);
            }
        }
    }
}
