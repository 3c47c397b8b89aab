/*
 * Turns text into printable barcode raster data by selecting one of five barcode encodings from an
 * uppercased type key, rendering it with the barcode library, cropping the top rows, scaling to
 * the requested size and packing the scaled pixels into a one-bit-per-pixel byte array.
 * BuildBarcode is the entry point: it loads an assembly once, dispatches to a generator and then
 * attaches a preview bitmap. ApplyPercentOffsets works apart from it, adjusting print dimensions
 * with per-type percentages that are keyed by the same string table ids as the dispatch.
 */
using System;
using System.Reflection;

using Spire.Barcode;
using System.Drawing;

#pragma warning disable CS1591 // Отсутствует заметка XML для открытого видимого типа или члена
public static class BarcodeFactory
{
    /// <summary>
    /// Set after the first BuildBarcode call so the assembly load happens once per process.
    /// </summary>
    private static bool BarcodeAssemblyLoaded = false;

    static BarcodeFactory()
    {
    }

    /// <summary>
    /// Построение изображения штрихкода заданного типа
    /// </summary>
    /// <param name="BarcodeType">Тип штрихкода</param>
    /// <param name="data">Кодируемые данные</param>
    /// <param name="width">Ширина итогового изображения</param>
    /// <param name="height">Высота итогового изображения</param>
    /// <returns>Изображение штрихкода и его растровая матрица; null для неизвестного типа</returns>
    public static PrintJobImage BuildBarcode(string BarcodeType, string data, int width, int height)
    {
        // The assembly load is done here rather than in the static constructor, so it happens only
        // when a barcode is first built.
        if (!BarcodeAssemblyLoaded)
        {
            Assembly.Load(StringTable.Get(-955224015));
            BarcodeAssemblyLoaded = true;
        }

        // Keys are compared after uppercasing, so the type string matches regardless of case; an
        // unmatched key leaves image null and the method returns null.
        BarcodeType = BarcodeType.ToUpper();
        PrintJobImage image = null;

        if (BarcodeType == StringTable.Get(-955239546))
        {
            // Only this branch doubles the requested height before rendering.
            image = GenerateDefaultBarcode(data, width, height * 2);
        }
        else if (BarcodeType == StringTable.Get(-955239615))
        {
            image = GenerateCode39Barcode(data, width, height);
        }
        else if (BarcodeType == StringTable.Get(-955239566))
        {
            image = GenerateCode128Barcode(data, width, height);
        }
        else if (BarcodeType == StringTable.Get(-955239509))
        {
            image = GenerateColumnBarcode(data, width, height);
        }
        else if (BarcodeType == StringTable.Get(-955239502))
        {
            image = GenerateSquareBarcode(data, width, height);
        }

        if (image == null)
        {
            return null;
        }

        // The preview is taken from Image, the cropped unscaled render, not from the scaled
        // Thumbnail that the byte data was read from.
        Bitmap preview = new Bitmap(image.Image, image.Image.Width, image.Image.Height);
        if (BarcodeType == StringTable.Get(-955239546))
        {
            image.Preview = preview;
        }
        else if (BarcodeType == StringTable.Get(-955239502))
        {
            // This key gets a preview at twice the cropped size in each direction; every other key
            // gets a same-size copy.
            image.Preview = new Bitmap(image.Image, image.Image.Width * 2, image.Image.Height * 2);
        }
        else
        {
            image.Preview = preview;
        }

        return image;
    }

    /// <summary>
    /// Линейный штрихкод с подписью
    /// </summary>
    public static PrintJobImage GenerateDefaultBarcode(string data, int width, int height)
    {
        BarcodeSettings settings = new BarcodeSettings
        {
            Data = data,
            Type = BarCodeType.EAN13,
            LeftMargin = 3f,
            RightMargin = 1f,
            BarHeight = 18f
        };
        // The font is replaced because the family is reused from the default TextFont and only the
        // size is changed to 14.
        settings.TextFont = new Font(settings.TextFont.FontFamily, 14f);

        Image barcodeImage = GenerateImage(settings, -955224027);

        // The top 44 rows of the render are discarded before scaling.
        return ConvertToMonochrome(barcodeImage, width, height, 44);
    }

