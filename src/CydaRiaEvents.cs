using System.Runtime.InteropServices;

namespace CalraVia.Common.CydaRia
{
    /// <summary>
    /// COM source interface of CydaRia: a page's script receives CydaRia's events through it. Each
    /// method has the name and the parameters of one event.
    /// </summary>
    [Guid("76FDFE22-0C27-416B-877B-54CBF0784B04"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface CydaRiaEvents
    {
        [DispId(1)]
        void StartWait();
        [DispId(2)]
        void StopWait();
        [DispId(3)]
        void DeviceAdded(string info);
        [DispId(4)]
        void DeviceRemoved(string udn);
        [DispId(5)]
        void VarChanged(string info);
        [DispId(6)]
        void VarDied(string udn, string service);
    }
}
