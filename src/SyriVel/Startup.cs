/*
 * OWIN startup logs a start line, maps SignalR, initializes the hub and then sets the connection
 * timeouts and message size; failures are logged, not rethrown.
 */
using System;

using Owin;

using TLibs;

using Microsoft.AspNet.SignalR;

namespace SyriVel
{
    public class Startup
    {
		public void Configuration(IAppBuilder app)
		{
			try
			{
				// start server debug
				TFile.WriteLog( "\nstarting..." );

				// map hub
				app.MapSignalR();

				// initialize hub
				WebSyriVelHub.AfterInitialize();

				// change hub timeout options
				GlobalHost.Configuration.DisconnectTimeout = TimeSpan.FromSeconds( 60 );
				// Set after DisconnectTimeout, since 20 seconds is a third of 60, the most SignalR
				// accepts for KeepAlive.
				GlobalHost.Configuration.KeepAlive = TimeSpan.FromSeconds( 20 );
				GlobalHost.Configuration.MaxIncomingWebSocketMessageSize = 64 * 1024;
			}
			catch ( Exception exception )
			{
				// log error
				TFile.WriteLog( exception.ToString() );
			}
		}
    }
}
