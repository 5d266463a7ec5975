// Stand-in for Microsoft's Report Viewer for Windows Forms, which no registry serves here. It is a
// plain control with no reporting behind it, shipped beside the program so that the program's
// Report Viewer check finds the component.
namespace Microsoft.Reporting.WinForms
{
    public class ReportViewer : System.Windows.Forms.Control
    {
    }
}
