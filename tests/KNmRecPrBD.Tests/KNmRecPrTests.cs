using System.Net;
using System.Net.Sockets;
using KNmRecPrBD;
using Xunit;

namespace KNmRecPrBD.Tests
{
    public class KNmRecPrTests
    {
        private static int PuertoLibre()
        {
            var escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            var puerto = ((IPEndPoint) escucha.LocalEndpoint).Port;
            escucha.Stop();
            return puerto;
        }

        [Fact]
        public void ProgramLoginSinServidorDevuelveElErrorDeConexion()
        {
            var knm = new KNmRecPr();
            knm.Set_Appserver("127.0.0.1", PuertoLibre().ToString());
            object salida;
            string error;
            Assert.Equal(0, knm.ProgramLogin(new object[] { "ana", "clave" }, out salida, out error));
            Assert.Contains("127.0.0.1", error);
        }
    }
}
