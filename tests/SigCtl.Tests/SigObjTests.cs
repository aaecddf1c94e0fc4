/*
 * Unit tests for SigObj.Data: its capture data, rendering, encryption and compression, and hash
 * checking. They also cover WriteLog rotation and the IObjectSafety answers of Data and SigCtlUC.
 * Signed builds a fixed one-stroke signature and Ink looks for dark pixels, and SigCtlTests uses
 * both. Each rendering test checks for ink on the stroke's row and none well above it, then checks
 * what SigText and SigData hold.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using SigObj;
using Xunit;

public class SigObjTests
{
  // one stroke across the middle of a 200 x 100 pad, as SigForm keeps it
  internal static Data Signed(string hashString)
  {
    // Points go in as SigForm records them: two pressed points at y = 50 from x = 10 to 190, then
    // a zero-pressure point that ends the stroke.
    Data data = new Data();
    data.HashString = hashString;
    data.RowData = "10,50,600";
    data.RowData = "190,50,600";
    data.RowData = "190,50,0";
    return data;
  }

  // whether a dark pixel lies within two pixels of (x, y)
  internal static bool Ink(Bitmap image, int x, int y)
  {
    // Checks a 5 x 5 window, so callers keep (x, y) at least two pixels inside the image; fully
    // transparent pixels never count, so a transparent background reads as empty.
    for (int i = x - 2; i <= x + 2; i++)
      for (int j = y - 2; j <= y + 2; j++)
        if (image.GetPixel(i, j).A > 0 && image.GetPixel(i, j).GetBrightness() < 0.5) return true;
    return false;
  }

  [Fact]
  public void EncryptDecryptAndCompressDecompressRoundTrip()
  {
    Data data = new Data();
    // The cipher text differs from the input and decrypts back to it with the same key.
    string cipher = data.Encrypt("Alice signs", data.strKey);
    Assert.NotEqual("Alice signs", cipher);
    Assert.Equal("Alice signs", data.Decrypt(cipher, data.strKey));
    // strKey carries ComVisible(false), which hides it from COM callers.
    Assert.False(typeof(Data).GetProperty("strKey").GetCustomAttribute<ComVisibleAttribute>().Value);

    byte[] raw = Encoding.ASCII.GetBytes(new string('a', 1000));
    byte[] packed = data.Compress(raw);
    // 1000 identical bytes must shrink when compressed and decompress to the same bytes.
    Assert.True(packed.Length < raw.Length);
    Assert.Equal(raw, data.Decompress(packed));
  }

  [Fact]
  public void KeepsPointsAndExtraDataUntilCleared()
  {
    Data data = Signed("");
    // Each RowData assignment appends a point, and reading RowData gives a JSON array in insertion
    // order.
    Assert.Equal("[\"10,50,600\",\"190,50,600\",\"190,50,0\"]", data.RowData);
    data.ExtraData("a", "1");
    // ExtraData returns every pair so far as key=value, joined by semicolons.
    Assert.Equal("a=1;b=2", data.ExtraData("b", "2"));
    // Points alone do not count as captured, but a rendered picture does.
    Assert.False(data.IsCaptured);
    data.Picture(200, 100, "image/bmp", 1, 0, 0xFFFFFF, 0, 0, 200, 100);
    Assert.True(data.IsCaptured);
    // Clear resets the points, SigText and SigData together.
    data.Clear();
    Assert.False(data.IsCaptured);
    Assert.Equal("[]", data.RowData);
    Assert.Equal("", data.SigText);
    Assert.Null(data.SigData);
  }

  [Theory]
  [InlineData("image/tiff", "tiff")]
  [InlineData("image/png", "png")]
  [InlineData("image/bmp", "bmp")]
  public void RendersTheSignatureInEachFormat(string mimeType, string extension)
  {
    string file = Path.Combine(Path.GetTempPath(), "sigobj-test." + extension);
    // Deleted first so that an image left over from an earlier run cannot make the test pass.
    File.Delete(file);
    Data data = Signed("HASH");
    data.RenderBitmap(file, 200, 100, mimeType, 1, 0, 0xFFFFFF, 0, 0, 200, 100);
    string sigText = data.SigText;
    using (Bitmap written = new Bitmap(file))
    {
      Assert.True(Ink(written, 100, 50));
      Assert.False(Ink(written, 100, 10));
    }
    Assert.EndsWith("[hash]HASH", sigText);
    // SigText is the encrypted Base64 of SigData, followed by the [hash] marker and the hash
    // string.
    string encrypted = sigText.Substring(0, sigText.IndexOf("[hash]"));
    Assert.Equal(Convert.ToBase64String(data.SigData), data.Decrypt(encrypted, data.strKey));

    Bitmap picture = data.Picture(200, 100, mimeType, 1, 0, 0xFFFFFF, 0, 0, 200, 100);
    Assert.True(Ink(picture, 100, 50));
    // Picture returns the image without changing SigText.
    Assert.Equal(sigText, data.SigText);
  }

  [Fact]
  public void RenderFlagsChooseColourDepthAndTransparency()
  {
    Data data = Signed("");
    // flags is an int cast from RBFlag. The 24 bpp flag gives an RGB bitmap, while the transparent
    // flag leaves alpha at 0 away from the stroke.
    data.flags = (int)Data.RBFlag.RenderColor24BPP;
    Assert.Equal(PixelFormat.Format24bppRgb, data.Picture(200, 100, "image/png", 1, 0, 0xFFFFFF, 0, 0, 200, 100).PixelFormat);
    data.flags = (int)Data.RBFlag.RenderBackgroundTransparent;
    Bitmap transparent = data.Picture(200, 100, "image/png", 1, 0, 0xFFFFFF, 0, 0, 200, 100);
    Assert.Equal(0, transparent.GetPixel(100, 10).A);
    Assert.True(Ink(transparent, 100, 50));
  }

  [Fact]
  public void CheckSignedDataComparesTheDocumentHash()
  {
    Hash hash = new Hash();
    hash.Add("the contract");
    Data data = Signed("");
    // An empty HashString gives DataNoHash rather than a mismatch.
    Assert.Equal(Data.SignedData.DataNoHash, data.CheckSignedData(hash));
    data.HashString = hash.HashString;
    Assert.Equal(Data.SignedData.DataGood, data.CheckSignedData(hash));
    hash.Add("changed");
    // Adding data changes the hash, so the stored one no longer matches.
    Assert.Equal(Data.SignedData.DataError, data.CheckSignedData(hash));
    // Clearing and adding the same content restores the original hash, because it depends only on
    // what was added.
    hash.Clear();
    hash.Add("the contract");
    Assert.Equal(Data.SignedData.DataGood, data.CheckSignedData(hash));
  }

  [Fact]
  public void ReadEncodeBitmapFindsTheSignature()
  {
    string file = Path.Combine(Path.GetTempPath(), "sigobj-read.png");
    Data data = Signed("HASH");
    data.RenderBitmap(file, 200, 100, "image/png", 1, 0, 0xFFFFFF, 0, 0, 200, 100);
    // SigData holds compressed image bytes; once decompressed, they are accepted both as raw bytes
    // and as a loaded Image.
    byte[] image = data.Decompress(data.SigData);

    // Each input kind is told apart: an empty string, a path to an existing file, a missing path
    // and a SigText string.
    Assert.Equal(Data.ReadEncodedBitmapResult.ReadEncodedBitmapNotImage, data.ReadEncodeBitmap(""));
    Assert.Equal(Data.ReadEncodedBitmapResult.ReadEncodedBitmapOK, data.ReadEncodeBitmap(file));
    Assert.Equal(Data.ReadEncodedBitmapResult.ReadEncodedBitmapFileNotFound, data.ReadEncodeBitmap(file + ".missing"));
    Assert.Equal(Data.ReadEncodedBitmapResult.ReadEncodedBitmapOK, data.ReadEncodeBitmap(data.SigText));
    // A string with the [hash] marker but no readable signature gives SigDataNotFound.
    Assert.Equal(Data.ReadEncodedBitmapResult.ReadEncodedBitmapSigDataNotFound, data.ReadEncodeBitmap("0011[hash]HASH"));

    Assert.Equal(Data.ReadEncodedBitmapResult.ReadEncodedBitmapOK, data.ReadEncodeBitmap(image));
    Assert.Equal(Data.ReadEncodedBitmapResult.ReadEncodedBitmapOK, data.ReadEncodeBitmap(Image.FromStream(new MemoryStream(image))));
    MemoryStream other = new MemoryStream();
    // A blank PNG of the same size is a valid image with no signature in it, whether read as
    // bytes, as an Image or as a file.
    new Bitmap(200, 100).Save(other, ImageFormat.Png);
    Assert.Equal(Data.ReadEncodedBitmapResult.ReadEncodedBitmapSigDataNotFound, data.ReadEncodeBitmap(other.ToArray()));
    Assert.Equal(Data.ReadEncodedBitmapResult.ReadEncodedBitmapSigDataNotFound, data.ReadEncodeBitmap(Image.FromStream(other)));
    File.WriteAllBytes(file, other.ToArray());
    Assert.Equal(Data.ReadEncodedBitmapResult.ReadEncodedBitmapSigDataNotFound, data.ReadEncodeBitmap(file));
    // A null Image gives NotImage rather than an exception.
    Assert.Equal(Data.ReadEncodedBitmapResult.ReadEncodedBitmapNotImage, data.ReadEncodeBitmap((Image)null));
  }

  [Fact]
  public void WriteLogRotatesAFullLog()
  {
    const string log = @"c:\viewsoniclog\activeX.log";
    // Fills the log with exactly 1 MiB and removes the old backup, so the next write must rotate.
    Directory.CreateDirectory(@"c:\viewsoniclog");
    File.Delete(log + ".1");
    File.WriteAllBytes(log, new byte[1024 * 1024]);
    WriteLog.Write_Log("after the rotation");
    // The full log moves unchanged to the .1 backup, and the live log restarts with just the new
    // line.
    Assert.Equal(1024 * 1024, new FileInfo(log + ".1").Length);
    Assert.EndsWith("after the rotation", File.ReadAllText(log).Trim());
    Assert.True(new FileInfo(log).Length < 100);
  }

  [Fact]
  public void DataAndControlAreNotSafeForUntrustedCallersOrData()
  {
    // Both types report no supported or enabled options. Asking to enable any option throws
    // COMException, while a call that enables none is accepted.
    foreach (IObjectSafety safety in new IObjectSafety[] { new Data(), new SigCtl.SigCtlUC() })
    {
      int supported, enabled;
      safety.GetInterfaceSafetyOptions(0, out supported, out enabled);
      Assert.Equal(0, supported);
      Assert.Equal(0, enabled);
      Assert.Throws<COMException>(() => safety.SetInterfaceSafetyOptions(0, 3, 3));
      safety.SetInterfaceSafetyOptions(0, 3, 0);
    }
  }
}
