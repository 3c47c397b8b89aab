using System;

namespace NordeTo
{
    public partial class Atol : SerialSocketPort
    {
        public bool PrintBarCode(Unit.DataCommand.PrintBarcode PrintBarCode)
        {
            if (PrintBarCode.BarcodeType != StringTable.Get(-955239546) && PrintBarCode.BarcodeType != StringTable.Get(-955239502) && PrintBarCode.BarcodeType != StringTable.Get(-955239509))
            {
                return PrintBarCodeGR(PrintBarCode);
            }
            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
            System.IO.BinaryWriter binaryWriter = new System.IO.BinaryWriter(memoryStream);
            string text = PrintBarCode.Barcode;
            string value = string.Empty;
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
            byte b = (byte)((text.Length == 0) ? 0 : 128);
            if (PrintBarCode.BarcodeType == StringTable.Get(-955239546))
            {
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
            byte[] array = RunCommand(Convert.ToByte(193), memoryStream, true, 0, 5000);
            if (array.Length != 0 && IsCommandBad(null, array, false, false, StringTable.Get(-955239516), false))
            {
                base.Error = string.Empty;
                if (array[1] != 122)
                {
                    return false;
                }
                return this.PrintBarCodeGR(PrintBarCode);
            }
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
                array = RunCommand(Convert.ToByte(194), memoryStream, true, 0, 5000);
                if (IsCommandBad(null, array, false, false, StringTable.Get(-955239516), false))
                {
                    return false;
                }
            }
            return true;
        }

