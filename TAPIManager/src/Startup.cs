/*
 * Sets up an OWIN pipeline that allows cross-origin calls from any origin, and maps SignalR to the
 * hub that clients talk to. Text a client sends through Send goes to the TAPIManager singleton.
 * Each new connection gets an addMessage call that carries its own connection ID.
 */
using System.Configuration;
using System.Collections.Generic;
using System.Security;
using System.Security.Principal;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Threading.Tasks;
using Owin;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.Owin.Cors;

namespace TAPIManager
{
    public class Startup
    {
        public void Configuration(Owin.IAppBuilder app)
        {
            try
            {
                // CORS is registered before MapSignalR so that it also covers the SignalR
                // endpoints.
                app.UseCors(CorsOptions.AllowAll);
                app.MapSignalR();
            }
            catch (System.Reflection.TargetInvocationException)
            {
                // On this exception, a dialog shows the netsh URL reservation command to run as
                // administrator, and SignalR stays unmapped.
                MessageBox.Show("Run -->CMD(Administrator)  'netsh http add urlacl url=http://'GatewayIP:GatewayPort/ user=Everyone'  -->> try to start server again");
            }
        }
    }
    public class MyHub : Hub
    {
        public void Send(string name, string message)
        {
            TAPIManager.Instance.Client_Message(name, message);
        }
        public override Task OnConnected()
        {
            GlobalHost.ConnectionManager.GetHubContext<MyHub>().Clients.Clients(new List<string> { this.Context.ConnectionId }).addMessage("OnConnected", this.Context.ConnectionId);
            return base.OnConnected();
        }
        public override Task OnDisconnected()
        {
            return base.OnDisconnected();
        }
    }
}
