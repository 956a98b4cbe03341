// Stand-in for the engine's image module: PNG (and the other formats the served decoder reads) into a texture.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        // The texture takes the image's size and pixels, bottom row first as the engine holds them; false when the data is no image.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Reinitialize(image.Width, image.Height, tex.format, tex.mipmapCount > 1);
            var pixels = new Color32[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int at = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[at], image.Data[at + 1], image.Data[at + 2], image.Data[at + 3]);
                }
            tex.SetPixels32(pixels);
            tex.Apply();
            return true;
        }
    }
}
