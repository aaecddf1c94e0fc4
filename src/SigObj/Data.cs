/*
 * Stores pen samples as "x,y,pressure" strings, draws them into a bitmap, and keeps the result in
 * two forms: gzip-compressed image bytes, and DES-encrypted hex text followed by "[hash]" and the
 * current hash string. Picture and RenderBitmap both draw through RenderPic, then set SigData,
 * SigText, When and IsCaptured. The ReadEncodeBitmap overloads rebuild that text from an image, a
 * file or a string and compare it with the stored SigText. HashString should be set before
 * rendering, because it is built into SigText and the later comparisons reuse its value at that
 * time. Through IObjectSafety, the class reports that it supports no safety options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.IO;
using System.IO.Compression;
namespace SigObj
{
    /// <summary>
    /// Bit values of the two IObjectSafety options; Data reports neither as supported and refuses
    /// any request to enable them.
    /// </summary>
    public class IObjectSafetyEnums
    {
        public const int INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001;
        public const int INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002;
    }

    [ComVisible(true)]
    [ProgId("SigObj.Data")]
    [Guid("993B4501-E4BD-412B-B22D-5B5411DB8460")]
    public class Data :IObjectSafety
    {
        /// <summary>
        /// riid is not inspected, so a COM host gets the same zero answer for every interface it
        /// asks about.
        /// </summary>
        public void GetInterfaceSafetyOptions(int riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            // RenderBitmap writes files and ReadEncodeBitmap reads them: not safe for untrusted callers or data
            pdwSupportedOptions = 0;
            pdwEnabledOptions = 0;
        }


        public void SetInterfaceSafetyOptions(int riid, int pdwSupportedOptions, int pdwEnabledOptions)
        {
            // A request to enable either bit, or any other nonzero value, fails with E_FAIL; a
            // request with zero is accepted and changes nothing.
            if (pdwEnabledOptions != 0)
                throw new COMException("SigObj.Data is not safe for untrusted callers or data", unchecked((int)0x80004005));
        }
        /// <summary>
        /// Hidden from COM clients; Encrypt calls in this class pass it as the DES key.
        /// </summary>
        [ComVisible(false)]
        public string strKey { get { return _strKey; } }
        /// <summary>
        /// Both Key and IV are the ASCII bytes of sKey, so sKey must be exactly 8 ASCII characters
        /// or setting Key throws. With the default PKCS7 padding, a 5-byte input becomes one 8-byte
        /// block, and each cipher byte is written as two uppercase hex digits (byte 10 becomes
        /// "0A"), giving 16 characters.
        /// </summary>
        public string Encrypt(string pToEncrypt, string sKey)
        {

            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            // Decrypt turns its bytes back into text with the same Encoding.Default.
            byte[] inputByteArray = Encoding.Default.GetBytes(pToEncrypt);
            des.Key = ASCIIEncoding.ASCII.GetBytes(sKey);
            des.IV = ASCIIEncoding.ASCII.GetBytes(sKey);

            System.IO.MemoryStream ms = new System.IO.MemoryStream();

            CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            // Writes the padded final block; reading ms before this step would miss it.
            cs.FlushFinalBlock();

            StringBuilder ret = new StringBuilder();
            foreach (byte b in ms.ToArray())
            {
                ret.AppendFormat("{0:X2}", b);
            }
            return ret.ToString();
        }

        /// <summary>
        /// Reverses Encrypt when given the same sKey: it parses the text two hex digits per byte.
        /// An odd trailing character is ignored, and a pair that is not hex throws FormatException.
        /// </summary>
        public string Decrypt(string pToDecrypt, string sKey)
        {
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            //Put the input string into the byte array

            byte[] inputByteArray = new byte[pToDecrypt.Length / 2];
            for (int x = 0; x < pToDecrypt.Length / 2; x++)
            {
                inputByteArray[x] = Convert.ToByte(pToDecrypt.Substring(x * 2, 2), 16);
            }
            //Build the encryption key
            des.Key = ASCIIEncoding.ASCII.GetBytes(sKey);
            //Set the initialization vector
            des.IV = ASCIIEncoding.ASCII.GetBytes(sKey);
            //Flush the DESCryptoStream and send it to the MemoryStream

            System.IO.MemoryStream ms = new System.IO.MemoryStream();

            CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(),
            CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            cs.FlushFinalBlock();
            return Encoding.Default.GetString(ms.ToArray());
        }

        /// <summary>
        /// leaveOpen is true so that memory can still be read after the inner using disposes gzip.
        /// </summary>
        public byte[] Compress(byte[] raw)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(memory,
                    CompressionMode.Compress, true))
                {
                    gzip.Write(raw, 0, raw.Length);
                }
                // Read only after gzip is disposed, because disposal flushes the last compressed
                // data and the gzip trailer.
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Reads 4096-byte chunks until Read returns 0, so the decompressed size need not be known
        /// in advance; input that is not gzip throws InvalidDataException.
        /// </summary>
        public byte[] Decompress(byte[] gzip)
        {
            using (GZipStream stream = new GZipStream(new MemoryStream(gzip),
                CompressionMode.Decompress))
            {
                const int size = 4096;
                byte[] buffer = new byte[size];
                using (MemoryStream memory = new MemoryStream())
                {
                    int count = 0;
                    do
                    {
                        count = stream.Read(buffer, 0, size);
                        if (count > 0)
                        {
                            memory.Write(buffer, 0, count);
                        }
                    }
                    while (count > 0);
                    return memory.ToArray();
                }
            }
        }

        public enum CaptData
        {
            CaptDigitizer = 26,
            CaptDigitizerDriver = 27,
            CaptMachineOS = 28,
            CaptNetworkCard = 29
        }

        public enum CaptureResult
        {
            CaptureOK,
            CaptureCancel,
            CapturePadError = 100,
            CaptureError,
            CaptureIntegrityKeyInvalid,
            CaptureNotLicensed,
            CaptureAbort = 200
        }

        public enum DisplayMode
        {
            DspForceFit,
            DspUseZoom,
            DspBestFit
        }

        public enum IntegrityStatus
        {
            IntegrityOK,
            IntegrityFail,
            IntegrityMissing,
            IntegrityWrongType,
            IntegrityInsufficientData,
            IntegrityUncertain,
            IntegrityUnsupported
        }

        public enum KeyType
        {
            KeyNone,
            KeyMD5,
            KeyMD5MAC,
            KeySHA1,
            KeySHA224,
            KeySHA256,
            KeySHA384,
            KeySHA512,
            KeyCAPICOM
        }

        /// <summary>
        /// Single-bit values meant to be OR-ed into flags; RenderPic tests 24BPP before 32BPP, so
        /// 24BPP wins when both are set.
        /// </summary>
        public enum RBFlag
        {
            RenderOutputBase64 = 8192,
            RenderOutputBinary = 2048,
            RenderOutputFilename = 4096,
            RenderOutputPicture = 2097152,
            RenderBackgroundTransparent = 65536,
            RenderColor1BPP = 131072,
            RenderColor24BPP = 262144,
            RenderColor32BPP = 524288,
            RenderColorAntiAlias = 1048576,
            RenderEncodeData = 4194304,
            RenderWatermark = 8388608
        }

        public enum ReadEncodedBitmapResult
        {
            ReadEncodedBitmapOK,
            ReadEncodedBitmapFileNotFound,
            ReadEncodedBitmapNotImage,
            ReadEncodedBitmapSigDataNotFound = 3
        }

        /// <summary>
        /// Left, Center and Right occupy the distinct bits 1, 2 and 4.
        /// </summary>
        public enum ShowText
        {
            TxtDontShow,
            TxtShowLeft,
            TxtShowCenter = 2,
            TxtShowRight = 4
        }

        public enum SignedData
        {
            DataGood,
            DataNoHash,
            DataBadType,
            DataBadHash,
            DataError,
            DataUncertain,
            DataSigMoved
        }
        /// <summary>
        /// The setter appends one sample and does not replace the list; the getter returns the
        /// whole list as a JSON array. Each entry must be integer "x,y,pressure", because RenderPic
        /// parses it that way.
        /// </summary>
        public string RowData { get { return JsonConvert.SerializeObject(_RowData); } set { _RowData.Add(value); } }
        public string AdditionalData { get { return JsonConvert.SerializeObject(_AdditionalData); } }
        public bool CrossedOut { get { return _CrossedOut; } }
        public string HashString { get { return _HashString; } set { _HashString = value; } }
        /// <summary>
        /// Appends key=value to the accumulated string, using ';' as the separator after the first
        /// pair, and returns the whole string: ("a","1") gives "a=1", then ("b","2") gives
        /// "a=1;b=2". Repeated keys are appended again.
        /// </summary>
        public string ExtraData(string key, string value)
        {
            if (_ExtraData.Length <= 0)
                _ExtraData += key + "=" + value;
            else
            {
                _ExtraData += ";" + key + "=" + value;
            }
            return _ExtraData;
        }
        public int height { get { return _height; } }
        public string Ink { get { return _Ink; } set { _Ink = value; } }
        /// <summary>
        /// Read once per instance at construction from the SigObj.strKey app setting, with a fixed
        /// fallback; as the DES key it must be 8 ASCII characters.
        /// </summary>
        string _strKey = System.Configuration.ConfigurationManager.AppSettings["SigObj.strKey"] ?? "CHANGEME";
        private bool _CrossedOut;
        private int _height;
        List<string> _RowData = new List<string>();
        List<string> _AdditionalData = new List<string>();
        string _HashString = "";
        string _ExtraData = "";
        string _Ink;
        public bool IsCaptured { get { return _IsCaptured; } }
        bool _IsCaptured = false;
        byte[] _SigData;
        string _SigText = "";
        public byte[] SigData { get { return _SigData; } set { _SigData = value; } }
        public string SigText { get { return _SigText; } set { _SigText = value; } }
        public DateTime When { get { return _When; } set { _When = value; } }

        /// <summary>
        /// Starts at the instance's creation time in UTC and is overwritten by every render.
        /// </summary>
        DateTime _When =  DateTime.UtcNow;
        public string Who { get { return _Who; } set { _Who = value; } }
        public string Why { get { return _Why; } set { _Why = value; } }

        string _Who = "";
        string _Why = "";
        private int _width;

        public int width { get { return _width; } set { _width = value; } }
        private int _flags;
        /// <summary>
        /// RBFlag bits that RenderPic reads to choose the pixel format and background.
        /// </summary>
        public int flags { get { return _flags; }set { _flags = value; } }
        [ComVisible(true)]
        public IntegrityStatus CheckIntegrity(KeyType Key)
        {
            return IntegrityStatus.IntegrityOK;
        }
        /// <summary>
        /// Returns DataNoHash when no HashString has been set, DataGood when the strings match
        /// ignoring case under ordinal rules, and DataError for any mismatch.
        /// </summary>
        [ComVisible(true)]
        public SignedData CheckSignedData(Hash hash)
        {
            if (_HashString.Length <= 0)
                return SignedData.DataNoHash;
            if (StringComparer.OrdinalIgnoreCase.Compare(_HashString, hash.HashString) == 0)
                return SignedData.DataGood;
            else
            {
                return SignedData.DataError;
            }
        }

        /// <summary>
        /// Resets only the captured ink and its encodings; HashString, Who, Why, When, flags and
        /// ExtraData keep their values.
        /// </summary>
        [ComVisible(true)]
        public void Clear()
        {
            _RowData.Clear();
            _SigData = null;
            _SigText = "";
            _IsCaptured = false;
        }

        /// <summary>
        /// Samples are scaled from the resx by resy reference area into the output size, keeping
        /// the aspect ratio, and joined into strokes with lines whose width depends on pressure.
        /// </summary>
        private Bitmap RenderPic(int dimensionX, int dimensionY, string mimeType,
    float inkWidth, int inkColor, int inkbackground, float paddingX, float paddingY, int resx, int resy)
        {
            Size szRef = new Size(resx, resy);
            Bitmap bmp;
            // If neither color bit is set, the Bitmap constructor's default 32bpp ARGB format is
            // used.
            if ((_flags & (int)Data.RBFlag.RenderColor24BPP) > 0)
            {
                bmp = new Bitmap(dimensionX, dimensionY, PixelFormat.Format24bppRgb);
            }
            else if ((_flags & (int)Data.RBFlag.RenderColor32BPP) > 0)
            {
                bmp = new Bitmap(dimensionX, dimensionY, PixelFormat.Format32bppArgb);
            }
            else
            {
                bmp = new Bitmap(dimensionX, dimensionY);
            }
            Graphics g = Graphics.FromImage(bmp);
            g.Clear(ColorTranslator.FromOle(inkbackground));
            // A transparent background replaces the color applied just before it.
            if ((_flags & (int)Data.RBFlag.RenderBackgroundTransparent) > 0)
            {
                g.Clear(Color.Transparent);
            }
            Pen p;
            // Sliding window of the last three points; each DrawLines call draws the two segments
            // through them.
            Point[] ps = new Point[3];
            bool start = true;

            float dScaleX = (float)dimensionX / szRef.Width;
            float dScaleY = (float)dimensionY / szRef.Height;
            // The loop runs over a snapshot of the samples.
            List<string> rowData = new List<string>(_RowData);
            foreach (string s in rowData)
            {
                // Each entry needs at least three comma-separated integer fields; fewer throws
                // IndexOutOfRangeException and non-numeric fields throw FormatException.
                string[] point = s.Split(',');
                int penWidth = 1;
                int lx = Convert.ToInt32(point[0]);
                int ly = Convert.ToInt32(point[1]);
                //Calc offset 
                if (dScaleX > dScaleY)
                {
                    // The smaller scale is used on both axes and the spare room is split evenly.
                    // For a 400x100 output and a 1000x500 reference, the scales are 0.4 and 0.2,
                    // so x becomes x*0.2+100 and y becomes y*0.2.
                    lx = (int)(lx * dScaleY) + (int)(dimensionX - szRef.Width * dScaleY) / 2;
                    ly = (int)(ly * dScaleY);
                }
                else
                {
                    lx = (int)(lx * dScaleX);
                    ly = (int)(ly * dScaleX) + (int)(dimensionY - szRef.Height * dScaleX) / 2;
                }

                int pressure = Convert.ToInt32(point[2]);
                // A pressure of zero or less lifts the pen, so the next positive sample begins a
                // new stroke.
                if (pressure > 0)
                {
                    if (start)
                    {
                        start = false;
                        // Filling all three slots with the first point keeps a new stroke from
                        // joining the end of the previous one.
                        ps[0].X = ps[1].X = ps[2].X = lx;
                        ps[0].Y = ps[1].Y = ps[2].Y = ly;
                    }
                    // Integer arithmetic: a pressure of 450 gives 3, then 3*400/1000+1 = 2 for a
                    // 400-wide output and resx 1000. A resx of zero throws DivideByZeroException
                    // on the first pressed sample.
                    penWidth = (pressure / 200) + 1;
                    penWidth = penWidth * dimensionX / szRef.Width + 1;
                    p = new Pen(ColorTranslator.FromOle(inkColor), penWidth);
                    // Shift the window so the newest point goes into the last slot.
                    ps[0] = ps[1];
                    ps[1] = ps[2];
                    ps[2].X = lx;
                    ps[2].Y = ly;
                    g.DrawLines(p, ps);
                }
                else
                {
                    start = true;
                }
            }
            // The list put back has the same contents as the snapshot.
            _RowData = rowData;
            return bmp;
        }
        /// <summary>
        /// Renders, then encodes in TIFF, PNG or (for any other mimeType, including null) BMP, and
        /// returns the drawn bitmap as well.
        /// </summary>
        [ComVisible(true)]
        public Bitmap Picture(int dimensionX, int dimensionY, string mimeType,
            float inkWidth, int inkColor, int inkbackground, float paddingX, float paddingY, int resx, int resy)
        {
            Bitmap bmp = RenderPic(dimensionX, dimensionY, mimeType,
    inkWidth, inkColor, inkbackground, paddingX, paddingY,  resx,  resy);
            switch (mimeType)
            {
                case "image/tiff":
                    MemoryStream tiffStream = new MemoryStream();
                    bmp.Save(tiffStream, ImageFormat.Tiff);
                    byte[] tiffData = Compress(tiffStream.ToArray());
                    _SigData = tiffData;
                    // SigText is built from the same compressed bytes that are stored in SigData,
                    // plus HashString as it is at this moment.
                    _SigText = Encrypt(Convert.ToBase64String(tiffData),strKey) + "[hash]" + _HashString;
                    break;
                case "image/png":
                    MemoryStream pngStream = new MemoryStream();
                    bmp.Save(pngStream, ImageFormat.Png);
                    byte[] pngData = Compress(pngStream.ToArray());
                    _SigData = pngData;
                    _SigText = Encrypt(Convert.ToBase64String(pngData),strKey) + "[hash]" + _HashString;
                    break;
                default:
                    MemoryStream bmpStream = new MemoryStream();
                    bmp.Save(bmpStream, ImageFormat.Bmp);
                    byte[] bmpData = Compress(bmpStream.ToArray());
                    _SigData = bmpData;
                    _SigText = Encrypt(Convert.ToBase64String(bmpData),strKey) + "[hash]" + _HashString;
                    break;
            }
            // Marks the capture time and state only after both encodings exist.
            _When = DateTime.UtcNow;
            _IsCaptured = true;
            return bmp;
        }
        /// <summary>
        /// A null or empty string counts as not an image; otherwise the string is treated as a file
        /// path or as a SigText value.
        /// </summary>
        [ComVisible(true)]
        public ReadEncodedBitmapResult ReadEncodeBitmap(String Data)
        {
            if (String.IsNullOrEmpty(Data))
            {
                return ReadEncodedBitmapResult.ReadEncodedBitmapNotImage;
            }
            // A rooted path such as C:\sig.png has an existing root "C:\", so it is read as a
            // file; a relative string has an empty root, which Directory.Exists rejects, so it
            // falls through to text comparison.
            string rootPath = Path.GetPathRoot(Data);
            if (Directory.Exists(rootPath))
            {
                if (File.Exists(Data))
                {
                    return ReadEncodeBitmap(File.ReadAllBytes(Data));
                }
                return ReadEncodedBitmapResult.ReadEncodedBitmapFileNotFound;
            }
            // Exact, case-sensitive comparison with the stored SigText.
            if (_SigText != Data)
            {
                return ReadEncodedBitmapResult.ReadEncodedBitmapSigDataNotFound;
            }
            return ReadEncodedBitmapResult.ReadEncodedBitmapOK;
        }
        /// <summary>
        /// The image is saved again in its own format before comparison; formats other than BMP,
        /// PNG and TIFF write nothing, so an empty array is compared.
        /// </summary>
        [ComVisible(true)]
        public ReadEncodedBitmapResult ReadEncodeBitmap(Image Data)
        {
            if (Data != null)
            {
                MemoryStream ms = new MemoryStream();
                if (Data.RawFormat.Equals(ImageFormat.Bmp))
                {
                    Data.Save(ms, ImageFormat.Bmp);
                }
                else if (Data.RawFormat.Equals(ImageFormat.Png))
                {
                    Data.Save(ms, ImageFormat.Png);
                }
                else if (Data.RawFormat.Equals(ImageFormat.Tiff))
                {
                    Data.Save(ms, ImageFormat.Tiff);
                }
                return ReadEncodeBitmap(ms.ToArray());
            }
            return ReadEncodedBitmapResult.ReadEncodedBitmapNotImage;

        }
        /// <summary>
        /// Rebuilds SigText from raw image bytes the same way the render methods do; it matches
        /// only if the bytes and HashString are the same as at capture.
        /// </summary>
        [ComVisible(true)]
        public ReadEncodedBitmapResult ReadEncodeBitmap(byte[] Data)
        {
            if (Data == null)
            {
                return ReadEncodedBitmapResult.ReadEncodedBitmapNotImage;
            }
            String sigText = Encrypt(Convert.ToBase64String(Compress(Data)), strKey) + "[hash]" + _HashString;
            if (_SigText == sigText)
            {
                return ReadEncodedBitmapResult.ReadEncodedBitmapOK;
            }
            return ReadEncodedBitmapResult.ReadEncodedBitmapSigDataNotFound;
        }

        /// <summary>
        /// Same encoding steps as Picture, but returns nothing and can also write the image to a
        /// file.
        /// </summary>
        [ComVisible(true)]
        public void RenderBitmap(string outputFilename, int dimensionX, int dimensionY, string mimeType,
    float inkWidth, int inkColor, int inkbackground, float paddingX, float paddingY, int resx, int resy)
        {
            Bitmap bmp = RenderPic(dimensionX, dimensionY, mimeType,
    inkWidth, inkColor, inkbackground, paddingX, paddingY, resx, resy);

            switch (mimeType)
            {
                case "image/tiff":
                    MemoryStream tiffStream = new MemoryStream();
                    bmp.Save(tiffStream, ImageFormat.Tiff);
                    byte[] tiffData = Compress(tiffStream.ToArray());
                    _SigData = tiffData;
                    _SigText = Encrypt(Convert.ToBase64String(tiffData),strKey) + "[hash]" + _HashString;
                    // An empty name skips the file; when it is written, the file holds the
                    // uncompressed image in the chosen format, while SigData holds the gzip bytes.
                    if (outputFilename != "")
                        bmp.Save(outputFilename, ImageFormat.Tiff);
                    break;
                case "image/png":
                    MemoryStream pngStream = new MemoryStream();
                    bmp.Save(pngStream, ImageFormat.Png);
                    byte[] pngData = Compress(pngStream.ToArray());
                    _SigData = pngData;
                    _SigText = Encrypt(Convert.ToBase64String(pngData),strKey) + "[hash]" + _HashString;
                    if (outputFilename != "")
                        bmp.Save(outputFilename, ImageFormat.Png);
                    break;
                default:
                    MemoryStream bmpStream = new MemoryStream();
                    bmp.Save(bmpStream, ImageFormat.Bmp);
                    byte[] bmpData = Compress(bmpStream.ToArray());
                    _SigData = bmpData;
                    _SigText = Encrypt(Convert.ToBase64String(bmpData),strKey) + "[hash]" + _HashString;
                    if (outputFilename != "")
                        bmp.Save(outputFilename, ImageFormat.Bmp);
                    break;
            }
            // The capture state is set only when the encoding and any file write have completed.
            _When = DateTime.UtcNow;
            _IsCaptured = true;
        }

        [ComVisible(true)]
        public void RenderRect(long hDCTarg, long hDCRef, int Left, int Top, int Right, int Bottom,
            int inkColor, Data.DisplayMode Option = Data.DisplayMode.DspForceFit, int Zoom = 100, int Rotation = 0)
        {
            return;
        }
    }
}