        public bool PrintBarCodeGR(Unit.DataCommand.PrintBarcode PrintBarCode)
        {
            if (PrintBarCode.BarcodeType == null || PrintBarCode.BarcodeType == string.Empty)
            {
                return true;
            }
            byte b = 1;
            short num = 0;
            switch (IdModel)
            {
                case 30:
                    num = 34;
                    b = 32;
                    break;
                case 31:
                    num = 42;
                    b = 32;
                    break;
                case 32:
                    num = 57;
                    b = 32;
                    break;
                case 33:
                    num = 40;
                    b = 32;
                    break;
                case 35:
                    num = 48;
                    b = 32;
                    break;
                case 47:
                    num = 48;
                    break;
                case 52:
                    num = 66;
                    break;
                case 51:
                    num = 42;
                    break;
                case 53:
                    num = 66;
                    break;
                default:
                    {
                        byte[] value = GetValueInRegistr(24, 0, 0, typeof(byte[]), 0, 0);
                        if (value.Length >= 6)
                        {
                            num = (short)(IntFromStream(value, 3, 2) / 8L);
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
            int num2;
            int num3;
            int num4;
            int num5;
            int num6;
            int num7;
            int num8;
            int num9;
            int num10;
            int num11;
            int num12;
            int num13;
            if (num * 8 >= 320)
            {
                num4 = 240;
                num5 = 80;
                num6 = 320;
                num7 = 80;
                num8 = 320;
                num9 = 80;
                num10 = 320;
                num11 = 136;
                num12 = 200;
                num13 = 200;
            }
            else if (num * 8 >= 272)
            {
                num4 = 240;
                num5 = 80;
                num6 = 272;
                num7 = 64;
                num8 = 272;
                num9 = 64;
                num10 = 272;
                num11 = 120;
                num12 = 200;
                num13 = 200;
            }
            else
            {
                num4 = 200;
                num5 = 72;
                num6 = 240;
                num7 = 56;
                num8 = 240;
                num9 = 56;
                num10 = 240;
                num11 = 104;
                num12 = 160;
                num13 = 160;
            }
            if (b != 1 && (s == StringTable.Get(-955239509) || s == StringTable.Get(-955239502)))
            {
                return true;
            }
            if (s == StringTable.Get(-955239546))
            {
                barcodeImage = BarcodeFactory.BuildBarcode(PrintBarCode.BarcodeType, PrintBarCode.Barcode, num4, num5);
            }
            else if (s == StringTable.Get(-955239615))
            {
                barcodeImage = BarcodeFactory.BuildBarcode(PrintBarCode.BarcodeType, PrintBarCode.Barcode, num6, num7);
            }
            else if (s == StringTable.Get(-955239566))
            {
                barcodeImage = BarcodeFactory.BuildBarcode(PrintBarCode.BarcodeType, PrintBarCode.Barcode, num8, num9);
            }
            else if (s == StringTable.Get(-955239509))
            {
                barcodeImage = BarcodeFactory.BuildBarcode(PrintBarCode.BarcodeType, PrintBarCode.Barcode, num10, num11);
            }
            else if (s == StringTable.Get(-955239502))
            {
                barcodeImage = BarcodeFactory.BuildBarcode(PrintBarCode.BarcodeType, PrintBarCode.Barcode, num12, num13);
            }
            if (barcodeImage != null)
            {
                int num14 = barcodeImage.Width / 8;
                int num15 = 0;
                int num16 = barcodeImage.Height;
                if (b != 1)
                {
                    num15 = num16 / 2;
                    num16 = num15 + 2;
                }
                for (num2 = num15; num2 < num16; num2++)
                {
                    System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                    System.IO.BinaryWriter binaryWriter = new System.IO.BinaryWriter(memoryStream);
                    binaryWriter.Write((byte)1);
                    binaryWriter.Write((byte)0);
                    binaryWriter.Write(b);
                    binaryWriter.Write((byte)0);
                    binaryWriter.Write((byte)((num * 8 - barcodeImage.Width) / 2));
                    for (num3 = 0; num3 < num14; num3++)
                    {
                        byte b2 = barcodeImage.Data[num2 * num14 + num3];
                        int num17 = 0;
                        num17 += (((b2 & 1) != 0) ? 128 : 0);
                        num17 += (((b2 & 2) != 0) ? 64 : 0);
                        num17 += (((b2 & 4) != 0) ? 32 : 0);
                        num17 += (((b2 & 8) != 0) ? 16 : 0);
                        num17 += (((b2 & 16) != 0) ? 8 : 0);
                        num17 += (((b2 & 32) != 0) ? 4 : 0);
                        num17 += (((b2 & 64) != 0) ? 2 : 0);
                        num17 += (((b2 & 128) != 0) ? 1 : 0);
                        binaryWriter.Write((byte)num17);
                    }
                    byte[] array = RunCommand(Convert.ToByte(142), memoryStream, true, 0, 5000);
                    if (array.Length != 0 && IsCommandBad(null, array, false, true, StringTable.Get(-955239572), false))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public bool PrintImage(Unit.DataCommand.PrintImage PrintImage)
        {
            byte b = 1;
            short num = 0;
            switch (IdModel)
            {
                case 30:
                    num = 34;
                    b = 32;
                    break;
                case 31:
                    num = 42;
                    b = 32;
                    break;
                case 32:
                    num = 57;
                    b = 32;
                    break;
                case 33:
                    num = 40;
                    b = 32;
                    break;
                case 35:
                    num = 48;
                    b = 32;
                    break;
                case 47:
                    num = 48;
                    break;
                case 52:
                    num = 66;
                    break;
                case 51:
                    num = 42;
                    break;
                case 53:
                    num = 66;
                    break;
                default:
                    {
                        byte[] value = GetValueInRegistr(24, 0, 0, typeof(byte[]), 0, 0);
                        if (value.Length >= 6)
                        {
                            num = (short)(IntFromStream(value, 3, 2) / 8L);
                        }
                        else
                        {
                            return true;
                        }
                        break;
                    }
            }
            byte[] array = Convert.FromBase64String(PrintImage.Image);
            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(array, 0, array.Length);
            memoryStream.Write(array, 0, array.Length);
            memoryStream.Position = 0;
            using System.Drawing.Image image = System.Drawing.Image.FromStream(memoryStream, true);
            using System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(image);
            int num2 = image.Width / 8;
            int num3 = 0;
            int height = image.Height;
            if (b != 1)
            {
                return false;
            }
            for (int i = num3; i < height; i++)
            {
                System.IO.MemoryStream memoryStream2 = new System.IO.MemoryStream();
                System.IO.BinaryWriter binaryWriter = new System.IO.BinaryWriter(memoryStream2);
                binaryWriter.Write((byte)1);
                binaryWriter.Write((byte)0);
                binaryWriter.Write(b);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)Math.Max(0, (num * 8 - image.Width) / 2));
                for (int j = 0; j < num2; j++)
                {
                    int num4 = 0;
                    for (int k = 0; k < 8; k++)
                    {
                        num4 += (byte)(((bitmap.GetPixel(j * 8 + k, i).GetBrightness() > 0.5) ? 0 : 1) << k);
                    }
                    int num5 = 0;
                    num5 += (((num4 & 1) != 0) ? 128 : 0);
                    num5 += (((num4 & 2) != 0) ? 64 : 0);
                    num5 += (((num4 & 4) != 0) ? 32 : 0);
                    num5 += (((num4 & 8) != 0) ? 16 : 0);
                    num5 += (((num4 & 16) != 0) ? 8 : 0);
                    num5 += (((num4 & 32) != 0) ? 4 : 0);
                    num5 += (((num4 & 64) != 0) ? 2 : 0);
                    num5 += (((num4 & 128) != 0) ? 1 : 0);
                    binaryWriter.Write((byte)num5);
                }
                array = RunCommand(Convert.ToByte(142), memoryStream2, false, 0, 5000);
                if (array.Length != 0 && IsCommandBad(null, array, false, true, StringTable.Get(-955239572), false))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
