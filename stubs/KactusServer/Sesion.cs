// Stand-in for a Kactus application server session, not Kactus: each answer comes from the call's input
// or from what earlier calls stored; the provider tables live in memory for the life of the process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using KNmRecPrBD.ServiceReference;

namespace KactusServer
{
    public class Sesion : IRecordService
    {
        private static readonly Dictionary<string, List<object>> Tablas = new Dictionary<string, List<object>>();
        private static int sesiones;

        public string Usuario { get; private set; }
        private string empresa;

        private static List<object> Tabla(string proveedor)
        {
            List<object> tabla;
            if (!Tablas.TryGetValue(proveedor, out tabla))
                throw new FaultException("Proveedor desconocido: " + proveedor);
            return tabla;
        }

        #region IAppServer Members
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            lock (Tablas)
            {
                if (!Tablas.ContainsKey(ProviderName))
                    Tablas[ProviderName] = new List<object>();
                // Delta is appended as plain rows and ErrorCount is always 0, whereas a Midas
                // provider applies a change packet and returns the records that failed.
                Tablas[ProviderName].AddRange((object[]) Delta);
            }
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            lock (Tablas)
            {
                // A Count of 0 returns every row here, whereas a Midas provider sends only
                // metadata for 0 and all records for -1. Options, CommandText and Params are
                // ignored.
                var filas = Tabla(ProviderName).Take(Count > 0 ? Count : int.MaxValue).ToArray();
                RecsOut = filas.Length;
                return filas;
            }
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            lock (Tablas)
                return Data.Append(Tabla(ProviderName).Count).ToArray();
        }

        public object AS_GetProviderNames()
        {
            lock (Tablas)
                return Tablas.Keys.ToArray<object>();
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            lock (Tablas)
                return new object[] { Tabla(ProviderName).Count };
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            lock (Tablas)
                return Tabla(ProviderName).FirstOrDefault(fila => Equals(((object[]) fila)[0], ((object[]) Row)[0]));
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            lock (Tablas)
            {
                var tabla = Tabla(ProviderName);
                // Only the text DELETE does anything; any other command is ignored rather than
                // run.
                if (CommandText == "DELETE")
                {
                    Params = tabla.Count;
                    tabla.Clear();
                }
            }
        }
        #endregion

        #region Metodos KNmRecPr Members
        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = null;
            if (string.IsNullOrEmpty(pDataIN[0] as string) || string.IsNullOrEmpty(pDataIN[1] as string))
            {
                pStError = "Usuario o contraseña vacíos";
                return 1;
            }
            Usuario = (string) pDataIN[0];
            pDataOUT = new object[] { Usuario, Interlocked.Increment(ref sesiones) };
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = new object[] { Usuario, empresa }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Console.WriteLine("salida " + pStCodProg + " " + Usuario);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(programa => (object) (programa + ".exe " + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            if (pDataIN == null || pDataIN.Length == 0)
                throw new FaultException("No hay elementos para generar el RMT");
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            empresa = (string) pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = null;
            var sentencia = pDataIN[0] as string;
            if (string.IsNullOrWhiteSpace(sentencia))
            {
                pStError = "La sentencia SQL está vacía";
                return 1;
            }
            pDataOUT = new object[] { sentencia, empresa };
            return 0;
        }
        #endregion
    }
}
