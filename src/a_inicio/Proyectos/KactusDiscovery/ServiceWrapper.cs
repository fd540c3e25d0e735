using System.ServiceModel;

namespace KactusDiscovery
{
    //Ubica el servicio WCF del servidor de aplicaciones y abre el canal hacia él
    public class ServiceWrapper<T>
    {
        private readonly ChannelFactory<T> factory;

        public ServiceWrapper(string servidor, string servicio)
        {
            //servidor: servidor de aplicaciones (host o host:puerto), servicio: nombre del servicio
            //TLS: el servidor se autentica con su certificado y los datos viajan cifrados
            var binding = new NetTcpBinding(SecurityMode.Transport);
            // The client sends no credentials of its own. Only the server proves itself, with its
            // certificate.
            binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
            factory = new ChannelFactory<T>(binding, new EndpointAddress("net.tcp://" + servidor + "/" + servicio));
            // The channel is created once, here, and reused for every call.
            Channel = factory.CreateChannel();
        }

        public T Channel { get; private set; }
    }
}
