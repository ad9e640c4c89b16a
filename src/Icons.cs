using UnityEngine;

namespace EnemyTransform;

// Crisp 64x64 silhouette for the card picture and the HUD icon.
internal static class Icons
{
    private static Sprite device;

    public static Sprite Device
    {
        get
        {
            // Built once and cached; Unity's null check also rebuilds it if the sprite was
            // destroyed.
            if (device) return device;
            // Point filtering with no mipmaps keeps hard pixel edges when the icon is scaled.
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Point };
            Color clear = new Color(1, 1, 1, 0);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Vertical bar and frame, with a window cut out of the middle.
                    bool head = x is >= 24 and < 40;
                    bool stem = x is >= 12 and < 52 && y is >= 18 and < 46;
                    bool gem = x is >= 17 and < 47 && y is >= 23 and < 41;
                    bool filled = (head || stem) && !gem;
                    // The window: checkerboard pairs of small squares.
                    bool pip = gem && (x - 17) % 6 < 3 && (y - 23) % 6 < 3 && (x + y) % 12 < 6;
                    texture.SetPixel(x, y, filled || pip ? Color.white : clear);
                }
            }
            texture.Apply();
            // 64 pixels per unit makes the sprite one unit across, pivoted at its centre.
            device = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
            return device;
        }
    }
}
