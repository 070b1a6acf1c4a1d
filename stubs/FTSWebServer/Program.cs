// Stand-in for the FTS web service (a SOAP web service that can't be had here): answers the
// operations that FTSClient calls over an in-memory tree of nodes rooted at "/", for the one
// account given on the command line. Usage: FTSWebServer.exe http://127.0.0.1:PORT/ USER PASSWORD
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace FTSWebServer
{
    public class Node
    {
        public int Id;
        public string Path;
        public bool IsContainer;
        public bool Uploading;
        public string Settings;
        public byte[] Content = new byte[0];

        public string Name
        {
            get { return Path == "/" ? "" : Path.Substring(Path.LastIndexOf('/') + 1); }
        }
    }

    public class Program
    {
        private const string Namespace = "http://tempuri.org/";
        private const string SessionCookie = "FTSSession";

        private readonly string url;
        private readonly string user;
        private readonly string password;
        private readonly HashSet<string> sessions = new HashSet<string>();
        private readonly Dictionary<string, Node> nodes = new Dictionary<string, Node>();
        private int lastId;

        public static void Main(string[] args)
        {
            new Program(args[0], args[1], args[2]).Run();
        }

        public Program(string url, string user, string password)
        {
            this.url = url.EndsWith("/") ? url : url + "/";
            this.user = user;
            this.password = password;
            nodes["/"] = new Node { Id = lastId, Path = "/", IsContainer = true };
        }

        public void Run()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Console.WriteLine("FTS stand-in listening on {0}", url);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    if (context.Request.Url.AbsolutePath.Contains("/content/"))
                    {
                        Content(context);
                    }
                    else
                    {
                        Soap(context);
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                }
                context.Response.Close();
            }
        }

        private void Content(HttpListenerContext context)
        {
            int id = int.Parse(context.Request.Url.Segments.Last());
            Node node = nodes.Values.FirstOrDefault(n => n.Id == id && !n.IsContainer);
            if (node == null)
            {
                context.Response.StatusCode = 404;
            }
            else if (context.Request.HttpMethod == "PUT")
            {
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                node.Content = body.ToArray();
            }
            else
            {
                context.Response.OutputStream.Write(node.Content, 0, node.Content.Length);
            }
        }

        private void Soap(HttpListenerContext context)
        {
            XmlDocument request = new XmlDocument();
            request.Load(context.Request.InputStream);
            XmlElement call = request.DocumentElement.ChildNodes.OfType<XmlElement>().First(e => e.LocalName == "Body")
                .ChildNodes.OfType<XmlElement>().First();
            Func<string, string> arg = name => call.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == name).Select(e => e.InnerText).FirstOrDefault();

            string result;
            string extra = "";
            try
            {
                Cookie cookie = context.Request.Cookies[SessionCookie];
                if (call.LocalName == "SetLoginDetails")
                {
                    if (arg("UserName") != user || arg("Password") != password)
                    {
                        throw new InvalidOperationException("Wrong user name or password");
                    }
                    string session = Guid.NewGuid().ToString("N");
                    sessions.Add(session);
                    context.Response.Headers.Add("Set-Cookie", SessionCookie + "=" + session + "; path=/");
                    result = null;
                }
                else if (cookie == null || !sessions.Contains(cookie.Value))
                {
                    throw new InvalidOperationException("Not signed in");
                }
                else
                {
                    result = Call(call.LocalName, arg, ref extra);
                }
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                Write(context, string.Format("<soap:Fault><faultcode>soap:Server</faultcode><faultstring>{0}</faultstring></soap:Fault>", SecurityElement.Escape(ex.Message)));
                return;
            }

            Write(context, string.Format("<{0}Response xmlns=\"{1}\">{2}{3}</{0}Response>", call.LocalName, Namespace,
                result == null ? "" : Element(call.LocalName + "Result", result, false), extra));
        }

        private static void Write(HttpListenerContext context, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + body + "</soap:Body></soap:Envelope>");
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(data, 0, data.Length);
        }

        private static string Element(string name, string content, bool escape = true)
        {
            return string.Format("<{0}>{1}</{0}>", name, escape ? SecurityElement.Escape(content) : content);
        }

        private static string Bool(bool value)
        {
            return value ? "true" : "false";
        }

        private static string NodeFields(Node node)
        {
            return Element("Id", node.Id.ToString()) + Element("Name", node.Name) + Element("Path", node.Path)
                + Element("IsContainer", Bool(node.IsContainer));
        }

        private static string Parent(string path)
        {
            int slash = path.LastIndexOf('/');
            return slash <= 0 ? "/" : path.Substring(0, slash);
        }

        private static string Combine(string parent, string name)
        {
            return parent == "/" ? "/" + name : parent + "/" + name;
        }

        private Node Find(string path)
        {
            Node node;
            return path != null && nodes.TryGetValue(path, out node) ? node : null;
        }

        private Node FindFile(string path)
        {
            Node node = Find(path);
            if (node == null || node.IsContainer)
            {
                throw new InvalidOperationException("No file node " + path);
            }
            return node;
        }

        private bool CanAdd(string path)
        {
            Node parent = Find(Parent(path));
            return path.StartsWith("/") && path != "/" && Find(path) == null && parent != null && parent.IsContainer;
        }

        private IEnumerable<Node> Subtree(string path)
        {
            return nodes.Values.Where(n => n.Path == path || n.Path.StartsWith(path + "/")).ToList();
        }

        private Node Add(string path, bool container)
        {
            Node node = new Node { Id = ++lastId, Path = path, IsContainer = container };
            nodes[path] = node;
            return node;
        }

        private string Call(string operation, Func<string, string> arg, ref string extra)
        {
            string path = arg("nodePath");
            switch (operation)
            {
                case "EnumNodes":
                    {
                        Node parent = Find(arg("parentNode"));
                        if (parent == null || !parent.IsContainer)
                        {
                            throw new InvalidOperationException("No container " + arg("parentNode"));
                        }
                        string marker = arg("marker");
                        List<Node> children = nodes.Values.Where(n => n != parent && Parent(n.Path) == parent.Path
                            && (string.IsNullOrEmpty(marker) || string.CompareOrdinal(n.Name, marker) > 0))
                            .OrderBy(n => n.Name, StringComparer.Ordinal).ToList();
                        List<Node> page = children.Take(int.Parse(arg("maxRes"))).ToList();
                        string nodesXml = Element("Nodes", string.Concat(page.Select(n => Element("FTSNode", NodeFields(n), false))), false);
                        return children.Count > page.Count && page.Count > 0 ? nodesXml + Element("NextMarker", page.Last().Name) : nodesXml;
                    }
                case "GetNode":
                case "GetNodeById":
                    {
                        Node node = operation == "GetNode" ? Find(path) : nodes.Values.FirstOrDefault(n => n.Id.ToString() == arg("id"));
                        return node == null ? null : NodeFields(node);
                    }
                case "CreateContainerNode":
                    if (!CanAdd(path))
                    {
                        return Bool(false);
                    }
                    Add(path, true);
                    return Bool(true);
                case "DeleteNode":
                    if (path == "/" || Find(path) == null)
                    {
                        return Bool(false);
                    }
                    foreach (Node node in Subtree(path))
                    {
                        nodes.Remove(node.Path);
                    }
                    return Bool(true);
                case "RenameNode":
                    {
                        string newName = arg("newName");
                        string newPath = Combine(Parent(path), newName);
                        if (path == "/" || Find(path) == null || string.IsNullOrEmpty(newName) || newName.Contains("/") || !CanAdd(newPath))
                        {
                            return Bool(false);
                        }
                        foreach (Node node in Subtree(path))
                        {
                            nodes.Remove(node.Path);
                            node.Path = newPath + node.Path.Substring(path.Length);
                            nodes[node.Path] = node;
                        }
                        return Bool(true);
                    }
                case "StartUploadFile":
                    {
                        Node parent = Find(path);
                        string fileName = arg("fileName");
                        if (parent == null || !parent.IsContainer || string.IsNullOrEmpty(fileName) || fileName.Contains("/"))
                        {
                            throw new InvalidOperationException("Cannot upload " + fileName + " into " + path);
                        }
                        string newPath = Combine(path, fileName);
                        for (int i = 1; Find(newPath) != null; i++)
                        {
                            newPath = Combine(path, string.Format("{0} ({1}){2}", System.IO.Path.GetFileNameWithoutExtension(fileName), i, System.IO.Path.GetExtension(fileName)));
                        }
                        Node node = Add(newPath, false);
                        node.Uploading = true;
                        node.Settings = arg("xmlParams");
                        extra = Element("nodePath", newPath);
                        return SecurityElement.Escape(Guid.NewGuid().ToString());
                    }
                case "UpdateUploadFileSettings":
                    return SecurityElement.Escape(FindFile(path).Settings ?? "");
                case "CompleteUploadFile":
                case "CancelUploadFile":
                case "NotifyUploadByURLComplete":
                case "NotifyUploadByURLCancel":
                    {
                        bool notify = operation.StartsWith("Notify");
                        Node node = notify ? FindFile(path) : Find(path);
                        if (node == null || !node.Uploading)
                        {
                            return notify ? null : "1";
                        }
                        if (operation.Contains("Cancel"))
                        {
                            nodes.Remove(node.Path);
                        }
                        node.Uploading = false;
                        return notify ? null : "0";
                    }
                case "GetURLUpload":
                case "GetURLDownload":
                    return SecurityElement.Escape(url + "content/" + FindFile(path).Id);
                default:
                    throw new InvalidOperationException("Unknown operation " + operation);
            }
        }
    }
}
