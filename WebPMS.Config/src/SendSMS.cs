/*
 * Holds the workspace id passed to its constructor and a StringBuilder that collects log text.
 */
using WebPMS.Classes;
using System.Text;
using System.Web;

public class SendSMS
{
    public StringBuilder LogMsg = new StringBuilder();

    private string workspaceId = string.Empty;

    public SendSMS(string strWorkspaceId)
    {
        this.workspaceId = strWorkspaceId;
    }
}
