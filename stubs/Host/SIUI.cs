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

        public void ReapplyImageFromAddressableID() { }
    }
}
