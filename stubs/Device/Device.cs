// Stand-in for one of the maker's UPnP devices, which are not here. It serves a device
// description file as it is over HTTP on a free loopback port, answers SSDP searches and announces
// itself on the loopback interface only, takes GENA subscriptions and sends its evented variables
// to the subscribers. As a program it takes the description file's path, then reads commands from
// standard input, one a line:
//   <serviceId> <variable> <value>   sets an evented variable and sends it to the subscribers
//   bye                              sends ssdp:byebye and ends
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace StandIn
{
    /// <summary>
    /// Only one ssdp:alive goes out, for upnp:rootdevice alone, and it is never repeated. A UPnP
    /// device also announces its UDN, its device type and its service types, and repeats them
    /// before the 1800-second max-age runs out.
    /// </summary>
    public class Device
    {
        private static readonly IPEndPoint _ssdpGroup = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
        private static readonly HttpClient _client = new HttpClient();

        private readonly byte[] _description;
        private readonly string _udn;
        // serviceId by the path of its eventSubURL
        private readonly Dictionary<string, string> _serviceIds = new Dictionary<string, string>();
        // evented variables by serviceId
        private readonly Dictionary<string, Dictionary<string, string>> _variables = new Dictionary<string, Dictionary<string, string>>();
        private readonly List<(string ServiceId, Uri Callback, string Sid)> _subscribers = new List<(string, Uri, string)>();
        private readonly HttpListener _http = new HttpListener();
        private readonly Socket _ssdp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private string _location;

        public Device(string descriptionPath)
        {
            _description = File.ReadAllBytes(descriptionPath);
            XNamespace ns = "urn:schemas-upnp-org:device-1-0";
            XElement device = XDocument.Load(descriptionPath).Root.Element(ns + "device");
            _udn = (string)device.Element(ns + "UDN");
            foreach (XElement service in device.Elements(ns + "serviceList").Elements(ns + "service"))
            {
                string serviceId = (string)service.Element(ns + "serviceId");
                _serviceIds[new Uri(new Uri("http://127.0.0.1/"), (string)service.Element(ns + "eventSubURL")).AbsolutePath] = serviceId;
                _variables[serviceId] = new Dictionary<string, string>();
            }
        }

        public int Subscribers
        {
            get
            {
                lock (_variables)
                {
                    return _subscribers.Count;
                }
            }
        }

        public void Start()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _http.Start();
            _location = "http://127.0.0.1:" + port + "/description.xml";
            new Thread(ServeHttp) { IsBackground = true }.Start();

            // Several devices and the finder share the port; the group is joined on loopback only
            _ssdp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _ssdp.Bind(new IPEndPoint(IPAddress.Any, _ssdpGroup.Port));
            _ssdp.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(_ssdpGroup.Address, IPAddress.Loopback));
            _ssdp.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
            new Thread(AnswerSearches) { IsBackground = true }.Start();
            Announce("ssdp:alive");
        }

        public void Set(string serviceId, string variable, string value)
        {
            lock (_variables)
            {
                _variables[serviceId][variable] = value;
                foreach (var subscriber in _subscribers.Where(s => s.ServiceId == serviceId))
                {
                    Notify(subscriber.Callback, subscriber.Sid, new Dictionary<string, string> { { variable, value } });
                }
            }
        }

        public void Bye()
        {
            Announce("ssdp:byebye");
            _ssdp.Close();
            _http.Stop();
        }

        private void Announce(string nts)
        {
            _ssdp.SendTo(Encoding.ASCII.GetBytes("NOTIFY * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nCACHE-CONTROL: max-age=1800\r\nLOCATION: " + _location + "\r\nNT: upnp:rootdevice\r\nNTS: " + nts + "\r\nUSN: " + _udn + "::upnp:rootdevice\r\n\r\n"), _ssdpGroup);
        }

        private void AnswerSearches()
        {
            byte[] buffer = new byte[8192];
            while (true)
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                string message;
                try
                {
                    message = Encoding.ASCII.GetString(buffer, 0, _ssdp.ReceiveFrom(buffer, ref sender));
                }
                catch (Exception)
                {
                    // Closed by Bye
                    return;
                }
                // Only searches for upnp:rootdevice or ssdp:all get an answer here, and it is sent
                // at once. A UPnP device also answers searches for its UDN, its device type and
                // its service types, after a random delay of up to the request's MX seconds.
                if (message.StartsWith("M-SEARCH") && IPAddress.IsLoopback(((IPEndPoint)sender).Address) && Regex.IsMatch(message, @"^ST:\s*(upnp:rootdevice|ssdp:all)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                {
                    _ssdp.SendTo(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: " + _location + "\r\nST: upnp:rootdevice\r\nUSN: " + _udn + "::upnp:rootdevice\r\n\r\n"), sender);
                }
            }
        }

        private void ServeHttp()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _http.GetContext();
                }
                catch (Exception)
                {
                    // Stopped by Bye
                    return;
                }
                HttpListenerResponse response = context.Response;
                Uri callback = null;
                if (context.Request.HttpMethod == "GET")
                {
                    response.ContentType = "text/xml";
                    response.OutputStream.Write(_description);
                }
                else if (context.Request.HttpMethod != "SUBSCRIBE" || !_serviceIds.TryGetValue(context.Request.Url.AbsolutePath, out string serviceId))
                {
                    // UNSUBSCRIBE gets 404 here, so a subscriber is never removed. A UPnP device
                    // ends the subscription named by the SID header.
                    response.StatusCode = 404;
                }
                else if (!Uri.TryCreate((context.Request.Headers["CALLBACK"] ?? string.Empty).Trim('<', '>'), UriKind.Absolute, out callback) || !callback.IsLoopback)
                {
                    // A renewal carries SID and no CALLBACK, so it gets 412 here and the TIMEOUT
                    // is never counted down. A UPnP device renews the subscription and drops it
                    // when the timeout expires unrenewed.
                    response.StatusCode = 412;
                }
                else
                {
                    string sid = "uuid:" + Guid.NewGuid();
                    response.AddHeader("SID", sid);
                    response.AddHeader("TIMEOUT", "Second-1800");
                    response.Close();
                    // Right after the answer, every variable of the service that has a value
                    lock (_variables)
                    {
                        _subscribers.Add((serviceId, callback, sid));
                        if (_variables[serviceId].Count > 0)
                        {
                            Notify(callback, sid, _variables[serviceId]);
                        }
                    }
                    continue;
                }
                response.Close();
            }
        }

        private static void Notify(Uri callback, string sid, Dictionary<string, string> variables)
        {
            XNamespace e = "urn:schemas-upnp-org:event-1-0";
            XElement propertyset = new XElement(e + "propertyset", new XAttribute(XNamespace.Xmlns + "e", e), variables.Select(v => new XElement(e + "property", new XElement(v.Key, v.Value))));
            // The event message has no SEQ header. UPnP eventing requires one, starting at 0 for
            // each subscription and rising by one with each message.
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod("NOTIFY"), callback);
            request.Content = new StringContent(propertyset.ToString(), Encoding.UTF8, "text/xml");
            request.Headers.TryAddWithoutValidation("NT", "upnp:event");
            request.Headers.TryAddWithoutValidation("NTS", "upnp:propchange");
            request.Headers.TryAddWithoutValidation("SID", sid);
            try
            {
                _client.Send(request);
            }
            catch (HttpRequestException)
            {
                // A subscriber that is gone misses the change
            }
        }

        public static void Main(string[] args)
        {
            Device device = new Device(args[0]);
            device.Start();
            Console.WriteLine("Device " + device._udn + " at " + device._location);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] command = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (line.Trim() == "bye")
                {
                    device.Bye();
                    return;
                }
                else if (command.Length == 3 && device._variables.ContainsKey(command[0]))
                {
                    device.Set(command[0], command[1], command[2]);
                }
                else if (command.Length > 0)
                {
                    Console.WriteLine("Expected '<serviceId> <variable> <value>' with a serviceId of the description, or 'bye'");
                }
            }
            // At the end of its input the device stays until it is stopped
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
