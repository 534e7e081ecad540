/*
 * STAND-IN, not the real host. The game's SI.UI.Image: a UI Toolkit Image drawn from an addressable
 * mask picture whose red, green and blue channels the game replaces with three colours (a kit
 * icon's background, detail and outline). SetupImageColourReplacements keeps the three colours;
 * ReapplyImageFromAddressableID redraws the image from the mask with them.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SI.UI
{
    public class Image : UnityEngine.UIElements.Image
    {
        public Color32 RedReplacement, GreenReplacement, BlueReplacement;

        /// <summary>Stand-in: the addressable's mask picture (red, green and blue channels weight the three colours).</summary>
        public Texture2D Mascara;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupImageColourReplacements(Color32 redReplacement, Color32 greenReplacement, Color32 blueReplacement)
        {
            RedReplacement = redReplacement;
            GreenReplacement = greenReplacement;
            BlueReplacement = blueReplacement;
        }

        /// <summary>The picture drawn last; reused while the mask keeps its size.</summary>
        private Texture2D desenho;

        public void ReapplyImageFromAddressableID()
        {
            if (Mascara == null) return;
            Color32[] px = Mascara.GetPixels32();
            var saida = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++)
            {
                var m = px[i];
                saida[i] = new Color32(
                    Mistura(m, RedReplacement.r, GreenReplacement.r, BlueReplacement.r),
                    Mistura(m, RedReplacement.g, GreenReplacement.g, BlueReplacement.g),
                    Mistura(m, RedReplacement.b, GreenReplacement.b, BlueReplacement.b),
                    m.a);
            }
            if (desenho == null || desenho.width != Mascara.width || desenho.height != Mascara.height)
            {
                if (desenho != null) Object.Destroy(desenho);
                desenho = new Texture2D(Mascara.width, Mascara.height, TextureFormat.RGBA32, false) { name = Mascara.name + " (cores)" };
            }
            desenho.SetPixels32(saida);
            desenho.Apply(false);
            image = desenho;
        }

        // Each mask channel weighs its replacement colour: (r*R + g*G + b*B) / 255, capped at 255.
        private static byte Mistura(Color32 m, byte r, byte g, byte b) => (byte)System.Math.Min(255, (m.r * r + m.g * g + m.b * b + 127) / 255);
    }
}
