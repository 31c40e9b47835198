/*
 * Contract for a terminal connection: set it up from settings, send Nexo requests and get parsed
 * or raw replies, run a diagnosis check, validate settings, receive client log text, and close.
 */
using System;
using System.Threading.Tasks;
using Adyen.EcommLibrary.Model.Nexo;
using Adyen.EcommLibrary.Model.Nexo.Message;
using MelveDex.Engine.Domain;

namespace MelveDex.Engine.Plugin.AdyenCom.Switch
{
    public interface IDAL
    {
        void InitializeConnection(ISettingsService settingsService);
        Task<SaleToPOIResponse> ProcessTransactionAsync(SaleToPOIRequest requestData);
        Task<string> ProcessTransactionRawAsync(SaleToPOIRequest requestData);
        Task<bool> DiagnosticsAsync(String terminalId, int timeout);
        void CloseConnection();
        void OnLogReceived(String message);
        bool ValidateSettingsAsync(ISettingsService settingsService);
    }
}
