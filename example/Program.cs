// Does the Delphi Midas client's part: loads KNmRecPr, logs in and makes a few calls.
// dotnet run --project example -- <host> <port> <user> <password> <company>
using System;
using System.Linq;
using KNmRecPrBD;

namespace KNmRecPrEjemplo
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var knm = new KNmRecPr();
            knm.Set_Appserver(args[0], args[1]);

            object salida;
            string error;
            if (knm.ProgramLogin(new object[] { args[2], args[3] }, out salida, out error) == 1)
            {
                Console.WriteLine(error);
                return 1;
            }
            Console.WriteLine("ProgramLogin: " + Texto(salida));

            // The company is kept by the server session and shows up in later calls such as
            // Generic and EjecutarSQL on the stub.
            knm.AsignaEmpresa(new object[] { args[4] });
            Console.WriteLine("BuscarFechaServidor: " + knm.BuscarFechaServidor());

            object dueno = null;
            int errores;
            var filas = new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } };
            knm.AS_ApplyUpdates("Empleados", filas, 0, out errores, ref dueno);
            Console.WriteLine("AS_ApplyUpdates: " + errores + " errores");

            int cuantos;
            object parametros = DBNull.Value;
            // A Count of 0 makes the stub return every stored row, so repeated runs against one
            // server also see the rows of earlier runs.
            var registros = knm.AS_GetRecords("Empleados", 0, out cuantos, 0, "", ref parametros, ref dueno);
            Console.WriteLine("AS_GetRecords: " + cuantos + " filas " + Texto(registros));

            knm.ActualizarSalidas("KNmRecPr");
            knm.Dispose();
            return 0;
        }

        private static string Texto(object valor)
        {
            var arreglo = valor as object[];
            // Prints nested arrays recursively: rows {1, Ana} and {2, Luis} give {{1, Ana}, {2,
            // Luis}}.
            return arreglo == null ? Convert.ToString(valor) : "{" + string.Join(", ", arreglo.Select(Texto)) + "}";
        }
    }
}
