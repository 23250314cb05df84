/*
 * Mirrors the camera's picture sideways for as long as the component is enabled.
 */
using UnityEngine;

namespace ValhallaGauntlet.Run
{
    // One client's camera, flipped sideways, so everything they look at is a
    // reflection. Attached by CurseEffects while the mirror curse holds them
    // in the cursed area
    internal class MirrorView : MonoBehaviour
    {
        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            // Scale -1 with offset 1 maps texture x to 1 - x, leaving y unchanged.
            Graphics.Blit(source, destination, Flip, Shift);
        }

        private static readonly Vector2 Flip = new Vector2(-1f, 1f);
        private static readonly Vector2 Shift = new Vector2(1f, 0f);
    }
}
