// Stand-in for the maker's rpc library (com.torvinex.rpc): a service queues commands to the server
// of the host that its session logged into, hands each its response and sets its status.
using System;
using System.Collections;
using com.torvinex.network;
using PangolinServer;
using UnityEngine;

namespace com.torvinex.rpc
{
    public class NetworkCallStatus
    {
        public const int NOT_STARTED = 0;
        public const int IN_PROGRESS = 1;
        public const int STATUS_SUCCESS = 2;
        public const int STATUS_ERROR = 3;

        public int Status;
    }

    public interface INetworkCommand
    {
        NetworkCallStatus CallStatus { get; set; }

        string Method { get; }

        object[] Args { get; }

        /// <summary>
        /// The serialized profile sent along with the command, or null.
        /// </summary>
        byte[] AttachedProfile { get; }

        void HandleResponse(object response);
    }

    public interface INetworkLogger
    {
        void Log(string service, INetworkCommand command);
    }

    public abstract class AbstractRpcService<TBatchRequestHeader, TBatchResponseHeader, TRequestHeader, TResponseHeader>
    {
        public static INetworkLogger NetworkLogger;

        private readonly string service;
        private readonly Services services;

        protected AbstractRpcService(string service, Services services)
        {
            this.service = service;
            this.services = services;
        }

        public void Queue(INetworkCommand command)
        {
            command.CallStatus = new NetworkCallStatus { Status = NetworkCallStatus.IN_PROGRESS };
            try
            {
                var server = GameServer.At(services.Config.NetConfig.host);
                if (!server.IsUp)
                {
                    throw new InvalidOperationException("no connection to " + services.Config.NetConfig.host);
                }
                var response = server.Handle(services.Authentication.Clide, command.Method, command.Args, command.AttachedProfile);
                command.HandleResponse(response);
                command.CallStatus.Status = NetworkCallStatus.STATUS_SUCCESS;
            }
            catch (Exception e)
            {
                Debug.Log("rpc " + service + "." + command.Method + " failed: " + e.Message);
                command.CallStatus.Status = NetworkCallStatus.STATUS_ERROR;
            }
            NetworkLogger?.Log(service, command);
        }

        public IEnumerator ExecuteCoroutine(INetworkCommand command)
        {
            Queue(command);
            while (command.CallStatus.Status == NetworkCallStatus.IN_PROGRESS)
            {
                yield return null;
            }
        }
    }
}
