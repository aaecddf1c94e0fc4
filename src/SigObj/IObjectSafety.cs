/*
 * Declares the COM IObjectSafety interface on IUnknown, which Data implements; the order of its
 * methods defines the vtable slots and must stay as it is.
 */
using System.Runtime.InteropServices;

namespace SigObj
{
    [System.Runtime.InteropServices.ComImport]
    [GuidAttribute("E81A9C30-AE4E-4D68-AF69-5F4D3929534C")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectSafety
    {

        void GetInterfaceSafetyOptions(int riid, out int pdwSupportedOptions, out int pdwEnabledOptions);

        void SetInterfaceSafetyOptions(int riid, int pdwSupportedOptions, int pdwEnabledOptions);
    }
}
