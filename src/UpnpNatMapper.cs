using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TorleZa
{
    /// <summary>
    /// Best-effort UPnP IGD port mapping for true direct P2P (public router IP + LAN port).
    /// Never throws, completely optional. Standard NAT only - private or CGNAT
    /// external addresses are skipped.
    /// </summary>
    public static class UpnpNatMapper
    {
        // Setting: TALNETIX_SSDP_ENDPOINT ("ip:port") replaces the SSDP multicast endpoint.
        private static readonly string SsdpEndpoint = Environment.GetEnvironmentVariable("TALNETIX_SSDP_ENDPOINT") ?? "239.255.255.250:1900";

        /// <summary>Returns http://publicIp:port if a mapping was created, null otherwise.</summary>
        public static string TryMapDirectEndpoint(int localPort, string localLanIp)
        {
            // Socket timeouts, HTTP error statuses and parse failures all throw inside this block
            // and end up as a null result.
            try
            {
                string location = DiscoverIgdLocation();
                if (string.IsNullOrEmpty(location)) return null;
                string xml = HttpGetString(location, 1800);
                if (string.IsNullOrEmpty(xml)) return null;

                string serviceType = null;
                // WANIPConnection is tested first, so when the description lists both services,
                // the IP one is used.
                if (xml.Contains("urn:schemas-upnp-org:service:WANIPConnection:1"))
                    serviceType = "urn:schemas-upnp-org:service:WANIPConnection:1";
                else if (xml.Contains("urn:schemas-upnp-org:service:WANPPPConnection:1"))
                    serviceType = "urn:schemas-upnp-org:service:WANPPPConnection:1";
                if (serviceType == null) return null;

                // Searching from the service type's position makes the match the first controlURL
                // after that service entry. Contains already found it, so idx is not negative.
                int idx = xml.IndexOf(serviceType, StringComparison.OrdinalIgnoreCase);
                Match cm = Regex.Match(xml.Substring(idx), @"<controlURL>\s*([^<\s]+)\s*</controlURL>", RegexOptions.IgnoreCase);
                if (!cm.Success) return null;
                Uri control = new Uri(new Uri(location), cm.Groups[1].Value.Trim());

                string extResp = SendSoap(control.ToString(), serviceType, "GetExternalIPAddress", "");
                Match em = Regex.Match(extResp ?? "", @"<NewExternalIPAddress>\s*([0-9\.]+)\s*</NewExternalIPAddress>", RegexOptions.IgnoreCase);
                if (!em.Success) return null;
                string publicIp = em.Groups[1].Value.Trim();
                if (IsPrivateOrCgnat(publicIp)) return null;

                // {0} fills both the external and internal port, so the router forwards the same
                // port number. The lease asks for 3600 seconds, and the empty NewRemoteHost does
                // not restrict the remote source.
                string addArgs = string.Format(CultureInfo.InvariantCulture,
                    "<NewRemoteHost></NewRemoteHost>" +
                    "<NewExternalPort>{0}</NewExternalPort>" +
                    "<NewProtocol>TCP</NewProtocol>" +
                    "<NewInternalPort>{0}</NewInternalPort>" +
                    "<NewInternalClient>{1}</NewInternalClient>" +
                    "<NewEnabled>1</NewEnabled>" +
                    "<NewPortMappingDescription>TalneTix Direct P2P</NewPortMappingDescription>" +
                    "<NewLeaseDuration>3600</NewLeaseDuration>", localPort, localLanIp);
                string addResp = SendSoap(control.ToString(), serviceType, "AddPortMapping", addArgs);
                // Success is judged only by getting a response back; the response body is not
                // inspected.
                if (addResp == null) return null;

                return "http://" + publicIp + ":" + localPort;
            }
            catch { return null; }
        }

        /// <summary>
        /// Sends one M-SEARCH and reads only the first datagram that arrives. If nothing comes
        /// within 1200 ms, Receive throws and the caller returns null.
        /// </summary>
        private static string DiscoverIgdLocation()
        {
            using (UdpClient udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = 1200;
                string req =
                    "M-SEARCH * HTTP/1.1\r\n" +
                    "HOST: " + SsdpEndpoint + "\r\n" +
                    "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n" +
                    "MAN: \"ssdp:discover\"\r\n" +
                    "MX: 1\r\n\r\n";
                byte[] data = Encoding.ASCII.GetBytes(req);
                IPEndPoint mcast = new IPEndPoint(IPAddress.Parse(SsdpEndpoint.Split(':')[0]), int.Parse(SsdpEndpoint.Split(':')[1]));
                udp.Send(data, data.Length, mcast);
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] resp = udp.Receive(ref from);
                string text = Encoding.ASCII.GetString(resp);
                Match m = Regex.Match(text, @"LOCATION:\s*(http[^\r\n]+)", RegexOptions.IgnoreCase);
                return m.Success ? m.Groups[1].Value.Trim() : null;
            }
        }

        /// <summary>
        /// GetResponse throws on a timeout or a non-success status rather than returning a body.
        /// </summary>
        private static string HttpGetString(string url, int timeoutMs)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Wraps innerArgs in an element named after the action, in the service type's namespace.
        /// The SOAPAction header carries "serviceType#action", e.g.
        /// "…WANIPConnection:1#GetExternalIPAddress".
        /// </summary>
        private static string SendSoap(string controlUrl, string serviceType, string action, string innerArgs)
        {
            string body =
                "<?xml version=\"1.0\"?>" +
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
                "<s:Body>" +
                "<u:" + action + " xmlns:u=\"" + serviceType + "\">" + innerArgs + "</u:" + action + ">" +
                "</s:Body></s:Envelope>";
            byte[] payload = Encoding.UTF8.GetBytes(body);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(controlUrl);
            req.Method = "POST";
            req.ContentType = "text/xml; charset=\"utf-8\"";
            req.Headers.Add("SOAPAction", "\"" + serviceType + "#" + action + "\"");
            req.Timeout = 2000;
            // ContentLength is set from the encoded byte count before the request stream is
            // written.
            req.ContentLength = payload.Length;
            using (Stream rs = req.GetRequestStream()) rs.Write(payload, 0, payload.Length);
            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Only the first two octets are checked. Anything that is not four dot-separated parts
        /// with numeric leading octets counts as private, so the caller drops it. For example,
        /// 172.20.x.x is private, while 172.32.x.x is not.
        /// </summary>
        private static bool IsPrivateOrCgnat(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return true;
            string[] p = ip.Split('.');
            if (p.Length != 4) return true;
            int a, b;
            if (!int.TryParse(p[0], out a) || !int.TryParse(p[1], out b)) return true;
            if (a == 10 || a == 127 || a == 0) return true;
            if (a == 192 && b == 168) return true;
            if (a == 172 && b >= 16 && b <= 31) return true;
            if (a == 100 && b >= 64 && b <= 127) return true; // Carrier Grade NAT
            return false;
        }
    }
}
