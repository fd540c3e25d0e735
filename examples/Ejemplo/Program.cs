//Ejemplo: usa KNmRcedi como lo haría un cliente MIDAS
//Argumentos: servidor, nombre del servicio y usuario
using System;
using KNmRcediBD;

// Arguments are positional, so a service name can be given only after a server, and a user only
// after both.
string servidor = args.Length > 0 ? args[0] : "localhost:8090";
string servicio = args.Length > 1 ? args[1] : "KNmRcediWCF";
string usuario = args.Length > 2 ? args[2] : "ADMIN";

// using var disposes the instance when the program ends, including on the early return after a
// failed login.
using var com = new KNmRcedi();
com.Set_Appserver(servidor, servicio);

// Only a zero return means success; only then is sesion cast to object[] for printing, otherwise
// the error text is shown.
int retorno = com.ProgramLogin(new object[] { usuario }, out object sesion, out string error);
Console.WriteLine("ProgramLogin: " + retorno + " " + (retorno == 0 ? string.Join(", ", (object[])sesion) : error));
if (retorno != 0)
    return;

com.AsignaEmpresa(new object[] { "EMPRESA1" });

object ownerData = null;
foreach (string fila in new[] { "1;Ana;Bogotá", "2;Luis;Cali" })
{
    com.AS_ApplyUpdates("EMPLEADOS", fila, 0, out int errores, ref ownerData);
    Console.WriteLine("AS_ApplyUpdates: " + fila + " errores " + errores);
}

object parametros = DBNull.Value;
// A Count of -1 requests every record; ownerData is passed along by ref just as in the updates.
object datos = com.AS_GetRecords("EMPLEADOS", -1, out int registros, 0, null, ref parametros, ref ownerData);
Console.WriteLine("AS_GetRecords: " + registros + " registros");
Console.WriteLine(datos);

Console.WriteLine("BuscarFechaServidor: " + com.BuscarFechaServidor());
