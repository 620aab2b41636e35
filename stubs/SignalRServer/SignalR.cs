// Stand-in for the SignalR 2 server's hub API (Microsoft.AspNet.SignalR, Microsoft.AspNet.SignalR.Hubs),
// which is not served: only the members the gateway calls. Calls on the clients are queued for the
// connections that HubServer.cs serves.
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR
{
    public abstract class Hub
    {
        public HubCallerContext Context { get; set; }

        public virtual Task OnConnected()
        {
            return Task.FromResult<object>(null);
        }

        public virtual Task OnDisconnected()
        {
            return Task.FromResult<object>(null);
        }
    }

    public static class GlobalHost
    {
        private static readonly ConnectionManager _connectionManager = new ConnectionManager();

        public static ConnectionManager ConnectionManager
        {
            get { return _connectionManager; }
        }
    }

    public class ConnectionManager
    {
        public HubContext GetHubContext<T>() where T : Hub
        {
            // The hub name here is always the class name; SignalR takes it from a HubName
            // attribute on the class when there is one.
            return new HubContext(typeof(T).Name);
        }
    }

    public class HubContext
    {
        private readonly HubConnectionContext _clients;

        internal HubContext(string hubName)
        {
            _clients = new HubConnectionContext(hubName);
        }

        public HubConnectionContext Clients
        {
            get { return _clients; }
        }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    public class HubCallerContext
    {
        internal HubCallerContext(string connectionId)
        {
            ConnectionId = connectionId;
        }

        public string ConnectionId { get; private set; }
    }

    public class HubConnectionContext
    {
        private readonly string _hubName;

        internal HubConnectionContext(string hubName)
        {
            _hubName = hubName;
        }

        public dynamic All
        {
            get { return new ClientProxy(_hubName, null); }
        }

        public dynamic Clients(IList<string> connectionIds)
        {
            return new ClientProxy(_hubName, connectionIds);
        }

        // Any method called on it becomes a client invocation for the connections named, or for all.
        private class ClientProxy : DynamicObject
        {
            private readonly string _hubName;
            private readonly IList<string> _connectionIds;

            public ClientProxy(string hubName, IList<string> connectionIds)
            {
                _hubName = hubName;
                _connectionIds = connectionIds;
            }

            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                HubServer.Invoke(_hubName, binder.Name, args, _connectionIds);
                // The Task returned here is always already completed, whatever HubServer.Invoke
                // did, whereas SignalR's Task completes once the invocation has been sent.
                result = Task.FromResult<object>(null);
                return true;
            }
        }
    }
}
