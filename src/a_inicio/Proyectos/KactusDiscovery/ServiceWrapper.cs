using System.ServiceModel;

namespace KactusDiscovery
{
    //Ubica el servicio WCF del servidor de aplicaciones y abre el canal hacia él
    public class ServiceWrapper<T>
    {
        private readonly ChannelFactory<T> factory;

        public ServiceWrapper(string valueA, string valueB)
        {
            //valueA: servidor de aplicaciones (host o host:puerto), valueB: nombre del servicio
            factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                                            new EndpointAddress("net.tcp://" + valueA + "/" + valueB));
            Channel = factory.CreateChannel();
        }

        public T Channel { get; private set; }
    }
}
