// Stand-in for the LAN's UPnP Internet Gateway Device (a home router), which can't be had here.
// Usage: mono Router.exe <ssdp ip:port> [external ip, default 203.0.113.7]
// Answers an M-SEARCH sent to the SSDP endpoint (point the program at it with
// TALNETIX_SSDP_ENDPOINT=<ip:port>) with the LOCATION of its description XML, served over HTTP on
// 127.0.0.1 at a free port; answers the WANIPConnection:1 SOAP actions GetExternalIPAddress and
// AddPortMapping. Mappings are kept in a table and each one is printed on stdout as
// "MAPPED <protocol> <external ip>:<external port> -> <internal client>:<internal port>".
// It forwards nothing and opens no connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

class Router
{
    const string ServiceType = "urn:schemas-upnp-org:service:WANIPConnection:1";
    // Port mapping table: "<protocol> <external port>" -> mapping line; a new mapping of the same port replaces the old.
    static readonly Dictionary<string, string> Mappings = new Dictionary<string, string>();

    static void Main(string[] args)
    {
        string[] ssdp = args[0].Split(':');
        string externalIp = args.Length > 1 ? args[1] : "203.0.113.7";

        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int httpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string location = "http://127.0.0.1:" + httpPort + "/rootDesc.xml";
        HttpListener http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
        http.Start();

        UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse(ssdp[0]), int.Parse(ssdp[1])));
        new Thread(() =>
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                string text = Encoding.ASCII.GetString(udp.Receive(ref from));
                if (!text.StartsWith("M-SEARCH")) continue;
                byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nEXT:\r\n" +
                    "LOCATION: " + location + "\r\nSERVER: Linux UPnP/1.0 Router/1.0\r\n" +
                    "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n" +
                    "USN: uuid:talnetix-router::urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n");
                udp.Send(reply, reply.Length, from);
            }
        }) { IsBackground = true }.Start();

        Console.WriteLine("ROUTER_READY ssdp=" + args[0] + " location=" + location + " external=" + externalIp);
        while (true)
        {
            HttpListenerContext ctx = http.GetContext();
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string answer, soapAction = ctx.Request.Headers["SOAPAction"] ?? "";
            int status = 200;
            if (ctx.Request.HttpMethod == "GET" && ctx.Request.Url.AbsolutePath == "/rootDesc.xml")
                answer = Description();
            else if (ctx.Request.Url.AbsolutePath == "/ctl/IPConn" && soapAction.Contains("#GetExternalIPAddress"))
                answer = Soap("GetExternalIPAddress", "<NewExternalIPAddress>" + externalIp + "</NewExternalIPAddress>");
            else if (ctx.Request.Url.AbsolutePath == "/ctl/IPConn" && soapAction.Contains("#AddPortMapping"))
            {
                string line = "MAPPED " + Arg(body, "NewProtocol") + " " + externalIp + ":" + Arg(body, "NewExternalPort") +
                    " -> " + Arg(body, "NewInternalClient") + ":" + Arg(body, "NewInternalPort");
                Mappings[Arg(body, "NewProtocol") + " " + Arg(body, "NewExternalPort")] = line;
                Console.WriteLine(line);
                answer = Soap("AddPortMapping", "");
            }
            else
            {
                status = 404;
                answer = "";
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "text/xml; charset=\"utf-8\"";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }

    static string Arg(string body, string name)
    {
        return Regex.Match(body, "<" + name + ">([^<]*)</" + name + ">").Groups[1].Value;
    }

    static string Soap(string action, string inner)
    {
        return "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
            "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body><u:" + action + "Response xmlns:u=\"" +
            ServiceType + "\">" + inner + "</u:" + action + "Response></s:Body></s:Envelope>";
    }

    static string Description()
    {
        return "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion>" +
            "<device><deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType><friendlyName>Router</friendlyName>" +
            "<deviceList><device><deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType>" +
            "<deviceList><device><deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType>" +
            "<serviceList><service><serviceType>" + ServiceType + "</serviceType><serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>" +
            "<controlURL>/ctl/IPConn</controlURL><eventSubURL>/evt/IPConn</eventSubURL><SCPDURL>/WANIPCn.xml</SCPDURL></service></serviceList>" +
            "</device></deviceList></device></deviceList></device></root>";
    }
}
