namespace MediaCenterAddin.Proxy
{
    using System;
    using System.Collections;
    using System.Net;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Tcp;
    using System.Runtime.Serialization.Formatters;

    public static class Instanciator
    {
        /// Creates one instance of each type and serves it on the TCP port under its class name
        /// (tcp://localhost:port/ClassName), to clients on this machine only.
        public static bool StartServer(int port, out string error, params Type[] types)
        {
            bool bRetVal;
            error = string.Empty;

            try
            {
                BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
                // At Low, the binary formatter refuses the richer types from clients, such as
                // object references passed back to the server.
                serverProvider.TypeFilterLevel = TypeFilterLevel.Low;

                Hashtable properties = new Hashtable();
                // The name includes the port, so each port gets its own channel. A second start on
                // the same port fails at registration and returns false.
                properties["name"] = "tcp:" + port;
                properties["port"] = port;
                // Clients on this machine can connect; other hosts cannot reach the port.
                properties["bindTo"] = IPAddress.Loopback.ToString();

                TcpChannel channel = new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider);
                ChannelServices.RegisterChannel(channel, false);

                foreach (Type type in types)
                {
                    // Each type needs a public parameterless constructor and must derive from
                    // MarshalByRefObject, or this throws. Two types with the same Name clash. If
                    // this fails part way, the channel stays registered and the earlier objects
                    // keep being served.
                    RemotingServices.Marshal((MarshalByRefObject)Activator.CreateInstance(type), type.Name);
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept, not the stack trace.
                error = ex.Message;
                bRetVal = false;
                goto RetPoint;
            }

            bRetVal = true;

        RetPoint:
            return bRetVal;
        }
    }
}
