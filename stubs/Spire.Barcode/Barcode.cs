// Stand-in replacement for Spire.Barcode, written for this project: Spire.Barcode is a commercial
// library that NuGet does not serve. It has only the members BarcodeFactory uses
// and draws the codes through ZXing.Net.
//
// Lengths in the settings (margins, bar height) are millimetres, drawn at 96 dpi. Layout of the
// image, top to bottom: a blank band of 14 px (BarcodeFactory crops at least that much), the code
// between the left and right margins, the text (one-dimensional codes with ShowText) and a blank
// band at the bottom. A QR code stands in a square as wide as the image, at the bottom, so that
// cropping Height - Width rows leaves all of it; PDF417 gets a 40 px bottom band, which
// BarcodeFactory's height formula takes away again.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using ZXing;
using ZXing.Common;
using ZXing.PDF417;
using ZXing.PDF417.Internal;

namespace Spire.Barcode
{
    public enum BarCodeType
    {
        EAN13,
        Code39,
        Code128,
        Pdf417,
        QRCode
    }

    public class BarcodeSettings
    {
        public string Data { get; set; } = string.Empty;

        public BarCodeType Type { get; set; } = BarCodeType.Code128;

        /// <summary>Quiet zone left of the code, mm.</summary>
        public float LeftMargin { get; set; } = 3f;

        /// <summary>Quiet zone right of the code, mm.</summary>
        public float RightMargin { get; set; } = 3f;

        /// <summary>Height of the bars of a one-dimensional code, mm.</summary>
        public float BarHeight { get; set; } = 15f;

        public Font TextFont { get; set; } = new Font(FontFamily.GenericSansSerif, 8f);

        /// <summary>Print the data under a one-dimensional code.</summary>
        public bool ShowText { get; set; } = true;

        /// <summary>PDF417 data columns; 0 lets the encoder choose.</summary>
        public int ColumnCount { get; set; }
    }

    public class BarCodeGenerator
    {
        private const int TopBand = 14;
        private const int BottomBand = 4;
        private const int Pdf417BottomBand = 40;

        private readonly BarcodeSettings settings;

        public BarCodeGenerator(BarcodeSettings settings)
        {
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public Image GenerateImage()
        {
            bool linear = settings.Type == BarCodeType.EAN13 || settings.Type == BarCodeType.Code39 || settings.Type == BarCodeType.Code128;
            int module = settings.Type == BarCodeType.QRCode ? 4 : 2;
            int left = Pixels(settings.LeftMargin);
            int right = Pixels(settings.RightMargin);

            using (Bitmap code = Encode(linear, module))
            {
                string text = linear && settings.ShowText ? settings.Data : null;
                int textHeight = text == null ? 0 : (int)Math.Ceiling(settings.TextFont.GetHeight(96f)) + 2;
                int width = left + code.Width + right;
                int height;
                if (settings.Type == BarCodeType.QRCode)
                {
                    height = TopBand + width;
                }
                else
                {
                    height = TopBand + code.Height + textHeight + (settings.Type == BarCodeType.Pdf417 ? Pdf417BottomBand : BottomBand);
                }

                Bitmap image = new Bitmap(width, height);
                using (Graphics g = Graphics.FromImage(image))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    int top = settings.Type == BarCodeType.QRCode ? TopBand + (width - code.Height) / 2 : TopBand;
                    g.DrawImage(code, new Rectangle(left, top, code.Width, code.Height), new Rectangle(0, 0, code.Width, code.Height), GraphicsUnit.Pixel);
                    if (text != null)
                    {
                        using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center })
                        {
                            g.DrawString(text, settings.TextFont, Brushes.Black, new RectangleF(0, top + code.Height + 1, width, textHeight), format);
                        }
                    }
                }
                return image;
            }
        }

        /// <summary>ZXing's drawing of the bare code, <paramref name="module"/> pixels a module.</summary>
        private Bitmap Encode(bool linear, int module)
        {
            EncodingOptions options;
            BarcodeFormat format;
            switch (settings.Type)
            {
                case BarCodeType.EAN13: format = BarcodeFormat.EAN_13; options = new EncodingOptions(); break;
                case BarCodeType.Code39: format = BarcodeFormat.CODE_39; options = new EncodingOptions(); break;
                case BarCodeType.Code128: format = BarcodeFormat.CODE_128; options = new EncodingOptions(); break;
                case BarCodeType.QRCode: format = BarcodeFormat.QR_CODE; options = new EncodingOptions(); break;
                case BarCodeType.Pdf417:
                    format = BarcodeFormat.PDF_417;
                    PDF417EncodingOptions pdf = new PDF417EncodingOptions();
                    if (settings.ColumnCount > 0)
                    {
                        pdf.Dimensions = new Dimensions(settings.ColumnCount, settings.ColumnCount, 3, 90);
                    }
                    options = pdf;
                    break;
                default: throw new NotSupportedException(settings.Type.ToString());
            }
            options.Margin = 0;
            options.PureBarcode = true;
            options.Width = 1;
            options.Height = 1;

            BarcodeWriter writer = new BarcodeWriter { Format = format, Options = options };
            // Smallest drawing first (one pixel a module), then the same at the chosen module size.
            BitMatrix smallest = writer.Encode(settings.Data);
            options.Width = smallest.Width * module;
            options.Height = linear ? Math.Max(1, Pixels(settings.BarHeight)) : smallest.Height * module;
            return writer.Write(settings.Data);
        }

        private static int Pixels(float millimetres)
        {
            return (int)Math.Round(millimetres * 96f / 25.4f);
        }
    }
}
