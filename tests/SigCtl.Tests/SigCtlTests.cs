/*
 * Exercises SigCtlUC end to end. Each test names a packet file through VIEW_SIGN_PACKETS, then
 * CaptureData blocks while a polling timer finds the capture window and plays the signer by
 * clicking buttons or raising mouse events. Results are checked through the returned
 * CaptureResult, the SigText and its hash, and the decoded picture, using the pixel helpers in
 * SigObjTests. Other tests cover painting a stored signature, refusal of a second capture,
 * captions per culture, the About box and the property rules.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SigCtl;
using SigObj;
using Xunit;

public class SigCtlTests
{
  // a stroke across the middle of the pad (X 0..10000, Y 0..6000 in the stand-in driver), then the pen lifted
  const string MiddleStroke = "1 1000 3000 600\n1 5000 3000 600\n1 9000 3000 600\n0 9000 3000 0\n";

  /// <summary>
  /// Sets a process-wide variable, so it holds for every later control until another test changes
  /// it; an empty string gives a file with no packets.
  /// </summary>
  static void UsePackets(string packets)
  {
    string file = Path.GetTempFileName();
    File.WriteAllText(file, packets);
    Environment.SetEnvironmentVariable("VIEW_SIGN_PACKETS", file);
  }

  /// <summary>
  /// Find searches nested controls too. PerformClick raises Click as a user click would, and a
  /// button with a DialogResult closes the form.
  /// </summary>
  static void Press(Form form, string button)
  {
    ((Button)form.Controls.Find(button, true)[0]).PerformClick();
  }

  // runs CaptureData as a page does; once a window of type T is open, the signer acts on it
  static Data.CaptureResult Capture<T>(SigCtlUC ctl, Hash hash, Action<T> signer) where T : Form
  {
    // CaptureData blocks until its window closes, so the signer has to run from a timer that ticks
    // on the same thread while that window is open; it polls every 300 ms.
    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    timer.Interval = 300;
    timer.Tick += delegate
    {
      T form = Application.OpenForms.OfType<T>().FirstOrDefault();
      if (form == null) return;
      // Stopped before the signer runs, so the signer acts only once even if the window stays
      // open.
      timer.Stop();
      signer(form);
    };
    timer.Start();
    try
    {
      return ctl.CaptureData("Alice", "Approve", hash);
    }
    finally
    {
      // Disposed in every case, so a timer whose form never appeared cannot act on a window from a
      // later test.
      timer.Dispose();
    }
  }

  static Hash DocumentHash()
  {
    Hash hash = new Hash();
    hash.Add("the contract");
    return hash;
  }

  static Bitmap Decoded(SigCtlUC ctl)
  {
    // getDecodeSigText returns the image as Base64, which is turned back into a Bitmap so its
    // pixels can be checked.
    return new Bitmap(new MemoryStream(Convert.FromBase64String(ctl.getDecodeSigText())));
  }

  [Fact]
  public void PadStrokesAndOkGiveASignedSignature()
  {
    UsePackets(MiddleStroke);
    SigCtlUC ctl = new SigCtlUC();
    Hash hash = DocumentHash();
    // The signer only presses OK; the ink comes from the packet file.
    Assert.Equal(Data.CaptureResult.CaptureOK, Capture<SigForm>(ctl, hash, form => Press(form, "btnOK")));
    Assert.EndsWith("[hash]" + hash.HashString, ctl.Signature.SigText);
    Assert.Equal(Data.SignedData.DataGood, ctl.Signature.CheckSignedData(hash));
    Bitmap image = Decoded(ctl);
    // With default settings, the picture is the same size as the control.
    Assert.Equal(ctl.Size, image.Size);
    // The stroke runs at Y 3000 of 0..6000, half way down, so there is ink on the centre row but
    // none a fifth of the way down.
    Assert.True(SigObjTests.Ink(image, ctl.Width / 2, ctl.Height / 2));
    Assert.False(SigObjTests.Ink(image, ctl.Width / 2, ctl.Height / 5));
  }

  [Fact]
  public void MouseInkAndClearWipesIt()
  {
    UsePackets("");
    SigCtlUC ctl = new SigCtlUC();
    // Turning the driver off leaves the mouse as the only input.
    ctl.Driver = false;
    ctl.dimensionX = 200;
    ctl.dimensionY = 100;
    // The mouse handlers are protected, so they are reached through reflection; calling them
    // raises the form's Mouse events.
    MethodInfo[] mouse = new[] { "OnMouseDown", "OnMouseMove", "OnMouseUp" }
      .Select(name => typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)).ToArray();
    Action<SigForm> drag = form =>
    {
      int y = form.FormHeight / 2;
      // Press at a tenth of the width, drag to nine tenths along the middle row, then release:
      // this gives two inked points and a closing zero-pressure point.
      mouse[0].Invoke(form, new object[] { new MouseEventArgs(MouseButtons.Left, 1, form.FormWidth / 10, y, 0) });
      mouse[1].Invoke(form, new object[] { new MouseEventArgs(MouseButtons.Left, 0, form.FormWidth * 9 / 10, y, 0) });
      mouse[2].Invoke(form, new object[] { new MouseEventArgs(MouseButtons.Left, 1, form.FormWidth * 9 / 10, y, 0) });
    };
    Assert.Equal(Data.CaptureResult.CaptureOK, Capture<SigForm>(ctl, DocumentHash(), form => { drag(form); Press(form, "btnOK"); }));
    // The output is 200 x 100, so the centre (100, 50) should carry ink.
    Assert.True(SigObjTests.Ink(Decoded(ctl), 100, 50));

    // Clear after the same drag drops both the points and the drawn ink, so OK renders no ink at
    // the centre.
    Assert.Equal(Data.CaptureResult.CaptureOK, Capture<SigForm>(ctl, DocumentHash(), form => { drag(form); Press(form, "btnClear"); Press(form, "btnOK"); }));
    Assert.False(SigObjTests.Ink(Decoded(ctl), 100, 50));
  }

  [Fact]
  public void CancelAndAutoCancelAnswerCaptureCancel()
  {
    UsePackets(MiddleStroke);
    SigCtlUC ctl = new SigCtlUC();
    Assert.Equal(Data.CaptureResult.CaptureCancel, Capture<SigForm>(ctl, DocumentHash(), form => Press(form, "btnCancel")));
    // A cancelled capture leaves no SigText.
    Assert.Equal("", ctl.Signature.SigText);

    ctl.AutoCancel = true;
    ctl.IntervalTime = 1;
    Stopwatch watch = Stopwatch.StartNew();
    // There is no signer, so only the auto-cancel timer can close the form, after one second with
    // no ink; the five-second upper bound allows for a slow start.
    Assert.Equal(Data.CaptureResult.CaptureCancel, ctl.CaptureData("Alice", "Approve", DocumentHash()));
    Assert.InRange(watch.Elapsed.TotalSeconds, 1, 5);
  }

  [Fact]
  public void ASecondCaptureAtOnceIsRefused()
  {
    UsePackets("");
    // Owning a mutex with the name SigForm makes CaptureData answer CaptureError. Capture<Form>
    // closes any window that does open, so the test cannot hang.
    using (Mutex running = new Mutex(true, "SigForm"))
    {
      Assert.Equal(Data.CaptureResult.CaptureError, Capture<Form>(new SigCtlUC(), DocumentHash(), form => form.Close()));
      // Released before disposal because this thread owns it.
      running.ReleaseMutex();
    }
  }

  [Fact]
  public void PaintShowsAStoredSigText()
  {
    Data stored = SigObjTests.Signed("HASH");
    // Picture is called so that SigText holds a rendered image before the control receives it.
    stored.Picture(200, 100, "image/png", 1, 0, 0xFFFFFF, 0, 0, 200, 100);
    SigCtlUC ctl = new SigCtlUC();
    ctl.Signature.SigText = stored.SigText;
    Bitmap shown = new Bitmap(ctl.Width, ctl.Height);
    ctl.DrawToBitmap(shown, new Rectangle(0, 0, ctl.Width, ctl.Height));
    Assert.True(SigObjTests.Ink(shown, 100, 50));
    Assert.False(SigObjTests.Ink(shown, 100, 10));
    // The hash after the [hash] marker is read back from the assigned SigText.
    Assert.Equal("HASH", ctl.Signature.HashString);
  }

  [Theory]
  [InlineData("en-US", "OK", "Clear", "Cancel")]
  [InlineData("zh-TW", "確定", "清除", "取消")]
  [InlineData("zh-CN", "确定", "清除", "取消")]
  public void CaptionsFollowTheCulture(string culture, string ok, string clear, string cancel)
  {
    CultureInfo before = Thread.CurrentThread.CurrentCulture;
    // The captions are set in the SigForm constructor, so the form is built after the culture
    // changes; finally restores the culture for the other tests.
    Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
    try
    {
      SigForm form = new SigForm();
      Assert.Equal(new[] { ok, clear, cancel }, new[] { "btnOK", "btnClear", "btnCancel" }.Select(name => form.Controls.Find(name, true)[0].Text));
    }
    finally
    {
      Thread.CurrentThread.CurrentCulture = before;
    }
  }

  [Fact]
  public void AboutBoxShowsProductAndVersion()
  {
    new SigCtlUC().AboutBox();
    // AboutBox returns while the box is still open, so it is found among the open forms; Single
    // also proves that only one box was opened.
    SigCtlAboutBox about = Application.OpenForms.OfType<SigCtlAboutBox>().Single();
    string[] texts = about.Controls.Cast<Control>().Select(control => control.Text).ToArray();
    Assert.Contains("SigCtl", texts);
    Assert.Contains("Version " + typeof(SigCtlUC).Assembly.GetName().Version, texts);
    Press(about, "okButton");
    Assert.Empty(Application.OpenForms.OfType<SigCtlAboutBox>());
  }

  [Fact]
  public void PropertyBagKeepsItsRules()
  {
    SigCtlUC ctl = new SigCtlUC();
    // mimeType is stored in lower case. InkWidth 5 reads back as 2 and 0.1 reads back as 0.7,
    // while 1.5 is kept as set.
    ctl.mimeType = "IMAGE/PNG";
    Assert.Equal("image/png", ctl.mimeType);
    ctl.InkWidth = 5;
    Assert.Equal(2, ctl.InkWidth);
    ctl.InkWidth = 0.1F;
    Assert.Equal(0.7F, ctl.InkWidth);
    ctl.InkWidth = 1.5F;
    Assert.Equal(1.5F, ctl.InkWidth);
  }
}
