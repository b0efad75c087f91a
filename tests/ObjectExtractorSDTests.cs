/*
 * Checks small-object removal on a synthetic image with known objects and thresholds. It draws a
 * white 40 by 20 bitmap holding an 8-pixel diagonal object, a 7-pixel line and two grey pixels at
 * the brightness limit, runs processFile and inspects chosen pixels of the PNG written beside it.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace pdf6in.Tests
{
    public class ObjectExtractorSDTests
    {
        // Объекты меньше 8 пикселей белеют, прочее остаётся как было
        [Fact]
        public void processFile_WhitensOnlyObjectsUnderEightPixels()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string jpgPath = Path.Combine(folder, "00001.jpg");
            using (Bitmap bitmap = new Bitmap(40, 20))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                }
                // Два квадрата 2x2, касающиеся углом: один объект из 8 пикселей
                foreach (Point corner in new[] { new Point(2, 2), new Point(4, 4) })
                {
                    // i%2 and i/2 walk offsets (0,0), (1,0), (0,1), (1,1); the squares at (2,2)
                    // and (4,4) meet at pixels (3,3) and (4,4), which 8-connectivity joins.
                    for (int i = 0; i < 4; i++)
                    {
                        bitmap.SetPixel(corner.X + i % 2, corner.Y + i / 2, Color.Black);
                    }
                }
                // Линия из 7 пикселей
                for (int x = 10; x < 17; x++)
                {
                    bitmap.SetPixel(x, 10, Color.Black);
                }
                // Одиночные пиксели у порога яркости
                bitmap.SetPixel(30, 5, Color.FromArgb(127, 127, 127));
                bitmap.SetPixel(30, 15, Color.FromArgb(128, 128, 128));
                // Формат без потерь под именем .jpg: картинка читается по содержимому
                bitmap.Save(jpgPath, ImageFormat.Png);
            }

            ObjectExtractorSD.processFile(jpgPath);

            using (Bitmap result = new Bitmap(Path.Combine(folder, "00001.png")))
            {
                // 8 pixels is not below the minimum of 8, so the object stays black.
                Assert.Equal(Color.Black.ToArgb(), result.GetPixel(2, 2).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), result.GetPixel(5, 5).ToArgb());
                Assert.Equal(Color.White.ToArgb(), result.GetPixel(10, 10).ToArgb());
                Assert.Equal(Color.White.ToArgb(), result.GetPixel(16, 10).ToArgb());
                // Grey 127 has luminance 127*(299+587+114)/1000 = 127, under 128, so as a lone
                // dark pixel it is whitened; grey 128 is not dark and keeps its colour.
                Assert.Equal(Color.White.ToArgb(), result.GetPixel(30, 5).ToArgb());
                Assert.Equal(Color.FromArgb(128, 128, 128).ToArgb(), result.GetPixel(30, 15).ToArgb());
            }
            Directory.Delete(folder, true);
        }
    }
}
