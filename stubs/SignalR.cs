// Stands in for Owin (IAppBuilder, MapSignalR) and ASP.NET SignalR (Hub, GlobalHost) with its OWIN host: HostModule.
// HostModule runs SyriVel.Startup.Configuration once and serves long polling under /signalr (JSON, UTF-8):
//   POST /signalr/connect[?hub=Name]        -> {"ConnectionId":"ID"}; OnConnected runs on a new hub instance.
//   POST /signalr/send?connectionId=ID      body {"Hub":"Name","Method":"M","Args":[...]} -> {} once M has returned.
//                                           M: the hub's public method of that name (any case) and argument count.
//   GET|POST /signalr/poll?connectionId=ID  -> [{"Method":"response","Args":[1,"text"]},...]: the Clients.Caller calls
//                                           queued for ID; waits up to KeepAlive while there are none, then [].
//   POST /signalr/abort?connectionId=ID     -> {}; OnDisconnected(true). No poll for DisconnectTimeout: OnDisconnected(false).
//   Unknown connection: 404 text. Unknown hub or method, bad body: 400 text. The hub throws: 500 text.
// Hub omitted: the connection's hub (connect: the first hub found). Each call runs on a new hub instance.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Compilation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Owin
{
    public interface IAppBuilder { }

    public static class OwinExtensions
    {
        public static IAppBuilder MapSignalR(this IAppBuilder app)
        {
            // Only sets a flag that lets the module answer under /signalr; in SignalR, MapSignalR
            // adds OWIN middleware to the application's pipeline.
            Microsoft.AspNet.SignalR.HostModule.Mapped = true;
            return app;
        }
    }
}

namespace Microsoft.AspNet.SignalR
{
    public static class GlobalHost
    {
        public static HostConfiguration Configuration { get; } = new HostConfiguration();
    }

    public class HostConfiguration
    {
        /// <summary>
        /// Setting DisconnectTimeout here leaves KeepAlive as it is; SignalR's configuration also
        /// sets KeepAlive to a third of the new value and throws below six seconds.
        /// </summary>
        public TimeSpan DisconnectTimeout { get; set; } = TimeSpan.FromSeconds(30);
        public TimeSpan KeepAlive { get; set; } = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Nothing in this stub reads this value, as it serves long polling only; SignalR applies
        /// it to incoming WebSocket messages.
        /// </summary>
        public int? MaxIncomingWebSocketMessageSize { get; set; } = 64 * 1024;
    }

    public abstract class Hub
    {
        public HubCallerClients Clients { get; private set; }
        public HubCallerContext Context { get; private set; }
        public GroupManager Groups { get; } = new GroupManager();

        internal void Attach(Connection connection)
        {
            Clients = new HubCallerClients(connection);
            Context = new HubCallerContext(connection.Id);
        }

        public virtual Task OnConnected() { return Task.CompletedTask; }
        public virtual Task OnDisconnected(bool stopCalled) { return Task.CompletedTask; }
    }

    public class HubCallerClients
    {
        /// <summary>
        /// Only Caller is offered; SignalR's caller clients also reach All, Others, groups, users
        /// and single connections.
        /// </summary>
        public dynamic Caller { get; }
        internal HubCallerClients(Connection connection) { Caller = new CallerProxy(connection); }
    }

    public class HubCallerContext
    {
        /// <summary>
        /// Only the connection id is given; SignalR's caller context also carries the request, its
        /// headers, query string, cookies and user.
        /// </summary>
        public string ConnectionId { get; }
        internal HubCallerContext(string connectionId) { ConnectionId = connectionId; }
    }

    // Nothing adds to groups, so there is nothing to remove.
    public class GroupManager
    {
        public Task Remove(string connectionId, string groupName) { return Task.CompletedTask; }
    }

