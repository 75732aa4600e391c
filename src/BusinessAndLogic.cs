/*
 * Checks that a captured image file shows visible content. It rejects a missing path, an image
 * under 160x120, and an image whose sampled luminance is nearly uniform or barely differs from a
 * background estimated from the four corners. Outcomes are returned in a result object instead of
 * being thrown, and any exception while loading or reading pixels becomes an error message.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace GarsaLor
{
    /// <summary>
    /// Success is true only when every check passed, and otherwise Error holds the message. Width
    /// and Height are filled once the image loads, while Contrast and ForegroundRatio are filled
    /// only after sampling.
    /// </summary>
    internal sealed class CadVisualVerificationResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double Contrast { get; set; }
        public double ForegroundRatio { get; set; }
    }

    internal sealed class CadVisualVerifier
    {
        public CadVisualVerificationResult Verify(string imagePath)
        {
            CadVisualVerificationResult result = new CadVisualVerificationResult();
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                result.Error = "SolidWorks no genero la captura de verificacion visual.";
                return result;
            }

            try
            {
                using (Bitmap bitmap = new Bitmap(imagePath))
                {
                    result.Width = bitmap.Width;
                    result.Height = bitmap.Height;
                    if (bitmap.Width < 160 || bitmap.Height < 120)
                    {
                        result.Error = "La captura de verificacion es demasiado pequena.";
                        return result;
                    }

                    Color[] corners = new[]
                    {
                        bitmap.GetPixel(0, 0), bitmap.GetPixel(bitmap.Width - 1, 0),
                        bitmap.GetPixel(0, bitmap.Height - 1), bitmap.GetPixel(bitmap.Width - 1, bitmap.Height - 1)
                    };
                    // Background is the mean luminance of the four corner pixels, so content
                    // touching the corners shifts the reference used for the foreground count.
                    double background = 0.0;
                    foreach (Color color in corners) background += Luminance(color);
                    background /= corners.Length;

                    long samples = 0, foreground = 0;
                    double sum = 0.0, sumSquares = 0.0;
                    // Sampling takes about 240 steps along the shorter side. For example, a
                    // 1920x1080 image gives a stride of 4, so 480x270 pixels are sampled, and any
                    // shorter side under 480 gives a stride of 1.
                    int stride = Math.Max(1, Math.Min(bitmap.Width, bitmap.Height) / 240);
                    for (int y = 0; y < bitmap.Height; y += stride)
                    {
                        for (int x = 0; x < bitmap.Width; x += stride)
                        {
                            double value = Luminance(bitmap.GetPixel(x, y));
                            sum += value;
                            sumSquares += value * value;
                            // A sample counts as foreground when its luminance differs from the
                            // background by more than 12 on the 0-255 scale.
                            if (Math.Abs(value - background) > 12.0) foreground++;
                            samples++;
                        }
                    }

                    double mean = samples == 0 ? 0.0 : sum / samples;
                    // Contrast is the population standard deviation of the sampled luminance,
                    // computed as the square root of mean(v²) minus mean². Math.Max(0) absorbs a
                    // small negative value caused by rounding.
                    result.Contrast = Math.Sqrt(Math.Max(0.0, samples == 0 ? 0.0 : sumSquares / samples - mean * mean));
                    result.ForegroundRatio = samples == 0 ? 0.0 : (double)foreground / samples;
                    // Both checks must pass: the standard deviation must be at least 8, and at
                    // least 1% of the samples must be foreground.
                    if (result.Contrast < 8.0 || result.ForegroundRatio < 0.010)
                    {
                        result.Error = "La vista final parece vacia o no contiene geometria visible suficiente.";
                        return result;
                    }
                }

                result.Success = true;
                return result;
            }
            catch (Exception ex)
            {
                result.Error = "No se pudo analizar la captura final: " + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Applies Rec. 709 weights to the 0-255 RGB channels and returns a value in 0-255. Alpha
        /// is ignored.
        /// </summary>
        private static double Luminance(Color color)
        {
            return 0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B;
        }
    }
}
