using System;
using System.Net.NetworkInformation;
using System.Data;
using System.Xml;
using System.Xml.Schema;
using System.Reflection;
using CalraVia.Logger;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections;
using System.Timers;

namespace CalraVia.Common.CydaRia
{
    public delegate void StartWaitHandler();
    public delegate void StopWaitHandler();
    public delegate void DeviceAddedHandler(string info);
    public delegate void DeviceRemovedHandler(string udn);
    public delegate void VarChangedHandler(string info);
    public delegate void VarDiedHandler(string udn, string service);
	/// <summary>
	/// Implementation of UPNP devices in CalraVia framework
	/// </summary>
	[Guid("C1BF8F3C-0CC1-3379-B2E8-8C97AD8465C3"),ComSourceInterfaces(typeof(CalraVia.Common.CydaRia.CydaRiaEvents))]
	public class CydaRia
	{
        
        #region Events
        public event StartWaitHandler StartWait;
        public event StopWaitHandler StopWait;
        public event DeviceAddedHandler DeviceAdded;
        public event DeviceRemovedHandler DeviceRemoved;
        public event VarChangedHandler VarChanged;
        public event VarDiedHandler VarDied;
        #endregion
       
        #region Public Constants

        public const String BTDEVICEIDSTR = "urn:schemas-calravia-it:device";

        #endregion

        #region Public Members

        public string BtDeviceId
        {
            get
            {
                return glBtDeviceId;
            }
            set
            {
                glBtDeviceId = value;
            }

        }
        /// <summary>
        /// Clamped to 1000..30000 ms. For example, 500 becomes 1000 and 45000 becomes 30000. The
        /// timer interval changes at once, so a pending quiet period restarts with the new length.
        /// </summary>
        public int MinWaitTime
        {
            get
            {
                return glWaitTime;
            }
            set
            {
                if (value < 1000)
                {
                    glWaitTime = 1000;
                }
                else if (value > 30000)
                {
                    glWaitTime = 30000;
                }
                else
                {
                    glWaitTime = value;
                }
                glWaitTimer.Interval = glWaitTime;
            }
        }
        public bool IsLogging
        {
            get
            {
                return glLogger.IsLogging();
            }
            set
            {
                if (value == true)
                {
                    glLogger.StartLog();
                }
                else
                {
                    glLogger.StopLog();
                }
            }
        }
        public string LogPath
        {
            get
            {
                return glLogger.LogPath;
            }
            set
            {
                glLogger.LogPath = value;
            }
        }
        public bool IsReady
        {
            get
            {
                return glSearchCompleted;
            }
        }
        /// <summary>
        /// Default quiet period in ms. StopWait fires this long after the last device or variable
        /// event once a search has completed.
        /// </summary>
        public const int WAITTIME = 5000;

        #endregion

        #region Private Members

        [ComVisible(false)]
        string glAssemblyName = Assembly.GetExecutingAssembly().GetName().Name;

        [ComVisible(false)]
        string glBtDeviceId = BTDEVICEIDSTR;

        [ComVisible(false)]
        int glWaitTime = WAITTIME;

        // UPNP Finder callback handler object
        [ComVisible(false)]
        UPNPLib.UPnPDeviceFinderClass glUPNPFinder;
        [ComVisible(false)]
        DeviceFinderCallback glUPNPFinderCallback;

        // User defined logging object
        [ComVisible(false)]
        BtLogger glLogger;
        [ComVisible(false)]
        //Static because we are supposed to use in a static method
        static SortedList glUPNPDevicesSortedList = new System.Collections.SortedList();
        /// <summary>
        /// This flag is static, so every instance shares it. A search started by one instance makes
        /// lookups on all instances return empty until it completes.
        /// </summary>
        [ComVisible(false)]
        static bool glSearchCompleted = true;
        [ComVisible(false)]
        System.Timers.Timer glWaitTimer;
        // data cache and converter
        [ComVisible(false)]
        DataSet glUPNPDataSet;
        [ComVisible(false)]
        DataTable glDeviceTable;
        [ComVisible(false)]
        DataTable glServiceTable;
        [ComVisible(false)]
        DataTable glKOTable;

        [ComVisible(false)]
        int glFindData;

        [ComVisible(false)]
        DataColumn glDevColUDN;
        [ComVisible(false)]
        DataColumn glDevColMAC;
        [ComVisible(false)]
        DataColumn glDevColIP;
        [ComVisible(false)]
        DataColumn glDevColFriendlyName;
        [ComVisible(false)]
        DataColumn glDevColModelName;

        [ComVisible(false)]
        DataColumn glServColUDN;
        [ComVisible(false)]
        DataColumn glServColService;
        [ComVisible(false)]
        DataColumn glServColVariable;
        [ComVisible(false)]
        DataColumn glServColValue;

        [ComVisible(false)]
        DataColumn glKOColUDN;
        [ComVisible(false)]
        DataColumn glKOColService;
        [ComVisible(false)]
        DataColumn glKOColKO;
        [ComVisible(false)]
        DataColumn glKOColSysAddress;

        [ComVisible(false)]
        XmlDataDocument glXmlDataConverter;

        // The tables are changed from callback, network and caller threads: one lock for them
        [ComVisible(false)]
        object glLock = new object();
        
        #endregion

