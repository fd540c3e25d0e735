/*
 * Runs the test application server as a Mono process for a whole test collection and hands out
 * KNmRcedi instances pointed at it. The constructor makes a self-signed localhost certificate and
 * writes it, with its key, to a temporary PFX that the server loads. It also adds the public part
 * to the current user's trusted roots so the client's TLS check passes. Dispose stops the server,
 * removes the root and deletes the file. Reiniciar chains Detener and Iniciar on the same port and
 * certificate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace KNmRcediBD.Tests
{
    //Arranca el servidor de aplicaciones de prueba (stubs/KNmRcediWCF) bajo Mono en un puerto libre,
    //con un certificado para localhost que el usuario confía mientras duran las pruebas
    public class ServidorFixture : IDisposable
    {
        private const string Servicio = "KNmRcediWCF";
        private const string Clave = "clave";
        private readonly int puerto;
        private readonly string pfx = Path.GetTempFileName();
        private readonly X509Certificate2 certificado;
        private Process servidor;

        public ServidorFixture()
        {
            // Binding port 0 lets the OS choose a free port, which is read and then released so
            // the server process can bind it.
            var escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
            escucha.Stop();

            var solicitud = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var nombres = new SubjectAlternativeNameBuilder();
            nombres.AddDnsName("localhost");
            solicitud.CertificateExtensions.Add(nombres.Build());
            // The certificate is valid from a day back to a day ahead, so small clock differences
            // don't reject it.
            using (var propio = solicitud.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
            {
                File.WriteAllBytes(pfx, propio.Export(X509ContentType.Pfx, Clave));
                // Only the public certificate goes into the trust store; the private key stays in
                // the PFX file.
                certificado = X509CertificateLoader.LoadCertificate(propio.RawData);
            }
            using (var raices = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                raices.Open(OpenFlags.ReadWrite);
                raices.Add(certificado);
            }
            Iniciar();
        }

        private void Iniciar()
        {
            string raiz = AppContext.BaseDirectory;
            // Walks up from the test output folder until it reaches the folder holding
            // KNmRcediBD.slnx.
            while (!File.Exists(Path.Combine(raiz, "KNmRcediBD.slnx")))
                raiz = Path.GetDirectoryName(raiz.TrimEnd(Path.DirectorySeparatorChar));
            // If several builds exist, the most recently written KNmRcediWCF.exe is used.
            string exe = new DirectoryInfo(Path.Combine(raiz, "stubs", Servicio, "bin"))
                .GetFiles(Servicio + ".exe", SearchOption.AllDirectories)
                .OrderByDescending(f => f.LastWriteTimeUtc).First().FullName;

            // Arguments follow the server's expected order: port, service name, PFX path and its
            // password.
            servidor = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {puerto} {Servicio} \"{pfx}\" {Clave}")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            });
            // The server prints its listening line only after the service host is open and the
            // public listener has started, so waiting for it keeps tests from connecting too
            // early; closed output or any other text fails startup.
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
            // Waiting for exit makes sure the old process is gone before Iniciar starts a new one
            // on the same port.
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
            // Asserts a successful ADMIN login, so a test using this starts with a session that
            // has a user.
            Assert.Equal(0, com.ProgramLogin(new object[] { "ADMIN" }, out _, out _));
            return com;
        }

        public void Dispose()
        {
            Detener();
            using (var raices = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                raices.Open(OpenFlags.ReadWrite);
                raices.Remove(certificado);
            }
            File.Delete(pfx);
        }
    }

    [CollectionDefinition("Servidor")]
    public class ServidorCollection : ICollectionFixture<ServidorFixture>
    {
    }
}
