/*
 * Exposes the record service to COM clients by forwarding each IKNmRecPr and IAppServer call to a
 * WCF channel proxy held in com. Set_Appserver must run first to build that proxy. ProgramLogin
 * then sends the login data, which is kept so InicializaServer can rebuild the channel and log in
 * again after a communication failure. Several calls retry once after such a reconnect, while the
 * others only report the failure. COM arguments arrive as object and are cast to the object[] the
 * service contract expects, with DBNull turned into a one-element array holding an empty string in
 * several calls, and WCF exceptions are rethrown as COMException.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmRecPrBD.ServiceReference;
using KactusDiscovery;
using Midas;

namespace KNmRecPrBD
{
    /// <summary>
    /// Registered for COM under a fixed class GUID and ProgId; AutoDual gives COM clients a class
    /// interface with both early-bound and late-bound access to the public members.
    /// </summary>
    [Guid("C085694F-A2CB-4E71-BA97-8DFD0EA62EC0")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KNmRecPrBD.KNmRecPr")]
    public class KNmRecPr : IKNmRecPr, IAppServer, IDisposable
    {
        /// <summary>
        /// Fixed user-facing text appended to the exception type name when a call times out or, in
        /// some methods, loses its connection; it asks the user to log in again.
        /// </summary>
        private readonly string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// WCF channel proxy for the record service; it stays null until Set_Appserver runs, so a
        /// call made before that fails with a NullReferenceException, which the catch-all blocks
        /// wrap as COMException.
        /// </summary>
        private IRecordService com;
        /// <summary>
        /// Login input kept by ProgramLogin so that InicializaServer can replay the same login on a
        /// new channel.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Outputs of the replayed login in InicializaServer; g_Txterror becomes the COMException
        /// message when that login returns 1.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Connection arguments from the last Set_Appserver call, reused to rebuild the channel on
        /// reconnect.
        /// </summary>
        private string g_valueA;
        private string g_valueB;

        /// <summary>
        /// Leaves com null; the COM client must call Set_Appserver and then ProgramLogin before any
        /// other member.
        /// </summary>
        public KNmRecPr()
        {
        }

        /// <summary>
        /// Reconnects after a communication failure by building a new channel from the stored
        /// connection values and replaying the stored login. Only a return of 1 counts as failure.
        /// A replayed login that itself hits a communication or timeout error returns 0, so nothing
        /// is thrown here and the caller goes on to repeat its call on the new channel.
        /// Set_Appserver and ProgramLogin must already have run.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_valueA, g_valueB);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1) throw new COMException(g_Txterror);
        }

        #region IAppServer Members
        /// <summary>
        /// Forwards a delta of changes to the provider and returns the service result, or
        /// DBNull.Value when that result is null, so COM receives a null variant rather than an
        /// empty one.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object obj = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (obj == null)
                {
                    return DBNull.Value;
                }
                return obj;
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so it has to be caught
                // first; service-side errors are passed on with only their message.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // On a lost connection this reconnects, logs in again and repeats the call once.
                // The repeat is outside any try, so if it fails, the exception reaches the COM
                // caller unwrapped.
                InicializaServer();
                
                var obj2 = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (obj2 == null)
                {
                    return DBNull.Value;
                }
                return obj2;
            }
            catch (TimeoutException ex3)
            {
                // Timeouts are not retried here; the caller gets the exception type name followed
                // by the re-login message.
                throw new COMException(ex3.GetType().FullName + Message);
            }
            catch (Exception ex2)
            {
                throw new COMException(ex2.GetType().FullName + ex2.Message);
            }
        }
        /// <summary>
        /// Fetches records from a provider. Unlike the other members, it repeats the call after a
        /// timeout as well as after a communication failure, each time going through
        /// InicializaServer first.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // The service always receives a string command, which is empty when COM passes none.
            if (CommandText == null)
            {
                CommandText = "";
            }
            // Params is normalised to the object[] the contract needs: DBNull becomes {""}, an
            // array is passed as it is, and any single value, such as the number 5, becomes {5}.
            if (Params is DBNull)
            {
                Params = "";
            }
            object[] Args;
            if (Params is object[] && !(Params is DBNull))
            {
                Args = (object[])Params;
            }
            else
            {
                Args = new object[1];
                Args[0] = Params;
            }

            try
            {
                object obj = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Args, ref OwnerData);
                // On return, the caller's Params is replaced by an empty string, so values the
                // service writes back into Args are not handed back through Params.
                Params = "";
                return obj;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();

                object obj2 = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Args, ref OwnerData);
                Params = "";
                return obj2;
            }
            catch (TimeoutException)
            {
                // Timeouts take the same reconnect-and-repeat path as communication failures.
                InicializaServer();
                
                object obj2 = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Args, ref OwnerData);
                Params = "";
                return obj2;
            }
            catch (Exception ex3)
            {
                throw new COMException(ex3.GetType().FullName + ex3.Message);
            }
        }
        /// <summary>
        /// Data must be DBNull or an object[]; DBNull becomes {""}. The cast runs before the try,
        /// so any other type ends in an InvalidCastException that is not turned into a
        /// COMException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] DataN;
            if (!(Data is DBNull))
            {
                DataN = (object[])Data;
            }
            else
            {
                DataN = new object[1];
                DataN[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, DataN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();

                return com.AS_DataRequest(ProviderName, DataN);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + Message);
            }
            catch (Exception ex2)
            {
                throw new COMException(ex2.GetType().FullName + ex2.Message);
            }
        }
        /// <summary>
        /// Asks the service for the provider names, using the same handling as AS_ApplyUpdates: one
        /// reconnect and repeat on a communication failure, and no retry on a timeout.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + Message);
            }
            catch (Exception ex2)
            {
                throw new COMException(ex2.GetType().FullName + ex2.Message);
            }
        }
        /// <summary>
        /// Returns the provider's parameters; OwnerData is passed by ref, so the value the service
        /// sends back replaces the COM caller's value.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + Message);
            }
            catch (Exception ex2)
            {
                throw new COMException(ex2.GetType().FullName + ex2.Message);
            }
        }
        /// <summary>
        /// Row and RequestType are forwarded as given, without the DBNull handling used in
        /// AS_DataRequest.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + Message);
            }
            catch (Exception ex2)
            {
                throw new COMException(ex2.GetType().FullName + ex2.Message);
            }
        }
        /// <summary>
        /// Runs a provider command. A communication failure is not followed by a reconnect here but
        /// rethrown with its message, so this method sends the command at most once.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex2)
            {
                throw new COMException(ex2.Message);
            }
            catch (TimeoutException ex4)
            {
                throw new COMException(ex4.GetType().FullName + Message);
            }
            catch (Exception ex3)
            {
                throw new COMException(ex3.GetType().FullName + ex3.Message);
            }
        }
        #endregion

        #region Metodos KNmRecPr Members

        /// <summary>
        /// Stores the connection values for later reconnects and replaces com with the Channel of a
        /// new ServiceWrapper built from them.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            g_valueA = valueA;
            g_valueB = valueB;
            com = new ServiceWrapper<IRecordService>(valueA, valueB).Channel;
        }

        #region Login
        /// <summary>
        /// Logs in through the current channel and returns the service's result code, which
        /// InicializaServer reads as failure when it is 1. A communication failure or timeout is
        /// not thrown: it returns 0, with the exception message in p_txtError and 0 in p_data_out.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // The input is stored before the cast so that a later reconnect replays exactly
                // what the caller sent.
                g_data_in = p_data_in;
                // p_data_in must be an object[]; anything else raises InvalidCastException, which
                // the final catch turns into a COMException.
                var IN = (object[]) p_data_in;
                object[] OUT;
                var Num = com.ProgramLogin(IN, out OUT, out p_txtError);
                p_data_out = OUT;
                return Num;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }
        #endregion

        #region Generic
        /// <summary>
        /// Sends a request array to the service and passes back its result code and output array.
        /// DBNull input becomes {""}. A non-array input fails the cast outside the try and is not
        /// wrapped. Communication failures and timeouts are not retried; both report the re-login
        /// message.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] IN;
            if (pDataIN is DBNull)
            {
                IN = new object[1];
                IN[0] = "";
            }
            else
            {
                IN = (object[]) pDataIN;
            }
            try
            {
                object[] OUT;
                var Num = com.Generic(IN, out OUT);
                pDataOUT = OUT;
                return Num;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// Returns the server's date and time. Every failure, including a lost connection, is
        /// rethrown as COMException without a reconnect, with two spaces between the type name and
        /// the text.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex3)
            {
                throw new COMException(ex3.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex2)
            {
                throw new COMException(ex2.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Passes the program code to the service and returns nothing; errors are wrapped in the
        /// same way as in BuscarFechaServidor, with no retry.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex3)
            {
                throw new COMException(ex3.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex2)
            {
                throw new COMException(ex2.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        /// <summary>
        /// Casts the program array and forwards it with the parameter and user strings; the
        /// service's output array comes back through pDataOUT. The cast is inside the try, so a
        /// non-array argument surfaces as a COMException.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                var pArrPrgm = (object[]) pArrPrograma;
                object[] OUT;
                com.BuscarPathProgramaArreglo(pArrPrgm, pStParams, pStTipUsua, pStCodUsua, out OUT);
                pDataOUT = OUT;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex4)
            {
                throw new COMException(ex4.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        #region GenerarRMT
        /// <summary>
        /// Forwards an object[] request and returns the service's integer result; no reconnect is
        /// attempted on any failure.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                var IN = (object[]) pDataIN;
                return com.GenerarRMT(IN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// Sends the request array to the service. Nothing is returned, so any failure, a bad cast
        /// included, reaches the caller only as a COMException.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                var IN = (object[]) pDataIN;
                com.AsignaEmpresa(IN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex3)
            {
                throw new COMException(ex3.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex2)
            {
                throw new COMException(ex2.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #region SQLExecuter
        /// <summary>
        /// Runs the request on the service and returns its result code, with the output array and
        /// the service's error text as out values. On a communication failure it reconnects, casts
        /// the input again and repeats once; timeouts are not retried.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                var IN = (object[]) pDataIN;
                object[] OUT;
                var Num = com.EjecutarSQL(IN, out OUT, out pStError);
                pDataOUT = OUT;
                return Num;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                
                var IN = (object[]) pDataIN;
                object[] OUT;
                var Num = com.EjecutarSQL(IN, out OUT, out pStError);
                pDataOUT = OUT;
                return Num;
            }
            catch (TimeoutException ex2)
            {
                throw new COMException(ex2.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        #endregion
        #endregion

        #region Miembros de IDisposable
        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// WCF channel proxies implement IClientChannel, so com can be closed through that
        /// interface. Close throws on a faulted channel, so a faulted channel is aborted instead.
        /// Nothing happens when Set_Appserver never ran.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                var channel = (IClientChannel) com;
                if (channel.State == CommunicationState.Faulted)
                    channel.Abort();
                else
                    channel.Close();
            }
        }
        #endregion
    }
}
