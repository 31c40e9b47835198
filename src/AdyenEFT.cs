using MelveDex.Engine.Domain.ExternalAccessoryManagement;

namespace MelveDex.Engine.Plugin.AdyenCom
{
    /// <summary>
    /// Pin pad operations (EFT) on an Adyen terminal.
    /// </summary>
    public class AdyenEFT : EFTSwitch
    {
        public AdyenEFT(IEAManagement eaManagement) : base(eaManagement)
        {
        }
    }
}