        #region Constructors
        /// <summary>
        /// This constructor creates the log folder but does not start logging. The LogPath overload
        /// does start it, and the BtLogger overload uses the caller's logger as it is.
        /// </summary>
        public CydaRia()
        {
            //This constructor have no arguments
            string _logPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\CalraVia\CydaRia_0100" + @"\Log";

            if (!Directory.Exists(_logPath))
            {
                System.IO.Directory.CreateDirectory(_logPath);
            }
            glLogger = new BtLogger(Assembly.GetExecutingAssembly().GetName().Name, Assembly.GetExecutingAssembly().GetName().Version.Major, Assembly.GetExecutingAssembly().GetName().Version.Minor, Assembly.GetExecutingAssembly().GetName().Version.Revision, _logPath);
            InitializeCydaRia();
        }
        public CydaRia(string LogPath)
        {
            if (!Directory.Exists(LogPath))
            {
                System.IO.Directory.CreateDirectory(LogPath);
            }
            glLogger = new BtLogger(Assembly.GetExecutingAssembly().GetName().Name, Assembly.GetExecutingAssembly().GetName().Version.Major, Assembly.GetExecutingAssembly().GetName().Version.Minor, Assembly.GetExecutingAssembly().GetName().Version.Revision, LogPath);
            glLogger.StartLog();
            InitializeCydaRia();
        }
        /// <summary>
        /// The logger is shared with the caller, so turning IsLogging on or off here also affects
        /// the caller.
        /// </summary>
        public CydaRia(ref BtLogger Logger)
        {
            glLogger = Logger;
            InitializeCydaRia();
        }
        #endregion

        #region Privates
        // Install the event handlers to the UPNP callback object.
        [ComVisible(false)]
        private void InitializeFinder()
        {
            glUPNPFinderCallback = new DeviceFinderCallback();
            glUPNPFinder = new UPNPLib.UPnPDeviceFinderClass();
            glUPNPFinderCallback.UPxDeviceAdded += new UPxDelegateADD(UPNPFinderCb_DeviceAdded);
            glUPNPFinderCallback.UPxDeviceRemoved += new UPxDelegate(UPNPFinderCb_DeviceRemoved);
            glUPNPFinderCallback.UPxSearchComplete += new UPxDelegate(UPNPFinderCb_SearchComplete);
        }
        /// <summary>
        /// Builds the three tables that back every query. Column names become the XML element names
        /// ("device", "udn", "ip" and so on), so renaming one changes the XML returned to scripts.
        /// </summary>
        [ComVisible(false)]
        private void InitializeCydaRia()
        {
            #region Generate the upnpdata DataSet and Tables to be used

            glUPNPDataSet = new DataSet();

            glDeviceTable = new DataTable();
            glServiceTable = new DataTable();
            glKOTable = new DataTable();

            glUPNPDataSet.DataSetName = "upnpdata";
            glUPNPDataSet.Tables.AddRange(new DataTable[] { glDeviceTable, glServiceTable, glKOTable });

            // Generate the columns to be used in device table
            glDevColUDN = new DataColumn();
            glDevColMAC = new DataColumn();
            glDevColIP = new DataColumn();
            glDevColModelName = new DataColumn();
            glDevColFriendlyName = new DataColumn();

            // Add the columns to the device table
            glDeviceTable.Columns.AddRange(new DataColumn[] { glDevColUDN, glDevColMAC, glDevColIP, glDevColModelName, glDevColFriendlyName });

            // Make the UDN the primary key
            glDeviceTable.PrimaryKey = new DataColumn[] { glDevColUDN };

            // Set the name of the device table
            glDeviceTable.TableName = "device";

            // Set the attributes of the columns in device table
            // that cannot be allowed to be empty
            glDevColUDN.AllowDBNull = false;
            glDevColUDN.ColumnName = "udn";
            // An empty-string default means a column left out of an added row reads as "" rather
            // than DBNull.
            glDevColUDN.DefaultValue = "";
            glDevColMAC.AllowDBNull = false;
            glDevColMAC.ColumnName = "mac";
            glDevColMAC.DefaultValue = "";
            glDevColIP.AllowDBNull = false;
            glDevColIP.ColumnName = "ip";
            glDevColIP.DefaultValue = "";
            // Set the attributes of the columns in device table
            // that can be allowed to be empty
            glDevColModelName.ColumnName = "modelname";
            glDevColFriendlyName.ColumnName = "friendlyname";

            // Generate the columns to be used in service table
            glServColUDN = new DataColumn();
            glServColService = new DataColumn();
            glServColVariable = new DataColumn();
            glServColValue = new DataColumn();

            // Add the columns to the service table
            glServiceTable.Columns.AddRange(new DataColumn[] { glServColUDN, glServColService, glServColVariable, glServColValue });

            // Make the UDN, serviceId and VarName the primary key
            glServiceTable.PrimaryKey = new DataColumn[] { glServColUDN, glServColService, glServColVariable };

            // Set the name of the service table
            glServiceTable.TableName = "service";

            // Set the attributes of the columns in service table
            // that cannot be allowed to be empty
            glServColUDN.AllowDBNull = false;
            glServColUDN.ColumnName = "udn";
            glServColUDN.DefaultValue = "";
            glServColService.AllowDBNull = false;
            glServColService.ColumnName = "serviceid";
            glServColService.DefaultValue = "";
            glServColVariable.AllowDBNull = false;
            glServColVariable.ColumnName = "variable";
            glServColVariable.DefaultValue = "";
            glServColValue.AllowDBNull = false;
            glServColValue.ColumnName = "value";
            glServColValue.DefaultValue = "";

            // Generate the columns to be used in KO table
            glKOColUDN = new DataColumn();
            glKOColService = new DataColumn();
            glKOColKO = new DataColumn();
            glKOColSysAddress = new DataColumn();

            // Add the columns to the KO table
            glKOTable.Columns.AddRange(new DataColumn[] { glKOColUDN, glKOColService, glKOColKO, glKOColSysAddress });

            // Make the UDN, serviceId and KO the primary key
            glKOTable.PrimaryKey = new DataColumn[] { glKOColUDN, glKOColService, glKOColKO };

            // Set the name of the KO table
            glKOTable.TableName = "ko";

            // Set the attributes of the columns in KO table
            glKOColUDN.AllowDBNull = false;
            glKOColUDN.ColumnName = "udn";
            glKOColUDN.DefaultValue = "";
            glKOColService.AllowDBNull = false;
            glKOColService.ColumnName = "serviceid";
            glKOColService.DefaultValue = "";
            glKOColKO.AllowDBNull = false;
            glKOColKO.ColumnName = "ko";
            glKOColKO.DefaultValue = "";
            glKOColSysAddress.AllowDBNull = true;
            glKOColSysAddress.ColumnName = "sysaddress";
            glKOColSysAddress.DefaultValue = "";

            #endregion

            // Create the converter from dataset to xml
            glXmlDataConverter = new XmlDataDocument(glUPNPDataSet);
            // Constraints are off on the shared DataSet, so Rows.Add does not check primary-key
            // uniqueness or non-null columns. A repeated key adds another row rather than
            // throwing.
            glXmlDataConverter.DataSet.EnforceConstraints = false;

            // Set the wait timer
            glWaitTimer = new Timer(glWaitTime);
            glWaitTimer.Elapsed += new ElapsedEventHandler(OnWaitTimeElapsed);
            // This is a static event, so the handler keeps this instance reachable for the life of
            // the process.
            NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(OnNetworkChanged);
        }
        [ComVisible(false)]
        private void OnNetworkChanged(object sender, EventArgs e)
        {
            // The handler only acts while a finder exists, that is after Start or Refresh and
            // before Stop. A stopped instance ignores network changes.
            if (glUPNPFinder != null && glUPNPFinderCallback != null)
            {
                bool _networksUp = false;
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

                // Stop the search first
                EventedStop(true);
                foreach (NetworkInterface networkInterface in interfaces)
                {
                    // Check if the interface is UP
                    if (networkInterface.OperationalStatus == OperationalStatus.Up)
                    {
                        _networksUp = true;
                    }
                    // Log the status of the interface
                    glLogger.AppendSLL(glAssemblyName, "OnNetworkChanged", networkInterface.Name + " is " + networkInterface.OperationalStatus.ToString());
                }
                // If any interface is UP then start the search
                if (_networksUp)
                {
                    // Refresh works here because EventedStop set the finder to null and
                    // glSearchCompleted to true, so a new finder is created and a new search
                    // begins.
                    Refresh();
                }
            }
        }
        [ComVisible(false)]
        private void OnWaitTimeElapsed(object source, ElapsedEventArgs e)
        {
            // Disabling the timer makes it fire once per quiet period. StopWait is only raised if
            // no new search has started in the meantime.
            glWaitTimer.Enabled = false;
            if (glSearchCompleted == true && StopWait != null)
            {
                StopWait();
            }
        }
        // Stop performing any action until the search is complete.
        [ComVisible(false)]
        private void UPNPFinderCb_SearchComplete(Object sender, DeviceFinderArgs e)
        {
            try
            {
                // Stopping the timer here keeps a pending quiet period from raising a second
                // StopWait after this one.
                glWaitTimer.Enabled = false;
                glSearchCompleted = true;
                if (StopWait != null)
                {
                    StopWait();
                }
                // Write to the structured log file
                glLogger.AppendSLL(glAssemblyName, "UPNPFinderCb_SearchComplete", "Stop search");
            }
            catch (Exception _e)
            {
                // Write to the diagnostic log file
                glLogger.AppendMLL(glAssemblyName, "UPNPFinderCb_SearchComplete", "Exception", _e.Message.ToString() + "\r\n" + _e.StackTrace.ToString());
            }
        }

