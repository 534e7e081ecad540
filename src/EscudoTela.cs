/*
 * Keeps one copy per club of the crest the game is already showing. Guardar stores only the first
 * usable copy for a club, and De reads it back. Copiar renders the shown texture or sprite through
 * a temporary RenderTexture and crops the sprite's area. It rejects images that are nearly all
 * transparent and shrinks the result to at most 128 pixels per side.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FMKitSwitcher;

/// <summary>
/// O escudo que o jogo ja esta mostrando na interface, para oferecer na escolha do kit. A copia
/// fica numa tabela propria, por clube, separada do escudo oficial.
/// </summary>
internal static class EscudoTela
{
    /// <summary>
    /// Keyed by club id; nothing here removes entries.
    /// </summary>
    private static readonly Dictionary<long, Texture2D> porClube = new();
    private const int Maximo = 128;

    /// <summary>
    /// Unity's overloaded null check treats a destroyed texture as missing, so Guardar can store a
    /// new copy in its place.
    /// </summary>
    internal static Texture2D De(long clube) => porClube.TryGetValue(clube, out var t) && t != null ? t : null;

    /// <summary>Guarda o que o jogo mostra para aquele clube, uma vez. True se gravou.</summary>
    internal static bool Guardar(long clube, Icone ic, string nome)
    {
        // Negative ids, a null icon, or a club that already has a live copy return false without
        // copying anything.
        if (clube < 0 || ic == null || De(clube) != null) return false;
        var t = Copiar(ic);
        if (t == null) return false;
        porClube[clube] = t;
        Plugin.Escrever($"escudo do clube {clube} ({nome}) lido da tela do jogo: {t.width}x{t.height}");
        return true;
    }

    /// <summary>
    /// Copia a imagem que o jogo ja esta mostrando: passa a textura por um RenderTexture (no maximo
    /// 2048 de lado), recorta o miolo do sprite, descarta a imagem quase toda transparente e reduz
    /// para no maximo 128 de lado.
    /// </summary>
    private static Texture2D Copiar(Icone ic)
    {
        RenderTexture rt = null;
        // The active RenderTexture is saved here and restored in finally, along with the release
        // of the temporary one, on every exit path.
        var antes = RenderTexture.active;
        try
        {
            Texture fonte; Rect miolo;
            // A plain texture takes precedence and is used whole; a sprite uses only its rectangle
            // inside its texture.
            if (ic.Tex != null) { fonte = ic.Tex; miolo = new Rect(0, 0, fonte.width, fonte.height); }
            else if (ic.Spr != null && ic.Spr.texture != null) { fonte = ic.Spr.texture; miolo = ic.Spr.textureRect; }
            else return null;
            if (fonte.width < 2 || fonte.height < 2 || miolo.width < 2 || miolo.height < 2) return null;

            int maior = Mathf.Max(fonte.width, fonte.height);
            // The source is limited to 2048 per side, and the crop rectangle is scaled by the same
            // factor. For example, 4096x1024 gives escala 0.5 and a 2048x512 render.
            float escala = maior > 2048 ? 2048f / maior : 1f;
            int w = Mathf.Max(2, Mathf.RoundToInt(fonte.width * escala));
            int h = Mathf.Max(2, Mathf.RoundToInt(fonte.height * escala));
            rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(fonte, rt);
            RenderTexture.active = rt;
            int cx = Mathf.RoundToInt(miolo.x * escala), cy = Mathf.RoundToInt(miolo.y * escala);
            // Clamps the crop so that rounding cannot push it past the edge of the render.
            int cw = Mathf.Min(w - cx, Mathf.RoundToInt(miolo.width * escala));
            int ch = Mathf.Min(h - cy, Mathf.RoundToInt(miolo.height * escala));
            if (cw < 2 || ch < 2) return null;
            var copia = new Texture2D(cw, ch, TextureFormat.RGBA32, false);
            // ReadPixels reads from the active RenderTexture, which is why rt was made active
            // first.
            copia.ReadPixels(new Rect(cx, cy, cw, ch), 0, 0, false);
            copia.Apply(false);

            // Escudo vazio ou com falha de leitura: menos de 2% dos pixels opacos.
            var px = copia.GetPixels32();
            int opacos = 0;
            foreach (var px32 in px) if (px32.a > 16) opacos++;
            // Integer division sets the threshold. A 100x100 copy needs at least 200 pixels with
            // alpha above 16, or it is destroyed and null is returned.
            if (opacos < px.Length / 50) { UnityEngine.Object.Destroy(copia); return null; }

            // reduz para no maximo 128 de lado
            int lado = Mathf.Max(cw, ch);
            if (lado > Maximo)
            {
                // For example, a 256x200 crop gives f = 0.5 and a 128x100 texture, with bilinear
                // sampling at each pixel centre.
                float f = Maximo / (float)lado;
                int nw = Mathf.Max(2, Mathf.RoundToInt(cw * f)), nh = Mathf.Max(2, Mathf.RoundToInt(ch * f));
                var menor = new Texture2D(nw, nh, TextureFormat.RGBA32, false);
                var cores = new Color32[nw * nh];
                for (int y = 0; y < nh; y++)
                    for (int x = 0; x < nw; x++)
                        cores[y * nw + x] = copia.GetPixelBilinear((x + 0.5f) / nw, (y + 0.5f) / nh);
                menor.SetPixels32(cores);
                menor.Apply(false);
                UnityEngine.Object.Destroy(copia);
                copia = menor;
            }
            copia.name = "FMKitSwitcher escudo tela";
            copia.wrapMode = TextureWrapMode.Clamp;
            // DontUnloadUnusedAsset keeps the cached copy alive through Unity's unused-asset
            // unloading.
            copia.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return copia;
        }
        catch (Exception e)
        {
            // Any failure is logged and null is returned; finally still restores and releases the
            // RenderTexture.
            Plugin.Escrever("escudo da tela: nao consegui copiar (" + e.Message + ")");
            return null;
        }
        finally
        {
            RenderTexture.active = antes;
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
        }
    }
}
