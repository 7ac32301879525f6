/*
 * Runs KNmRecPr against the KactusServer stub on a free loopback port. xUnit builds a new instance
 * for each test, so each test gets a new server and client, and Dispose closes both. The stub's
 * provider tables are static, so they outlive each server and are shared by every test in the
 * process, which is why each test stores under its own provider name. Most tests log in first,
 * because the stub faults any call except ProgramLogin until then.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using KactusServer;
using KNmRecPrBD.ServiceReference;
using Xunit;

namespace KNmRecPrBD.Tests
{
    public class KNmRecPrTests : IDisposable
    {
        /// <summary>
        /// Bound to port 0 so the system picks a free port, then released so Servidor can bind the
        /// same number.
        /// </summary>
        private readonly int puerto = PuertoLibre();
        private readonly KNmRecPr knm = new KNmRecPr();
        private Servidor servidor;
        /// <summary>
        /// OwnerData shared by the calls of one test; it starts null and is passed by ref each
        /// time.
        /// </summary>
        private object dueno;

        public KNmRecPrTests()
        {
            servidor = new Servidor(puerto);
            knm.Set_Appserver("127.0.0.1", puerto.ToString());
        }

        public void Dispose()
        {
            knm.Dispose();
            servidor.Detener();
        }

        private static int PuertoLibre()
        {
            var escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            var puerto = ((IPEndPoint) escucha.LocalEndpoint).Port;
            escucha.Stop();
            return puerto;
        }

        private void Login()
        {
            object salida;
            string error;
            Assert.Equal(0, knm.ProgramLogin(new object[] { "ana", "clave" }, out salida, out error));
        }

        private void Guardar(string proveedor)
        {
            int errores;
            var resultado = knm.AS_ApplyUpdates(proveedor, new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, 0, out errores, ref dueno);
            // The stub returns null, so this checks that KNmRecPr hands a null reply back as
            // DBNull.Value.
            Assert.Equal(DBNull.Value, resultado);
            Assert.Equal(0, errores);
        }

        private object Registros(string proveedor, object parametros)
        {
            int cuantos;
            // Count 0 and a null CommandText: the stub returns every stored row of the provider.
            return knm.AS_GetRecords(proveedor, 0, out cuantos, 0, null, ref parametros, ref dueno);
        }

        // Sends each call to the real channel, then times out, as when the reply is lost after the server ran it.
        public class TiempoAgotado : DispatchProxy
        {
            public object Servicio;

            protected override object Invoke(MethodInfo metodo, object[] args)
            {
                // The call first runs for real, so the server keeps its effect before the client
                // sees the timeout.
                metodo.Invoke(Servicio, args);
                throw new TimeoutException();
            }
        }

        private void AgotarTiempo()
        {
            // Reads KNmRecPr's private channel field by name. If that field is renamed, GetField
            // gives null and the test breaks here.
            var campo = typeof(KNmRecPr).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance);
            var proxy = DispatchProxy.Create<IRecordService, TiempoAgotado>();
            ((TiempoAgotado) proxy).Servicio = campo.GetValue(knm);
            campo.SetValue(knm, proxy);
        }

        #region Metodos KNmRecPr
        [Fact]
        public void ProgramLoginSinServidorDevuelveElErrorDeConexion()
        {
            // No listener on this port: the test expects 0, not 1, with connection error text that
            // names the host.
            knm.Set_Appserver("127.0.0.1", PuertoLibre().ToString());
            object salida;
            string error;
            Assert.Equal(0, knm.ProgramLogin(new object[] { "ana", "clave" }, out salida, out error));
            Assert.Contains("127.0.0.1", error);
        }

        [Fact]
        public void ProgramLoginRechazaUnUsuarioVacioYAceptaElCorrecto()
        {
            object salida;
            string error;
            // An empty user makes the stub return 1 with a reason in error.
            Assert.Equal(1, knm.ProgramLogin(new object[] { "", "clave" }, out salida, out error));
            Assert.False(string.IsNullOrEmpty(error));
            Assert.Equal(0, knm.ProgramLogin(new object[] { "ana", "clave" }, out salida, out error));
            Assert.Equal("ana", ((object[]) salida)[0]);
        }

        [Fact]
        public void AsignaEmpresaSeVeEnGeneric()
        {
            Login();
            knm.AsignaEmpresa(new object[] { "EMP1" });
            object salida;
            Assert.Equal(2, knm.Generic(new object[] { "x", 7 }, out salida));
            // Generic returns the input length 2 and puts the user and the company first: ana,
            // EMP1, then x and 7.
            Assert.Equal(new object[] { "ana", "EMP1", "x", 7 }, salida);
        }

        [Fact]
        public void BuscarFechaServidorDevuelveElReloj()
        {
            Login();
            Assert.InRange(knm.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidasLlegaAlServidor()
        {
            Login();
            var consola = Console.Out;
            var salida = new StringWriter();
            // The stub runs in this process and ActualizarSalidas writes to its console, so
            // capturing Console.Out shows that the call arrived. finally restores the console even
            // when the call throws.
            Console.SetOut(salida);
            try
            {
                knm.ActualizarSalidas("KNM01");
            }
            finally
            {
                Console.SetOut(consola);
            }
            Assert.Contains("salida KNM01 ana", salida.ToString());
        }

        [Fact]
        public void BuscarPathProgramaArregloDevuelveLasRutas()
        {
            Login();
            object salida;
            knm.BuscarPathProgramaArreglo(new object[] { "nomina", "caja" }, "-p", "A", "ana", out salida);
            // The stub joins each name with .exe and the params, so nomina gives nomina.exe -p.
            Assert.Equal(new object[] { "nomina.exe -p", "caja.exe -p" }, salida);
        }

        [Fact]
        public void GenerarRMTCuentaLosElementos()
        {
            Login();
            Assert.Equal(3, knm.GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void EjecutarSQLDevuelveLaSentenciaYLaEmpresa()
        {
            Login();
            knm.AsignaEmpresa(new object[] { "EMP2" });
            object salida;
            string error;
            Assert.Equal(0, knm.EjecutarSQL(new object[] { "SELECT 1" }, out salida, out error));
            Assert.Equal(new object[] { "SELECT 1", "EMP2" }, salida);
        }
        #endregion

        #region IAppServer
        [Fact]
        public void AS_ApplyUpdatesGuardaLoQueLeeAS_GetRecords()
        {
            Login();
            Guardar("Aplicar");
            int cuantos;
            object parametros = new object[] { "p" };
            var filas = knm.AS_GetRecords("Aplicar", 0, out cuantos, 0, "", ref parametros, ref dueno);
            Assert.Equal(2, cuantos);
            Assert.Equal(new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, filas);
        }

        [Fact]
        public void AS_GetProviderNamesListaLasTablas()
        {
            Login();
            Guardar("Nombres");
            // Contains, not Equal, because the static tables also hold providers stored by other
            // tests.
            Assert.Contains("Nombres", (object[]) knm.AS_GetProviderNames());
        }

        [Fact]
        public void AS_GetParamsCuentaLasFilas()
        {
            Login();
            Guardar("Parametros");
            Assert.Equal(new object[] { 2 }, knm.AS_GetParams("Parametros", ref dueno));
        }

        [Fact]
        public void AS_RowRequestDevuelveLaFilaDeLaClave()
        {
            Login();
            Guardar("Fila");
            // The stub matches rows by their first item, so key 2 finds the Luis row.
            Assert.Equal(new object[] { 2, "Luis" }, knm.AS_RowRequest("Fila", new object[] { 2 }, 0, ref dueno));
        }

        [Fact]
        public void AS_DataRequestAgregaLaCuenta()
        {
            Login();
            Guardar("Datos");
            Assert.Equal(new object[] { "a", 2 }, knm.AS_DataRequest("Datos", new object[] { "a" }));
        }

        [Fact]
        public void AS_ExecuteBorraLaTabla()
        {
            Login();
            Guardar("Borrar");
            object parametros = null;
            knm.AS_Execute("Borrar", "DELETE", ref parametros, ref dueno);
            // DELETE puts the old row count in Params and empties the table, so the count then
            // reads 0.
            Assert.Equal(2, parametros);
            Assert.Equal(new object[] { 0 }, knm.AS_GetParams("Borrar", ref dueno));
        }
        #endregion

        #region Ramas
        [Fact]
        public void LasEntradasDBNullSeEnvianComoTextoVacio()
        {
            Login();
            Guardar("Nulos");
            object parametros = DBNull.Value;
            Assert.Equal(2, ((object[]) Registros("Nulos", parametros)).Length);
            // The expected {"", 2} means the DBNull reaches the stub as a one-item array holding
            // empty text, with the count 2 appended.
            Assert.Equal(new object[] { "", 2 }, knm.AS_DataRequest("Nulos", DBNull.Value));
            object salida;
            // Generic returns that array's length, 1. The company is null because this test's
            // session never got AsignaEmpresa.
            Assert.Equal(1, knm.Generic(DBNull.Value, out salida));
            Assert.Equal(new object[] { "ana", null, "" }, salida);
        }

        [Fact]
        public void UnFallaDelServidorLlegaComoCOMExceptionConSuRazon()
        {
            // Before Login the stub faults with Sesión no iniciada, and the client raises the
            // fault as a COMException with the same message.
            Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => knm.GenerarRMT(new object[] { 1 })).Message);
            Login();
            Assert.Equal("No hay elementos para generar el RMT", Assert.Throws<COMException>(() => knm.GenerarRMT(new object[0])).Message);
            Assert.Equal("Proveedor desconocido: Nadie", Assert.Throws<COMException>(() => Registros("Nadie", "")).Message);
        }

        [Fact]
        public void TrasReiniciarElServidorSeConectaYEntraDeNuevo()
        {
            Login();
            Guardar("Reinicio");
            servidor.Detener();
            // A new server on the same port has a fresh session with no user. For the read to
            // succeed, the client must reconnect and log in again, and the rows survive because
            // the tables are static.
            servidor = new Servidor(puerto);
            Assert.Equal(2, ((object[]) Registros("Reinicio", "")).Length);
        }

        [Fact]
        public void UnTiempoAgotadoTrasEscribirNoReenviaLaEscritura()
        {
            Login();
            AgotarTiempo();
            int errores;
            // The server stores the row, then the proxy throws TimeoutException, and the test
            // expects a COMException.
            Assert.Throws<COMException>(() => knm.AS_ApplyUpdates("Tiempo", new object[] { new object[] { 1, "Ana" } }, 0, out errores, ref dueno));
            object salida;
            string error;
            Assert.Throws<COMException>(() => knm.EjecutarSQL(new object[] { "UPDATE t" }, out salida, out error));
            // Exactly one row under Tiempo shows that the write was not sent again after the
            // timeout.
            Assert.Single((object[]) Registros("Tiempo", ""));
        }
        #endregion
    }
}