        [ComVisible(false)]
        private void UPNPFinderCb_DeviceAdded(Object sender, UPNPLib.IUPnPDevice e)
        {
            
            try
            {
                // After the initial search, each event opens or extends a quiet period. The first
                // event raises StartWait. Later events reset the interval, which restarts the
                // countdown, so StopWait comes glWaitTime ms after the last event. During a
                // running search nothing is done, because Refresh already raised StartWait.
                if (glSearchCompleted == true)
                {
                    if (glWaitTimer.Enabled == true)
                    {
                        glWaitTimer.Interval = glWaitTime;
                    }
                    else
                    {
                        glWaitTimer.Enabled = true;
                        if (StartWait != null)
                        {
                            StartWait();
                        }
                    }
                }
                // Runs whether or not a search is in progress. Devices found during the initial
                // search enter the tables even though lookups stay empty until SearchComplete.
                AddDevice(e, glSearchCompleted);
                // Write to the structured log file
                glLogger.AppendSLL(glAssemblyName, "UPNPFinderCb_DeviceAdded", "UPNP device found: " + e.UniqueDeviceName.ToString());
            }
            catch (Exception _e)
            {
                // Write to the diagnostic log file
                glLogger.AppendMLL(glAssemblyName, "UPNPFinderCb_DeviceAdded", "Exception", _e.Message.ToString() + "\r\n" + _e.StackTrace.ToString());
            }
        }
        [ComVisible(false)]
        private void UPNPFinderCb_DeviceRemoved(Object sender, DeviceFinderArgs e)
        {
            lock (glLock)
            {
                string _udn;
                try
                {
                    if (glSearchCompleted == true)
                    {
                        if (glWaitTimer.Enabled == true)
                        {
                            glWaitTimer.Interval = glWaitTime;
                        }
                        else
                        {
                            glWaitTimer.Enabled = true;
                            if (StartWait != null)
                            {
                                StartWait();
                            }
                        }
                    }
                    // Only the UDN is available on removal. Service rows of the device are not
                    // removed here but are left to the VarDied path.
                    _udn = e.UDN;
                    RemoveDevice(_udn);
                    // Write to the structured log file
                    glLogger.AppendSLL(glAssemblyName, "UPNPFinderCb_DeviceRemoved", "UPNP device removed: " + _udn);
                }
                catch (Exception _e)
                {
                    // Write to the diagnostic log file
                    glLogger.AppendMLL(glAssemblyName, "UPNPFinderCb_DeviceRemoved", "Exception", _e.Message.ToString() + "\r\n" + _e.StackTrace.ToString());
                }
            }
        }
        [ComVisible(false)]
        private void UPNPServiceInstanceDiedForward(string udn, string serviceID)
        {
            lock (glLock)
            {
                try
                {
                    if (glSearchCompleted == true)
                    {
                        if (glWaitTimer.Enabled == true)
                        {
                            glWaitTimer.Interval = glWaitTime;
                        }
                        else
                        {
                            glWaitTimer.Enabled = true;
                            if (StartWait != null)
                            {
                                StartWait();
                            }
                        }
                    }
                    // RemoveDevice leaves the service rows to this handler: the dead service's rows
                    // are removed here.
                    foreach (DataRow _drDel in glServiceTable.Select("udn = '" + EscapeFilterValue(udn) + "' and serviceid = '" + EscapeFilterValue(serviceID) + "'"))
                    {
                        glServiceTable.Rows.Remove(_drDel);
                    }
                    if (VarDied != null)
                    {
                        VarDied(udn, serviceID);
                    }
                    // Write to the diagnostic log file
                    glLogger.AppendMLL(glAssemblyName, "UPNPServiceInstanceDiedForward", "Service died", "UDN: " + udn + "\r\nService: " + serviceID);
                }
                catch (Exception _e)
                {
                    // Write to the diagnostic log file
                    glLogger.AppendMLL(glAssemblyName, "UPNPServiceInstanceDiedForward", "Exception", _e.Message.ToString() + "\r\n" + _e.StackTrace.ToString());
                }
            }
        }
        [ComVisible(false)]
        private void UPNPStateVariableChangedForward(string udn, string serviceID, string varName, string varValue)
        {
            lock (glLock)
            {
                try
                {
                    if (glSearchCompleted == true)
                    {
                        if (glWaitTimer.Enabled == true)
                        {
                            glWaitTimer.Interval = glWaitTime;
                        }
                        else
                        {
                            glWaitTimer.Enabled = true;
                            if (StartWait != null)
                            {
                                StartWait();
                            }
                        }
                    }
                    // A dataset fill is being done here.
                    DataRow _newRow;
                    XmlElement _xmlE;

                    // a. Assign the row in service table with these new values
                    string[] _serviceTableRow = new string[] { udn, serviceID, varName, varValue };
                    // Constraints are off, so the variable's last row is removed first, or the new
                    // one would stand beside it.
                    foreach (DataRow _drDel in glServiceTable.Select("udn = '" + EscapeFilterValue(udn) + "' and serviceid = '" + EscapeFilterValue(serviceID) + "' and variable = '" + EscapeFilterValue(varName) + "'"))
                    {
                        glServiceTable.Rows.Remove(_drDel);
                    }
                    _newRow = glServiceTable.Rows.Add(_serviceTableRow);

                    // b. Generate the exact XML from the new DataRow
                    _xmlE = glXmlDataConverter.GetElementFromRow(_newRow);

                    // The KO variable is a ';'-separated list of "ko,sysaddress" pairs. For
                    // example, "20,8982;21" gives the rows (20, 8982) and (21, null). Empty
                    // entries are dropped, so ";;" adds nothing. Only the first two comma parts
                    // are used.
                    if (varName == "KO")
                    {
                        // The new list takes the place of the service's last one
                        foreach (DataRow _drDel in glKOTable.Select("udn = '" + EscapeFilterValue(udn) + "' and serviceid = '" + EscapeFilterValue(serviceID) + "'"))
                        {
                            glKOTable.Rows.Remove(_drDel);
                        }
                        string[] _splChars = new string[] { ";" };
                        string[] _koSplChars = new string[] { "," };
                        string[] _variables = varValue.Split(_splChars, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string _variable in _variables)
                        {
                            string[] _KOTableRow = new string[4];
                            _KOTableRow[0] = udn;
                            _KOTableRow[1] = serviceID;
                            string[] _splited = _variable.Split(_koSplChars, StringSplitOptions.RemoveEmptyEntries);
                            _KOTableRow[2] = _splited[0];
                            if (_splited.Length == 1)
                            {
                                // A ko without an address is stored as DBNull. Lookups with a
                                // non-empty universal address never match it.
                                _KOTableRow[3] = null;
                            }
                            else
                            {
                                _KOTableRow[3] = _splited[1];
                            }
                            glKOTable.Rows.Add(_KOTableRow);
                        }
                    }

                    // c. Raise the event with the generated XML data.
                    if (VarChanged != null)
                    {
                        VarChanged(_xmlE.InnerXml);
                    }

                    // d. Log the event

                    // Write to the diagnostic log file
                    glLogger.AppendMLL(glAssemblyName, "UPnPStateVariableChangedForward", "Variable changes value", "UDN: " + udn + "\r\nService: " + serviceID + "\r\nVariable: " + varName + "\r\nValue: " + varValue);
                }
                catch (Exception _e)
                {
                    // Write to the diagnostic log file
                    glLogger.AppendMLL(glAssemblyName, "UPNPStateVariableChangedForward", "Exception", _e.Message.ToString() + "\r\n" + _e.StackTrace.ToString());
                }
            }
        }
        [ComVisible(false)]
        private bool IsUPNPBtDevice(string URL)
        {
            // Load the device information description document
            XmlDocument _xmlDoc = new XmlDocument();
            XmlReaderSettings _readerSettings = new XmlReaderSettings();
            // DTDs in the description document are ignored rather than processed, so a DOCTYPE
            // neither fails the load nor is expanded.
            _readerSettings.DtdProcessing = DtdProcessing.Ignore;
            using (XmlReader _reader = XmlReader.Create(URL, _readerSettings))
            {
                _xmlDoc.Load(_reader);
            }

            // Create the name space manager
            XmlNamespaceManager _xmlNsMgr = new XmlNamespaceManager(_xmlDoc.NameTable);
            // This is the standard UPnP device description namespace. Without it the XPath would
            // not match the namespaced elements.
            _xmlNsMgr.AddNamespace("uns", "urn:schemas-upnp-org:device-1-0");

            XmlNode _deviceType = _xmlDoc.SelectSingleNode("//uns:root//uns:device//uns:deviceType", _xmlNsMgr);
            if (_deviceType != null)
            {
                // This is a prefix match. For example, a deviceType
                // "urn:schemas-calravia-it:device:Gateway:1" is accepted with the default
                // BtDeviceId.
                if (_deviceType.InnerText.Substring(0, glBtDeviceId.Length) == glBtDeviceId)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        [ComVisible(false)]
        private void AddDevice(UPNPLib.IUPnPDevice e, bool rebuildPrp)
        {
            try
            {
                UPNPLib.IUPnPDeviceDocumentAccess _docAccess = (UPNPLib.IUPnPDeviceDocumentAccess)e;
                // This is done to avoid reverse DNS lookup
                string IPAddress = e.PresentationURL;
                if (string.IsNullOrEmpty(IPAddress))
                {
                    glLogger.AppendSLL(glAssemblyName, "AddDevice", "IP Address Null: Add device failed.");
                    return;
                }
                // Keep only the host part of the presentation URL
                if (IPAddress.Contains("http://"))
                {
                    IPAddress = IPAddress.Replace("http://", string.Empty);
                }
                if (IPAddress.Contains("/"))
                {
                    IPAddress = IPAddress.Substring(0, IPAddress.IndexOf('/'));
                }
                if (IPAddress.Contains(":"))
                {
                    IPAddress = IPAddress.Substring(0, IPAddress.IndexOf(':'));
                }
                if (IsUPNPBtDevice(_docAccess.GetDocumentURL()))
                {
                    BtUPNPDevice _btUPNPDevice = new BtUPNPDevice(_docAccess.GetDocumentURL(), e, IPAddress);
                    // A device announced again is removed first, so clients see DeviceRemoved for
                    // it before the new DeviceAdded. The static list may hold it from another
                    // instance, so it is set below rather than added.
                    if (glDeviceTable.Rows.Contains(_btUPNPDevice.UDN))
                    {
                        glLogger.AppendMLL(glAssemblyName, "AddDevice", "CalraVia Device already found", "UDN: " + _btUPNPDevice.UDN + "\r\nFriendlyName: " + _btUPNPDevice.FriendlyName + "\r\nPresentationURL: " + e.PresentationURL);
                        RemoveDevice(_btUPNPDevice.UDN);
                    }
                    glLogger.AppendMLL(glAssemblyName, "AddDevice", "New CalraVia Device", "UDN: " + _btUPNPDevice.UDN + "\r\nFriendlyName: " + _btUPNPDevice.FriendlyName + "\r\nPresentationURL: " + e.PresentationURL);

                    // Generate the new DataRow to be added to the device table
                    string[] _deviceTableRow = new string[5];
                    _deviceTableRow[0] = _btUPNPDevice.UDN;
                    _deviceTableRow[1] = _btUPNPDevice.MacAddress;
                    _deviceTableRow[2] = _btUPNPDevice.IpAddress;
                    _deviceTableRow[3] = _btUPNPDevice.ModelName;
                    _deviceTableRow[4] = _btUPNPDevice.FriendlyName;

                    //Add to the sorted list
                    glUPNPDevicesSortedList[_btUPNPDevice.UDN] = _btUPNPDevice;
                    // Add the row to the device table
                    DataRow _newRow = glDeviceTable.Rows.Add(_deviceTableRow);

                    // Generate the XML element
                    XmlElement _xmlE = glXmlDataConverter.GetElementFromRow(_newRow);

                    // Attach respective handlers to the newly added device
                    _btUPNPDevice.VarDiedForward += new VarDiedHandler(UPNPServiceInstanceDiedForward);
                    _btUPNPDevice.VarChangedForward += new BtUPNPService.ServiceVarChangedHandler(UPNPStateVariableChangedForward);

                    // Raise the event
                    if (DeviceAdded != null)
                    {
                        // The InnerXml holds the column elements of the row without the enclosing
                        // "device" element.
                        DeviceAdded(_xmlE.InnerXml);
                    }
                }
                else
                {
                    glLogger.AppendSLL(glAssemblyName, "AddDevice", "Not a CalraVia device");
                }

            }
            catch (Exception _e)
            {
                // Write to the diagnostic log file
                glLogger.AppendMLL(glAssemblyName, "AddDevice", "Exception", _e.Message.ToString() + "\r\n" + _e.StackTrace.ToString());
            }
        }
        [ComVisible(false)]
        private void RemoveDevice(string udn)
        {
            try
            {
                lock (glLock)
                {
                    // An unknown UDN is ignored silently, with no event and no log entry.
                    if (glDeviceTable.Rows.Contains(udn))
                    {
                        // If the Devices List is part of the data,
                        //      Destroy it
                        glUPNPDevicesSortedList.Remove(udn);

                        // Remove the device from device table
                        // UDN is the primary key of the device table
                        DataRow _drDel = glDeviceTable.Rows.Find(udn);
                        glDeviceTable.Rows.Remove(_drDel);

                        // Remove the device from KO table
                        DataRow[] _drDels;
                        // Quotes are doubled so a UDN holding ' cannot end the filter literal. For
                        // example, a'b becomes 'a''b'.
                        _drDels = glKOTable.Select("udn = '" + EscapeFilterValue(udn) + "'");
                        foreach (DataRow _drDel2 in _drDels)
                        {
                            glKOTable.Rows.Remove(_drDel2);
                        }

                        // Remove the device from service table
                        //do nothing because each time a service instance is removed, it
                        //means a service instance is dead. The dead service instance is handled
                        //from UPnPServiceInstanceDIed event handler

                        // Raise the DeviceRemoved event
                        if (DeviceRemoved != null)
                        {
                            DeviceRemoved(udn);
                        }

                        // Log the event
                        glLogger.AppendSLL(glAssemblyName, "RemoveUPNPDevice", "CalraVia Device Removed, UDN: " + udn);
                    }
                }
            }
            catch (Exception _e)
            {
                // Write to the diagnostic log file
                glLogger.AppendMLL(glAssemblyName, "AddDevice", "Exception", _e.Message.ToString() + "\r\n" + _e.StackTrace.ToString());
            }
        }
        /// <summary>
        /// Empties every table and the device list. When evented is true, it raises VarDied per
        /// service row and then DeviceRemoved per device row, before each row is removed.
        /// </summary>
        [ComVisible(false)]
        private void ClearDevices(bool evented)
        {
            try
            {
                lock (glLock)
                {
                    //Clear the static element also
                    glUPNPDevicesSortedList.Clear();
                    // now there are no devices
                    // 1. Raise VarDied from service table and clear service table and ko table
                    int resume = 0;
                    if (glServiceTable.Rows.Count > 0)
                    {
                        // resume never increases, so row 0 is removed each time until the table is
                        // empty. A service with several variables raises VarDied once per variable
                        // row.
                        while (resume < glServiceTable.Rows.Count)
                        {
                            if (evented == true && VarDied != null)
                            {
                                VarDied(glServiceTable.Rows[resume]["udn"].ToString(), glServiceTable.Rows[resume]["serviceid"].ToString());
                            }
                            glServiceTable.Rows.RemoveAt(resume);
                        }

                    }
                    resume = 0;
                    if (glKOTable.Rows.Count > 0)
                    {
                        while (resume < glKOTable.Rows.Count)
                        {
                            glKOTable.Rows.RemoveAt(resume);
                        }

                    }

                    // 2. Raise DeviceRemoved from device table
                    resume = 0;
                    if (glDeviceTable.Rows.Count > 0)
                    {
                        while (resume < glDeviceTable.Rows.Count)
                        {
                            if (evented == true && DeviceRemoved != null)
                            {
                                DeviceRemoved(glDeviceTable.Rows[resume]["udn"].ToString());
                            }
                            glDeviceTable.Rows.RemoveAt(resume);
                        }

                    }

                    // Resets the find handle. Refresh replaces it with a new one before it is next
                    // used.
                    glFindData = 0;
                }
            }
            catch (Exception _e)
            {
                // Write to the diagnostic log file
                glLogger.AppendMLL(glAssemblyName, "ClearDevices", "Exception", _e.Message.ToString() + "\r\n" + _e.StackTrace.ToString());
            }
        }

        // Doubles the single quotes of a value used in a filter expression
        [ComVisible(false)]
        private static string EscapeFilterValue(object value)
        {
            if (value == null)
            {
                return null;
            }
            return value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Returns device rows for a ko, or null when none is found or while a search is running.
        /// With an empty universal address it matches on ko alone and can return several devices.
        /// Otherwise it needs exactly one ko/sysaddress match.
        /// </summary>
        [ComVisible(false)]
        private DataRow[] GetDeviceRowFromKOAndSys(string KO, string universalAddress)
        {
            DataRow[] _drKOSysS;
            DataRow[] _drIPS = null;

            int _i = 0;
            if (glSearchCompleted == true)
            {
                if (universalAddress == "")
                {

                    #region 1. KO Only Search

                    string _d = "";
                    foreach (DataRow _rd in glKOTable.Rows)
                    {
                        _d += " " + _rd["udn"] + " " + _rd["ko"] + " " + _rd["sysaddress"] + "\r\n";
                    }
                    glLogger.AppendMLL(glAssemblyName, "GetDeviceRowFromKOAndSys", "KO Data", _d);

                    _drKOSysS = glKOTable.Select("ko = '" + EscapeFilterValue(KO) + "'");
                    _d = "";
                    foreach (DataRow _rd in _drKOSysS)
                    {
                        _d += " " + _rd["udn"] + " " + _rd["ko"] + " " + _rd["sysaddress"] + "\r\n";
                    }
                    glLogger.AppendMLL(glAssemblyName, "GetDeviceRowFromKOAndSys", "KO Selected", _d);
                    // filter device table based on UDN
                    if (_drKOSysS.Length >= 1)
                    {
                        // This builds an OR filter over every matching UDN. For example, matches
                        // for A and B give "udn = 'A' or udn = 'B'". A UDN listed under the ko
                        // twice still yields its device row once.
                        string _selectStr = "udn = '" + EscapeFilterValue(_drKOSysS[0]["udn"]) + "'";
                        for (_i = 1; _i <= _drKOSysS.Length - 1; _i++)
                        {
                            _selectStr = _selectStr + " or udn = '" + EscapeFilterValue(_drKOSysS[_i]["udn"]) + "'";
                        }
                        _drIPS = glDeviceTable.Select(_selectStr);
                        glLogger.AppendMLL(glAssemblyName, "GetDeviceRowFromKOAndSys", "select", _selectStr);
                        // filter string is created for the device table
                    }
                    #endregion
                }
                else
                {
                    #region 2. KO And Sys Search

                    _drKOSysS = glKOTable.Select("ko = '" + EscapeFilterValue(KO) + "' and sysaddress = '" + EscapeFilterValue(universalAddress) + "'");
                    // Zero or several matches are only logged and give null, so callers fall back
                    // to their defaults.
                    if (_drKOSysS.Length == 1)
                    {
                        _drIPS = glDeviceTable.Select("udn = '" + EscapeFilterValue(_drKOSysS[0]["udn"]) + "'");
                    }
                    else if (_drKOSysS.Length < 1)
                    {
                        glLogger.AppendSLL(glAssemblyName, "GetDeviceRowFromKOAndSys", "Error device (" + KO + "," + universalAddress + ") not found.");
                    }
                    else
                    {
                        glLogger.AppendSLL(glAssemblyName, "GetDeviceRowFromKOAndSys", "Critical error! More than opne device with (" + KO + "," + universalAddress + ").");
                    }
                    #endregion
                }
            }
            return _drIPS;
        }
        // This method stops the searching for any CalraVia Devices,
        // releases the finder and clears the devices and services
        // which are found in the moment
        // Boolean evented, variable if true means that the rows from the 
        // tables should be raised with dies and removed events
        [ComVisible(false)]
        private void EventedStop(bool evented)
        {
            lock (glLock)
            {
                if (glUPNPFinder != null || glUPNPFinderCallback != null)
                {
                    glUPNPFinder.CancelAsyncFind(glFindData);
                    glUPNPFinderCallback.UPxDeviceAdded -= new UPxDelegateADD(UPNPFinderCb_DeviceAdded);
                    glUPNPFinderCallback.UPxDeviceRemoved -= new UPxDelegate(UPNPFinderCb_DeviceRemoved);
                    glUPNPFinderCallback.UPxSearchComplete -= new UPxDelegate(UPNPFinderCb_SearchComplete);
                    glUPNPFinderCallback = null;
                    glUPNPFinder = null;

                    //  Remove all the found devices from the identifier
                    ClearDevices(evented);
                    glWaitTimer.Stop();

                    // StopWait is raised here only if a search was still running. Stopping after
                    // completion raises nothing further.
                    if (glSearchCompleted == false)
                    {
                        glSearchCompleted = true;
                        if (StopWait != null)
                        {
                            StopWait();
                        }
                    }
                }
            }
        }

        #endregion

        #region Public Methods

        // Method is made public because
        //      Case 1:     XPath is not {read, write} accessible to JScript due to 
        //      encoding problem which is resolved.
        // Searching is not done XPath, rather it will be done on bases of two basic
        // inputs that is required by all
        [DispId(9)]
        public string GetDevices(string param, string value)
        {
            DataRow[] _DR;
            XmlDocument _xmlD = new XmlDocument();
            XmlDeclaration _xmlDec = _xmlD.CreateXmlDeclaration("1.0", "UTF-8", "yes");
            _xmlD.AppendChild(_xmlDec);
            XmlElement _xmlE = _xmlD.CreateElement("UPNPData");
            if (glSearchCompleted == true)
            {
                _DR = glDeviceTable.Select(param + " = '" + EscapeFilterValue(value) + "'");
                for (int i = 0; i <= _DR.Length - 1; i++)
                {
                    _xmlE.AppendChild(_xmlD.ImportNode(glXmlDataConverter.GetElementFromRow(_DR[i]), true));
                }
            }
            _xmlD.AppendChild(_xmlE);
            return _xmlD.InnerXml;
        }

        // Method is made public because
        //      Case 1:     XPath is not {read, write} accessible to JScript due to 
        //      encoding problem which is resolved.
        [DispId(10)]
        public string GetServices(string param, string value)
        {
            DataRow[] _DR;
            XmlDocument _xmlD = new XmlDocument();
            XmlDeclaration _xmlDec = _xmlD.CreateXmlDeclaration("1.0", "UTF-8", "yes");
            _xmlD.AppendChild(_xmlDec);
            XmlElement _xmlE = _xmlD.CreateElement("UPNPData");
            if (glSearchCompleted == true)
            {
                _DR = glServiceTable.Select(param + " = '" + EscapeFilterValue(value) + "'");
                for (int i = 0; i <= _DR.Length - 1; i++)
                {
                    _xmlE.AppendChild(_xmlD.ImportNode(glXmlDataConverter.GetElementFromRow(_DR[i]), true));
                }
            }
            _xmlD.AppendChild(_xmlE);
            return _xmlD.InnerXml;
        }
        
        [DispId(11)]
        public void Start()
        {
            Refresh();
        }
        [DispId(12)]
        public void Stop()
        {
            // No events are raised. Rows are dropped without VarDied or DeviceRemoved, unlike the
            // network-change path.
            EventedStop(false);
        }
        // You can use this method to update the CydaRia class loaded
        // on a web page as new UPNP device are needed
        // to be added to be handled
        [DispId(13)]
        public void Refresh()
        {
            try
            {
                if (glUPNPFinder == null || glUPNPFinderCallback == null)
                {
                    InitializeFinder();
                }
                if (glSearchCompleted == false)
                {
                    // write to the structured log file
                    glLogger.AppendSLL(glAssemblyName, "Refresh", "Search already started");
                    return;
                }
                // The find of the last search is cancelled, or it would report each device and
                // each change a second time beside the new one.
                if (glFindData != 0)
                {
                    glUPNPFinder.CancelAsyncFind(glFindData);
                }
                // Clearing with events before the new find lets clients drop their state before
                // DeviceAdded events start arriving again.
                ClearDevices(true);
                // Start the search for upnp:rootdevice
                glFindData = glUPNPFinder.CreateAsyncFind("upnp:rootdevice", 0, glUPNPFinderCallback);
                // Write to the structured log file
                glLogger.AppendSLL(glAssemblyName, "Refresh", "Start searching");

                glUPNPFinder.StartAsyncFind(glFindData);



                // The flag is set after StartAsyncFind. Until SearchComplete sets it back, all
                // lookups return empty results.
                glSearchCompleted = false;
                if (StartWait != null)
                {
                    StartWait();
                }
            }
            catch (Exception e)
            {
                // write to the diagnostic  log file
                glLogger.AppendMLL(glAssemblyName, "Refresh", "Exception", e.Message.ToString() + "\r\n" + e.StackTrace.ToString());
            }
        }

        // If a device's IP address is needed by its universal address then this method
        // is required
        [DispId(14)]
        public string GetIPFromSysAddress(string universalAddress)
        {
            // Uses the fixed ko "150" with the given address, so it finds only devices that
            // publish that ko with this exact sysaddress.
            return GetIPFromKOAndSysaddress("150", universalAddress);
        }
        // If a device's IP address is needed by its universal address and its KO then this
        // method is required
        [DispId(15)]
        public string GetIPFromKOAndSysaddress(string KO, string universalAddress)
        {
            string _Str = "0.0.0.0";
            glLogger.AppendSLL(glAssemblyName, "GetIPFromKOAndSysaddress", "Request of IP for KO " + KO + " and SysAddress " + universalAddress);
            DataRow[] _DR = GetDeviceRowFromKOAndSys(KO, universalAddress);
            if (_DR != null)
            {
                // Only the first row is used. With an empty universal address, several devices may
                // match and the others are ignored.
                _Str = (string)_DR[0]["ip"];
            }
            glLogger.AppendSLL(glAssemblyName, "GetIPFromKOAndSysaddress", "Ip: " + _Str);
            return _Str;
        }
        // For e.g. "<udn>uuid:0050C224-0600-C081-64E4-00205BA034A7</udn>,<ko>20</ko>,<sysaddress>8982</sysaddress>"
        // the above will be given as param "udn","ko"/value "uuid:0050C224-0600-C081-64E4-00205BA034A7","20"

        // If "<ko>20</ko>" will be sufficient to detect the device then an empty string will be given as sysaddress,
        // else sysaddress needs to specified
        [DispId(16)]
        public string GetDeviceFromKOAndSysaddress(string KO, string universalAddress)
        {
            DataRow[] _DR;
            XmlDocument _xmlD = new XmlDocument();
            XmlDeclaration _xmlDec = _xmlD.CreateXmlDeclaration("1.0", "UTF-8", "yes");
            _xmlD.AppendChild(_xmlDec);
            XmlElement _xmlE = _xmlD.CreateElement("UPNPData");
            if (glSearchCompleted == true)
            {
                // Only the first matching device is returned, even when the ko-only search finds
                // several.
                _DR = GetDeviceRowFromKOAndSys(KO, universalAddress);
                if (_DR != null)
                {
                    _xmlE.AppendChild(_xmlD.ImportNode(glXmlDataConverter.GetElementFromRow(_DR[0]), true));
                }
            }
            _xmlD.AppendChild(_xmlE);
            return _xmlD.InnerXml;
        }
        // method returns all the devices associated with a specified ko
        [DispId(17)]
        public string GetDevicesFromKO(string KO)
        {
            DataRow[] _DR;
            XmlDocument _xmlD = new XmlDocument();
            XmlDeclaration _xmlDec = _xmlD.CreateXmlDeclaration("1.0", "UTF-8", "yes");
            _xmlD.AppendChild(_xmlDec);
            XmlElement _xmlE = _xmlD.CreateElement("UPNPData");
            if (glSearchCompleted == true)
            {
                // The empty address selects the ko-only search, so every device that lists this ko
                // is returned.
                _DR = GetDeviceRowFromKOAndSys(KO, "");
                if (_DR != null)
                {
                    for (int i = 0; i <= _DR.Length - 1; i++)
                    {
                        _xmlE.AppendChild(_xmlD.ImportNode(glXmlDataConverter.GetElementFromRow(_DR[i]), true));
                    }
                }
            }
            _xmlD.AppendChild(_xmlE);
            return _xmlD.InnerXml;
        }
        #endregion
	}
}
