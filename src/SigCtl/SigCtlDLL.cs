/*
 * Supporting pieces for the signature control. One lookup picks a resource set from the current
 * thread's culture and returns a localized string. Wrappers over Kernel32 LoadLibrary,
 * GetProcAddress and FreeLibrary turn an exported function or a raw address into a managed
 * delegate of a given type. The file also holds two plain structs for pen packet and axis range
 * values, and the COM object-safety flag constants.
 */
using System;
using System.Threading;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Resources;
using SigObj;

namespace SigCtl
{
  internal class MultipleLangString
  {
    private static string m_Language = "";
    /// <summary>
    /// The culture is read on every call and compared lowercased, so "zh-TW" matches "zh-tw", while
    /// any other name, such as "zh-HK", falls back to the English set. Any exception is logged and
    /// returns the empty string. A key missing from the set yields null from
    /// ResourceManager.GetString.
    /// </summary>
    public static string GetString(string str)
    {
      m_Language = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
      m_Language = m_Language.ToLower();

      string _str = "";
      try
      {
        ResourceManager resManager;
        if (m_Language == "zh-tw")
        {
          resManager = new ResourceManager("SigCtl.Strings.Resource_zh_tw",typeof(SigCtl.Strings.Resource_zh_tw).Assembly);
        }
        else if (m_Language == "zh-cn")
        {
          resManager = new ResourceManager("SigCtl.Strings.Resource_zh_cn", typeof(SigCtl.Strings.Resource_zh_cn).Assembly);
        }
        else
        {
          resManager = new ResourceManager("SigCtl.Strings.Resource_en", typeof(SigCtl.Strings.Resource_en).Assembly);
        }

        System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.CreateSpecificCulture(m_Language);
        _str = resManager.GetString(str, ci);
      }
      catch
      {
        SigObj.WriteLog.Write_Log("load language fail");
      }
      
      return _str;
    }
  }

  internal class DLLWrapper
  {
    [DllImport("Kernel32", EntryPoint = "LoadLibrary")]
    public static extern IntPtr LoadLibrary(string fileName);

    [DllImport("Kernel32", EntryPoint = "GetProcAddress")]
    public static extern IntPtr GetProcAddress(IntPtr handle, string funcname);

    [DllImport("Kernel32", EntryPoint = "FreeLibrary")]
    public static extern int FreeLibrary(IntPtr handle);

    /// <summary>
    /// Returns null when the export is not found, so callers test an as-cast result for null rather
    /// than catching an exception.
    /// </summary>
    public static Delegate GetFunctionAddress(IntPtr dllModule, string functionName, System.Type t)
    {//handle: 方法記憶體位置,functionName: 方法名稱,Type t: 回傳type
      IntPtr procAddress = GetProcAddress(dllModule, functionName); //取得說明的location
      if (procAddress == IntPtr.Zero)
      {
        return null;
      }
      else
      {
        return Marshal.GetDelegateForFunctionPointer(procAddress, t);
      }
    }

    public static Delegate GetDelegateFromIntPtr(IntPtr address, System.Type t)
    {
      if (address == IntPtr.Zero)
      {
        return null;
      }
      else
      {
        return Marshal.GetDelegateForFunctionPointer(address, t);
      }
    }
    
    /// <summary>
    /// Wraps a 32-bit integer address in IntPtr; zero yields null, as in the IntPtr overload.
    /// </summary>
    public static Delegate GetDelegateFromIntPtr(int address, System.Type t)
    {
      if (new IntPtr(address) == IntPtr.Zero)
      {
        return null;
      }
      else
      {
        return Marshal.GetDelegateForFunctionPointer(new IntPtr(address), t);
      }
    }
  }

  internal class Packet
  {
    public struct PACKETS
    {
      public int btn;
      public int X;
      public int Y;
      public int Press;
    }

    public struct AXIS
    {
      public int axMin;
      public int axMax;
    }
  }

  /// <summary>
  /// 解決 Visual Basic 跨應用程式定義「安全性布林旗標」。
  /// </summary>
  public class IObjectSafetyEnums
  {
    /// <summary>
    /// Bit flags; SigCtlUC reports neither as supported and refuses any request to enable them.
    /// </summary>
    public const int INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001;
    public const int INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002;
  }
}
