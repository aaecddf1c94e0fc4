/*
 * Shows a form holding the signature control and wires the Sign and About buttons to it. Sign
 * hashes the document text, asks the control to capture a signature over that hash, and writes the
 * results to the console.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SigCtlHost
{
  // Does a hosting web page's part: a form holding the control, Sign and About.
  // Usage: SigCtlHost WHO WHY DOCUMENT-TEXT OUTPUT-FILE (.png, .tiff or .bmp)
  public class HostForm : System.Windows.Forms.Form
  {
    private string[] _args;
    private SigCtl.SigCtlUC sigCtl;
    private System.Windows.Forms.Button btnSign;
    private System.Windows.Forms.Button btnAbout;

    public HostForm(string[] args)
    {
      InitializeComponent();
      _args = args;
    }

    [STAThread]
    static void Main(string[] args)
    {
      // Any argument count other than four prints usage and exits before a form is built, so the
      // handlers can index _args[0] to _args[3] directly.
      if (args.Length != 4)
      {
        Console.WriteLine("usage: SigCtlHost WHO WHY DOCUMENT-TEXT OUTPUT-FILE");
        return;
      }
      Application.Run(new HostForm(args));
    }

    private void btnSign_Click(object sender, EventArgs e)
    {
      SigObj.Hash hash = new SigObj.Hash();
      hash.Add(_args[2]);
      sigCtl.outputfilename = _args[3];
      // The MIME type comes from the output file's extension: "out.png" gives ".png", trimmed to
      // "png", so "image/png".
      sigCtl.mimeType = "image/" + Path.GetExtension(_args[3]).TrimStart('.');
      SigObj.Data.CaptureResult result = sigCtl.CaptureData(_args[0], _args[1], hash);
      Console.WriteLine(result);
      Console.WriteLine(sigCtl.Signature.CheckSignedData(hash));
      if (result == SigObj.Data.CaptureResult.CaptureOK)
      {
        Console.WriteLine(sigCtl.getDecodeSigText().Length);
      }
    }

    private void btnAbout_Click(object sender, EventArgs e)
    {
      sigCtl.AboutBox();
    }

    private void InitializeComponent()
    {
      this.sigCtl = new SigCtl.SigCtlUC();
      this.btnSign = new System.Windows.Forms.Button();
      this.btnAbout = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // sigCtl
      // 
      this.sigCtl.Location = new System.Drawing.Point(12, 12);
      this.sigCtl.Name = "sigCtl";
      this.sigCtl.Size = new System.Drawing.Size(300, 150);
      // 
      // btnSign
      // 
      this.btnSign.Location = new System.Drawing.Point(156, 172);
      this.btnSign.Name = "btnSign";
      this.btnSign.Size = new System.Drawing.Size(75, 23);
      this.btnSign.Text = "Sign";
      this.btnSign.Click += new System.EventHandler(this.btnSign_Click);
      // 
      // btnAbout
      // 
      this.btnAbout.Location = new System.Drawing.Point(237, 172);
      this.btnAbout.Name = "btnAbout";
      this.btnAbout.Size = new System.Drawing.Size(75, 23);
      this.btnAbout.Text = "About";
      this.btnAbout.Click += new System.EventHandler(this.btnAbout_Click);
      // 
      // HostForm
      // 
      this.ClientSize = new System.Drawing.Size(324, 207);
      this.Controls.Add(this.sigCtl);
      this.Controls.Add(this.btnSign);
      this.Controls.Add(this.btnAbout);
      this.Name = "HostForm";
      this.Text = "SigCtlHost";
      this.ResumeLayout(false);
    }
  }
}
