using System;
using System.CodeDom.Compiler;
using System.ServiceModel;

namespace KNmRecPrBD.ServiceReference
{
    [ServiceContract(ConfigurationName = "ServiceReference.IKNmRecPrWCF", Namespace = "http://kactus",
        SessionMode = SessionMode.Required)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public interface IRecordService
    {
        [OperationContract(Action = "http://kactus/IKNmRecPrWCF/AS_ApplyUpdates",
            ReplyAction = "http://kactus/IKNmRecPrWCF/AS_ApplyUpdatesResponse")]
        [ServiceKnownType(typeof (object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors,
            out int ErrorCount, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmRecPrWCF/AS_GetRecords",
            ReplyAction = "http://kactus/IKNmRecPrWCF/AS_GetRecordsResponse")]
        [ServiceKnownType(typeof (object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText,
            ref object[] Params,
            ref object OwnerData);

        [ServiceKnownType(typeof (object[]))]
        [OperationContract(Action = "http://kactus/IKNmRecPrWCF/AS_DataRequest",
            ReplyAction = "http://kactus/IKNmRecPrWCF/AS_DataRequestResponse")]
        object AS_DataRequest(string ProviderName, object[] Data);

        [OperationContract(Action = "http://kactus/IKNmRecPrWCF/AS_GetProviderNames",
            ReplyAction = "http://kactus/IKNmRecPrWCF/AS_GetProviderNamesResponse")]
        [ServiceKnownType(typeof (object[]))]
        object AS_GetProviderNames();

        [OperationContract(Action = "http://kactus/IKNmRecPrWCF/AS_GetParams",
            ReplyAction = "http://kactus/IKNmRecPrWCF/AS_GetParamsResponse")]
        [ServiceKnownType(typeof (object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmRecPrWCF/AS_RowRequest",
            ReplyAction = "http://kactus/IKNmRecPrWCF/AS_RowRequestResponse")]
        [ServiceKnownType(typeof (object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType,
            ref object OwnerData);

        [ServiceKnownType(typeof (object[]))]
        [OperationContract(Action = "http://kactus/IKNmRecPrWCF/AS_Execute",
            ReplyAction = "http://kactus/IKNmRecPrWCF/AS_ExecuteResponse")]
        void AS_Execute(string ProviderName, string CommandText,
            ref object Params,
            ref object OwnerData);

        [ServiceKnownType(typeof (object[]))]
        [OperationContract(Action = "http://kactus/IKNmRecPrWCF/ProgramLogin",
            ReplyAction = "http://kactus/IKNmRecPrWCF/ProgramLoginResponse")]
        int ProgramLogin(object[] pDataIN,
            out object[] pDataOUT, out string pStError);

        [OperationContract(Action = "http://kactus/IKNmRecPrWCF/Generic",
            ReplyAction = "http://kactus/IKNmRecPrWCF/GenericResponse")]
        [ServiceKnownType(typeof (object[]))]
        int Generic(object[] pDataIN,
            out object[] pDataOUT);

        [OperationContract(Action = "http://kactus/IKNmRecPrWCF/BuscarFechaServidor",
            ReplyAction = "http://kactus/IKNmRecPrWCF/BuscarFechaServidorResponse")]
        DateTime BuscarFechaServidor();

        [OperationContract(Action = "http://kactus/IKNmRecPrWCF/ActualizarSalidas",
            ReplyAction = "http://kactus/IKNmRecPrWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);

        [OperationContract(Action = "http://kactus/IKNmRecPrWCF/BuscarPathProgramaArreglo",
            ReplyAction = "http://kactus/IKNmRecPrWCF/BuscarPathProgramaArregloResponse")]
        [ServiceKnownType(typeof (object[]))]
        void BuscarPathProgramaArreglo(
            object[] pArrPrograma, string pStParams, string pStTipUsua,
            string pStCodUsua, out object[] pDataOUT);

        [ServiceKnownType(typeof (object[]))]
        [OperationContract(Action = "http://kactus/IKNmRecPrWCF/GenerarRMT",
            ReplyAction = "http://kactus/IKNmRecPrWCF/GenerarRMTResponse")]
        int GenerarRMT(object[] pDataIN);

        [OperationContract(Action = "http://kactus/IKNmRecPrWCF/AsignaEmpresa",
            ReplyAction = "http://kactus/IKNmRecPrWCF/AsignaEmpresaResponse")]
        [ServiceKnownType(typeof (object[]))]
        void AsignaEmpresa(object[] pDataIN);

        [OperationContract(Action = "http://kactus/IKNmRecPrWCF/EjecutarSQL",
            ReplyAction = "http://kactus/IKNmRecPrWCF/EjecutarSQLResponse")]
        [ServiceKnownType(typeof (object[]))]
        int EjecutarSQL(object[] pDataIN,
            out object[] pDataOUT, out string pStError);
    }
}
