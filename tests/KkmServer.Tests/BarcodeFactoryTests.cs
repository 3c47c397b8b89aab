using System;
using System.Runtime.InteropServices;
using Xunit;

namespace KkmServer.Tests
{
    public class BarcodeFactoryTests
    {
        private const string Receipt = "t=20240101T1200&s=123.45&fn=9999078900012345&i=12345&fp=1234567890&n=1";

        // Sizes as Atol's PrintBarCodeGR passes them.
        [Theory]
        [InlineData("EAN13", "4601234567893", 200, 72)]
        [InlineData("CODE39", "ABC-1234", 240, 56)]
        [InlineData("CODE128", "Hello 12345", 240, 56)]
        [InlineData("PDF417", Receipt, 240, 104)]
        [InlineData("QR", Receipt, 160, 160)]
        public void BuildBarcode_PutsTheCodeIntoTheBitMatrix(string type, string data, int width, int height)
        {
            PrintJobImage image = BarcodeFactory.BuildBarcode(type, data, width, height);

            Assert.Equal(width, image.Width);
            if (type == "EAN13")
            {
                Assert.Equal(height * 2, image.Height);
            }
            else if (type == "PDF417")
            {
                Assert.True(image.Height > 0); // follows the proportions of the drawn code
            }
            else
            {
                Assert.Equal(height, image.Height);
            }
            Assert.Equal((image.Width * image.Height + 7) / 8, image.Data.Length);

            if (type == "QR")
            {
                Assert.False(Dark(image, 1, 1));    // quiet zone
                Assert.True(Dark(image, 20, 20));   // centres of the three finder patterns
                Assert.True(Dark(image, 139, 20));
                Assert.True(Dark(image, 20, 139));
                Assert.False(Dark(image, 11, 20));  // light ring around the top-left centre
                Assert.True(Dark(image, 6, 20));    // its dark outer ring
            }
            else if (type == "PDF417")
            {
                for (int x = 0; x < 3; x++)
                {
                    Assert.False(Dark(image, x, 1));
                }
                for (int x = 6; x <= 16; x++)
                {
                    Assert.True(Dark(image, x, 1)); // the wide bar of the start pattern
                }
            }
            else
            {
                int row = image.Height / 4;
                int firstDark = -1, bars = 0;
                for (int x = 0; x < image.Width; x++)
                {
                    bool dark = Dark(image, x, row);
                    if (dark && (x == 0 || !Dark(image, x - 1, row)))
                    {
                        bars++;
                    }
                    if (dark && firstDark < 0)
                    {
                        firstDark = x;
                    }
                }
                Assert.InRange(firstDark, 6, 20); // light quiet zone, then the start (guard) bars
                Assert.True(bars >= 20, bars + " bars");
            }
        }

        private static bool Dark(PrintJobImage image, int x, int y)
        {
            int bit = y * image.Width + x;
            return (image.Data[bit / 8] >> (bit % 8) & 1) == 1;
        }
    }

    // Меряется память всего процесса, поэтому тест идет один, после параллельных.
    [CollectionDefinition("BarcodeMemory", DisableParallelization = true)]
    public class BarcodeMemoryCollection
    {
    }

    [Collection("BarcodeMemory")]
    public class BarcodeFactoryMemoryTests
    {
        private const string Receipt = "t=20240101T1200&s=123.45&fn=9999078900012345&i=12345&fp=1234567890&n=1";

        // Каждое изображение PDF417 - около 180 КБ: 150 оставшихся копий - больше 25 МБ.
        [Fact]
        public void BuildBarcode_RepeatedlyKeepsNoCopyOfTheImage()
        {
            BarcodeFactory.BuildBarcode("PDF417", Receipt, 240, 104);
            long before = Allocated();
            for (int i = 0; i < 150; i++)
            {
                BarcodeFactory.BuildBarcode("PDF417", Receipt, 240, 104);
            }
            long grown = Allocated() - before;
            Assert.True(grown < 8L << 20, "больше на " + grown / 1024 + " КБ");
        }

        // Пиксели изображений хранит libgdiplus, память берется из malloc.
        [DllImport("libc")]
        private static extern MallInfo mallinfo();

#pragma warning disable CS0649 // поля заполняет mallinfo
        private struct MallInfo
        {
            public int Arena, OrdBlks, SmBlks, HBlks, HBlkHd, UsmBlks, FsmBlks, UordBlks, FordBlks, KeepCost;
        }
#pragma warning restore CS0649

        private static long Allocated()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            MallInfo info = mallinfo();
            return (long)info.UordBlks + info.HBlkHd;
        }
    }
}
