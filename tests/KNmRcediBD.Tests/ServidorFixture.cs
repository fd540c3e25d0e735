using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace KNmRcediBD.Tests
{
    //Arranca el servidor de aplicaciones de prueba (stubs/KNmRcediWCF) bajo Mono en un puerto libre
    public class ServidorFixture : IDisposable
    {
        private const string Servicio = "KNmRcediWCF";
        private readonly int puerto;
        private Process servidor;

        public ServidorFixture()
        {
            var escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
            escucha.Stop();
            Iniciar();
        }

        private void Iniciar()
        {
            string raiz = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(raiz, "KNmRcediBD.slnx")))
                raiz = Path.GetDirectoryName(raiz.TrimEnd(Path.DirectorySeparatorChar));
            string exe = new DirectoryInfo(Path.Combine(raiz, "stubs", Servicio, "bin"))
                .GetFiles(Servicio + ".exe", SearchOption.AllDirectories)
                .OrderByDescending(f => f.LastWriteTimeUtc).First().FullName;

            servidor = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {puerto} {Servicio}")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            });
            string linea = servidor.StandardOutput.ReadLine();
            if (linea == null || !linea.Contains("escuchando"))
                throw new InvalidOperationException("El servidor de prueba no abrió: " + linea);
        }

        public void Reiniciar()
        {
            Detener();
            Iniciar();
        }

        private void Detener()
        {
            servidor.Kill();
            servidor.WaitForExit();
        }

        //Como lo hace el cliente MIDAS: Set_Appserver y luego ProgramLogin
        public KNmRcedi Abrir()
        {
            var com = new KNmRcedi();
            com.Set_Appserver("localhost:" + puerto, Servicio);
            return com;
        }

        public KNmRcedi Conectar()
        {
            var com = Abrir();
            Assert.Equal(0, com.ProgramLogin(new object[] { "ADMIN" }, out _, out _));
            return com;
        }

        public void Dispose()
        {
            Detener();
        }
    }

    [CollectionDefinition("Servidor")]
    public class ServidorCollection : ICollectionFixture<ServidorFixture>
    {
    }
}
