// Stand-in for the MelveDex engine (MelveDex.Engine.Domain.ReportManagement), the host program that
// loads the plug-in. The plug-in names the namespace and implements nothing of it.
namespace MelveDex.Engine.Domain.ReportManagement
{
    public interface IReport
    {
    }
}
