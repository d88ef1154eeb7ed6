// Stand-in for Windows' UPnP control point (the COM library UPNPLib, upnp.dll), which these
// machines lack and no package serves. It searches (SSDP) and subscribes to events (GENA) on the
// loopback interface only, reads device descriptions over HTTP, and delivers every callback in
// order on one thread, as COM serializes them into the caller's apartment. It holds only the
// members that CydaRia calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace UPNPLib
{
    public interface IUPnPDeviceFinderCallback
    {
        void DeviceAdded(int lFindData, IUPnPDevice pDevice);
        void DeviceRemoved(int lFindData, string bstrUDN);
        void SearchComplete(int lFindData);
    }

    public interface IUPnPServiceCallback
    {
        void StateVariableChanged(IUPnPService pus, string pcwszStateVarName, object vaValue);
        void ServiceInstanceDied(IUPnPService pus);
    }

    public interface IUPnPService
    {
        void AddCallback(object pUnkCallback);
    }

    public interface IUPnPDevice
    {
        string PresentationURL { get; }
        string UniqueDeviceName { get; }
        /// <summary>
        /// This is a Dictionary keyed by serviceId. In UPNPLib, Services is an IUPnPServices
        /// collection whose Item looks a service up by its serviceId.
        /// </summary>
        Dictionary<string, UPnPService> Services { get; }
    }

    public interface IUPnPDeviceDocumentAccess
    {
        string GetDocumentURL();
    }

    /// <summary>
    /// Starts, and cancels, asynchronous searches for devices of one type.
    /// </summary>
    public class UPnPDeviceFinderClass
    {
        private static int _lastHandle;
        private readonly ConcurrentDictionary<int, Find> _finds = new ConcurrentDictionary<int, Find>();

        public int CreateAsyncFind(string bstrTypeURI, uint dwFlags, object punkDeviceFinderCallback)
        {
            int handle = Interlocked.Increment(ref _lastHandle);
            _finds[handle] = new Find(handle, bstrTypeURI, (IUPnPDeviceFinderCallback)punkDeviceFinderCallback);
            return handle;
        }

        public void StartAsyncFind(int lFindData)
        {
            _finds[lFindData].Start();
        }

        public void CancelAsyncFind(int lFindData)
        {
            if (_finds.TryRemove(lFindData, out Find find))
            {
                find.Cancel();
            }
        }
    }

    /// <summary>
    /// One service of a found device. The first callback added subscribes to its events.
    /// </summary>
    public class UPnPService : IUPnPService
    {
        private static int _lastKey;
        // Subscribed services by the path of their callback URL
        private static readonly ConcurrentDictionary<string, UPnPService> _subscribed = new ConcurrentDictionary<string, UPnPService>();

        private readonly Find _find;
        private readonly Uri _eventSubURL;
        private readonly List<IUPnPServiceCallback> _callbacks = new List<IUPnPServiceCallback>();
        private string _sid;

        internal UPnPService(Find find, Uri eventSubURL)
        {
            _find = find;
            _eventSubURL = eventSubURL;
        }

        public void AddCallback(object pUnkCallback)
        {
            lock (_callbacks)
            {
                _callbacks.Add((IUPnPServiceCallback)pUnkCallback);
            }
            if (_sid == null)
            {
                Subscribe();
            }
        }

        private void Subscribe()
        {
            if (!_eventSubURL.IsLoopback)
            {
                throw new InvalidOperationException("This control point subscribes on the loopback interface only: " + _eventSubURL);
            }
            string path = "/" + Interlocked.Increment(ref _lastKey);
            _subscribed[path] = this;
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod("SUBSCRIBE"), _eventSubURL);
            request.Headers.TryAddWithoutValidation("CALLBACK", "<http://127.0.0.1:" + EventListener.Port + path + ">");
            request.Headers.TryAddWithoutValidation("NT", "upnp:event");
            request.Headers.TryAddWithoutValidation("TIMEOUT", "Second-1800");
            // The subscription is taken once and is never renewed or cancelled. The Windows
            // control point renews it before its timeout.
            HttpResponseMessage response = Find.Http.Send(request);
            response.EnsureSuccessStatusCode();
            _sid = response.Headers.GetValues("SID").First();
        }

        // Posts one call a callback, so that one that throws does not keep the others from theirs
        internal void Report(Action<IUPnPServiceCallback> call)
        {
            lock (_callbacks)
            {
                foreach (IUPnPServiceCallback callback in _callbacks)
                {
                    _find.Post(() => call(callback));
                }
            }
        }

        internal static void Notified(string path, XElement propertyset)
        {
            // Requests are matched by callback path alone; the SID header is not read. An unknown
            // path is still answered 200. A UPnP control point answers 412 to an event whose SID
            // it does not know.
            if (_subscribed.TryGetValue(path, out UPnPService service))
            {
                foreach (XElement variable in propertyset.Elements().Elements())
                {
                    string value = variable.Value;
                    // The value is always passed as the element's text string. The Windows control
                    // point converts it to the data type that the service description declares for
                    // the variable.
                    service.Report(callback => callback.StateVariableChanged(service, variable.Name.LocalName, value));
                }
            }
        }
    }

    /// <summary>
    /// A device built from its description, with its own services.
    /// </summary>
    internal class UPnPDevice : IUPnPDevice, IUPnPDeviceDocumentAccess
    {
        private readonly string _location;

        public UPnPDevice(Find find, string location)
        {
            _location = location;
            XNamespace ns = "urn:schemas-upnp-org:device-1-0";
            XElement device = XDocument.Parse(Find.Http.GetStringAsync(location).Result).Root.Element(ns + "device");
            UniqueDeviceName = (string)device.Element(ns + "UDN");
            string presentationURL = (string)device.Element(ns + "presentationURL");
            PresentationURL = presentationURL == null ? string.Empty : new Uri(new Uri(location), presentationURL).ToString();
            Services = new Dictionary<string, UPnPService>();
            foreach (XElement service in device.Elements(ns + "serviceList").Elements(ns + "service"))
            {
                Services[(string)service.Element(ns + "serviceId")] = new UPnPService(find, new Uri(new Uri(location), (string)service.Element(ns + "eventSubURL")));
            }
        }

        public string PresentationURL { get; }
        public string UniqueDeviceName { get; }
        public Dictionary<string, UPnPService> Services { get; }

        public string GetDocumentURL()
        {
            return _location;
        }
    }

    /// <summary>
    /// One search: an M-SEARCH and its answers until the MX time, then the devices' NOTIFY
    /// messages until it is cancelled.
    /// </summary>
    internal class Find
    {
        internal static readonly HttpClient Http = new HttpClient();
        private static readonly IPEndPoint _ssdpGroup = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
        // The caller's apartment: callbacks run there one at a time, in the order they came
        private static readonly BlockingCollection<Action> _apartment = StartApartment();
        private const int MX = 1;

        private readonly int _handle;
        private readonly string _type;
        private readonly IUPnPDeviceFinderCallback _callback;
        private readonly Dictionary<string, UPnPDevice> _devices = new Dictionary<string, UPnPDevice>();
        private readonly Socket _searchSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private readonly Socket _notifySocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private volatile bool _cancelled;

        public Find(int handle, string type, IUPnPDeviceFinderCallback callback)
        {
            _handle = handle;
            _type = type;
            _callback = callback;
        }

        private static BlockingCollection<Action> StartApartment()
        {
            BlockingCollection<Action> calls = new BlockingCollection<Action>();
            Thread thread = new Thread(() =>
            {
                foreach (Action call in calls.GetConsumingEnumerable())
                {
                    try
                    {
                        call();
                    }
                    catch (Exception)
                    {
                        // A callback that throws does not stop the ones after it
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return calls;
        }

        internal void Post(Action call)
        {
            _apartment.Add(() =>
            {
                if (!_cancelled)
                {
                    call();
                }
            });
        }

        public void Start()
        {
            // The group is joined on the loopback interface only, and the search goes out there
            _notifySocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _notifySocket.Bind(new IPEndPoint(IPAddress.Any, _ssdpGroup.Port));
            _notifySocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(_ssdpGroup.Address, IPAddress.Loopback));
            _searchSocket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            _searchSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
            _searchSocket.SendTo(Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: " + MX + "\r\nST: " + _type + "\r\n\r\n"), _ssdpGroup);
            new Thread(() => Listen(_notifySocket, DateTime.MaxValue)) { IsBackground = true }.Start();
            new Thread(() =>
            {
                // Every answer that came before the MX time is reported before SearchComplete
                Listen(_searchSocket, DateTime.UtcNow.AddSeconds(MX));
                _searchSocket.Close();
                Post(() => _callback.SearchComplete(_handle));
            }) { IsBackground = true }.Start();
        }

        public void Cancel()
        {
            _cancelled = true;
            _searchSocket.Close();
            _notifySocket.Close();
        }

        private void Listen(Socket socket, DateTime until)
        {
            byte[] buffer = new byte[8192];
            while (!_cancelled && DateTime.UtcNow < until)
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    socket.ReceiveTimeout = (int)Math.Min(1000, Math.Max(1, (until - DateTime.UtcNow).TotalMilliseconds));
                    length = socket.ReceiveFrom(buffer, ref sender);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
                {
                    continue;
                }
                catch (Exception)
                {
                    // Closed by Cancel
                    return;
                }
                if (IPAddress.IsLoopback(((IPEndPoint)sender).Address))
                {
                    Take(Encoding.ASCII.GetString(buffer, 0, length));
                }
            }
        }

        // An answer to the search or a NOTIFY of the find's type adds or removes a device
        private void Take(string message)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in message.Split("\r\n"))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }
            string type = message.StartsWith("NOTIFY") ? headers.GetValueOrDefault("NT") : message.StartsWith("HTTP/") ? headers.GetValueOrDefault("ST") : null;
            string udn = headers.GetValueOrDefault("USN", string.Empty).Split("::")[0];
            if (type != _type || udn == string.Empty)
            {
                return;
            }
            if (headers.GetValueOrDefault("NTS") == "ssdp:byebye")
            {
                Remove(udn);
            }
            else if (headers.TryGetValue("LOCATION", out string location))
            {
                Add(udn, location);
            }
        }

        private void Add(string udn, string location)
        {
            lock (_devices)
            {
                if (_devices.ContainsKey(udn) || !Uri.TryCreate(location, UriKind.Absolute, out Uri uri) || !uri.IsLoopback)
                {
                    return;
                }
                UPnPDevice device;
                try
                {
                    device = new UPnPDevice(this, location);
                }
                catch (Exception)
                {
                    // A description that can't be read leaves the device out, as it is not usable
                    return;
                }
                _devices[udn] = device;
                Post(() => _callback.DeviceAdded(_handle, device));
            }
        }

        private void Remove(string udn)
        {
            lock (_devices)
            {
                if (_devices.Remove(udn, out UPnPDevice device))
                {
                    foreach (UPnPService service in device.Services.Values)
                    {
                        service.Report(callback => callback.ServiceInstanceDied(service));
                    }
                    Post(() => _callback.DeviceRemoved(_handle, udn));
                }
            }
        }
    }

    /// <summary>
    /// Takes the devices' event NOTIFY requests on a free loopback port, one listener a process.
    /// </summary>
    internal static class EventListener
    {
        internal static readonly int Port = Listen();

        private static int Listen()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    // One request at a time, so that a service's changes are reported in order
                    HttpListenerContext context = listener.GetContext();
                    try
                    {
                        UPnPService.Notified(context.Request.Url.AbsolutePath, XElement.Load(context.Request.InputStream));
                    }
                    catch (Exception)
                    {
                        context.Response.StatusCode = 400;
                    }
                    context.Response.Close();
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return port;
        }
    }
}
