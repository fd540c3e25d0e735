/*
 * Exercises KNmRcedi end to end against the test application server that ServidorFixture runs:
 * login, the company-aware Generic call, the server clock, the MIDAS data calls, the program's own
 * calls, server faults, session recovery after a restart and disposal. All tests share one server
 * process, and its in-memory tables outlive each test. So each test writes to provider names of
 * its own, and filters by content where a table could hold other rows. Conectar logs in as ADMIN
 * before returning, while Abrir leaves the login to the test.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace KNmRcediBD.Tests
{
    /// <summary>
    /// Joins the collection that ServidorCollection defines, so xUnit gives all these tests one
    /// ServidorFixture and runs them one at a time; this matters because ConexionPerdida kills and
    /// restarts the shared server.
    /// </summary>
    [Collection("Servidor")]
    public class KNmRcediTests
    {
        private readonly ServidorFixture servidor;
        /// <summary>
        /// xUnit builds a new instance for each fact, so this starts null in every test; it is only
        /// passed by ref, and the test server never reads or sets it.
        /// </summary>
        private object ownerData;

        public KNmRcediTests(ServidorFixture servidor)
        {
            this.servidor = servidor;
        }

        [Fact]
        public void ProgramLogin_AbreSesionYRechazaUsuarioVacio()
        {
            using var com = servidor.Abrir();
            Assert.Equal(0, com.ProgramLogin(new object[] { "ADMIN" }, out object datos, out _));
            Assert.Equal("ADMIN", ((object[])datos)[0]);

            // A second instance opens a session of its own, so the rejected login doesn't touch
            // the first one; the server answers an empty user with code 1 and this message.
            using var vacio = servidor.Abrir();
            Assert.Equal(1, vacio.ProgramLogin(new object[] { "" }, out _, out string error));
            Assert.Equal("Usuario no informado", error);
        }

        [Fact]
        public void Generic_TraeEntradasUsuarioYEmpresa()
        {
            using var com = servidor.Conectar();
            com.AsignaEmpresa(new object[] { "EMP1" });

            // The server appends the session's user and company to the input, so {"a", 2} comes
            // back as {"a", 2, "ADMIN", "EMP1"}.
            Assert.Equal(0, com.Generic(new object[] { "a", 2 }, out object salida));
            Assert.Equal(new object[] { "a", 2, "ADMIN", "EMP1" }, (object[])salida);

            // A DBNull input still yields a leading empty string before user and company, which is
            // what this assertion pins down.
            com.Generic(DBNull.Value, out salida);
            Assert.Equal(new object[] { "", "ADMIN", "EMP1" }, (object[])salida);
        }

        [Fact]
        public void BuscarFechaServidor_DaLaFechaDelServidor()
        {
            using var com = servidor.Conectar();
            // Client and server run on the same machine, so a minute either way covers the round
            // trip.
            Assert.InRange(com.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void DatosMidas_AplicaLeeYBorraFilas()
        {
            using var com = servidor.Conectar();
            // A successful update comes back as DBNull.Value with no errors, while an empty delta
            // gives one error and a message naming the provider.
            Assert.Equal(DBNull.Value, com.AS_ApplyUpdates("CARGOS", "1;Jefe", 0, out int errores, ref ownerData));
            Assert.Equal(0, errores);
            com.AS_ApplyUpdates("CARGOS", "2;Auxiliar", 0, out errores, ref ownerData);
            Assert.Equal("Delta vacío para CARGOS", com.AS_ApplyUpdates("CARGOS", "", 0, out errores, ref ownerData));
            Assert.Equal(1, errores);

            object parametros = DBNull.Value;
            // Count -1 and a null command select every row, joined with a newline in insertion
            // order; the DBNull Params comes back as an empty string.
            Assert.Equal("1;Jefe\n2;Auxiliar", com.AS_GetRecords("CARGOS", -1, out int registros, 0, null, ref parametros, ref ownerData));
            Assert.Equal(2, registros);
            Assert.Equal("", parametros);

            parametros = new object[] { "p1", "p2" };
            // The command "Aux" keeps only rows containing it and Count 1 caps the result at one;
            // the server stores the parameters joined with commas, which AS_GetParams then reads
            // for this session.
            Assert.Equal("2;Auxiliar", com.AS_GetRecords("CARGOS", 1, out registros, 0, "Aux", ref parametros, ref ownerData));
            Assert.Equal(1, registros);
            Assert.Equal("p1,p2", com.AS_GetParams("CARGOS", ref ownerData));

            Assert.Contains("CARGOS", ((string)com.AS_GetProviderNames()).Split(','));
            // AS_RowRequest gives the first row starting with the given text; AS_DataRequest puts
            // the provider name before the data, so a DBNull payload leaves a trailing comma.
            Assert.Equal("2;Auxiliar", com.AS_RowRequest("CARGOS", "2;", 0, ref ownerData));
            Assert.Equal("CARGOS,x,y", com.AS_DataRequest("CARGOS", new object[] { "x", "y" }));
            Assert.Equal("CARGOS,", com.AS_DataRequest("CARGOS", DBNull.Value));

            object borradas = null;
            // AS_Execute deletes every row containing the command and returns the number removed
            // through Params, here 1 for "1;Jefe".
            com.AS_Execute("CARGOS", "Jefe", ref borradas, ref ownerData);
            Assert.Equal(1, borradas);
            parametros = DBNull.Value;
            Assert.Equal("2;Auxiliar", com.AS_GetRecords("CARGOS", -1, out registros, 0, "", ref parametros, ref ownerData));
        }

        [Fact]
        public void LlamadosPropios_SalidasRutasRmtSqlYReporte()
        {
            using var com = servidor.Conectar();
            com.AsignaEmpresa(new object[] { "EMP2" });

            com.ActualizarSalidas("PROG01");
            object parametros = DBNull.Value;
            // The query filters by the program code, so it asserts only the row this call added.
            Assert.Equal("PROG01", com.AS_GetRecords("SALIDAS", -1, out _, 0, "PROG01", ref parametros, ref ownerData));

            com.BuscarPathProgramaArreglo(new object[] { "NmLiqui", "NmPagos" }, "/s", "ADM", "U1", out object rutas);
            Assert.Equal(new object[] { "ADM\\U1\\NmLiqui.exe /s", "ADM\\U1\\NmPagos.exe /s" }, (object[])rutas);

            // GenerarRMT returns the table's row count after adding one row, so the test checks
            // that the second call is one more than the first, e.g. 3 then 4, rather than an
            // absolute count.
            int filas = com.GenerarRMT(new object[] { "R1", 5 });
            Assert.Equal(filas + 1, com.GenerarRMT(new object[] { "R2" }));
            Assert.Equal("R2", com.AS_GetRecords("RMT", -1, out _, 0, "R2", ref parametros, ref ownerData));

            // The statement count comes back in pDataOUT; an empty statement anywhere rejects the
            // whole batch before any is stored, and the error gives its zero-based position.
            Assert.Equal(0, com.EjecutarSQL(new object[] { "UPDATE A", "DELETE B" }, out object salida, out _));
            Assert.Equal(new object[] { 2 }, (object[])salida);
            Assert.Equal(1, com.EjecutarSQL(new object[] { "UPDATE A", "" }, out _, out string error));
            Assert.Equal("Sentencia vacía en la posición 1", error);

            // The report path is built from the company set at the start of this test, EMP2, and
            // the report name.
            Assert.Equal(0, com.GenerarReporteWeb(new object[] { "Nomina" }, out salida, out _));
            Assert.Equal(new object[] { "reportes/EMP2/Nomina.pdf" }, (object[])salida);
            Assert.Equal(1, com.GenerarReporteWeb(new object[] { "" }, out _, out error));
            Assert.Equal("Nombre de reporte vacío", error);
        }

        [Fact]
        public void FallaDelServidor_SaleComoCOMException()
        {
            using var com = servidor.Conectar();
            object parametros = DBNull.Value;
            // The server's fault reaches the caller as a COMException carrying the same message.
            var ex = Assert.Throws<COMException>(() => com.AS_GetRecords("NO_EXISTE", -1, out _, 0, "", ref parametros, ref ownerData));
            Assert.Equal("Proveedor desconocido: NO_EXISTE", ex.Message);

            ex = Assert.Throws<COMException>(() => com.ActualizarSalidas(""));
            Assert.Equal("Código de programa vacío", ex.Message);
        }

        [Fact]
        public void ConexionPerdida_RegeneraLaSesion()
        {
            using var com = servidor.Conectar();
            using var sinUsuario = servidor.Abrir();
            // This session's login is rejected, so it has no user on record.
            sinUsuario.ProgramLogin(new object[] { "" }, out _, out _);

            // Restarting kills the server process, which drops every session and the in-memory
            // tables.
            servidor.Reiniciar();

            // The logged-in instance keeps working against the new server, and Generic's second
            // element shows that the new session again belongs to ADMIN.
            Assert.Equal(DBNull.Value, com.AS_ApplyUpdates("REGEN", "fila", 0, out _, ref ownerData));
            com.Generic(new object[] { "x" }, out object salida);
            Assert.Equal("ADMIN", ((object[])salida)[1]);

            // The instance whose login failed gets the login error back as a COMException on its
            // next call.
            var ex = Assert.Throws<COMException>(() => sinUsuario.AS_GetProviderNames());
            Assert.Equal("Usuario no informado", ex.Message);
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            var com = servidor.Conectar();
            com.Dispose();
            // A call after Dispose fails as a COMException whose message names
            // ObjectDisposedException.
            var ex = Assert.Throws<COMException>(() => com.AS_GetProviderNames());
            Assert.Contains("ObjectDisposedException", ex.Message);
        }
    }
}
