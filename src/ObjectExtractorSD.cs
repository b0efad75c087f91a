using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace pdf6in
{
    // Удаление незначительных объектов с изображения страницы (System.Drawing)
    public static class ObjectExtractorSD
    {
        // Пиксель темнее этой яркости (из 255) относится к объекту
        private const int DarkThreshold = 128;
        // Объект меньше этого числа пикселей незначителен (пыль, шум при 300 dpi)
        private const int MinObjectSize = 8;
        // Белый цвет для закрашивания незначительных объектов
        private const int White = -1;

        // Метод для обработки изображения: результат сохраняется рядом в PNG
        public static void processFile(string path)
        {
            using (Bitmap bitmap = new Bitmap(path))
            {
                int width = bitmap.Width;
                int height = bitmap.Height;
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height),
                    ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                // При 32 битах на пиксель строка занимает ровно width пикселей
                int[] pixels = new int[width * height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);

                bool[] visited = new bool[pixels.Length];
                List<int> component = new List<int>();
                for (int start = 0; start < pixels.Length; start++)
                {
                    if (visited[start] || !IsDark(pixels[start])) continue;

                    // Обходим 8-связную группу тёмных пикселей; список служит и очередью
                    component.Clear();
                    component.Add(start);
                    visited[start] = true;
                    for (int i = 0; i < component.Count; i++)
                    {
                        int x = component[i] % width;
                        int y = component[i] / width;
                        for (int ny = y - 1; ny <= y + 1; ny++)
                        {
                            for (int nx = x - 1; nx <= x + 1; nx++)
                            {
                                if (nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
                                int next = ny * width + nx;
                                if (!visited[next] && IsDark(pixels[next]))
                                {
                                    visited[next] = true;
                                    component.Add(next);
                                }
                            }
                        }
                    }

                    // Закрашиваем незначительный объект белым
                    if (component.Count < MinObjectSize)
                    {
                        foreach (int pixel in component)
                        {
                            pixels[pixel] = White;
                        }
                    }
                }

                Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
                bitmap.UnlockBits(data);
                bitmap.Save(Path.ChangeExtension(path, ".png"), ImageFormat.Png);
            }
        }

        // Тёмный ли пиксель ARGB: яркость (0..255) ниже порога
        private static bool IsDark(int argb)
        {
            int r = (argb >> 16) & 0xFF;
            int g = (argb >> 8) & 0xFF;
            int b = argb & 0xFF;
            return (r * 299 + g * 587 + b * 114) / 1000 < DarkThreshold;
        }
    }
}
