/*
 * Collects a signature. On load it sizes itself and an ink bitmap to FormWidth x FormHeight and
 * fills the who, why and when labels. When a driver is used and both of its exports resolve, it
 * also polls pen packets every 20 ms. Pen packets, scaled to form pixels, and mouse drags both go
 * through AddPoint, which records each point in Signature and draws it onto the bitmap that Paint
 * shows. OK renders the kept points with the control's output settings, while Cancel, or
 * cancelTimer after IntervalTime idle seconds, ends with Cancel. The caller must set SigCtl,
 * Signature, the size and the mode flags before Load runs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SigCtl
{
  // The capture screen that SigCtlUC.CaptureData shows: the signer writes with the pad's pen and/or the mouse.
  public class SigForm : System.Windows.Forms.Form
  {
    // the mouse has no pressure: a pressed button counts as this much
    private const int MousePressure = 256;

    private SigObj.Data _Signature;
    private SigCtlUC _SigCtl;
    /// <summary>
    /// Handle of the driver library whose exports Load resolves; it is read only when WithDriver is
    /// set.
    /// </summary>
    private IntPtr _module;
    private bool _WithDriver;
    private bool _WithMouse;
    private int _intervalTime;
    private int _FormWidth;
    private int _FormHeight;

    private delegate int taggetPackets(ref Packet.PACKETS lpPacket);
    private delegate int taggetDeviceaxis(uint nIndex, ref Packet.AXIS lpOutput);
    private taggetPackets getPackets = null;
    /// <summary>
    /// Coordinate ranges of the pad, filled once in Load and used to scale every packet into form
    /// pixels.
    /// </summary>
    private Packet.AXIS _axisX;
    private Packet.AXIS _axisY;

    /// <summary>
    /// Persistent ink layer that keeps strokes across repaints; Clear wipes it to transparent so
    /// the white form background shows through.
    /// </summary>
    private Bitmap _ink;
    /// <summary>
    /// Whether the last point had pressure. It decides whether the next point joins the last one,
    /// and it lets the packet loop keep the first zero-pressure packet, which ends a stroke.
    /// </summary>
    private bool _penDown;
    private Point _lastPoint;

    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.Label labelWho;
    private System.Windows.Forms.Label labelWhy;
    private System.Windows.Forms.Label labelWhen;
    private System.Windows.Forms.Button btnOK;
    private System.Windows.Forms.Button btnClear;
    private System.Windows.Forms.Button btnCancel;
    private System.Windows.Forms.Timer packetTimer;
    private System.Windows.Forms.Timer cancelTimer;

    public SigObj.Data Signature { get { return _Signature; } set { _Signature = value; } }
    public SigCtlUC SigCtl { get { return _SigCtl; } set { _SigCtl = value; } }
    public IntPtr module { get { return _module; } set { _module = value; } }
    public bool WithDriver { get { return _WithDriver; } set { _WithDriver = value; } }
    public bool WithMouse { get { return _WithMouse; } set { _WithMouse = value; } }
    public int intervalTime { get { return _intervalTime; } set { _intervalTime = value; } }
    public int FormWidth { get { return _FormWidth; } set { _FormWidth = value; } }
    public int FormHeight { get { return _FormHeight; } set { _FormHeight = value; } }

    public SigForm()
    {
      InitializeComponent();
      this.btnOK.Text = MultipleLangString.GetString("OK");
      this.btnClear.Text = MultipleLangString.GetString("Clear");
      this.btnCancel.Text = MultipleLangString.GetString("Cancel");
    }

    private void SigForm_Load(object sender, EventArgs e)
    {
      this.Size = new Size(_FormWidth, _FormHeight);
      // Created here rather than in the constructor because the size is only known once the caller
      // has set it; AddPoint and Paint both depend on it.
      _ink = new Bitmap(_FormWidth, _FormHeight);
      PlaceText(labelWho, _SigCtl.ShowWho, _SigCtl.InputWho);
      PlaceText(labelWhy, _SigCtl.ShowWhy, _SigCtl.InputWhy);
      PlaceText(labelWhen, _SigCtl.ShowWhen, DateTime.Now.ToString(_SigCtl.WhenFormat));
      if (_WithDriver)
      {
        getPackets = DLLWrapper.GetFunctionAddress(_module, "getPackets", typeof(taggetPackets)) as taggetPackets;
        taggetDeviceaxis getDeviceaxis = DLLWrapper.GetFunctionAddress(_module, "getDeviceInfo", typeof(taggetDeviceaxis)) as taggetDeviceaxis;
        // If either export is missing, the pen is never polled and only the mouse, if allowed, can
        // ink.
        if (getPackets != null && getDeviceaxis != null)
        {
          getDeviceaxis(2, ref _axisX);
          getDeviceaxis(3, ref _axisY);
          packetTimer.Start();
        }
      }
      // Zero or less leaves auto-cancel off; for example, 30 gives an Interval of 30000 ms.
      if (_intervalTime > 0)
      {
        cancelTimer.Interval = _intervalTime * 1000;
        cancelTimer.Start();
      }
    }

    private static void PlaceText(Label label, SigObj.Data.ShowText show, string text)
    {
      label.Text = text;
      // Any value other than centre or right falls back to left alignment.
      label.Visible = show != SigObj.Data.ShowText.TxtDontShow;
      if (show == SigObj.Data.ShowText.TxtShowCenter) label.TextAlign = ContentAlignment.MiddleCenter;
      else if (show == SigObj.Data.ShowText.TxtShowRight) label.TextAlign = ContentAlignment.MiddleRight;
      else label.TextAlign = ContentAlignment.MiddleLeft;
    }

    // keeps one pen point as Data.RenderPic reads it ("x,y,p"; p = 0 ends a stroke) and draws it at once
    private void AddPoint(int x, int y, int p)
    {
      _Signature.RowData = x + "," + y + "," + p;
      if (p > 0)
      {
        Point point = new Point(x, y);
        using (Graphics g = Graphics.FromImage(_ink))
        using (Pen pen = new Pen(ColorTranslator.FromOle(_SigCtl.InkColor), 2))
        {
          // The first point of a stroke draws a zero-length line, so a lone tap still leaves a
          // dot; later points join the previous one.
          g.DrawLine(pen, _penDown ? _lastPoint : point, point);
        }
        _lastPoint = point;
        this.Invalidate();
        // Restarting the timer makes auto-cancel count idle time since the last ink, not time
        // since the form opened.
        if (cancelTimer.Enabled)
        {
          cancelTimer.Stop();
          cancelTimer.Start();
        }
      }
      _penDown = p > 0;
    }

    private void packetTimer_Tick(object sender, EventArgs e)
    {
      Packet.PACKETS packet = new Packet.PACKETS();
      // Drains every queued packet on each tick, until getPackets stops returning 1.
      while (getPackets(ref packet) == 1)
      {
        // Packets without pressure are skipped, except the first one after a press, whose zero
        // pressure closes the stroke.
        if (packet.Press > 0 || _penDown)
        {
          // Integer scaling that multiplies before dividing to keep precision: with an X range of
          // 0..10000 and FormWidth 800, X 5000 maps to 5000 * 800 / 10000 = 400.
          AddPoint((packet.X - _axisX.axMin) * _FormWidth / (_axisX.axMax - _axisX.axMin),
            (packet.Y - _axisY.axMin) * _FormHeight / (_axisY.axMax - _axisY.axMin), packet.Press);
        }
      }
    }

    private void SigForm_MouseDown(object sender, MouseEventArgs e)
    {
      if (_WithMouse) AddPoint(e.X, e.Y, MousePressure);
    }

    private void SigForm_MouseMove(object sender, MouseEventArgs e)
    {
      // Moves with no button held add nothing.
      if (_WithMouse && e.Button != MouseButtons.None) AddPoint(e.X, e.Y, MousePressure);
    }

    private void SigForm_MouseUp(object sender, MouseEventArgs e)
    {
      // Only an open stroke is ended, so a release without a press adds no point.
      if (_WithMouse && _penDown) AddPoint(e.X, e.Y, 0);
    }

    private void SigForm_Paint(object sender, PaintEventArgs e)
    {
      if (_ink != null) e.Graphics.DrawImage(_ink, 0, 0);
    }

    private void btnOK_Click(object sender, EventArgs e)
    {
      // The form size goes along with the points, which are kept in form pixels.
      _Signature.RenderBitmap(_SigCtl.outputfilename, _SigCtl.dimensionX, _SigCtl.dimensionY, _SigCtl.mimeType, _SigCtl.InkWidth,
        _SigCtl.InkColor, _SigCtl.inkBackground, _SigCtl.paddingX, _SigCtl.paddingY, _FormWidth, _FormHeight);
      // Repaints the control so it shows the new signature.
      _SigCtl.Invalidate();
      this.DialogResult = DialogResult.OK;
    }

    private void btnClear_Click(object sender, EventArgs e)
    {
      _Signature.Clear();
      using (Graphics g = Graphics.FromImage(_ink))
      {
        g.Clear(Color.Transparent);
      }
      // Without this reset, the next point would join the last point of the wiped stroke.
      _penDown = false;
      this.Invalidate();
    }

    private void cancelTimer_Tick(object sender, EventArgs e)
    {
      // Reached only after IntervalTime seconds with no ink, because each point restarts this
      // timer.
      this.DialogResult = DialogResult.Cancel;
    }

    private void SigForm_FormClosed(object sender, FormClosedEventArgs e)
    {
      // Stops both timers so that neither polls the driver nor sets DialogResult on a closed form.
      packetTimer.Stop();
      cancelTimer.Stop();
    }

    protected override void Dispose(bool disposing)
    {
      // components owns the two timers.
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.labelWho = new System.Windows.Forms.Label();
      this.labelWhy = new System.Windows.Forms.Label();
      this.labelWhen = new System.Windows.Forms.Label();
      this.btnOK = new System.Windows.Forms.Button();
      this.btnClear = new System.Windows.Forms.Button();
      this.btnCancel = new System.Windows.Forms.Button();
      this.packetTimer = new System.Windows.Forms.Timer(this.components);
      this.cancelTimer = new System.Windows.Forms.Timer(this.components);
      this.SuspendLayout();
      // 
      // labelWho
      // 
      this.labelWho.BackColor = System.Drawing.Color.Transparent;
      this.labelWho.Dock = System.Windows.Forms.DockStyle.Top;
      this.labelWho.Name = "labelWho";
      this.labelWho.Size = new System.Drawing.Size(800, 24);
      // 
      // labelWhy
      // 
      this.labelWhy.BackColor = System.Drawing.Color.Transparent;
      this.labelWhy.Dock = System.Windows.Forms.DockStyle.Top;
      this.labelWhy.Name = "labelWhy";
      this.labelWhy.Size = new System.Drawing.Size(800, 24);
      // 
      // labelWhen
      // 
      this.labelWhen.BackColor = System.Drawing.Color.Transparent;
      this.labelWhen.Dock = System.Windows.Forms.DockStyle.Top;
      this.labelWhen.Name = "labelWhen";
      this.labelWhen.Size = new System.Drawing.Size(800, 24);
      // 
      // btnOK
      // 
      this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.btnOK.Location = new System.Drawing.Point(551, 565);
      this.btnOK.Name = "btnOK";
      this.btnOK.Size = new System.Drawing.Size(75, 23);
      this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
      // 
      // btnClear
      // 
      this.btnClear.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.btnClear.Location = new System.Drawing.Point(632, 565);
      this.btnClear.Name = "btnClear";
      this.btnClear.Size = new System.Drawing.Size(75, 23);
      this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
      // 
      // btnCancel
      // 
      this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.btnCancel.Location = new System.Drawing.Point(713, 565);
      this.btnCancel.Name = "btnCancel";
      this.btnCancel.Size = new System.Drawing.Size(75, 23);
      // 
      // packetTimer
      // 
      this.packetTimer.Interval = 20;
      this.packetTimer.Tick += new System.EventHandler(this.packetTimer_Tick);
      // 
      // cancelTimer
      // 
      this.cancelTimer.Tick += new System.EventHandler(this.cancelTimer_Tick);
      // 
      // SigForm
      // 
      this.BackColor = System.Drawing.Color.White;
      this.CancelButton = this.btnCancel;
      this.ClientSize = new System.Drawing.Size(800, 600);
      this.Controls.Add(this.btnOK);
      this.Controls.Add(this.btnClear);
      this.Controls.Add(this.btnCancel);
      this.Controls.Add(this.labelWhen);
      this.Controls.Add(this.labelWhy);
      this.Controls.Add(this.labelWho);
      this.DoubleBuffered = true;
      this.Name = "SigForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
      this.Text = "SigForm";
      this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.SigForm_FormClosed);
      this.Load += new System.EventHandler(this.SigForm_Load);
      this.Paint += new System.Windows.Forms.PaintEventHandler(this.SigForm_Paint);
      this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.SigForm_MouseDown);
      this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.SigForm_MouseMove);
      this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.SigForm_MouseUp);
      this.ResumeLayout(false);
    }
  }
}
