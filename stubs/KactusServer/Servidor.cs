// Stand-in for the Kactus application server (contract IKNmRecPrWCF), not Kactus: it speaks .NET Message
// Framing on net.tcp with the binary session encoding, so that KNmRecPr's jobs can run here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using KNmRecPrBD.ServiceReference;

namespace KactusServer
{
    public class Servidor
    {
        private const string Ns = "http://kactus";

        private readonly TcpListener escucha;
        private readonly List<TcpClient> clientes = new List<TcpClient>();

        public Servidor(int puerto)
        {
            escucha = new TcpListener(IPAddress.Loopback, puerto);
            escucha.Start();
            new Thread(Aceptar) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            new Servidor(int.Parse(args[0]));
            Console.WriteLine("KactusServer escuchando en 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Detener()
        {
            escucha.Stop();
            lock (clientes)
            {
                foreach (var cliente in clientes)
                    cliente.Close();
            }
        }

        private void Aceptar()
        {
            try
            {
                while (true)
                {
                    var cliente = escucha.AcceptTcpClient();
                    cliente.NoDelay = true;
                    lock (clientes)
                        clientes.Add(cliente);
                    new Thread(() => Atender(cliente)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }

        #region Message Framing
        private void Atender(TcpClient cliente)
        {
            var sesion = new Sesion();
            var codificador = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
            var buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
            try
            {
                var red = cliente.GetStream();
                while (true)
                {
                    // The version, mode, via and encoding records are read and dropped without any
                    // check, whereas a WCF net.tcp listener rejects a via or an encoding it does
                    // not serve.
                    var registro = red.ReadByte();
                    switch (registro)
                    {
                        case 0x00:
                            Leer(red, 2);
                            break;
                        case 0x01:
                        case 0x03:
                            Leer(red, 1);
                            break;
                        case 0x02:
                            Leer(red, LeerLongitud(red));
                            break;
                        case 0x0C:
                            red.WriteByte(0x0B);
                            break;
                        case 0x06:
                            var peticion = codificador.ReadMessage(new ArraySegment<byte>(Leer(red, LeerLongitud(red))), buffers);
                            var respuesta = codificador.WriteMessage(Despachar(sesion, peticion), int.MaxValue, buffers);
                            red.WriteByte(0x06);
                            EscribirLongitud(red, respuesta.Count);
                            red.Write(respuesta.Array, respuesta.Offset, respuesta.Count);
                            break;
                        default:
                            if (registro == 0x07)
                                red.WriteByte(0x07);
                            return;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
            }
            finally
            {
                cliente.Close();
                lock (clientes)
                    clientes.Remove(cliente);
            }
        }

        private static byte[] Leer(Stream red, int longitud)
        {
            var datos = new byte[longitud];
            red.ReadExactly(datos);
            return datos;
        }

        private static int LeerLongitud(Stream red)
        {
            var longitud = 0;
            for (var corrimiento = 0; ; corrimiento += 7)
            {
                var dato = red.ReadByte();
                if (dato < 0)
                    throw new EndOfStreamException();
                longitud |= (dato & 0x7F) << corrimiento;
                if (dato < 0x80)
                    return longitud;
            }
        }

        private static void EscribirLongitud(Stream red, int longitud)
        {
            for (; longitud >= 0x80; longitud >>= 7)
                red.WriteByte((byte) (longitud | 0x80));
            red.WriteByte((byte) longitud);
        }
        #endregion

        #region Despacho
        private static Message Despachar(Sesion sesion, Message peticion)
        {
            Message respuesta;
            try
            {
                var metodo = typeof(IRecordService).GetMethods()
                    .First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == peticion.Headers.Action);
                if (sesion.Usuario == null && metodo.Name != "ProgramLogin")
                    throw new FaultException("Sesión no iniciada");
                var parametros = metodo.GetParameters();
                var args = new object[parametros.Length];
                var lector = peticion.GetReaderAtBodyContents();
                lector.ReadStartElement(metodo.Name, Ns);
                while (lector.IsStartElement())
                {
                    var parametro = parametros.First(p => p.Name == lector.LocalName);
                    args[parametro.Position] = Serializador(parametro.ParameterType, parametro.Name).ReadObject(lector);
                }
                var resultado = metodo.Invoke(sesion, BindingFlags.DoNotWrapExceptions, null, args, null);
                respuesta = Message.CreateMessage(peticion.Version,
                    metodo.GetCustomAttribute<OperationContractAttribute>().ReplyAction, new Cuerpo(escritor =>
                    {
                        escritor.WriteStartElement(metodo.Name + "Response", Ns);
                        if (metodo.ReturnType != typeof(void))
                            Serializador(metodo.ReturnType, metodo.Name + "Result").WriteObject(escritor, resultado);
                        foreach (var parametro in parametros.Where(p => p.ParameterType.IsByRef))
                            Serializador(parametro.ParameterType, parametro.Name).WriteObject(escritor, args[parametro.Position]);
                        escritor.WriteEndElement();
                    }));
            }
            catch (Exception ex)
            {
                // Every exception becomes a Sender fault carrying its own message, not only
                // FaultException. WCF without exception detail enabled replaces the message of
                // other exceptions with a generic text.
                respuesta = Message.CreateMessage(peticion.Version, new FaultCode("Sender"), ex.Message, null);
            }
            respuesta.Headers.RelatesTo = peticion.Headers.MessageId;
            return respuesta;
        }

        private static DataContractSerializer Serializador(Type tipo, string nombre)
        {
            return new DataContractSerializer(tipo.IsByRef ? tipo.GetElementType() : tipo, nombre, Ns,
                new[] { typeof(object[]) });
        }

        private class Cuerpo : BodyWriter
        {
            private readonly Action<XmlDictionaryWriter> escribir;

            public Cuerpo(Action<XmlDictionaryWriter> escribir) : base(true)
            {
                this.escribir = escribir;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                escribir(writer);
            }
        }
        #endregion
    }
}