    /// <summary>
    /// Линейный штрихкод без подписи
    /// </summary>
    public static PrintJobImage GenerateCode39Barcode(string data, int width, int height)
    {
        Image barcodeImage = GenerateImage(new BarcodeSettings
        {
            Data = data,
            Type = BarCodeType.Code39,
            ShowText = false
        }, -955224027);

        return ConvertToMonochrome(barcodeImage, width, height, 14);
    }

    /// <summary>
    /// Линейный штрихкод без подписи
    /// </summary>
    public static PrintJobImage GenerateCode128Barcode(string data, int width, int height)
    {
        Image barcodeImage = GenerateImage(new BarcodeSettings
        {
            Data = data,
            Type = BarCodeType.Code128,
            ShowText = false
        }, -955224027);

        return ConvertToMonochrome(barcodeImage, width, height, 14);
    }

    /// <summary>
    /// Многорядный штрихкод, высота вычисляется по пропорциям изображения
    /// </summary>
    public static PrintJobImage GenerateColumnBarcode(string data, int width, int height)
    {
        Image barcodeImage = GenerateImage(new BarcodeSettings
        {
            Data = data,
            Type = BarCodeType.Pdf417,
            ColumnCount = 3,
            ShowText = false,
            LeftMargin = 1f,
            RightMargin = 1f
        }, -955223064);

        int topCrop = 14;
        // The requested height is ignored and recomputed from the render's aspect ratio: for width
        // 400 and a 200×100 render, 400/200×100 − 14 − 40 = 146.
        height = (int)((float)width / (float)barcodeImage.Width * barcodeImage.Height - topCrop - 40f);

        return ConvertToMonochrome(barcodeImage, width, height, topCrop);
    }

    /// <summary>
    /// Квадратный двумерный штрихкод
    /// </summary>
    public static PrintJobImage GenerateSquareBarcode(string data, int width, int height)
    {
        Image barcodeImage = GenerateImage(new BarcodeSettings
        {
            Data = data,
            Type = BarCodeType.QRCode,
            ShowText = false,
            LeftMargin = 1f,
            RightMargin = 1f
        }, -955223107);

        // Cropping Height − Width rows from the top leaves a Width × Width square.
        int topCrop = barcodeImage.Height - barcodeImage.Width;

        return ConvertToMonochrome(barcodeImage, width, height, topCrop);
    }

    /// <summary>
    /// Генерация изображения с записью ошибки в журнал
    /// </summary>
    private static Image GenerateImage(BarcodeSettings settings, int errorMessageId)
    {
        BarCodeGenerator generator = new BarCodeGenerator(settings);
        Image barcodeImage = null;
        try
        {
            barcodeImage = generator.GenerateImage();
        }
        catch (Exception ex)
        {
            // On failure the message id is resolved to a prefix and logged, and null is returned
            // instead of the exception being rethrown.
            NordeTo.Global.WriteError(StringTable.Get(errorMessageId) + ex.Message);
        }
        return barcodeImage;
    }

