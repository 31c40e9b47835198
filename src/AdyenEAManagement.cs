using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;

namespace MelveDex.Engine.Plugin.AdyenCom
{
    /// <summary>
    /// Card Terminal Management of an Adyen terminal, over the S1F2 connection method.
    /// </summary>
    public class AdyenEAManagement : EAManagementSwitch
    {
        private readonly AdyenEFT eft;

        public AdyenEAManagement(ISettingsService settingsService) : base(new Switch.S1F2DAL(), settingsService)
        {
            eft = new AdyenEFT(this);
        }

        /// <inheritdoc/>
        public override IEFT GetEFT()
        {
            return eft;
        }
    }
}
