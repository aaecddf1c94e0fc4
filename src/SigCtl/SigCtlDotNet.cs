/*
 * A COM-visible Windows Forms control that captures a handwritten signature through a native
 * VIEW_SIGN.dll and a maximized SigForm, then paints the stored result. CaptureData loads the DLL,
 * asks it whether the device is busy, and takes a named mutex so a second capture is refused while
 * one is open. It then fills in defaults and shows the form modally, handing it this control, the
 * DLL handle and the shared Signature object. The Paint handler rebuilds the image from
 * Signature.SigText, and getDecodeSigText returns the decompressed bytes as Base64.
 */
using System;
using System.Threading;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SigObj;
using Microsoft.Win32;
using System.Resources;
using System.Reflection;

namespace SigCtl
{
  [Guid("9F2FAE8A-8091-4855-85F6-A44905370829")]
  [ComVisible(true)] 
  public class SigCtlUC : System.Windows.Forms.UserControl, IObjectSafety
  {
    #region Define Variable

    /// <summary>
    /// Handed to the capture form in CaptureData and decoded by the Paint handler.
    /// </summary>
    private SigObj.Data _Signature = new SigObj.Data();

    private string _outputfilename = "";
    /// <summary>
    /// Defaults to image/bmp, so the image/tiff fallback in CaptureData applies only after a caller
    /// sets this to an empty string.
    /// </summary>
    private string _mimeType = "image/bmp";
    private int _dimensionX;
    private int _dimensionY;
    private int _inkBackground;

    private int _paddingX;
    private int _paddingY;

    private int _BackColor = System.Drawing.ColorTranslator.ToOle(System.Drawing.SystemColors.Window);
    private int _BackStyle;
    private int _BorderColor = System.Drawing.ColorTranslator.ToOle(System.Drawing.SystemColors.WindowFrame);
    private int _BorderStyle;
    private bool _BorderVisible = true;
    private int _BorderWidth = 1;
    private string _Caption = "";
    private short _CtlPadding = 2;
    private SigObj.Data.DisplayMode _DisplayMode;
    private int _ForeColor = System.Drawing.ColorTranslator.ToOle(System.Drawing.SystemColors.WindowText);
    private int _InkColor = System.Drawing.ColorTranslator.ToOle(System.Drawing.SystemColors.WindowText);
    private float _InkWidth = 1;
    private string _InputData = "";
    private string _InutSignature = "";
    private string _InputWho = "";
    private string _InputWhy = "";
    private SigObj.Data.ShowText _ShowWhen;
    private SigObj.Data.ShowText _ShowWho;
    private SigObj.Data.ShowText _ShowWhy;
    private string _WhenFormat = "F";
    private short _Zoom = 100;

    private bool _autoCancel;
    private int _intervalTime;

    private bool driver = true;
    private bool withMouse = true;

    private SigForm sf=null;
    /// <summary>
    /// Static, so it is shared by every instance in the process; CaptureData sets it when it
    /// creates the named mutex and clears it after an OK or Cancel result.
    /// </summary>
    private static Mutex _mutex = null;
    /// <summary>
    /// Matches the DLL's getDeviceInfo export; CaptureData passes index 1 and treats the bool
    /// written back as a busy flag.
    /// </summary>
    private delegate int taggetDevicestatus(uint nIndex, ref bool lpOutput);
    private taggetDevicestatus getDevicestatus = null;

    private System.ComponentModel.IContainer components = null;
    #endregion

    public SigCtlUC()
    {
      InitializeComponent();
    }

