/*
 * Wraps UPnP devices reached through the Windows UPnP COM library (UPNPLib) and passes their
 * notifications upward. DeviceFinderCallback turns the finder's add, remove and search-complete
 * calls into events. BtUPNPDevice downloads a device description and reads the serial number as a
 * MAC address, along with the model, UDN and friendly name. It also creates one BtUPNPService for
 * each listed service. Each BtUPNPService registers a ServiceFinderCallback, so a state change
 * travels from ServiceFinderCallback to BtUPNPService, which adds the UDN and serviceId and turns
 * the value into text. It then reaches BtUPNPDevice, which normalises a reported MAC address
 * before raising VarChangedForward.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;

using UPNPLib;

namespace CalraVia.Common.CydaRia
{
    // Event types of ServiceFinderCallback and DeviceFinderCallback
    public delegate void StateVariableChangedDelegate(object sender, IUPnPService pus, string pcwszStateVarName, object vaValue, string deviceID);
    public delegate void ServiceInstanceDiedDelegate(object sender, IUPnPService pus);
    /// <summary>
    /// Used both for a removed device, where the args carry its UDN, and for search completion,
    /// where the UDN is "".
    /// </summary>
    public delegate void UPxDelegate(object sender, DeviceFinderArgs e);
    /// <summary>
    /// Passes the finder's COM device itself, so handlers can read its description URL and
    /// services.
    /// </summary>
    public delegate void UPxDelegateADD(object sender, UPNPLib.IUPnPDevice e);

    /// <summary>
    /// Subscribes to one COM service and re-raises its notifications as plain strings tagged with
    /// the device UDN and serviceId.
    /// </summary>
    public class BtUPNPService
    {
        private string _udn = string.Empty;
        private string _serviceId = string.Empty;
        private string _SCPDURL = string.Empty;

        public delegate void ServiceVarChangedHandler(string udn, string serviceID, string varName, string varValue);

        private ServiceVarChangedHandler ServiceVarChanged;
        private VarDiedHandler _varDied;
        /// <summary>
        /// Held in a field so this object keeps the callback registered with the COM service
        /// referenced for its own lifetime.
        /// </summary>
        private ServiceFinderCallback upnpSvcFinderCb;
        private UPnPService _service;

        public event ServiceVarChangedHandler VarChanged
        {
            add
            {
                this.ServiceVarChanged += value;
            }

            remove
            {
                this.ServiceVarChanged -= value;
            }
        }

        public event VarDiedHandler VarDied
        {
            add
            {
                this._varDied += value;
            }

            remove
            {
                this._varDied -= value;
            }
        }

        /// <summary>
        /// Subscribes during construction, so service must be non-null; a null service makes
        /// AddCallback throw NullReferenceException.
        /// </summary>
        public BtUPNPService(string udn, UPnPService service, string serviceID, string SCPDURL)
        {
            _udn = udn;
            _service = service;
            _serviceId = serviceID;
            _SCPDURL = SCPDURL;
            CreateVariableManagerAsync();
        }

        private void CreateVariableManagerAsync()
        {
            // The UDN given here comes back as deviceID in each notification, but the handlers
            // below use _udn instead.
            upnpSvcFinderCb = new ServiceFinderCallback(_udn);
            upnpSvcFinderCb.UPnPStateVariableChanged += new StateVariableChangedDelegate(upnpSvcFinderCb_UPnPStateVariableChanged);
            upnpSvcFinderCb.UPnPServiceInstanceDied += new ServiceInstanceDiedDelegate(upnpSvcFinderCb_UPnPServiceInstanceDied);
            // Both handlers are attached before the callback is registered, so no notification can
            // arrive while the events are still unwired.
            _service.AddCallback(upnpSvcFinderCb);
        }

        private void upnpSvcFinderCb_UPnPServiceInstanceDied(object sender, IUPnPService pus)
        {
            if (_varDied != null)
            {
                // Listeners get the service identified by UDN and serviceId strings rather than by
                // the COM object.
                _varDied(_udn, _serviceId);
            }
        }

        private void upnpSvcFinderCb_UPnPStateVariableChanged(object sender, IUPnPService pus, string pcwszStateVarName, object vaValue, string deviceID)
        {
            if (ServiceVarChanged != null)
            {
                // The value arrives as a COM variant and is passed on as its string form; an empty
                // variant comes as null and is passed on as "".
                ServiceVarChanged(_udn, _serviceId, pcwszStateVarName, Convert.ToString(vaValue));
            }
        }
    }

    /// <summary>
    /// Holds one described device, its services and the fields read from its description;
    /// MacAddress can later be overwritten by a service event.
    /// </summary>
    public class BtUPNPDevice
    {
        private string glMacAddress;
        private string glModelName;
        private string glUdn;
        private string glFriendlyName;
        private string glIpAddress;

        private BtUPNPService.ServiceVarChangedHandler ServiceVarChanged;
        private VarDiedHandler VarDied;

        private IUPnPDevice _upnpDevice;
        private UPnPService _devService;

        public event BtUPNPService.ServiceVarChangedHandler VarChangedForward
        {
            add
            {
                ServiceVarChanged += value;
            }

            remove
            {
                ServiceVarChanged -= value;
            }
        }

        public event VarDiedHandler VarDiedForward
        {
            add
            {
                VarDied += value;
            }

            remove
            {
                VarDied -= value;
            }
        }

        /// <summary>
        /// Holds one BtUPNPService for each serviceList entry that has a serviceId, so their
        /// subscriptions stay referenced by the device.
        /// </summary>
        private ArrayList _uPnpServicesCollection = new ArrayList();

        /// <summary>
        /// Reads the description from url synchronously; any failure of XmlReader.Create, Load or
        /// Services lookup propagates to the caller.
        /// </summary>
        public BtUPNPDevice(string url, IUPnPDevice upnpDevice, string ipAddress)
        {
            glUdn = string.Empty;
            glMacAddress = string.Empty;
            _upnpDevice = upnpDevice;
            glFriendlyName = string.Empty;
            glIpAddress = ipAddress;

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;

            XmlReaderSettings readerSettings = new XmlReaderSettings();
            // The DTD is parsed, but with a null resolver no external DTD or entity is fetched.
            readerSettings.DtdProcessing = DtdProcessing.Parse;
            readerSettings.XmlResolver = null;

            using (XmlReader reader = XmlReader.Create(url, readerSettings))
            {
                doc.Load(reader);
            }

            // Walks the root element of the description, holding specVersion and device. Only direct
            // "device" children are read, so embedded devices nested deeper are not visited.
            foreach (XmlNode grpNode in doc.DocumentElement)   // devices and specVersion                      
            {
                if (grpNode != null && grpNode.Name == "device")   // take device
                {
                    foreach (XmlNode fieldNode in grpNode.ChildNodes)
                    {
                        if (fieldNode != null)
                        {
                            switch (fieldNode.Name)
                            {
                                case "serialNumber":
                                    // Accepts exactly six two-digit hex groups joined by dashes,
                                    // in any letter case.
                                    Regex macElements = new Regex("^((([0-9A-Fa-f][0-9A-Fa-f])-){5}([0-9A-Fa-f][0-9A-Fa-f]))$", RegexOptions.IgnoreCase);
                                    // Dots and colons become dashes: "00:50:C2:24:06:00" becomes
                                    // "00-50-C2-24-06-00" and matches, while "0050.C224.0600"
                                    // becomes "0050-C224-0600" and does not.
                                    glMacAddress = fieldNode.InnerText.Replace(".", "-").Replace(":", "-");

                                    if (macElements.IsMatch(glMacAddress) == false)
                                    {
                                        // Any serial number that is not a MAC address leaves the
                                        // device with this all-zero value.
                                        glMacAddress = "00-00-00-00-00-00"; // fake mac address
                                    }

                                    break;

                                case "modelName":
                                    glModelName = fieldNode.InnerText;
                                    break;

                                case "UDN":
                                    glUdn = fieldNode.InnerText;
                                    break;

                                case "friendlyName":
                                    glFriendlyName = fieldNode.InnerText;
                                    break;

                                case "serviceList": // is mandatory in generic node; if UDN is empty i filter other nodes...

                                    // Only a UDN read earlier counts, so UDN must come before
                                    // serviceList in the description; otherwise the whole list is
                                    // skipped and the device gets no services.
                                    if (glUdn != string.Empty)
                                    {
                                        string serviceID = string.Empty;
                                        UPnPService upnpSvc = null;                                        
                                        string s_scpdurl = string.Empty;

                                        foreach (XmlNode serviceNode in fieldNode.ChildNodes)
                                        {
                                            // An entry without a serviceId, or a comment, is no
                                            // service and would reuse the last one's values.
                                            if (serviceNode != null && serviceNode["serviceId"] != null)
                                            {
                                                foreach (XmlNode serviceVarNode in serviceNode.ChildNodes)
                                                {
                                                    switch (serviceVarNode.Name)
                                                    {
                                                        case "serviceId":
                                                            serviceID = serviceVarNode.InnerText;
                                                            // Looks up the live COM service with the same id in
                                                            // the device's Services collection.
                                                            upnpSvc = upnpDevice.Services[serviceVarNode.InnerText];
                                                            break;

                                                        case "SCPDURL":
                                                            s_scpdurl = serviceVarNode.InnerText;
                                                            break;
                                                    }
                                                }

                                                // UDN here is the property, i.e. glUdn read above,
                                                // so every service is tagged with the device's UDN.
                                                BtUPNPService btsvc = new BtUPNPService(UDN, upnpSvc, serviceID, s_scpdurl);
                                                // Both events are routed to the private forwarders,
                                                // which re-raise them as this device's
                                                // VarDiedForward and VarChangedForward.
                                                btsvc.VarDied += ServiceVarDiedForward;
                                                btsvc.VarChanged += ServiceVarChangedForward;
                                                _uPnpServicesCollection.Add(btsvc);
                                            }
                                        }
                                    }

                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a device from known values without loading a description or creating services, so
        /// its forward events have no source.
        /// </summary>
        public BtUPNPDevice(string udn, string macAddress, string friendlyName, string ipAddress, IUPnPDevice upnpDevice)
        {
            glUdn = udn;
            glMacAddress = macAddress;
            _upnpDevice = upnpDevice;
            glFriendlyName = friendlyName;
            glIpAddress = ipAddress;
        }

        /// <summary>
        /// Besides the constructor, ServiceVarChangedForward overwrites this when the MAC variable
        /// changes.
        /// </summary>
        public string MacAddress
        {
            get
            {
                return glMacAddress;
            }
            set
            {
                glMacAddress = value;
            }
        }

        public string UDN
        {
            get
            {
                return glUdn;
            }
            set
            {
                glUdn = value;
            }
        }

        public string FriendlyName
        {
            get
            {
                return glFriendlyName;
            }
            set
            {
                glFriendlyName = value;
            }
        }

        public string IpAddress
        {
            get
            {
                return glIpAddress;
            }
            set
            {
                glIpAddress = value;
            }
        }

        public string ModelName
        {
            get
            {
                return glModelName;
            }
            set
            {
                glModelName = value;
            }
        }

        public IUPnPDevice UpnpDevice
        {
            get
            {
                return _upnpDevice;
            }
            set
            {
                _upnpDevice = value;
            }
        }

        public UPnPService DevService
        {
            get
            {
                return _devService;
            }
            set
            {
                _devService = value;
            }
        }

        /// <summary>
        /// Re-raises a service's death with the UDN and serviceId it gave, unchanged.
        /// </summary>
        private void ServiceVarDiedForward(string udn, string serviceID)
        {
            if (VarDied != null)
            {
                VarDied(udn, serviceID);
            }
        }

        private void ServiceVarChangedForward(string udn, string serviceID, string varName, string varValue)
        {
            // Both names are compared in lower case, so "MacAddress" and "MACADDRESS" both take
            // this branch.
            if ((serviceID.ToLower() == "urn:calravia-it:serviceid:deviceparameters") && (varName.ToLower() == "macaddress"))
            {
                Regex macElements = new Regex("^((([0-9A-Fa-f][0-9A-Fa-f])-){5}([0-9A-Fa-f][0-9A-Fa-f]))$", RegexOptions.IgnoreCase);
                glMacAddress = varValue.Replace(".", "-").Replace(":", "-");

                if (macElements.IsMatch(glMacAddress) == false)
                {
                    glMacAddress = "00-00-00-00-00-00"; // fake mac address
                }

                if (ServiceVarChanged != null)
                {
                    ServiceVarChanged(udn, serviceID, varName, glMacAddress);
                }
            }
            else
            {
                if (ServiceVarChanged != null)
                {
                    ServiceVarChanged(udn, serviceID, varName, varValue);
                }
            }
        }
    }

    /// <summary>
    /// Implements the COM service callback and raises each call as an event carrying the UDN it was
    /// built with.
    /// </summary>
    public class ServiceFinderCallback : IUPnPServiceCallback
    {
        private string _UDN;

        private StateVariableChangedDelegate _stateVariableChanged;
        private ServiceInstanceDiedDelegate _serviceInstanceDied;

        public event StateVariableChangedDelegate UPnPStateVariableChanged
        {
            add
            {
                this._stateVariableChanged += value;
            }

            remove
            {
                this._stateVariableChanged -= value;
            }
        }

        public event ServiceInstanceDiedDelegate UPnPServiceInstanceDied
        {
            add
            {
                this._serviceInstanceDied += value;
            }

            remove
            {
                this._serviceInstanceDied -= value;
            }
        }

        public ServiceFinderCallback(string udn)
        {
            this.UDN = udn;
        }

        public string UDN
        {
            get
            {
                return _UDN;
            }
            set
            {
                _UDN = value;
            }
        }

        /// <summary>
        /// Handlers run synchronously here, before StateVariableChanged releases pus.
        /// </summary>
        protected virtual void OnStateVariableChanged(UPNPLib.IUPnPService pus, string pcwszStateVarName, object vaValue)
        {
            if (_stateVariableChanged != null)
                _stateVariableChanged(this, pus, pcwszStateVarName, vaValue, this.UDN);
        }

        protected virtual void OnServiceInstanceDied(UPNPLib.IUPnPService pus)
        {
            if (_serviceInstanceDied != null)
                _serviceInstanceDied(this, pus);
        }

        #region IUPnPServiceCallback Members
        /// <summary>
        /// Subscribers must not keep pus after their handler returns, since its reference is
        /// released right after the event.
        /// </summary>
        public void StateVariableChanged(UPNPLib.IUPnPService pus, string pcwszStateVarName, object vaValue)
        {
            OnStateVariableChanged(pus, pcwszStateVarName, vaValue);

            // pus also holds the device's service that BtUPNPService keeps: only the reference
            // that this call brought in is released.
            Marshal.ReleaseComObject(pus);
        }

        public void ServiceInstanceDied(UPNPLib.IUPnPService pus)
        {
            OnServiceInstanceDied(pus);

            // pus also holds the device's service that BtUPNPService keeps: only the reference
            // that this call brought in is released.
            Marshal.ReleaseComObject(pus);
        }

        #endregion
    }

    /// <summary>
    /// Carries the UDN of a finder notification; a fixed Guid keeps its COM identity stable.
    /// </summary>
    [Guid("04A11102-C2C9-3F08-8BB7-943653DBE240")]
    public class DeviceFinderArgs : EventArgs
    {
        public string UDN;

        public DeviceFinderArgs()
        {
            // The parameterless form leaves the UDN empty, as SearchComplete uses it.
            UDN = "";
        }

        public DeviceFinderArgs(string u)
        {
            UDN = u;
        }
    }   // DeviceFinderArgs

    /// <summary>
    /// Summary description for DeviceFinderCallback.
    /// </summary>
    [Guid("0B6654FA-296D-3712-BE44-9B183BE5AB47")]
    public class DeviceFinderCallback : IUPnPDeviceFinderCallback
    {
        /// <summary>
        /// Each event stores its handlers in a private field, which the On methods check for null
        /// before invoking.
        /// </summary>
        private UPxDelegateADD _deviceAdded;
        private UPxDelegate _deviceRemoved;  
        private UPxDelegate _searchComplete;

        public event UPxDelegateADD UPxDeviceAdded
        {
            add
            {
                this._deviceAdded += value;
            }

            remove
            {
                this._deviceAdded -= value;
            }
        }

        public event UPxDelegate UPxDeviceRemoved
        {
            add
            {
                this._deviceRemoved += value;
            }

            remove
            {
                this._deviceRemoved -= value;
            }
        }

        public event UPxDelegate UPxSearchComplete
        {
            add
            {
                this._searchComplete += value;
            }

            remove
            {
                this._searchComplete -= value;
            }
        }

        public DeviceFinderCallback()
        {
        }
       
        #region Event-raising methods

        protected virtual void OnAdded(UPNPLib.IUPnPDevice e)
        {
            if (_deviceAdded != null)
                _deviceAdded(this, e);
        }

        protected virtual void OnRemoved(DeviceFinderArgs e)
        {
            if (_deviceRemoved != null)
                _deviceRemoved(this, e);
        }

        protected virtual void OnComplete(DeviceFinderArgs e)
        {
            if (_searchComplete != null)
                _searchComplete(this, e);
        }

        #endregion

        #region IUPnPDeviceFinderCallback Members
        /// <summary>
        /// lFindData is not checked, so a device from any search using this callback is forwarded.
        /// </summary>
        public void DeviceAdded(int lFindData, IUPnPDevice pDevice)
        {            
            OnAdded(pDevice);           
        }

        /// <summary>
        /// Only the UDN string is known for a removed device, so it is wrapped in DeviceFinderArgs.
        /// </summary>
        public void DeviceRemoved(int lFindData, string bstrUDN)
        {
            OnRemoved(new DeviceFinderArgs(bstrUDN));
        }

        /// <summary>
        /// Raised with an empty DeviceFinderArgs, since completion has no device.
        /// </summary>
        public void SearchComplete(int lFindData)
        {
            OnComplete(new DeviceFinderArgs());
        }
        #endregion
    }
}