    /// <summary>
    /// Конвертация из изображения в матрицу байт
    /// </summary>
    /// <param name="source">Исходное изображение</param>
    /// <param name="width">Ширина матрицы</param>
    /// <param name="height">Высота матрицы</param>
    /// <param name="topCrop">Сколько строк отрезать сверху</param>
    /// <returns></returns>
    public static PrintJobImage ConvertToMonochrome(Image source, int width, int height, int topCrop)
    {
        // The new bitmap is topCrop rows shorter, and drawing the source at y = −topCrop pushes
        // those top rows out of view.
        Bitmap cropped = new Bitmap(source.Width, source.Height - topCrop);
        using (Graphics graphics = Graphics.FromImage(cropped))
        {
            graphics.DrawImage(source, 0, -topCrop, source.Width, source.Height);
        }

        PrintJobImage result = new PrintJobImage();
        // Scaling happens after the crop, so the crop amount is counted in source pixels, not
        // output pixels.
        Bitmap scaled = new Bitmap(cropped, width, height);
        result.Width = width;
        result.Height = height;

        // The bit count is rounded up to whole bytes: 10×3 = 30 bits gives 30/8 = 3, and since 24
        // < 30 the count becomes 4.
        int byteCount = result.Width * result.Height / 8;
        if (byteCount * 8 < result.Width * result.Height)
        {
            byteCount++;
        }

        result.Image = cropped;
        result.Thumbnail = scaled;
        result.Data = new byte[byteCount];

        // Bits run continuously in row-major order with no padding at row ends, so a row may start
        // in the middle of a byte.
        int byteIndex = 0;
        int bitIndex = 0;
        for (int y = 0; y < result.Height; y++)
        {
            for (int x = 0; x < result.Width; x++)
            {
                Color pixel = scaled.GetPixel(x, y);
                // A pixel counts as dark when R+G+B is below 386 out of 765: gray 128 sums to 384
                // and sets a bit, while gray 129 sums to 387 and does not.
                if (pixel.R + pixel.G + pixel.B < 386)
                {
                    // Bits fill from the least significant end: pixel 0 of a byte adds 1 and pixel
                    // 7 adds 128. Each bit is added once to a zeroed byte, so addition works the
                    // same as OR here.
                    result.Data[byteIndex] = (byte)(result.Data[byteIndex] + (1 << bitIndex));
                }

                bitIndex++;
                if (bitIndex > 7)
                {
                    bitIndex = 0;
                    byteIndex++;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Увеличение размеров печати на процент, заданный для типа штрихкода
    /// </summary>
    /// <param name="metrics">Процентные поправки</param>
    /// <param name="barcode">Команда печати штрихкода</param>
    /// <param name="width">Ширина</param>
    /// <param name="height">Высота</param>
    /// <param name="maxWidth">Максимально допустимая ширина</param>
    public static void ApplyPercentOffsets(MetricsBlock metrics, NordeTo.Unit.DataCommand.PrintBarcode barcode, ref float width, ref float height, float maxWidth)
    {
        // An unmatched type leaves both percentages at 0, so the dimensions are returned unchanged
        // (apart from the width clamp).
        string barcodeType = barcode.BarcodeType.ToUpper();
        float widthPercent = 0f;
        float heightPercent = 0f;

        if (barcodeType == StringTable.Get(-955239546))
        {
            widthPercent = metrics.Ean13Width;
            heightPercent = metrics.Ean13Height;
        }
        else if (barcodeType == StringTable.Get(-955239615))
        {
            widthPercent = metrics.Code39Width;
            heightPercent = metrics.Code39Height;
        }
        else if (barcodeType == StringTable.Get(-955239566))
        {
            widthPercent = metrics.Code128Width;
            heightPercent = metrics.Code128Height;
        }
        else if (barcodeType == StringTable.Get(-955239509))
        {
            widthPercent = metrics.Pdf417Width;
            // The height percentage for this key is lowered by 50 points, so a configured 50 gives
            // no change and 0 shrinks the height by half.
            heightPercent = metrics.Pdf417Height - 50f;
        }
        else if (barcodeType == StringTable.Get(-955239502))
        {
            widthPercent = metrics.QrWidth;
            heightPercent = metrics.QrHeight;
        }

        // Percentages scale the current value: width 200 with 10 becomes 220, and is then capped
        // at maxWidth.
        width = width + width / 100f * widthPercent;
        if (width > maxWidth)
        {
            width = maxWidth;
        }
        // Height has no upper bound, unlike width.
        height = height + height / 100f * heightPercent;
    }
}
#pragma warning restore CS1591 // Отсутствует заметка XML для открытого видимого типа или члена
