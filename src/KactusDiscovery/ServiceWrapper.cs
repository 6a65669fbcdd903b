using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Builds a channel for the contract T to the application server at net.tcp://valueA:valueB/T,
    /// where valueA is the server's host and valueB its port.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string valueA, string valueB)
        {
            var factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/" + typeof(T).Name));
            Channel = factory.CreateChannel();
        }

        public T Channel { get; }
    }
}
