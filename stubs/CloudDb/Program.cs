// Stand-in for the vendor's realtime JSON database that CloudBrokerService uses (accounts, desk
// directory, devices, connect inbox, sessions), which can't be had here.
// Usage: mono CloudDb.exe <port>  — serves http://127.0.0.1:<port>/ ; point the program at it
// with TALNETIX_CLOUD_URL=http://127.0.0.1:<port>.
// One JSON tree in memory: GET /<path>.json answers the node (or null), PUT stores the body there
// (creating parents; a null body removes it), DELETE removes it. Emptied parents are removed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

class CloudDb
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    static readonly Dictionary<string, object> Root = new Dictionary<string, object>();

    static void Main(string[] args)
    {
        string prefix = "http://127.0.0.1:" + int.Parse(args[0]) + "/";
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine("CLOUDDB_READY " + prefix);
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            string answer;
            int status = 200;
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                if (!path.EndsWith(".json")) throw new ArgumentException("path must end in .json");
                string[] keys = path.Substring(0, path.Length - 5).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(Uri.UnescapeDataString).ToArray();
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                lock (Root) answer = Handle(ctx.Request.HttpMethod, keys, body);
            }
            catch (Exception ex)
            {
                status = 400;
                answer = Json.Serialize(new Dictionary<string, object> { { "error", ex.Message } });
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }

    static string Handle(string method, string[] keys, string body)
    {
        if (method == "GET") return Json.Serialize(Find(keys));
        if (method == "DELETE") { Remove(Root, keys, 0); return "null"; }
        if (method != "PUT") throw new ArgumentException("method not supported: " + method);
        object value = body.Trim() == "null" ? null : Json.DeserializeObject(body);
        if (value == null) { Remove(Root, keys, 0); return "null"; }
        if (keys.Length == 0) throw new ArgumentException("the root can't be replaced");
        Dictionary<string, object> node = Root;
        for (int i = 0; i < keys.Length - 1; i++)
        {
            object child;
            if (!node.TryGetValue(keys[i], out child) || !(child is Dictionary<string, object>))
                node[keys[i]] = child = new Dictionary<string, object>();
            node = (Dictionary<string, object>)child;
        }
        node[keys[keys.Length - 1]] = value;
        return Json.Serialize(value);
    }

    static object Find(string[] keys)
    {
        object node = Root;
        foreach (string k in keys)
        {
            var dict = node as Dictionary<string, object>;
            if (dict == null || !dict.TryGetValue(k, out node)) return null;
        }
        return node;
    }

    // Removes keys[i..] below node; returns true when node is left empty.
    static bool Remove(Dictionary<string, object> node, string[] keys, int i)
    {
        if (i == keys.Length) { node.Clear(); return true; }
        object child;
        if (!node.TryGetValue(keys[i], out child)) return node.Count == 0;
        var dict = child as Dictionary<string, object>;
        if (i == keys.Length - 1 || (dict != null && Remove(dict, keys, i + 1))) node.Remove(keys[i]);
        return node.Count == 0;
    }
}
