// Stand-in for the MelveDex engine (MelveDex.Engine.Domain.ExternalAccessoryManagement), the host
// program that loads the plug-in. It holds only the types and members that the plug-in uses.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain.EFT;

namespace MelveDex.Engine.Domain.ExternalAccessoryManagement
{
    public enum ConnectionStatus
    {
        Disconnected,
        Paired,
        NotPaired
    }

    public enum ConnectionType
    {
    }

    public enum EAMProperties
    {
    }

    public delegate void ConnectionStatusChanged(ConnectionStatus status);

    public delegate void PairingEventHandler(string pairingCode);

    /// <summary>
    /// The management of an external accessory, as the engine calls it.
    /// </summary>
    public interface IEAManagement
    {
        event ConnectionStatusChanged ConnectionStatusChanged;
        IEFT GetEFT();
        Task InitAsync();
        Task<bool> IsPairedAsync();
        Task<bool> PairDeviceAsync(string pin = null);
        Task<bool> UnpairDeviceAsync();
        Task<ConnectionStatus> GetConnectionStatusAsync();
        Task<Dictionary<EAMProperties, string>> GetPropertiesAsync();
        void SetLogService(ILogService logService);
        Task<List<InterfaceTypes>> GetPluginFeaturesAsync();
    }

    public class EAException : EngineException
    {
        public enum EAErrorCode
        {
            Other,
            UnknownError,
            ConnectionException,
            DeviceNotFound,
            ALREADY_INITIALISED_OR_WRONG_TYPE,
            PARALLEL_TRANSACTION_ABORTED
        }

        public EAErrorCode ErrorCode { get; }

        public EAException(EAErrorCode errorCode, string message, Exception innerException = null) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }
    }
}
