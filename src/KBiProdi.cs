/*
 * Exposes a COM object that forwards a Midas IAppServer provider interface and the IKBiProdi
 * operations to one WCF session channel. Set_Appserver must run first: it stores the host and port
 * and builds the channel. ProgramLogin then stores the login input. InicializaServer replays both
 * steps to reconnect. Each method turns COM variants into the object[] shapes the contract
 * expects, calls the channel, and wraps most exceptions as COMException. On a
 * CommunicationException some methods reconnect and send again, while others only report it.
 * Dispose closes or aborts the channel.
 */
using System;
using System.ServiceModel;
using KactusDiscovery;
using KBiProdiBD.ServiceReference;
using System.Runtime.InteropServices;

namespace KBiProdiBD
{
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual), Guid("ED41B686-8180-4634-B5DF-2C38FDF14BFC"), ProgId("KBiProdiBD.KBiProdi")]
    public class KBiProdi : IKBiProdi, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Session channel to the service, null until Set_Appserver runs. Every forwarding call on
        /// it sits inside a try, so a call made before that fails with a NullReferenceException
        /// that the final handler wraps as a COMException.
        /// </summary>
        private IKBiProdiWCF com;
        /// <summary>
        /// Input of the most recent ProgramLogin, kept so that InicializaServer can log in again
        /// after reconnecting.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// This field and g_Txterror only receive the outputs of the login replayed by
        /// InicializaServer. When that login fails, g_Txterror becomes the COMException text.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Host and port from the last Set_Appserver, reused by InicializaServer to rebuild the
        /// channel.
        /// </summary>
        private string g_host;
        private string g_port;

        /// <summary>
        /// User-facing Spanish text saying the inactivity time was exceeded and asking to log in
        /// again. Several handlers append it after the exception type name in place of the
        /// exception's own message.
        /// </summary>
        string InactivityMessage = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public KBiProdi() { }

        #region Metodos de la interface Midas IAppServer
        /// <summary>
        /// Sends a change delta to the named server provider; ErrorCount and OwnerData come back
        /// from the channel call.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // FaultException derives from CommunicationException, so it has to be caught first or
            // it would take the reconnect path; TimeoutException is not a CommunicationException
            // and gets its own handler.
            try
            {
                object vReturn = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result would reach COM as an empty variant; DBNull.Value reaches it as a
                // null variant instead.
                if (vReturn == null)
                    return DBNull.Value;
                else
                    return vReturn;
            }
            catch (FaultException ex1)
            {
                // Server faults keep only their message, without the type name that the other
                // handlers put in front.
                throw new COMException(ex1.Message);
            }
            catch (CommunicationException ex2)
            {
                // Reconnects, but sends the delta again only when the channel had already failed
                // before this call; otherwise the server may have applied it before the connection
                // was lost. If the retry also fails, that exception escapes this method unwrapped
                // and not as a COMException.
                InicializaServer();
                if (!(ex2 is CommunicationObjectFaultedException))
                    throw new COMException(ex2.GetType().FullName + ex2.Message);
                object vReturn = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (vReturn == null)
                    return DBNull.Value;
                else
                    return vReturn;
            }
            catch (TimeoutException ex3)
            {
                // The server may have applied the delta before the timeout, so it is not sent again.
                InicializaServer();
                throw new COMException(ex3.GetType().FullName + ex3.Message);
            }
            catch (Exception ex)
            {
                // The type name runs straight into the message with no separator, for example
                // "System.InvalidCastException" followed directly by the text.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Reads records from a provider after normalizing the COM arguments into the string and
        /// object[] the contract needs.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null CommandText is sent as an empty string.
            if (CommandText == null)
                CommandText = "";

            // A COM null becomes "", which the next step wraps, so the server receives {""} and
            // not a null.
            if (Params is System.DBNull)
                Params = "";

            object[] pArrayParams;
            // Example: an object[] {a, b} is passed as it is, while a single value 5 becomes the
            // one-element array {5}.
            if (Params is object[])
                pArrayParams = (object[])Params;
            else
            {
                pArrayParams = new object[1];
                pArrayParams[0] = Params;
            }

            try
            {
                object vTemp = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pArrayParams, ref OwnerData);
                // The ref Params goes back to the COM caller as an empty string. Any values the
                // server wrote into pArrayParams are dropped.
                Params = "";
                return vTemp;
            }
            catch (FaultException ex1)
            {
                throw new COMException(ex1.Message);
            }
            catch (CommunicationException)
            {
                // Unlike AS_ApplyUpdates, any communication failure, faulted or not, reconnects
                // and asks for the records again. A failed replayed login escapes as
                // InicializaServer's COMException; a failed retry escapes unwrapped.
                InicializaServer();
                object vTemp = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pArrayParams, ref OwnerData);
                Params = "";
                return vTemp;
            }
            catch (TimeoutException)
            {
                // A timeout is handled like a lost connection: reconnect and request again.
                InicializaServer();
                object vTemp = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pArrayParams, ref OwnerData);
                Params = "";
                return vTemp;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Forwards a custom data request; a COM null is sent as {""} and anything else must
        /// already be an array.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] pArrayData;
            // The cast sits outside the try, so a scalar raises InvalidCastException unwrapped,
            // while a null reference passes on as a null array.
            if (!(Data is DBNull))
                pArrayData = (object[])Data;
            else
            {
                pArrayData = new object[1];
                pArrayData[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, pArrayData);
            }
            catch (FaultException ex1)
            {
                throw new COMException(ex1.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                // A communication failure reconnects and sends once more; a failure of that retry
                // escapes unwrapped.
                return com.AS_DataRequest(ProviderName, pArrayData);
            }
            catch (TimeoutException ex3)
            {
                // Timeouts are not retried here. The text is the type name followed directly by
                // the inactivity message, with no space.
                throw new COMException(ex3.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Lists the server's providers, with the same reconnect-once handling as AS_DataRequest
        /// and nothing to convert.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex1)
            {
                throw new COMException(ex1.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Gets a provider's parameters. OwnerData is passed by ref on both the first call and the
        /// retry.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex1)
            {
                throw new COMException(ex1.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Unlike Data in AS_DataRequest, Row is passed to the channel without conversion.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex1)
            {
                throw new COMException(ex1.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Of the IAppServer methods, this is the only one that never reconnects.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex1)
            {
                throw new COMException(ex1.Message);
            }
            catch (CommunicationException ex2)
            {
                // A communication failure is reported with its message alone; no type name is
                // added.
                throw new COMException(ex2.Message);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        #endregion Metodos de la interface Midas IAppServer

        #region Implementación interface IKBiProdi
        /// <summary>
        /// Returns the server's result code. The handlers below and InicializaServer treat 1 as a
        /// failed login.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the cast and the call, so even a login that fails here replaces
                // the input that InicializaServer replays.
                g_data_in = p_data_in;
                // A value that is not object[] throws InvalidCastException. The last handler wraps
                // it with only its message.
                object[] arrDataIn = (object[])p_data_in;
                object[] vDataOUT;
                int intReturn = com.ProgramLogin(arrDataIn, out vDataOUT, out p_txtError);
                p_data_out = vDataOUT;
                return intReturn;
            }
            catch (FaultException ex1)
            {
                throw new COMException(ex1.Message);
            }
            catch (CommunicationException ex2)
            {
                // A lost connection during login is not thrown: the caller gets 1, a failed login,
                // and the message in p_txtError, which InicializaServer then reports.
                p_data_out = 0;
                p_txtError = ex2.Message;
                return 1;
            }
            catch (TimeoutException ex3)
            {
                // A timeout is reported the same way as a lost connection: return value 1 with the
                // message in p_txtError.
                p_data_out = 0;
                p_txtError = ex3.Message;
                return 1;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        /// <summary>
        /// Runs a general request whose meaning is carried in the array contents, passing the
        /// server's result code and output array back.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] pArrayDataIN;
            // A COM null is sent as the one-element array {""}.
            if (pDataIN is DBNull)
            {
                pArrayDataIN = new object[1];
                pArrayDataIN[0] = "";
            }
            else
            {
                // Outside the try, so a non-array argument raises InvalidCastException unwrapped.
                pArrayDataIN = (object[])pDataIN;
            }

            try
            {
                object[] vDataOUT;
                int intReturn = com.Generic(pArrayDataIN, out vDataOUT);
                pDataOUT = vDataOUT;
                return intReturn;
            }
            catch (FaultException ex1)
            {
                throw new COMException(ex1.Message);
            }
            catch (CommunicationException ex2)
            {
                // No reconnect here. A lost connection is reported as session inactivity, with the
                // type name directly followed by the text.
                throw new COMException(ex2.GetType().FullName + InactivityMessage);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Reads the server's current date and time.
        /// </summary>
        public System.DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex1)
            {
                throw new COMException(ex1.Message);
            }
            catch (CommunicationException ex2)
            {
                // These handlers put two spaces between the type name and the text, for example
                // "System.ServiceModel.CommunicationException  El tiempo de inactividad…".
                throw new COMException(ex2.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards a program code to the server with nothing returned. Every failure becomes a
        /// COMException, with no reconnect.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex1)
            {
                throw new COMException(ex1.Message);
            }
            catch (CommunicationException ex2)
            {
                throw new COMException(ex2.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Looks up program paths for a user. The program list must be an object[], and the result
        /// comes back as an array.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // Cast inside the try, so a non-array argument becomes a COMException whose text
                // starts with System.InvalidCastException.
                object[] arrObjUsuaPrograma = (object[])pArrPrograma;
                object[] vDataOUT;
                com.BuscarPathProgramaArreglo(arrObjUsuaPrograma, pStParams, pStTipUsua, pStCodUsua, out vDataOUT);

                pDataOUT = vDataOUT;
            }
            catch (FaultException ex1)
            {
                throw new COMException(ex1.Message);
            }
            catch (CommunicationException ex2)
            {
                throw new COMException(ex2.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards an array request and returns the server's integer result. Errors are handled
        /// the same way as in ActualizarSalidas.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] arrDataIN = (object[])pDataIN;
                return com.GenerarRMT(arrDataIN);
            }
            catch (FaultException ex1)
            {
                throw new COMException(ex1.Message);
            }
            catch (CommunicationException ex2)
            {
                throw new COMException(ex2.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards an array to the server with nothing returned. Errors are handled the same way
        /// as in ActualizarSalidas.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] arrDataIN = (object[])pDataIN;
                com.AsignaEmpresa(arrDataIN);
            }
            catch (FaultException ex1)
            {
                throw new COMException(ex1.Message);
            }
            catch (CommunicationException ex2)
            {
                throw new COMException(ex2.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Runs a SQL request described by the input array. It returns the server's code, output
        /// rows and error text.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] arrDataIN = (object[])pDataIN;
                object[] vDataOUT;
                int intReturn = com.EjecutarSQL(arrDataIN, out vDataOUT, out pStError);
                pDataOUT = vDataOUT;
                return intReturn;

            }
            catch (FaultException ex1)
            {
                throw new COMException(ex1.Message);
            }
            catch (CommunicationException ex2)
            {
                // Reconnects, but sends the statement again only when the channel had already
                // failed before this call; otherwise it may have run on the server before the
                // connection was lost.
                InicializaServer();
                if (!(ex2 is CommunicationObjectFaultedException))
                    throw new COMException(ex2.GetType().FullName + "  " + ex2.Message);
                // pDataIN is cast again because arrDataIN belongs to the try block's scope.
                object[] arrDataIN = (object[])pDataIN;
                object[] vDataOUT;
                int intReturn = com.EjecutarSQL(arrDataIN, out vDataOUT, out pStError);
                pDataOUT = vDataOUT;
                return intReturn;
            }
            catch (TimeoutException ex3)
            {
                // The statement may have run on the server before the timeout, so it is not sent again.
                InicializaServer();
                // The reconnect runs before this throw, so the next call uses a fresh channel and
                // session.
                throw new COMException(ex3.GetType().FullName + "  " + ex3.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }


        }
        #endregion Implementación interface IKBiProdi

        /// <summary>
        /// Rebuilds the channel and logs in again using the host, port and login input stored by
        /// the last Set_Appserver and ProgramLogin.
        /// </summary>
        private void InicializaServer()
        {
            // Set_Appserver aborts the old channel, so the replayed login below goes over a new
            // one.
            Set_Appserver(g_host, g_port);
            // Reconnecting replays the login with the credentials from the last ProgramLogin; a
            // return of 1 means the login failed, so the caller sees the login's error text
            // rather than a second failure from the retry.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Only stores the endpoint and replaces the channel. It does not log in; ProgramLogin is a
        /// separate call.
        /// </summary>
        public void Set_Appserver(string host, string port) {
            g_host = host;
            g_port = port;
            // The channel being replaced is released; one that failed can't be closed, so it is aborted.
            if (com != null)
                ((IClientChannel)com).Abort();
            // ServiceWrapper builds the channel from the host and port. The result serves as the
            // service proxy and is cast to IClientChannel in Set_Appserver and Dispose.
            com = new ServiceWrapper<IKBiProdiWCF>(host, port).Channel;
        }

        
        private void OnChannelFaulted(object sender, EventArgs e) {
        }


        /// <summary>
        /// Close on a faulted channel throws, so a faulted channel is aborted instead. If
        /// Set_Appserver never ran, nothing happens.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted) {
                    ((IClientChannel)com).Abort();
                } else {
                    ((IClientChannel)com).Close();
                }
            }
        }
    }
}
