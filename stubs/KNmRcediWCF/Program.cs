// Stand-in for the Kactus application server (the WCF service behind IBridgeService).
// It is no back end: each answer is computed from the call's input and the session's state,
// with tables kept in memory. Mono's serializer ignores [ServiceKnownType], so an object[]
// inside an object-typed value can't cross: object-typed values carry only strings, numbers,
// dates and null. Mono's net.tcp has no transport security, so the service listens on a
// loopback port of its own and a front on the public port answers the client's TLS upgrade
// with the given certificate and relays the decrypted stream to it.
// Run: mono KNmRcediWCF.exe port name certificate.pfx password.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using KNmRcediBD.ServiceReference;

namespace KNmRcediWCF
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class BridgeService : IBridgeService
    {
        private static int sesiones;
        private static readonly Dictionary<string, List<string>> tablas = new Dictionary<string, List<string>>();

        private string usuario;
        private string empresa;
        private readonly Dictionary<string, string> parametros = new Dictionary<string, string>();

        //Filas de una tabla existente; un proveedor desconocido es un error del servidor
        private static List<string> Filas(string ProviderName)
        {
            List<string> filas;
            if (!tablas.TryGetValue(ProviderName ?? "", out filas))
                throw new FaultException("Proveedor desconocido: " + ProviderName);
            return filas;
        }

        //Agrega una fila a la tabla, creándola si no existe; retorna las filas de la tabla
        private static int Agregar(string tabla, string fila)
        {
            lock (tablas)
            {
                if (!tablas.ContainsKey(tabla))
                    tablas[tabla] = new List<string>();
                tablas[tabla].Add(fila);
                return tablas[tabla].Count;
            }
        }

        private static string Unir(IEnumerable<object> datos)
        {
            return string.Join(",", datos ?? new object[0]);
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            if (string.IsNullOrEmpty(Convert.ToString(Delta)))
            {
                ErrorCount = 1;
                return "Delta vacío para " + ProviderName;
            }
            Agregar(ProviderName, Convert.ToString(Delta));
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            lock (tablas)
            {
                var filas = Filas(ProviderName).Where(f => f.Contains(CommandText ?? ""));
                if (Count != -1)
                    filas = filas.Take(Count);
                var lista = filas.ToList();
                parametros[ProviderName] = Unir(Params);
                RecsOut = lista.Count;
                return string.Join("\n", lista);
            }
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Unir(new object[] { ProviderName }.Concat(Data ?? new object[0]));
        }

        public object AS_GetProviderNames()
        {
            lock (tablas)
                return string.Join(",", tablas.Keys.OrderBy(k => k, StringComparer.Ordinal));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            string valor;
            return parametros.TryGetValue(ProviderName, out valor) ? valor : null;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            lock (tablas)
                return Filas(ProviderName).FirstOrDefault(f => f.StartsWith(Convert.ToString(Row)));
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            lock (tablas)
                Params = Filas(ProviderName).RemoveAll(f => f.Contains(CommandText ?? ""));
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            usuario = pDataIN != null && pDataIN.Length > 0 ? Convert.ToString(pDataIN[0]) : null;
            if (string.IsNullOrEmpty(usuario))
            {
                pDataOUT = new object[0];
                pStError = "Usuario no informado";
                return 1;
            }
            pDataOUT = new object[] { usuario, Interlocked.Increment(ref sesiones) };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = (pDataIN ?? new object[0]).Concat(new object[] { usuario, empresa }).ToArray();
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            if (string.IsNullOrEmpty(pStCodProg))
                throw new FaultException("Código de programa vacío");
            Agregar("SALIDAS", pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(p => (object)(pStTipUsua + "\\" + pStCodUsua + "\\" + p + ".exe " + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return Agregar("RMT", Unir(pDataIN));
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            empresa = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = new object[0];
            for (int i = 0; i < pDataIN.Length; i++)
            {
                if (string.IsNullOrEmpty(Convert.ToString(pDataIN[i])))
                {
                    pStError = "Sentencia vacía en la posición " + i;
                    return 1;
                }
            }
            foreach (object sentencia in pDataIN)
                Agregar("SQL", Convert.ToString(sentencia));
            pDataOUT = new object[] { pDataIN.Length };
            pStError = "";
            return 0;
        }

        public int GenerarReporteWeb(object[] lDataIn, out object[] lDataOut, out string pStError)
        {
            string nombre = lDataIn != null && lDataIn.Length > 0 ? Convert.ToString(lDataIn[0]) : null;
            if (string.IsNullOrEmpty(nombre))
            {
                lDataOut = new object[0];
                pStError = "Nombre de reporte vacío";
                return 1;
            }
            lDataOut = new object[] { "reportes/" + empresa + "/" + nombre + ".pdf" };
            pStError = "";
            return 0;
        }
    }

    //La respuesta de falla propia de Mono no la entiende el cliente de .NET: se arma aquí
    public class ManejadorErrores : IErrorHandler, IServiceBehavior
    {
        public bool HandleError(Exception error)
        {
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            var falla = MessageFault.CreateFault(FaultCode.CreateSenderFaultCode("Falla", "http://kactus"), error.Message);
            fault = Message.CreateMessage(version, falla, "http://www.w3.org/2005/08/addressing/soap/fault");
            fault.Headers.RelatesTo = OperationContext.Current.IncomingMessageHeaders.MessageId;
        }

        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
        {
            foreach (ChannelDispatcher dispatcher in host.ChannelDispatchers)
                dispatcher.ErrorHandlers.Add(this);
        }

        public void Validate(ServiceDescription description, ServiceHostBase host)
        {
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string direccion = "net.tcp://localhost:" + args[0] + "/" + args[1];
            var certificado = new X509Certificate2(args[2], args[3]);
            var interna = new TcpListener(IPAddress.Loopback, 0);
            interna.Start();
            int puertoInterno = ((IPEndPoint)interna.LocalEndpoint).Port;
            interna.Stop();

            var host = new ServiceHost(typeof(BridgeService));
            host.AddServiceEndpoint(typeof(IBridgeService), new NetTcpBinding(SecurityMode.None), direccion,
                                    new Uri("net.tcp://localhost:" + puertoInterno + "/" + args[1]));
            host.Description.Behaviors.Add(new ManejadorErrores());
            host.Open();

            var escucha = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            escucha.Start();
            Console.WriteLine("KNmRcediWCF escuchando en " + direccion);
            while (true)
            {
                TcpClient cliente = escucha.AcceptTcpClient();
                new Thread(() => Atender(cliente, certificado, puertoInterno)).Start();
            }
        }

        //Pasa el preámbulo net.tcp al servicio, responde la solicitud de TLS y luego relaya en claro.
        //Registros: 0x00 versión, 0x01 modo, 0x02 via, 0x03 codificación, 0x09 solicitud de TLS
        //(0x0A la acepta), 0x0C fin del preámbulo
        private static void Atender(TcpClient cliente, X509Certificate2 certificado, int puertoInterno)
        {
            var servicio = new TcpClient("localhost", puertoInterno);
            try
            {
                Stream red = cliente.GetStream();
                Stream interno = servicio.GetStream();
                int registro;
                while ((registro = red.ReadByte()) != 0x09)
                {
                    if (registro < 0 || registro == 0x0C)
                        throw new EndOfStreamException(); //Sin TLS no se atiende
                    interno.WriteByte((byte)registro);
                    int largo = registro == 0x00 ? 2 : registro == 0x02 ? Largo(red, interno) : 1;
                    for (int i = 0; i < largo; i++)
                        interno.WriteByte((byte)red.ReadByte());
                }
                int tipo = Largo(red, Stream.Null);
                for (int i = 0; i < tipo; i++)
                    red.ReadByte();
                red.WriteByte(0x0A);

                var tls = new SslStream(red);
                tls.AuthenticateAsServer(certificado);
                new Thread(() => Copiar(interno, tls, cliente, servicio)).Start();
                Copiar(tls, interno, cliente, servicio);
            }
            catch (Exception)
            {
                cliente.Close();
                servicio.Close();
            }
        }

        //Largo de un registro (entero de 7 bits por byte), copiado también al servicio
        private static int Largo(Stream red, Stream interno)
        {
            int largo = 0;
            for (int desplazamiento = 0; ; desplazamiento += 7)
            {
                int b = red.ReadByte();
                interno.WriteByte((byte)b);
                largo |= (b & 0x7F) << desplazamiento;
                if ((b & 0x80) == 0)
                    return largo;
            }
        }

        private static void Copiar(Stream origen, Stream destino, TcpClient cliente, TcpClient servicio)
        {
            try
            {
                origen.CopyTo(destino);
            }
            catch (Exception)
            {
            }
            cliente.Close();
            servicio.Close();
        }
    }
}
