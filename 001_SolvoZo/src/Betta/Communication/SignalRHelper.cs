using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;

namespace SolvoZo.Betta.Communication
{
    /// <summary>
    /// Connections to the hubs of the instrument command service. A hub's calls are declared as
    /// an interface (SolvoZo.Ics.Hubs); CreateHelperAndProxy hands out an object implementing it
    /// whose every method invokes the hub method of the same name with the same arguments. The
    /// events the hub sends back are taken with OnClientEvent.
    /// </summary>
    public class SignalRHelper
    {
        private readonly HubConnection connection;

        private SignalRHelper(HubConnection connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// A connection (not started) to the hub hubName of the service at url. With reconnect,
        /// a connection that the server or the network drops is started again.
        /// </summary>
        public static HubConnection CreateConnection(string url, string hubName, bool reconnect)
        {
            HubConnection connection = new HubConnectionBuilder()
                .WithUrl(url + hubName)
                .Build();

            if (reconnect)
            {
                connection.Closed += async error =>
                {
                    // A Stop of our own closes without an error and stays closed.
                    if (error == null)
                        return;
                    await Task.Delay(TimeSpan.FromSeconds(5));
                    await connection.StartAsync();
                };
            }

            return connection;
        }

        public static SignalRHelper CreateHelperAndProxy<T>(HubConnection connection, out T proxy) where T : class
        {
            proxy = (T)new HubProxy(typeof(T), connection).GetTransparentProxy();
            return new SignalRHelper(connection);
        }

        public IDisposable OnClientEvent<T1>(string name, Action<T1> handler)
        {
            return connection.On(name, handler);
        }

        public IDisposable OnClientEvent<T1, T2>(string name, Action<T1, T2> handler)
        {
            return connection.On(name, handler);
        }

        public IDisposable OnClientEvent<T1, T2, T3>(string name, Action<T1, T2, T3> handler)
        {
            return connection.On(name, handler);
        }

        /// <summary>
        /// Turns each call on the hub interface into a hub invocation: a method returning
        /// Task&lt;R&gt; gets the hub's result as R, one returning Task completes when the hub has
        /// run it, and a void one is sent without waiting.
        /// </summary>
        private class HubProxy : RealProxy
        {
            private static readonly MethodInfo CastMethod = typeof(HubProxy).GetMethod("Cast", BindingFlags.NonPublic | BindingFlags.Static);

            private readonly HubConnection connection;

            public HubProxy(Type hubInterface, HubConnection connection)
                : base(hubInterface)
            {
                this.connection = connection;
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var method = (MethodInfo)call.MethodBase;
                object[] args = call.InArgs;
                object result;

                if (method.ReturnType == typeof(Task))
                {
                    result = connection.InvokeCoreAsync(method.Name, typeof(object), args, CancellationToken.None);
                }
                else if (method.ReturnType.IsGenericType && method.ReturnType.GetGenericTypeDefinition() == typeof(Task<>))
                {
                    Type resultType = method.ReturnType.GetGenericArguments()[0];
                    Task<object> invoked = connection.InvokeCoreAsync(method.Name, resultType, args, CancellationToken.None);
                    result = CastMethod.MakeGenericMethod(resultType).Invoke(null, new object[] { invoked });
                }
                else
                {
                    connection.SendCoreAsync(method.Name, args, CancellationToken.None);
                    result = null;
                }

                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }

            private static async Task<R> Cast<R>(Task<object> invoked)
            {
                return (R)await invoked.ConfigureAwait(false);
            }
        }
    }
}
