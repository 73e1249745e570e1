using System.Windows.Forms;
namespace TorleZa
{
    public class RemoteViewerForm : Form
    {
        public RemoteViewerForm(string baseUrl, string ticket, string hostName, string deskId) { }
    }
}
