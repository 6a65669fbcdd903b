/*
 * Declares the COM-visible contract, under a fixed interface GUID, through which COM clients set
 * the server endpoint, log in, run generic requests and SQL, and read the server date. Loosely
 * typed object parameters carry arrays across COM.
 */
using System;
using System.Runtime.InteropServices;

namespace KBiProdiBD
{
    [ComVisible(true), Guid("035C78BE-BFA5-4ED7-A1BD-BD6244F14482")]
    public interface IKBiProdi
    {
        void Set_Appserver(string host, string port);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