    public void GetInterfaceSafetyOptions(int riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
    {
      // it loads VIEW_SIGN.dll and writes outputfilename: not safe for untrusted callers or data
      pdwSupportedOptions = 0;
      pdwEnabledOptions = 0;
    }

    /// <summary>
    /// Any nonzero enabled-options request throws with E_FAIL, so a host asking to mark the control
    /// safe gets an error, while a request of zero succeeds.
    /// </summary>
    public void SetInterfaceSafetyOptions(int riid, int pdwSupportedOptions, int pdwEnabledOptions)
    {
      if (pdwEnabledOptions != 0)
        throw new COMException("SigCtl is not safe for untrusted callers or data", unchecked((int)0x80004005));
    }

    #region "Property"

    public void AboutBox()
    {
      SigCtlAboutBox About = new SigCtlAboutBox();
      About.Show();
    }

    // return a capture result
    public SigObj.Data.CaptureResult CaptureData(string Who, string Why, SigObj.Hash hash)
    //數位簽名
    {
      // Who, Why and the hash are written to the shared Signature before the DLL is loaded; if the
      // device is free, the object then goes through Clear() before InputWho and InputWhy are
      // copied from it.
      this._Signature.Who = Who;
      this._Signature.Why = Why;
      _Signature.HashString = hash.HashString; 

      // The DLL is looked for beside this assembly's file, not in the working directory; a zero
      // handle shows that folder and returns CaptureError.
      IntPtr hModule = DLLWrapper.LoadLibrary(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\VIEW_SIGN.dll");
      if (hModule == IntPtr.Zero)
      {
        System.Windows.Forms.MessageBox.Show("DLL not found!!!, startup path = " + System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));
        return SigObj.Data.CaptureResult.CaptureError;
      }
      getDevicestatus = DLLWrapper.GetFunctionAddress(hModule, "getDeviceInfo", typeof(taggetDevicestatus)) as taggetDevicestatus;
      if (getDevicestatus == null)
      {
          return SigObj.Data.CaptureResult.CaptureError;
      }

      bool deviceBusy = false;
      // The return value is ignored and only deviceBusy decides: true skips everything and returns
      // CaptureError.
      getDevicestatus(1, ref deviceBusy);
      if (deviceBusy == false)
      {
        _Signature.Clear();
        this.Refresh();
        //允許不同人同時使用-----------------------------------------------------
        bool createNew = true;
        // Asks for initial ownership; createNew is false when the name already exists, and the
        // local handle is then closed without a release and capture is refused.
        _mutex = new Mutex(true, "SigForm", out createNew);

        if (!createNew)
        {
          _mutex.Close();
          _mutex = null;
          System.Windows.Forms.MessageBox.Show("請先結束上一個簽名動作!");
          return SigObj.Data.CaptureResult.CaptureError;
        }

        sf = new SigForm();
        sf.Signature = this._Signature;
        ShowWhen = SigObj.Data.ShowText.TxtShowLeft;
        ShowWho = SigObj.Data.ShowText.TxtShowLeft;
        ShowWhy = SigObj.Data.ShowText.TxtShowLeft;
        InputWho = _Signature.Who;
        InputWhy = _Signature.Why;

        // Zero or empty settings are replaced before the form opens: on a 227 by 132 control,
        // dimensionX 0 becomes 227, and a zero inkBackground becomes 0xFFFFFF.
        if (dimensionX == 0) dimensionX = this.Width;
        if (dimensionY == 0) dimensionY = this.Height;
        if (mimeType == "") mimeType = "image/tiff";
        if (inkBackground == 0) inkBackground = 0xFFFFFF;
        if (InkColor == 0) InkColor = 0x000000;
        sf.SigCtl = this;
        sf.module = hModule;
        sf.WithDriver = driver;
        sf.WithMouse = withMouse;
        // The interval reaches the form only when AutoCancel is set; otherwise sf.intervalTime is
        // left untouched.
        if (_autoCancel)
        {
          sf.intervalTime = _intervalTime;
        }
        sf.WindowState = FormWindowState.Maximized;

        int _left = 0;
        int _width = 0;
        int _height = 0;

        // Picks the screen whose working area starts furthest right, beginning with the first
        // screen's size and left 0 and replacing it only for a strictly larger Left. With screens
        // at Left 0 and 1920 the form goes to 1920; if no Left is positive, it stays at 0 with the
        // first screen's size.
        Screen[] sc;
        sc = Screen.AllScreens;

        _width = sc[0].WorkingArea.Width;
        _height = sc[0].WorkingArea.Height;

        foreach (Screen sci in sc)
        {
          if (_left < sci.WorkingArea.Left)
          {
            _left = sci.WorkingArea.Left;
            _width = sci.WorkingArea.Width;
            _height = sci.WorkingArea.Height;
          }
        }
        sf.Left = _left;
        sf.FormWidth = _width;
        sf.FormHeight = _height;
        //----------------------------------------

        sf.ShowInTaskbar = !sf.ShowInTaskbar;
        // The preceding line inverts the form's current taskbar setting. ShowDialog blocks until
        // the form closes, and its DialogResult picks the outcome; only OK and Cancel release and
        // close the mutex.
        sf.ShowDialog();
        if (sf.DialogResult == DialogResult.OK)
        {
          _mutex.ReleaseMutex();
          _mutex.Close();
          _mutex = null;
          return SigObj.Data.CaptureResult.CaptureOK;
        }
        else if (sf.DialogResult == DialogResult.Cancel)
        {
          _mutex.ReleaseMutex();
          _mutex.Close();
          _mutex = null;
          return SigObj.Data.CaptureResult.CaptureCancel;
        }
        else
        {
          return SigObj.Data.CaptureResult.CaptureError;
        }
      }
      else
      {
        return SigObj.Data.CaptureResult.CaptureError;
      }
    }

    /// <summary>
    /// Decompresses SigData, the same bytes the Paint handler draws from, and returns them as
    /// Base64 text.
    /// </summary>
    public string getDecodeSigText()
    {
      byte[] ba = _Signature.Decompress(_Signature.SigData);
      return Convert.ToBase64String(ba);
    }

    public bool Driver
    {
      get { return driver; }
      set { driver = value; }
    }

    public bool WithMouse
    {
      get { return withMouse; }
      set { withMouse = value; }
    }

    public string outputfilename
    {
      get { return _outputfilename; }
      set { _outputfilename = value; }
    }

    public int dimensionX
    {
      get { return _dimensionX; }
      set { _dimensionX = value; }
    }
    public int dimensionY
    {
      get { return _dimensionY; }
      set { _dimensionY = value; }
    }
    /// <summary>
    /// Stored lowercased, so "Image/BMP" reads back as "image/bmp".
    /// </summary>
    public string mimeType
    {
      get { return _mimeType; }
      set { _mimeType = value.ToLower(); }
    }
    public int inkBackground
    {
      get { return _inkBackground; }
      set { _inkBackground = value; }
    }
    public int paddingX
    {
      get { return _paddingX; }
      set { _paddingX = value; }
    }
    public int paddingY
    {
      get { return _paddingY; }
      set { _paddingY = value; }
    }

    public int BackColor
    {
      get { return this._BackColor; }
      set { this._BackColor = value; }
    }

    public int BackStyle
    {
      get { return this._BackStyle; }
      set { this._BackStyle = value; }
    }

    public int BorderColor
    {
      get { return this._BorderColor; }
      set { this._BorderColor = value; }
    }

    public int BorderStyle
    {
      get { return this._BorderStyle; }
      set { this._BorderStyle = value; }
    }

    public bool BorderVisible
    {
      get { return this._BorderVisible; }
      set { this._BorderVisible = value; }
    }

    public int BorderWidth
    {
      get { return this._BorderWidth; }
      set { this._BorderWidth = value; }
    }

    public string Caption
    {
      get { return this._Caption; }
      set { this._Caption = value; }
    }

    public short CtlPadding
    {
      get { return this._CtlPadding; }
      set { this._CtlPadding = value; }
    }

    public SigObj.Data.DisplayMode DisplayMode
    {
      get { return this._DisplayMode; }
      set { this._DisplayMode = value; }
    }

    public int ForeColor
    {
      get { return this._ForeColor; }
      set { this._ForeColor = value; }
    }

    public int InkColor
    {
      get { return this._InkColor; }
      set { this._InkColor = value; }
    }

    /// <summary>
    /// Clamped to 0.7 through 2: 5 becomes 2, 0.5 becomes 0.7, and 1.2 is kept.
    /// </summary>
    public float InkWidth
    {
      get { return this._InkWidth; }
      set
      {
        float _w = value;
        if (value >= 2) _w = 2;
        if (value <= .7) _w = .7F;
        this._InkWidth = _w;
      }
    }

    public string InputData
    {
      get { return this._InputData; }
      set { this._InputData = value; }
    }

    public string InutSignature
    {
      get { return this._InutSignature; }
      set { this._InutSignature = value; }
    }

    public string InputWho
    {
      get { return this._InputWho; }
      set { this._InputWho = value; }
    }

    public string InputWhy
    {
      get { return this._InputWhy; }
      set { this._InputWhy = value; }
    }

    public SigObj.Data.ShowText ShowWhen
    {
      get { return this._ShowWhen; }
      set { this._ShowWhen = value; }
    }

    public SigObj.Data.ShowText ShowWho
    {
      get { return this._ShowWho; }
      set { this._ShowWho = value; }
    }

    public SigObj.Data.ShowText ShowWhy
    {
      get { return this._ShowWhy; }
      set { this._ShowWhy = value; }
    }

    public SigObj.Data Signature
    {
      get { return this._Signature; }
      set { this._Signature = value; }
    }

    public string WhenFormat
    {
      get { return this._WhenFormat; }
      set { this._WhenFormat = value; }
    }

    public short Zoom
    {
      get { return this._Zoom; }
      set { this._Zoom = value; }
    }

    public bool AutoCancel
    {
      get { return this._autoCancel; }
      set { this._autoCancel = value; }
    }
    
    public int IntervalTime
    {
      get { return this._intervalTime; }
      set { this._intervalTime = value; }
    }
    #endregion
    private void SigCtlUC_Paint(object sender, PaintEventArgs e)
    {
      // SigText may be followed by "[hash]" and a hash string: "X[hash]H" sets HashString to H and
      // decodes X, while text without the marker clears HashString. The first part is decrypted
      // with strKey into Base64 text, decoded into SigData, decompressed, and drawn at the
      // control's top-left corner.
      if (_Signature.SigText != "")
      {
        string[] parts = _Signature.SigText.Split(new string[] { "[hash]" }, System.StringSplitOptions.None);
        if (parts.Length > 1)
        {
          _Signature.HashString = parts[1];
        }
        else
        {
          _Signature.HashString = "";
        }
       
        _Signature.SigData = System.Convert.FromBase64String(_Signature.Decrypt(parts[0], _Signature.strKey));
        MemoryStream stream = new MemoryStream(_Signature.Decompress(_Signature.SigData));
        Image image = Image.FromStream(stream);
        e.Graphics.DrawImage(image, 0, 0);
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Sets the default 227 by 132 size and wires the Paint handler, which is what makes a stored
    /// signature visible.
    /// </summary>
    private void InitializeComponent()
    {
      this.SuspendLayout();
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.AutoScroll = true;
      this.Name = "SigCtlUC";
      this.Size = new System.Drawing.Size(227, 132);
      this.Paint += new System.Windows.Forms.PaintEventHandler(this.SigCtlUC_Paint);
      this.ResumeLayout(false);
    }
  }
}
