// Stand-in for the OWIN host (Owin, Microsoft.Owin.Hosting, Microsoft.Owin.Cors), which is not served:
// only the members the gateway calls. WebApp.Start runs the program's Startup class and serves what it
// maps: the SignalR hubs, over System.Net.HttpListener (see HubServer.cs).
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class AppBuilderExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            app.Properties[HubServer.AllowAllOriginsKey] = options.AllowAllOrigins;
            return app;
        }

        public static IAppBuilder MapSignalR(this IAppBuilder app)
        {
            app.Properties[HubServer.PathKey] = "/signalr";
            return app;
        }
    }
}

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public static CorsOptions AllowAll
        {
            get { return new CorsOptions { AllowAllOrigins = true }; }
        }

        public bool AllowAllOrigins { get; private set; }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        private class AppBuilder : global::Owin.IAppBuilder
        {
            private readonly IDictionary<string, object> _properties = new Dictionary<string, object>();

            public IDictionary<string, object> Properties
            {
                get { return _properties; }
            }
        }

        // Runs Configuration(IAppBuilder) of the program's Startup class, then serves the url until
        // the result is disposed.
        public static IDisposable Start(string url)
        {
            AppBuilder app = new AppBuilder();
            foreach (Type type in HubServer.LoadedTypes())
            {
                MethodInfo configuration = type.Name == "Startup" ? type.GetMethod("Configuration", new Type[] { typeof(global::Owin.IAppBuilder) }) : null;
                if (configuration != null)
                {
                    configuration.Invoke(Activator.CreateInstance(type), new object[] { app });
                    return new HubServer(url, app.Properties);
                }
            }
            throw new EntryPointNotFoundException("No Startup class with a Configuration(IAppBuilder) method is loaded.");
        }
    }
}
