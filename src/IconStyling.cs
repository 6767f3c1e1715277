/*
 * Makes a new sprite whose texture adds a soft black drop shadow under the source texture's opaque
 * pixels. It reads the whole texture, which must be readable for GetPixels. Each output pixel
 * box-blurs the source alpha around an offset point, then composites the icon over that shadow.
 */
using System.Linq;
using UnityEngine;

namespace ValheimHerbSmoking;

/// <summary>
/// Icon decoration. Builds a new sprite from the source texture's pixels with a
/// soft, offset drop shadow behind the opaque parts of the icon.
/// </summary>
internal static class IconStyling
{
    internal static Sprite AddSoftShadow(Sprite source, int offset = 8, int radius = 3)
    {
        Color[] original = source.texture.GetPixels();
        int width = source.texture.width;
        int height = source.texture.height;
        Color[] result = new Color[original.Length];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                float localAlpha = 0.0f;
                int samples = 0;
                for (int yy = -radius; yy <= radius; yy++)
                {
                    for (int xx = -radius; xx <= radius; xx++)
                    {
                        // Samples offset pixels to the left and above, since texture rows count
                        // upward, which puts the shadow right of and below the shape; the default
                        // radius 3 averages a 7 by 7 box.
                        int sx = x - offset + xx;
                        int sy = y + offset + yy;
                        // Out-of-range samples are skipped rather than counted as transparent, so
                        // near the edges the average uses fewer samples.
                        if (sx < 0 || sy < 0 || sx >= width || sy >= height) continue;
                        localAlpha += original[sy * width + sx].a;
                        samples++;
                    }
                }
                // Shadow strength is at most 0.42, reached when the whole box is opaque.
                localAlpha = samples > 0 ? localAlpha / samples * 0.42f : 0.0f;
                Color icon = original[y * width + x];
                // Icon over black shadow: colour is premultiplied and the shadow adds alpha only
                // where the icon is transparent. For icon alpha 0 and shadow 0.42 the result is
                // black at alpha 0.42.
                float alpha = localAlpha * (1.0f - icon.a);
                result[y * width + x] = new Color(icon.r * icon.a, icon.g * icon.a,
                    icon.b * icon.a, icon.a + alpha);
                // Dividing by the merged alpha un-premultiplies the colour; pixels with zero alpha
                // skip it, which avoids dividing by zero.
                if (result[y * width + x].a > 0.0f)
                {
                    float merged = result[y * width + x].a;
                    result[y * width + x].r /= merged;
                    result[y * width + x].g /= merged;
                    result[y * width + x].b /= merged;
                }
            }
        }

        Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
        { name = source.name + " soft shadow" };
        texture.SetPixels(result);
        // No mipmap update, and the texture stays readable.
        texture.Apply(false, false);
        return Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f));
    }
}
