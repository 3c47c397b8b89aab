/*
 * Prints a barcode or a Base64 image on an Atol device by building binary command payloads and
 * sending them through RunCommand. PrintBarCode handles three barcode types natively, splitting
 * the data into 100-character chunks across a start command and follow-up commands. Every other
 * type, and a native request the device rejects with response code 122, goes to PrintBarCodeGR.
 * PrintBarCodeGR renders the barcode into a bitmap and sends it one raster row per command.
 * PrintImage sends a picture row by row the same way, after converting each pixel to black or
 * white by brightness.
 */
using System;

namespace NordeTo
{
    public partial class Atol : SerialSocketPort
    {
        /// <summary>
        /// Returns true when all commands were accepted. Returns false on a rejected command, or on
        /// the graphic fallback's result when the device answers with code 122.
        /// </summary>
        public bool PrintBarCode(Unit.DataCommand.PrintBarcode PrintBarCode)
        {
            // Only the three types looked up with keys -955239546, -955239502 and -955239509 are
            // sent as native barcode commands; any other type goes straight to the raster path.
            if (PrintBarCode.BarcodeType != StringTable.Get(-955239546) && PrintBarCode.BarcodeType != StringTable.Get(-955239502) && PrintBarCode.BarcodeType != StringTable.Get(-955239509))
            {
                return PrintBarCodeGR(PrintBarCode);
            }
            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
            System.IO.BinaryWriter binaryWriter = new System.IO.BinaryWriter(memoryStream);
            string text = PrintBarCode.Barcode;
            string value = string.Empty;
            // The first 100 characters go with the start command and the rest is sent later in
            // 100-character pieces. For a 250-character barcode, this sends 100 here, then 100 and
            // 50 in the loop below.
            if (text.Length > 100)
            {
                value = text.Substring(0, 100);
                text = text.Substring(100);
            }
            else
            {
                value = text;
                text = string.Empty;
            }
            // The high bit (128) is set when more data will follow, so the device knows further
            // chunks are coming; it is 0 when everything fits in this chunk.
            byte b = (byte)((text.Length == 0) ? 0 : 128);
            if (PrintBarCode.BarcodeType == StringTable.Get(-955239546))
            {
                // Each type gets its own 14-byte header whose first byte combines a per-type code
                // with the continuation bit. For the first type, that byte is 2 + 128 = 130 when
                // more data follows.
                binaryWriter.Write((byte)(2 + b));
                binaryWriter.Write((byte)2);
                binaryWriter.Write((byte)2);
                binaryWriter.Write((byte)30);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)6);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
            }
            else if (PrintBarCode.BarcodeType == StringTable.Get(-955239502))
            {
                // For this type the per-type code is 0, so the first header byte is the
                // continuation flag alone.
                binaryWriter.Write(b);
                binaryWriter.Write((byte)2);
                binaryWriter.Write((byte)4);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)1);
                binaryWriter.Write((byte)1);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
            }
            else if (PrintBarCode.BarcodeType == StringTable.Get(-955239509))
            {
                binaryWriter.Write((byte)(1 + b));
                binaryWriter.Write((byte)2);
                binaryWriter.Write((byte)4);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)3);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)8);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)90);
                binaryWriter.Write((byte)0);
            }
            StringToStream(binaryWriter, value, 500, -1);
            // An empty response counts as success here; only a non-empty response that
            // IsCommandBad flags stops the native path.
            byte[] array = RunCommand(193, memoryStream, true, 0, 5000);
            if (array.Length != 0 && IsCommandBad(null, array, false, false, StringTable.Get(-955239516), false))
            {
                // The error text that IsCommandBad set is cleared, so the graphic fallback can
                // still succeed without leaving a stale error behind.
                base.Error = string.Empty;
                // Response byte 1 holds the device's error code. Only code 122 triggers the
                // graphic fallback; any other rejection returns false.
                if (array[1] != 122)
                {
                    return false;
                }
                return this.PrintBarCodeGR(PrintBarCode);
            }
            // Follow-up chunks use command 194 with a single flag byte instead of the full header.
            // The last chunk carries flag 0.
            while (text.Length > 0)
            {
                memoryStream = new System.IO.MemoryStream();
                binaryWriter = new System.IO.BinaryWriter(memoryStream);
                value = string.Empty;
                if (text.Length > 100)
                {
                    value = text.Substring(0, 100);
                    text = text.Substring(100);
                }
                else
                {
                    value = text;
                    text = string.Empty;
                }
                binaryWriter.Write((byte)((text.Length == 0) ? 0 : 128));
                StringToStream(binaryWriter, value, 500, -1);
                array = RunCommand(194, memoryStream, true, 0, 5000);
                // Unlike the start command, this check does not skip empty responses, and any
                // rejected follow-up chunk aborts with false.
                if (IsCommandBad(null, array, false, false, StringTable.Get(-955239516), false))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A null or empty type counts as success and nothing is printed. A type with no matching
        /// branch below also returns true without printing.
        /// </summary>
        public bool PrintBarCodeGR(Unit.DataCommand.PrintBarcode PrintBarCode)
        {
            if (PrintBarCode.BarcodeType == null || PrintBarCode.BarcodeType == string.Empty)
            {
                return true;
            }
            // b is sent as the third byte of every row command; several models set it to 32 and
            // the rest keep 1. lineBytes is the printable line width in bytes, and times 8 it
            // gives the width in dots.
            byte b = 1;
            short lineBytes = 0;
            switch (IdModel)
            {
                case Dvc_FPrint_02K:
                    lineBytes = 34;
                    b = 32;
                    break;
                case Dvc_FPrint_03K:
                    lineBytes = 42;
                    b = 32;
                    break;
                case Dvc_FPrint_88K:
                    lineBytes = 57;
                    b = 32;
                    break;
                case Dvc_BIXOLON_01:
                    lineBytes = 40;
                    b = 32;
                    break;
                case Dvc_FPrint_5200K:
                    lineBytes = 48;
                    b = 32;
                    break;
                case Dvc_FPrint_55K:
                    lineBytes = 48;
                    break;
                case Dvc_FPrint_22K:
                    lineBytes = 66;
                    break;
                case Dvc_FPrint_11ПТК:
                    lineBytes = 42;
                    break;
                case Dvc_FPrint_77ПТК:
                    lineBytes = 66;
                    break;
                default:
                    {
                        // For models not listed, the width is read from register 24. Bytes 3–4
                        // give the value, divided by 8 to get bytes, so 384 becomes 48. A reply
                        // shorter than 6 bytes makes the method return true without printing.
                        byte[] value = GetValueInRegistr(24, 0, 0, typeof(byte[]), 0, 0);
                        if (value.Length >= 6)
                        {
                            lineBytes = (short)(IntFromStream(value, 3, 2) / 8L);
                        }
                        else
                        {
                            return true;
                        }
                        break;
                    }
            }

            PrintJobImage barcodeImage = null;
            string s = PrintBarCode.BarcodeType.ToUpper();
            int row;
            int column;
            int ean13Width;
            int ean13Height;
            int code39Width;
            int code39Height;
            int code128Width;
            int code128Height;
            int pdf417Width;
            int pdf417Height;
            int qrWidth;
            int qrHeight;
            // Barcode sizes depend on the line width in dots. For example, lineBytes 40 gives 320
            // and the largest sizes, lineBytes 34 gives 272 and the middle tier, and lineBytes 24
            // (192 dots) gives the smallest.
            if (lineBytes * 8 >= 320)
            {
                ean13Width = 240;
                ean13Height = 80;
                code39Width = 320;
                code39Height = 80;
                code128Width = 320;
                code128Height = 80;
                pdf417Width = 320;
                pdf417Height = 136;
                qrWidth = 200;
                qrHeight = 200;
            }
            else if (lineBytes * 8 >= 272)
            {
                ean13Width = 240;
                ean13Height = 80;
                code39Width = 272;
                code39Height = 64;
                code128Width = 272;
                code128Height = 64;
                pdf417Width = 272;
                pdf417Height = 120;
                qrWidth = 200;
                qrHeight = 200;
            }
            else
            {
                ean13Width = 200;
                ean13Height = 72;
                code39Width = 240;
                code39Height = 56;
                code128Width = 240;
                code128Height = 56;
                pdf417Width = 240;
                pdf417Height = 104;
                qrWidth = 160;
                qrHeight = 160;
            }
            // On models with b other than 1, the types looked up with keys -955239509 and
            // -955239502 are skipped and reported as success.
            if (b != 1 && (s == StringTable.Get(-955239509) || s == StringTable.Get(-955239502)))
            {
                return true;
            }
            // The type is compared in upper case, while BuildBarcode receives the type as passed
            // in.
            if (s == StringTable.Get(-955239546))
            {
                barcodeImage = BarcodeFactory.BuildBarcode(PrintBarCode.BarcodeType, PrintBarCode.Barcode, ean13Width, ean13Height);
            }
            else if (s == StringTable.Get(-955239615))
            {
                barcodeImage = BarcodeFactory.BuildBarcode(PrintBarCode.BarcodeType, PrintBarCode.Barcode, code39Width, code39Height);
            }
            else if (s == StringTable.Get(-955239566))
            {
                barcodeImage = BarcodeFactory.BuildBarcode(PrintBarCode.BarcodeType, PrintBarCode.Barcode, code128Width, code128Height);
            }
            else if (s == StringTable.Get(-955239509))
            {
                barcodeImage = BarcodeFactory.BuildBarcode(PrintBarCode.BarcodeType, PrintBarCode.Barcode, pdf417Width, pdf417Height);
            }
            else if (s == StringTable.Get(-955239502))
            {
                barcodeImage = BarcodeFactory.BuildBarcode(PrintBarCode.BarcodeType, PrintBarCode.Barcode, qrWidth, qrHeight);
            }
            if (barcodeImage != null)
            {
                // Image data is read as rows of Width / 8 bytes, one bit per dot, indexed as row *
                // bytesPerRow + column.
                int bytesPerRow = barcodeImage.Width / 8;
                int firstRow = 0;
                int endRow = barcodeImage.Height;
                // When b is not 1, only two rows from the middle of the image are sent. For a
                // height of 80, those are rows 40 and 41.
                if (b != 1)
                {
                    firstRow = endRow / 2;
                    endRow = firstRow + 2;
                }
                for (row = firstRow; row < endRow; row++)
                {
                    System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                    System.IO.BinaryWriter binaryWriter = new System.IO.BinaryWriter(memoryStream);
                    binaryWriter.Write((byte)1);
                    binaryWriter.Write((byte)0);
                    binaryWriter.Write(b);
                    binaryWriter.Write((byte)0);
                    // Left padding centres the image: (line dots − image width) / 2, so 384 dots
                    // and a 320-wide image give 32.
                    binaryWriter.Write((byte)((lineBytes * 8 - barcodeImage.Width) / 2));
                    for (column = 0; column < bytesPerRow; column++)
                    {
                        // The bit order of each byte is reversed before sending, so bit 0 moves to
                        // bit 7. For example, 0x01 becomes 0x80 and 6 (00000110) becomes 96
                        // (01100000).
                        byte pixels = barcodeImage.Data[row * bytesPerRow + column];
                        int mirrored = 0;
                        mirrored += (((pixels & 1) != 0) ? 128 : 0);
                        mirrored += (((pixels & 2) != 0) ? 64 : 0);
                        mirrored += (((pixels & 4) != 0) ? 32 : 0);
                        mirrored += (((pixels & 8) != 0) ? 16 : 0);
                        mirrored += (((pixels & 16) != 0) ? 8 : 0);
                        mirrored += (((pixels & 32) != 0) ? 4 : 0);
                        mirrored += (((pixels & 64) != 0) ? 2 : 0);
                        mirrored += (((pixels & 128) != 0) ? 1 : 0);
                        binaryWriter.Write((byte)mirrored);
                    }
                    // Each row is a separate command, and the first non-empty response that
                    // IsCommandBad rejects stops printing with false.
                    byte[] array = RunCommand(142, memoryStream, true, 0, 5000);
                    if (array.Length != 0 && IsCommandBad(null, array, false, true, StringTable.Get(-955239572), false))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the same per-model line width and b value as PrintBarCodeGR. On models with b other
        /// than 1, it returns false after loading the image, without sending anything.
        /// </summary>
        public bool PrintImage(Unit.DataCommand.PrintImage PrintImage)
        {
            byte b = 1;
            short lineBytes = 0;
            switch (IdModel)
            {
                case Dvc_FPrint_02K:
                    lineBytes = 34;
                    b = 32;
                    break;
                case Dvc_FPrint_03K:
                    lineBytes = 42;
                    b = 32;
                    break;
                case Dvc_FPrint_88K:
                    lineBytes = 57;
                    b = 32;
                    break;
                case Dvc_BIXOLON_01:
                    lineBytes = 40;
                    b = 32;
                    break;
                case Dvc_FPrint_5200K:
                    lineBytes = 48;
                    b = 32;
                    break;
                case Dvc_FPrint_55K:
                    lineBytes = 48;
                    break;
                case Dvc_FPrint_22K:
                    lineBytes = 66;
                    break;
                case Dvc_FPrint_11ПТК:
                    lineBytes = 42;
                    break;
                case Dvc_FPrint_77ПТК:
                    lineBytes = 66;
                    break;
                default:
                    {
                        byte[] value = GetValueInRegistr(24, 0, 0, typeof(byte[]), 0, 0);
                        if (value.Length >= 6)
                        {
                            lineBytes = (short)(IntFromStream(value, 3, 2) / 8L);
                        }
                        else
                        {
                            return true;
                        }
                        break;
                    }
            }
            // Convert.FromBase64String throws FormatException when the Image field is not valid
            // Base64, and Image.FromStream throws when the bytes are not a readable image. Neither
            // exception is caught here.
            byte[] array = Convert.FromBase64String(PrintImage.Image);
            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(array, 0, array.Length);
            memoryStream.Write(array, 0, array.Length);
            memoryStream.Position = 0;
            using System.Drawing.Image image = System.Drawing.Image.FromStream(memoryStream, true);
            using System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(image);
            // The width in bytes is truncated, so trailing pixels past a multiple of 8 are
            // dropped. A 203-pixel-wide image sends 25 bytes, or 200 pixels, per row.
            int bytesPerRow = image.Width / 8;
            int firstRow = 0;
            int height = image.Height;
            if (b != 1)
            {
                return false;
            }
            for (int i = firstRow; i < height; i++)
            {
                System.IO.MemoryStream memoryStream2 = new System.IO.MemoryStream();
                System.IO.BinaryWriter binaryWriter = new System.IO.BinaryWriter(memoryStream2);
                binaryWriter.Write((byte)1);
                binaryWriter.Write((byte)0);
                binaryWriter.Write(b);
                binaryWriter.Write((byte)0);
                // Math.Max keeps the padding at 0 when the image is wider than the printable line,
                // instead of letting a negative value wrap when cast to a byte.
                binaryWriter.Write((byte)Math.Max(0, (lineBytes * 8 - image.Width) / 2));
                for (int j = 0; j < bytesPerRow; j++)
                {
                    int pixels = 0;
                    for (int k = 0; k < 8; k++)
                    {
                        // A pixel with brightness above 0.5 counts as white (0), and anything
                        // darker counts as black (1). Pixel k of the group goes into bit k, so the
                        // leftmost pixel is bit 0 before the reversal below moves it to bit 7.
                        pixels += (byte)(((bitmap.GetPixel(j * 8 + k, i).GetBrightness() > 0.5) ? 0 : 1) << k);
                    }
                    int mirrored = 0;
                    mirrored += (((pixels & 1) != 0) ? 128 : 0);
                    mirrored += (((pixels & 2) != 0) ? 64 : 0);
                    mirrored += (((pixels & 4) != 0) ? 32 : 0);
                    mirrored += (((pixels & 8) != 0) ? 16 : 0);
                    mirrored += (((pixels & 16) != 0) ? 8 : 0);
                    mirrored += (((pixels & 32) != 0) ? 4 : 0);
                    mirrored += (((pixels & 64) != 0) ? 2 : 0);
                    mirrored += (((pixels & 128) != 0) ? 1 : 0);
                    binaryWriter.Write((byte)mirrored);
                }
                // Rows are sent one command each, like the barcode raster path, and printing stops
                // at the first non-empty response that IsCommandBad rejects.
                array = RunCommand(142, memoryStream2, false, 0, 5000);
                if (array.Length != 0 && IsCommandBad(null, array, false, true, StringTable.Get(-955239572), false))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
