/*
 * Each test writes UPnP device descriptions into its own temporary folder and starts a Device for
 * each one on loopback. It then drives a CydaRia whose log folder is also in that folder. Every
 * one of CydaRia's six events is appended as text to a list under a lock. Await blocks on that
 * list and returns the position of a matching event, so a test can compare two events' indices to
 * prove their order as well as their arrival. Dispose stops CydaRia first, then says byebye for
 * each device the test still owns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using CalraVia.Common.CydaRia;
using StandIn;
using Xunit;

// CydaRia keeps the search flag and the device list in static fields
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalraVia.Common.CydaRia.Tests
{
    /// <summary>
    /// Each test drives a real CydaRia through the real UPNPLib stand-in, with stand-in devices
    /// started in this process from descriptions written here.
    /// </summary>
    public class CydaRiaTests : IDisposable
    {
        /// <summary>
        /// Every description carries this single serviceId, with its eventSubURL at /event.
        /// Device.Set and ServiceRow both key on it.
        /// </summary>
        private const string Parameters = "urn:calravia-it:serviceId:DeviceParameters";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh folder, a fresh
        /// event list, fresh devices and a fresh CydaRia.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("cydaria").FullName;
        private readonly CydaRia _cydaRia;
        private readonly List<string> _events = new List<string>();
        private readonly List<Device> _devices = new List<Device>();

        public CydaRiaTests()
        {
            _cydaRia = new CydaRia(Path.Combine(_folder, "log"));
            _cydaRia.StartWait += () => Record("StartWait");
            _cydaRia.StopWait += () => Record("StopWait");
            _cydaRia.DeviceAdded += info => Record("DeviceAdded " + info);
            _cydaRia.DeviceRemoved += udn => Record("DeviceRemoved " + udn);
            _cydaRia.VarChanged += info => Record("VarChanged " + info);
            _cydaRia.VarDied += (udn, service) => Record("VarDied " + udn + " " + service);
        }

        public void Dispose()
        {
            _cydaRia.Stop();
            // A test that sends Bye itself first removes its device from _devices. A second Bye
            // would send on the closed SSDP socket and throw.
            _devices.ForEach(device => device.Bye());
        }

        private void Record(string e)
        {
            lock (_events)
            {
                _events.Add(e);
                // This wakes any Await blocked in Monitor.Wait on the same list, so it can rescan.
                Monitor.PulseAll(_events);
            }
        }

        // Waits for the nth event that starts with the text, and gives its index
        private int Await(string text, int nth = 1)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(20);
            lock (_events)
            {
                while (true)
                {
                    // The whole list is rescanned on each wakeup, so events recorded before the
                    // call count too. Example: with StartWait, StopWait, StartWait, StopWait,
                    // Await("StopWait", 2) finds indices 1 and 3 and returns 3.
                    int[] found = Enumerable.Range(0, _events.Count).Where(i => _events[i].StartsWith(text)).ToArray();
                    if (found.Length >= nth)
                    {
                        return found[nth - 1];
                    }
                    // Wait returns false once the rest of the 20 seconds passes without a pulse.
                    // The assertion then fails with every event recorded so far.
                    Assert.True(Monitor.Wait(_events, end - DateTime.UtcNow), "No " + text + " in:\n" + string.Join("\n", _events));
                }
            }
        }

        /// <summary>
        /// With udnFirst false, the UDN element is written after serviceList instead of before
        /// presentationURL. The default serial is a colon-separated MAC address.
        /// </summary>
        private Device Add(string udn, string serial = "00:1A:2B:3C:4D:5E", string type = "urn:schemas-calravia-it:device:Panel:1", bool udnFirst = true, string presentation = "/")
        {
            string udnNode = "<UDN>" + udn + "</UDN>";
            // The file is named by the current device count (0.xml, 1.xml, …), so each device in a
            // test has its own description.
            string path = Path.Combine(_folder, _devices.Count + ".xml");
            File.WriteAllText(path, "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device><deviceType>" + type
                + "</deviceType><friendlyName>Panel</friendlyName><modelName>P-1</modelName><serialNumber>" + serial + "</serialNumber>" + (udnFirst ? udnNode : "")
                + "<presentationURL>" + presentation + "</presentationURL><serviceList><service><serviceId>" + Parameters + "</serviceId><eventSubURL>/event</eventSubURL></service></serviceList>"
                + (udnFirst ? "" : udnNode) + "</device></root>");
            // Start takes a free loopback port and sends ssdp:alive. A device added before
            // CydaRia.Start is found through its search answer; one added later is found through
            // that announcement.
            Device device = new Device(path);
            device.Start();
            _devices.Add(device);
            return device;
        }

        private void Search()
        {
            _cydaRia.Start();
            Await("StopWait");
        }

        /// <summary>
        /// This gives the udn, serviceid, variable and value fields as they appear in VarChanged's
        /// text and inside each service element of GetServices.
        /// </summary>
        private static string ServiceRow(string udn, string variable, string value)
        {
            return "<udn>" + udn + "</udn><serviceid>" + Parameters + "</serviceid><variable>" + variable + "</variable><value>" + value + "</value>";
        }

        [Fact]
        public void SearchReportsTheMakersDevicesBetweenStartWaitAndStopWait()
        {
            Add("uuid:search-1");
            Add("uuid:search-other", type: "urn:schemas-upnp-org:device:MediaServer:1");
            Add("uuid:search-path", presentation: "http://127.0.0.1/web/index.html");
            _cydaRia.Start();
            // The search has only just begun, so CydaRia is not yet ready; after StopWait the test
            // expects IsReady to be true.
            Assert.False(_cydaRia.IsReady);
            int stop = Await("StopWait");
            Assert.Equal("StartWait", _events[0]);
            // An index below stop proves the device was reported before StopWait. The colon serial
            // 00:1A:2B:3C:4D:5E is expected to come out as 00-1A-2B-3C-4D-5E.
            Assert.True(Await("DeviceAdded <udn>uuid:search-1</udn><mac>00-1A-2B-3C-4D-5E</mac><ip>127.0.0.1</ip><modelname>P-1</modelname><friendlyname>Panel</friendlyname>") < stop);
            Assert.DoesNotContain(_events, e => e.Contains("search-other"));
            // Only the host of a presentation URL with a path is the device's ip
            Assert.True(Await("DeviceAdded <udn>uuid:search-path</udn><mac>00-1A-2B-3C-4D-5E</mac><ip>127.0.0.1</ip>") < stop);
            Assert.True(_cydaRia.IsReady);
        }

        [Fact]
        public void EventedVariablesRaiseVarChangedAndAreQueried()
        {
            Device device = Add("uuid:vars-1");
            Search();
            device.Set(Parameters, "Status", "on");
            Await("VarChanged " + ServiceRow("uuid:vars-1", "Status", "on"));
            Assert.Contains("<service>" + ServiceRow("uuid:vars-1", "Status", "on") + "</service>", _cydaRia.GetServices("variable", "Status"));
            Assert.Contains("<device><udn>uuid:vars-1</udn>", _cydaRia.GetDevices("modelname", "P-1"));
        }

        [Fact]
        public void KOLookupsAnswerFromTheKOVariable()
        {
            Device first = Add("uuid:ko-1");
            Device second = Add("uuid:ko-2");
            // Both KO lists are set before the search. Device sends every variable that has a
            // value right after a subscription, so they arrive as the first VarChanged events. In
            // the list, 20,8982 is a ko and sysaddress pair, while 21 has no address.
            first.Set(Parameters, "KO", "150,8982;20,8982;21;30,1");
            second.Set(Parameters, "KO", "20,7000;30,1");
            Search();
            Await("VarChanged <udn>uuid:ko-1");
            Await("VarChanged <udn>uuid:ko-2");
            Assert.Equal("127.0.0.1", _cydaRia.GetIPFromKOAndSysaddress("20", "8982"));
            Assert.Equal("127.0.0.1", _cydaRia.GetIPFromSysAddress("8982"));
            Assert.Contains("<udn>uuid:ko-2</udn>", _cydaRia.GetDeviceFromKOAndSysaddress("20", "7000"));
            string both = _cydaRia.GetDevicesFromKO("20");
            Assert.Contains("<udn>uuid:ko-1</udn>", both);
            Assert.Contains("<udn>uuid:ko-2</udn>", both);
            Assert.Equal("0.0.0.0", _cydaRia.GetIPFromKOAndSysaddress("99", "8982"));
            Assert.EndsWith("<UPNPData />", _cydaRia.GetDevicesFromKO("99"));
            // A ko/sysaddress pair that two devices publish names no device
            Assert.Equal("0.0.0.0", _cydaRia.GetIPFromKOAndSysaddress("30", "1"));
            // The same list again takes the place of the last one
            first.Set(Parameters, "KO", "150,8982;20,8982;21;30,1");
            // Waiting for the second VarChanged from ko-1 makes sure the repeated list has been
            // taken in before the lookups run again.
            Await("VarChanged <udn>uuid:ko-1", 2);
            Assert.Equal("127.0.0.1", _cydaRia.GetIPFromKOAndSysaddress("20", "8982"));
            // Splitting on <service> and skipping the text before the first row counts service
            // rows. ko-1 has only its KO variable, so exactly one row is expected.
            Assert.Single(_cydaRia.GetServices("udn", "uuid:ko-1").Split("<service>").Skip(1));
        }

        [Fact]
        public void ADeviceThatLeavesRaisesVarDiedThenDeviceRemoved()
        {
            Device device = Add("uuid:bye-1");
            // The KO value is set before the search so that the lookup by 20,8982 has something to
            // clear once the device leaves.
            device.Set(Parameters, "KO", "20,8982");
            Search();
            Await("VarChanged <udn>uuid:bye-1");
            // Taken out of _devices so that Dispose does not call Bye a second time.
            _devices.Remove(device);
            device.Bye();
            // Both awaits return indices, and VarDied must come first.
            Assert.True(Await("VarDied uuid:bye-1 " + Parameters) < Await("DeviceRemoved uuid:bye-1"));
            Assert.EndsWith("<UPNPData />", _cydaRia.GetDevices("udn", "uuid:bye-1"));
            Assert.EndsWith("<UPNPData />", _cydaRia.GetServices("udn", "uuid:bye-1"));
            Assert.Equal("0.0.0.0", _cydaRia.GetIPFromKOAndSysaddress("20", "8982"));
        }

        [Fact]
        public void RefreshClearsWithEventsAndSearchesAgainWhileStopIsSilent()
        {
            Device device = Add("uuid:refresh-1");
            Search();
            _cydaRia.Refresh();
            // The second DeviceAdded for the same udn comes from the new search. It must follow
            // the DeviceRemoved that Refresh caused.
            Assert.True(Await("DeviceRemoved uuid:refresh-1") < Await("DeviceAdded <udn>uuid:refresh-1", 2));
            Await("StopWait", 2);
            // The first search's find reports nothing more: each change comes once
            device.Set(Parameters, "Status", "1");
            device.Set(Parameters, "Status", "2");
            Await("VarChanged " + ServiceRow("uuid:refresh-1", "Status", "2"));
            // Set sends each NOTIFY and waits for its answer, and the listener posts the callbacks
            // before it answers. So every call for value 1, from any subscription the device still
            // holds, runs before the call for 2 awaited above, and a duplicate would already be
            // recorded.
            Assert.Single(_events, e => e.StartsWith("VarChanged " + ServiceRow("uuid:refresh-1", "Status", "1")));
            int count = _events.Count;
            _cydaRia.Stop();
            // Stop is expected to raise no event, so the count taken just before it must not
            // change.
            Assert.Equal(count, _events.Count);
            Assert.EndsWith("<UPNPData />", _cydaRia.GetDevices("udn", "uuid:refresh-1"));
        }

        [Fact]
        public void ADeviceArrivingAfterTheSearchOpensAQuietPeriod()
        {
            // 1000 is the lowest value MinWaitTime keeps, as the clamping test shows.
            _cydaRia.MinWaitTime = 1000;
            Search();
            // Started before the device announces itself, so the elapsed time spans from its
            // arrival to the second StopWait.
            Stopwatch quiet = Stopwatch.StartNew();
            Add("uuid:late-1");
            int start = Await("StartWait", 2);
            Assert.True(start < Await("DeviceAdded <udn>uuid:late-1"));
            Assert.True(Await("StopWait", 2) > start);
            // A timer may fire a few milliseconds early against the stopwatch
            Assert.InRange(quiet.ElapsedMilliseconds, 950, 4000);
        }

        [Fact]
        public void LoggingWritesBothFilesUntilItIsTurnedOff()
        {
            Add("uuid:log-1");
            Search();
            string[] files = Directory.GetFiles(Path.Combine(_folder, "log"));
            // Each log file is found by its suffix. Single fails if there is not exactly one file
            // of that kind.
            Assert.Contains("Start searching", File.ReadAllText(files.Single(f => f.EndsWith(".sll.log"))));
            Assert.Contains("New CalraVia Device", File.ReadAllText(files.Single(f => f.EndsWith(".mll.log"))));
            _cydaRia.IsLogging = false;
            // The sizes are taken after logging is turned off. The two lookups that follow must
            // not make either file grow.
            long[] sizes = files.Select(f => new FileInfo(f).Length).ToArray();
            _cydaRia.GetIPFromSysAddress("8982");
            _cydaRia.GetDevicesFromKO("20");
            Assert.Equal(sizes, files.Select(f => new FileInfo(f).Length));
        }

        [Fact]
        public void EachEventHasItsMethodInTheComSourceInterface()
        {
            // The attribute's Value must be exactly the source interface's full name.
            Assert.Equal(typeof(CydaRiaEvents).FullName, typeof(CydaRia).GetCustomAttribute<ComSourceInterfacesAttribute>().Value);
            foreach (EventInfo e in typeof(CydaRia).GetEvents())
            {
                // For every event, the delegate's Invoke parameter types must equal those of the
                // interface method with the same name. If an event has no such method, GetMethod
                // gives null and the test fails.
                Assert.Equal(e.EventHandlerType.GetMethod("Invoke").GetParameters().Select(p => p.ParameterType), typeof(CydaRiaEvents).GetMethod(e.Name).GetParameters().Select(p => p.ParameterType));
            }
        }

        [Fact]
        public void MacAddressesBecomeDashedOrThePlaceholder()
        {
            // A dotted serial is expected with its letters kept as given and its dots turned into
            // dashes. A 12-digit serial with no separators is expected to give the
            // 00-00-00-00-00-00 placeholder.
            Device dotted = Add("uuid:mac-1", serial: "00.1a.2B.3C.4D.5E");
            Add("uuid:mac-2", serial: "001A2B3C4D5E");
            dotted.Set(Parameters, "MacAddress", "00:50:C2:24:06:01");
            Search();
            Assert.Contains("<mac>00-1a-2B-3C-4D-5E</mac>", _cydaRia.GetDevices("udn", "uuid:mac-1"));
            Assert.Contains("<mac>00-00-00-00-00-00</mac>", _cydaRia.GetDevices("udn", "uuid:mac-2"));
            // The MacAddress variable is also rewritten: colons become dashes, and a value that is
            // not an address becomes the placeholder.
            Await("VarChanged " + ServiceRow("uuid:mac-1", "MacAddress", "00-50-C2-24-06-01"));
            dotted.Set(Parameters, "MacAddress", "unknown");
            Await("VarChanged " + ServiceRow("uuid:mac-1", "MacAddress", "00-00-00-00-00-00"));
        }

        [Fact]
        public void AUdnAfterTheServiceListLeavesTheDeviceWithoutServices()
        {
            Device device = Add("uuid:udn-last", udnFirst: false);
            Search();
            Await("DeviceAdded <udn>uuid:udn-last</udn>");
            // With the UDN after serviceList, the device is still reported. But no SUBSCRIBE
            // reaches it, so it has no subscribers.
            Assert.Equal(0, device.Subscribers);
        }

        [Fact]
        public void TheKOListDropsEmptyEntriesAndKeepsAKOWithoutAddress()
        {
            Device device = Add("uuid:split-1");
            // Splitting on semicolons gives 20,8982, an empty entry, 21 and another empty entry.
            // The empty entries are dropped, and 21 is kept with no sysaddress.
            device.Set(Parameters, "KO", "20,8982;;21;");
            Search();
            Await("VarChanged <udn>uuid:split-1");
            Assert.Contains("<udn>uuid:split-1</udn>", _cydaRia.GetDevicesFromKO("21"));
            // KO 21 has no address, so pairing it with 8982 matches nothing. Pairing 20 with 8982
            // still does.
            Assert.Equal("0.0.0.0", _cydaRia.GetIPFromKOAndSysaddress("21", "8982"));
            Assert.Equal("127.0.0.1", _cydaRia.GetIPFromKOAndSysaddress("20", "8982"));
        }

        [Theory]
        [InlineData(500, 1000)]
        [InlineData(45000, 30000)]
        [InlineData(2000, 2000)]
        public void MinWaitTimeIsClampedTo1000To30000(int value, int expected)
        {
            // Each row gives a value set and the value read back: 500 rises to 1000, 45000 falls
            // to 30000, and 2000 is kept.
            _cydaRia.MinWaitTime = value;
            Assert.Equal(expected, _cydaRia.MinWaitTime);
        }
    }
}
