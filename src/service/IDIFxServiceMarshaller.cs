/*
 * Declares the WCF contract for driver-package requests over the named pipe. It also declares the
 * narrow interfaces through which the service reaches the DIFx library, the logger and the OS
 * architecture query, so each of these can be swapped on its own.
 */
using System.ServiceModel;

namespace IXVEVO.ServiceMarshaller.CSI
{
    [ServiceContract]
    public interface IDIFxServiceMarshaller
    {
        /// <summary>
        /// FaultContract lets clients receive the FaultException&lt;ExceptionDetail&gt; that the
        /// service throws as a typed fault.
        /// </summary>
        [FaultContract(typeof(ExceptionDetail))]
        [OperationContract]
        string DIFxServiceDriverPackageGetPath(string infName);

        [FaultContract(typeof(ExceptionDetail))]
        [OperationContract]
        int DIFxServiceDriverPackagePreInstall(string infName);

        [FaultContract(typeof(ExceptionDetail))]
        [OperationContract]
        int DIFxServiceDriverPackageUninstall(string infName);

        /// <summary>
        /// Lacks OperationContract, so WCF does not expose it; only the host loop calls it.
        /// </summary>
        bool KeepRunning();

        [OperationContract]
        void ShutdownService();

        [OperationContract]
        bool CheckStatus();
    }

    public interface IDifxAPI
    {
        int DriverPackagePreInstall(string infFile);
        int DriverPackageUninstall(string infFile);
        string DriverPackageGetPath(string infFile);
    }

    public interface ILogger
    {
        string GetLogs();
        void ClearErrorList();
        void LogInfo(string msg);
        void LogWarning(string msg);
        void LogError(string msg);
    }

    public interface IKernel32
    {
        ushort OSArchitecture();
    }
}
