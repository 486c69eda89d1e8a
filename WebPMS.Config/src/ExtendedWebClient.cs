/*
 * WebClient whose requests get the Timeout value in milliseconds, 1800000 (30 minutes) unless
 * changed, applied in the GetWebRequest override.
 */
using System;
using System.Net;

public class ExtendedWebClient : WebClient
{
    public int Timeout { get => timeout; set => timeout = value; }
    private int timeout;

    public ExtendedWebClient(Uri address)
    {
        this.timeout = 1800000;
        GetWebRequest(address);
    }

    protected override WebRequest GetWebRequest(Uri address)
    {
        var objWebRequest = base.GetWebRequest(address);
        objWebRequest.Timeout = this.timeout;
        return objWebRequest;
    }
}
