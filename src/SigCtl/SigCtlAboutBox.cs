/*
 * An About dialog that fills its labels from the executing assembly's product attribute and
 * version. It closes on OK, which is also the accept button, so Enter closes it too.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace SigCtl
{
  public class SigCtlAboutBox : System.Windows.Forms.Form
  {
    private System.Windows.Forms.Label labelProductName;
    private System.Windows.Forms.Label labelVersion;
    private System.Windows.Forms.Button okButton;

    public SigCtlAboutBox()
    {
      InitializeComponent();
      Assembly assembly = Assembly.GetExecutingAssembly();
      this.labelProductName.Text = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute))).Product;
      this.labelVersion.Text = "Version " + assembly.GetName().Version.ToString();
      this.Text = "About " + this.labelProductName.Text;
      // Only the button caption is translated; the product name and the title come from assembly
      // metadata.
      this.okButton.Text = MultipleLangString.GetString("OK");
    }

    private void okButton_Click(object sender, EventArgs e)
    {
      this.Close();
    }

    private void InitializeComponent()
    {
      this.labelProductName = new System.Windows.Forms.Label();
      this.labelVersion = new System.Windows.Forms.Label();
      this.okButton = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // labelProductName
      // 
      this.labelProductName.Location = new System.Drawing.Point(12, 12);
      this.labelProductName.Name = "labelProductName";
      this.labelProductName.Size = new System.Drawing.Size(260, 20);
      // 
      // labelVersion
      // 
      this.labelVersion.Location = new System.Drawing.Point(12, 40);
      this.labelVersion.Name = "labelVersion";
      this.labelVersion.Size = new System.Drawing.Size(260, 20);
      // 
      // okButton
      // 
      this.okButton.Location = new System.Drawing.Point(197, 72);
      this.okButton.Name = "okButton";
      this.okButton.Size = new System.Drawing.Size(75, 23);
      this.okButton.Click += new System.EventHandler(this.okButton_Click);
      // 
      // SigCtlAboutBox
      // 
      this.AcceptButton = this.okButton;
      this.ClientSize = new System.Drawing.Size(284, 107);
      this.Controls.Add(this.labelProductName);
      this.Controls.Add(this.labelVersion);
      this.Controls.Add(this.okButton);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "SigCtlAboutBox";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.ResumeLayout(false);
    }
  }
}
