using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Builds a channel for the contract T to the application server at net.tcp://host:port/T.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string host, string port)
        {
            var factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + host + ":" + port + "/" + typeof(T).Name));
            Channel = factory.CreateChannel();
        }

        public T Channel { get; }
    }
}
