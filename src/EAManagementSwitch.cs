/*
 * Abstract card-terminal management base that hands connection work to a Switch.IDAL and reads its
 * configuration from an ISettingsService. InitAsync opens the DAL connection and pings it.
 * PingService runs a diagnostics check against the configured terminal address, retrying once, and
 * reports Paired or NotPaired through OnConnectionStatusChanged. That method keeps the cached
 * status and raises ConnectionStatusChanged when the status changes. TerminateAsync marks the
 * terminal NotPaired and closes the DAL connection, and each reconnect path calls it before
 * InitAsync. Subclasses supply the EFT object.
 */
using Adyen.EcommLibrary;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveDex.Engine.Plugin.AdyenCom
{
    /// <summary>
    /// Base class of Card Terminal Management.
    /// </summary>
    public abstract class EAManagementSwitch : IEAManagement
    {
        internal Switch.IDAL dal;
        public ISettingsService settingsService;
        public abstract Domain.EFT.IEFT GetEFT();

        /// <inheritdoc/>
        public event PairingEventHandler PairingCodeCreated;

        /// <inheritdoc/>
        public event ConnectionStatusChanged ConnectionStatusChanged;

        /// <summary>
        /// Starts as Disconnected, which PingService never produces, so the first ping result
        /// always differs from it and raises ConnectionStatusChanged.
        /// </summary>
        protected ConnectionStatus connectionStatus = ConnectionStatus.Disconnected;
        
        public EAManagementSwitch(Switch.IDAL dal, ISettingsService settingsService)
        {
            this.settingsService = settingsService;
            this.dal = dal;
        }
            

        /// <summary>
        /// Closes the connection before InitAsync reopens it, so InitializeConnection runs against
        /// a closed DAL with the current settings.
        /// </summary>
        private async void OnConnectionDataChangedAsync()
        {
            await TerminateAsync();
            await InitAsync();
        }

        /// <inheritdoc/>
        public async Task InitAsync()
        {
            try
            {
                dal.InitializeConnection(settingsService);
                await PingService();
            }
            catch (Exception e)
            {
                // EngineException instances are rethrown unchanged. Any other failure from the DAL
                // or the ping is wrapped as UnknownError, with the original kept as the inner
                // exception.
                if (e is EngineException)
                {
                    throw;
                }
                throw new EAException(EAException.EAErrorCode.UnknownError, "Unknown error when initializing connection", e);
            }
        }

        /// <inheritdoc/>
        public async Task<bool> IsPairedAsync()
        {
            return await Task.Run(() =>
            {
                // Reads only the cached status set by the last ping or terminate and does not
                // contact the terminal.
                return this.connectionStatus.Equals(ConnectionStatus.Paired);
            });
        }

        /// <inheritdoc/>
        public async Task<bool> PairDeviceAsync(string pin = null)
        {
            // The pin is ignored, so this returns the same result as IsPairedAsync.
            return await Task.Run(() =>
            {
                return this.connectionStatus.Equals(ConnectionStatus.Paired);
            });
        }

        /// <inheritdoc/>
        public async Task<bool> UnpairDeviceAsync()
        {
            // Returns true whether or not the terminal was reachable, since TerminateAsync itself
            // reports NotPaired.
            await TerminateAsync();
            return true;
        }


        public async void EnteringBackgroundAsync()
        {
            await Task.Run(() => { });
        }

        public async void EnteringForegroundAsync()
        {
            await Task.Run(() => { });
        }

        public async Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            Logger.Log(LoggingLevel.Debug, "GetConnectionStatusAsync()");
            // Refreshes the status first, so this call can raise ConnectionStatusChanged or throw
            // a ConnectionException EAException.
            await PingService();
            return connectionStatus;
        }

        public async Task<Dictionary<EAMProperties, string>> GetPropertiesAsync()
        {
            Logger.Log(LoggingLevel.Debug, "GetPropertiesAsync()");
            return await Task.Run(() =>
            {
                return new Dictionary<EAMProperties, string>();
            });
        }


        public ISettingsService GetSettingsService()
        {
            Logger.Log(LoggingLevel.Debug, "GetSettings()");
            return settingsService;
        }

        public void SetLogService(ILogService logService)
        {
            Logger.SetLogService(logService);
        }
        public async Task TerminateAsync()
        {
            // The status is set before the connection is closed, so listeners see NotPaired even
            // if CloseConnection throws.
            OnConnectionStatusChanged(ConnectionStatus.NotPaired);

            dal.CloseConnection();

            
            await Task.Run(() => { });
        }

        public async Task<List<InterfaceTypes>> GetPluginFeaturesAsync()
        {
            return await InterfaceService.GetTypesAsync(this);
        }

        /// <inheritdoc/>
        public async Task PingService()
        {
            try
            {
                // This local shadows the field, which changes only through
                // OnConnectionStatusChanged below.
                ConnectionStatus connectionStatus = ConnectionStatus.Disconnected;  //disconnected to start
                // A failed check is retried once with the same address and timeout. For example,
                // false then true gives Paired, while two false results give NotPaired.
                if (await dal.DiagnosticsAsync(settingsService.GetValueString(SettingType.EPAddressPin), 1000))
                {
                    connectionStatus = ConnectionStatus.Paired;
                }
                else if (await dal.DiagnosticsAsync(settingsService.GetValueString(SettingType.EPAddressPin), 1000))
                {
                    connectionStatus = ConnectionStatus.Paired;
                }
                else
                {
                    connectionStatus = ConnectionStatus.NotPaired;
                }
                OnConnectionStatusChanged(connectionStatus);
            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Error, e.Message);
                // The original message is copied into the new message and the exception is kept as
                // the inner one.
                throw new EAException(EAException.EAErrorCode.ConnectionException, "Exception thrown when checking the connection: Message=" + e.Message, e);
            }
        }

        private async Task ReconnectAsync()
        {
            await TerminateAsync();
            await InitAsync();
        }

        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            // Repeated statuses are dropped. Two pings that both give Paired raise the event once.
            if (status != connectionStatus)
            {
                Logger.Log(LoggingLevel.Info, "Connection status changed to: " + status.ToString());
                connectionStatus = status;
                ConnectionStatusChanged?.Invoke(status);
            }
        }


        /// <inheritdoc/>
        public async Task ValidateSettingsAsync()
        {
            // Rejected settings cause a full terminate-then-init, and accepted settings leave the
            // connection as it is.
            if(!dal.ValidateSettingsAsync(settingsService))
            {
                await TerminateAsync();
                await InitAsync();
            }
        }
    }
}