    class CallerProxy : DynamicObject
    {
        readonly Connection connection;
        public CallerProxy(Connection connection) { this.connection = connection; }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            // Queues the call and returns a finished task at once; in SignalR the task completes
            // only once the message has been published.
            connection.Enqueue(binder.Name, args);
            result = Task.CompletedTask;
            return true;
        }
    }

    class Connection
    {
        public readonly string Id = Guid.NewGuid().ToString("N");
        public readonly Type Hub;
        readonly List<object> queue = new List<object>();
        DateTime lastPoll = DateTime.UtcNow;
        int polls;
        bool closed;

        public Connection(Type hub) { Hub = hub; }

        public void Enqueue(string method, object[] args)
        {
            lock (queue)
            {
                queue.Add(new { Method = method, Args = args });
                Monitor.PulseAll(queue);
            }
        }

        public string Poll(TimeSpan wait)
        {
            lock (queue)
            {
                polls++;
                try
                {
                    if (queue.Count == 0 && !closed) Monitor.Wait(queue, wait);
                    string result = JsonConvert.SerializeObject(queue);
                    queue.Clear();
                    return result;
                }
                finally
                {
                    polls--;
                    lastPoll = DateTime.UtcNow;
                }
            }
        }

        public bool TimedOut(TimeSpan timeout)
        {
            lock (queue) return polls == 0 && DateTime.UtcNow - lastPoll > timeout;
        }

        public void Close()
        {
            lock (queue)
            {
                closed = true;
                Monitor.PulseAll(queue);
            }
        }
    }

    class AppBuilder : Owin.IAppBuilder { }

    public class HostModule : IHttpModule
    {
        internal static bool Mapped;
        static readonly object startLock = new object();
        static bool started;
        static Type[] hubs = new Type[0];
        static readonly ConcurrentDictionary<string, Connection> connections = new ConcurrentDictionary<string, Connection>();
        static Timer timer;

        public void Init(HttpApplication app)
        {
            lock (startLock)
            {
                if (!started)
                {
                    started = true;
                    Start(BuildManager.GetReferencedAssemblies().Cast<Assembly>().Concat(AppDomain.CurrentDomain.GetAssemblies()));
                }
            }
            app.BeginRequest += (sender, e) => OnBeginRequest(app);
        }

        public void Dispose() { }

        internal static void Start(IEnumerable<Assembly> assemblies)
        {
            var types = assemblies.Distinct().SelectMany(Types).ToList();
            // Only a class with this exact full name is run at start; OWIN's own startup discovery
            // through the OwinStartup attribute or a Startup class is not used.
            Type startup = types.FirstOrDefault(t => t.FullName == "SyriVel.Startup");
            if (startup != null)
                startup.GetMethod("Configuration").Invoke(Activator.CreateInstance(startup), new object[] { new AppBuilder() });
            hubs = types.Where(t => t.IsSubclassOf(typeof(Hub)) && !t.IsAbstract).ToArray();
            timer = new Timer(_ => DisconnectIdle(), null, 1000, 1000);
        }

        static IEnumerable<Type> Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        static void OnBeginRequest(HttpApplication app)
        {
            HttpContext context = app.Context;
            HttpRequest request = context.Request;
            string path = request.AppRelativeCurrentExecutionFilePath;
            if (!Mapped || !path.StartsWith("~/signalr/", StringComparison.OrdinalIgnoreCase)) return;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            var (status, text) = Handle(path.Substring(10).ToLowerInvariant(), request.QueryString["connectionId"], request.QueryString["hub"], body);
            context.Response.StatusCode = status;
            context.Response.ContentType = (status == 200 ? "application/json" : "text/plain") + "; charset=utf-8";
            context.Response.ContentEncoding = Encoding.UTF8;
            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            context.Response.Write(text);
            app.CompleteRequest();
        }

        internal static (int, string) Handle(string action, string connectionId, string hub, string body)
        {
            try
            {
                if (action == "connect")
                {
                    Type type = FindHub(hub, null);
                    if (type == null) return (400, "Unknown hub");
                    var connection = new Connection(type);
                    connections[connection.Id] = connection;
                    Run(connection, type, h => h.OnConnected());
                    return (200, JsonConvert.SerializeObject(new { ConnectionId = connection.Id }));
                }
                if (connectionId == null || !connections.TryGetValue(connectionId, out Connection c)) return (404, "Unknown connection");
                switch (action)
                {
                    case "send": return Send(c, body);
                    case "poll": return (200, c.Poll(GlobalHost.Configuration.KeepAlive));
                    case "abort": Disconnect(c, true); return (200, "{}");
                }
                return (404, "Unknown action");
            }
            catch (JsonException e) { return (400, e.Message); }
            catch (Exception e) { return (500, (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e).Message); }
        }

        static Type FindHub(string name, Type otherwise)
        {
            if (name == null) return otherwise ?? hubs.FirstOrDefault();
            return hubs.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        static (int, string) Send(Connection connection, string body)
        {
            JObject message = JObject.Parse(body);
            Type type = FindHub((string)message["Hub"], connection.Hub);
            if (type == null) return (400, "Unknown hub");
            string name = (string)message["Method"];
            JArray args = message["Args"] as JArray ?? new JArray();
            MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m =>
                m.GetBaseDefinition().DeclaringType != typeof(Hub) && m.DeclaringType != typeof(object) &&
                m.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Count);
            if (method == null) return (400, "Unknown method");
            object[] values = method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray();
            Run(connection, type, h => method.Invoke(h, values));
            return (200, "{}");
        }

        static void Run(Connection connection, Type type, Func<Hub, object> call)
        {
            var hub = (Hub)Activator.CreateInstance(type);
            hub.Attach(connection);
            if (call(hub) is Task task) task.GetAwaiter().GetResult();
        }

        static void Disconnect(Connection connection, bool stopCalled)
        {
            if (!connections.TryRemove(connection.Id, out _)) return;
            connection.Close();
            Run(connection, connection.Hub, h => h.OnDisconnected(stopCalled));
        }

        static void DisconnectIdle()
        {
            foreach (Connection connection in connections.Values.Where(c => c.TimedOut(GlobalHost.Configuration.DisconnectTimeout)))
            {
                try { Disconnect(connection, false); }
                catch (Exception) { }
            }
        }
    }
}
