// Stand-in for the MelveDex engine (MelveDex.Engine.Domain), the host program that loads the plug-in.
// It holds only the types and members that the plug-in uses.
using System.Collections.Generic;

namespace MelveDex.Engine.Domain
{
    public enum SettingType
    {
        DEVICE_ID,
        SALE_ID,
        EPAddressPin,
        RECEIPT_WIDTH,
        ENDPOINT,
        MERCHANT_ACCOUNT
    }

    /// <summary>
    /// The plug-in's settings, as the engine hands them over.
    /// </summary>
    public interface ISettingsService
    {
        string GetValueString(SettingType settingType);
        int GetValueInt(SettingType settingType);
    }

    public class SettingsService : ISettingsService
    {
        private readonly Dictionary<SettingType, string> values;

        public SettingsService(Dictionary<SettingType, string> values)
        {
            this.values = values;
        }

        /// <summary>
        /// The setting's value, null when it is not set.
        /// </summary>
        public string GetValueString(SettingType settingType)
        {
            return values.TryGetValue(settingType, out string value) ? value : null;
        }

        public int GetValueInt(SettingType settingType)
        {
            return int.Parse(GetValueString(settingType));
        }
    }

    /// <summary>
    /// ISO 4217 currencies by their numeric codes; NO_VALUE stands for a missing currency.
    /// </summary>
    public enum CurrencyCode
    {
        NO_VALUE = -1,
        CHF = 756,
        DKK = 208,
        EUR = 978,
        GBP = 826,
        NOK = 578,
        SEK = 752,
        USD = 840
    }
}
