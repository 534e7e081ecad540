/*
 * Draws white interface icons in code, with no image files. Each icon is a test that takes a point
 * in 0..1 coordinates and says whether it lies inside the shape; the tests are built from
 * distances to segments, circles, pentagons and rounded rectangles. Pegar samples that test 16
 * times per pixel over a 64×64 grid and turns the hit count into alpha. It then hands the bytes to
 * Png.Subir and caches the texture by name. Every icon property goes through Pegar, so only the
 * first read draws, and Aquecer makes those first reads ahead of time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FMKitSwitcher {
    /// Ícones da interface feitos do zero, sem texturas de terceiros. Cada ícone é desenhado em
    /// código: tinta branca e alfa calculados pixel a pixel a partir de uma função de distância
    /// (SDF) por traço.
    internal static class Icones {
        /// <summary>
        /// Keyed by the name each property passes to Pegar. An entry that compares equal to null,
        /// such as a destroyed Unity object, is drawn again and overwritten.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Degrees per radian (180/π), used to turn Atan2 results into degrees.
        /// </summary>
        const float Graus = 57.295776f;

        /// Bola: anel fechado com bola pentagonal no centro, gomos externos e costuras.
        internal static Texture2D Bola => Pegar("bola", (x, y) => {
            float dx = x - 0.5f, dy = y - 0.5f;
            float d = MathF.Sqrt(dx * dx + dy * dy);
            // Nothing is drawn beyond radius 0.42, so the band from 0.36 to 0.42 is the ring, and
            // the outer patches are clipped to this circle.
            if (d > 0.42f) return false;
            if (d >= 0.36f) return true;                                     // anel
            if (Pentagono(x, y, 0.5f, 0.5f, 0.13f, MathF.PI / 2)) return true; // bola
            for (int i = 0; i < 5; i++) {                                    // 5 gomos externos e costuras
                // angCostura walks five directions 72° apart starting straight up, and angGomo sits 36° past
                // each one; for i=0, angCostura=90° and angGomo=126°.
                float angCostura = MathF.PI / 2 + i * (MathF.PI * 2 / 5);
                float angGomo = angCostura + MathF.PI / 5;
                // The outer patches are centred at radius 0.41, so the ring test above cuts away
                // their outer part.
                if (Pentagono(x, y, 0.5f + 0.41f * MathF.Cos(angGomo), 0.5f + 0.41f * MathF.Sin(angGomo), 0.12f, angGomo))
                    return true;
                float fx = 0.5f + 0.27f * MathF.Cos(angCostura), fy = 0.5f + 0.27f * MathF.Sin(angCostura);
                // This seam runs from the central pentagon's vertex at radius 0.13 out to the fork
                // point at radius 0.27.
                if (Seg(x, y, 0.5f + 0.13f * MathF.Cos(angCostura), 0.5f + 0.13f * MathF.Sin(angCostura), fx, fy) <= 0.025f)
                    return true;
                for (int s = -1; s <= 1; s += 2) {                           // haste bifurcada
                    // The two branches leave the fork at angCostura ±36° and end at radius 0.3.
                    float angHaste = angCostura + s * (MathF.PI * 2 / 5) / 2;
                    if (Seg(x, y, fx, fy, 0.5f + 0.3f * MathF.Cos(angHaste), 0.5f + 0.3f * MathF.Sin(angHaste)) <= 0.025f)
                        return true;
                }
            }
            return false;
        });

        /// <summary>
        /// giro points at a vertex and r is the circumradius. ang folds the angle into [-36°, 36°),
        /// so at a vertex the limit is r, and midway between vertices it is r·cos36°, the apothem.
        /// The centre is accepted early because its angle is undefined.
        /// </summary>
        static bool Pentagono(float x, float y, float cx, float cy, float r, float giro) {
            float dx = x - cx, dy = y - cy, d = MathF.Sqrt(dx * dx + dy * dy);
            if (d < 1e-6f) return true;
            const float fatia = MathF.PI * 2 / 5;
            // C# % keeps the sign of the dividend, so adding fatia and taking % again keeps the
            // folded angle non-negative before it is centred.
            float ang = ((MathF.Atan2(dy, dx) - giro) % fatia + fatia) % fatia - fatia / 2;
            return d <= r * MathF.Cos(fatia / 2) / MathF.Cos(ang);
        }

        static float Seg(float x, float y, float ax, float ay, float bx, float by) {
            float vx = bx - ax, vy = by - ay;
            // Clamping t to [0,1] measures points beyond either end to the nearest endpoint, which
            // gives every stroke round caps.
            float t = Math.Clamp(((x - ax) * vx + (y - ay) * vy) / (vx * vx + vy * vy), 0, 1);
            float dx = ax + t * vx - x, dy = ay + t * vy - y;
            return MathF.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Rounded rectangle: a point inside the box passes when it lies within r of the box shrunk
        /// by r on every side, so only the corners get rounded.
        /// </summary>
        static bool Ret(float x, float y, float x0, float y0, float x1, float y1, float r) {
            if (x < x0 || x > x1 || y < y0 || y > y1) return false;
            float px = Math.Clamp(x, x0 + r, x1 - r), py = Math.Clamp(y, y0 + r, y1 - r);
            return (x - px) * (x - px) + (y - py) * (y - py) <= r * r;
        }

        /// Gera a textura do cache: 64px com supersampling 4x.
        static Texture2D Pegar(string nome, Func<float, float, bool> dentro) {
            if (cache.TryGetValue(nome, out var pronta) && pronta != null) return pronta;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear, // suaviza qualquer escala de exibição (1,25×, 1,5×…)
                name = "FMKitSwitcher icone " + nome,
                hideFlags = HideFlags.HideAndDontSave
            };
            // RGBA32 bytes, row by row, four bytes per pixel.
            var px = new byte[64 * 64 * 4];
            for (int yy = 0; yy < 64; yy++)
                for (int xx = 0; xx < 64; xx++) {
                    int hit = 0;
                    for (int sy = 0; sy < 4; sy++)
                        for (int sx = 0; sx < 4; sx++)
                            if (dentro((xx + (sx + 0.5f) / 4f) / 64f, (yy + (sy + 0.5f) / 4f) / 64f)) hit++;
                    int i = (yy * 64 + xx) * 4;
                    px[i] = px[i + 1] = px[i + 2] = 255;
                    // Integer math maps the 16 samples onto alpha: 16 hits give 255 and 8 hits
                    // give 2040/16 = 127.
                    px[i + 3] = (byte)(255 * hit / 16);
                }
            Png.Subir(t, px);
            cache[nome] = t;
            return t;
        }

        /// Pré-gera todas as texturas (chamado ao montar a UI, para nada "piscar" na primeira exibição).
        internal static void Aquecer() {
            // The discards only read each property so that Pegar runs and fills the cache.
            _ = Cruz; _ = Esquerda; _ = Direita; _ = Tique; _ = Desfazer; _ = Teclado;
            _ = Girar; _ = Lupa; _ = Externo; _ = LogoX; _ = Anel; _ = Bola;
        }

        // ── ícones das teclas do teclado virtual ──
        internal static Texture2D Cruz => Pegar("cruz", (x, y) =>
            Seg(x, y, 0.27f, 0.27f, 0.73f, 0.73f) <= 0.055f || Seg(x, y, 0.27f, 0.73f, 0.73f, 0.27f) <= 0.055f);

        internal static Texture2D Esquerda => Pegar("esq", (x, y) =>
            Seg(x, y, 0.62f, 0.18f, 0.34f, 0.50f) <= 0.06f || Seg(x, y, 0.34f, 0.50f, 0.62f, 0.82f) <= 0.06f);

        internal static Texture2D Direita => Pegar("dir", (x, y) =>
            Seg(x, y, 0.38f, 0.18f, 0.66f, 0.50f) <= 0.06f || Seg(x, y, 0.66f, 0.50f, 0.38f, 0.82f) <= 0.06f);

        internal static Texture2D Tique => Pegar("tique", (x, y) =>
            Seg(x, y, 0.20f, 0.52f, 0.41f, 0.30f) <= 0.065f || Seg(x, y, 0.41f, 0.30f, 0.82f, 0.72f) <= 0.065f);

        internal static Texture2D Desfazer => Pegar("desfazer", (x, y) => {
            float cx = 0.54f, cy = 0.46f;
            float d = MathF.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
            float ang = MathF.Atan2(y - cy, x - cx) * Graus; // 0 = direita, 90 = acima
            // The gap from 105° to 175° opens the arc on the upper left, where the arrowhead
            // stands.
            bool arco = d >= 0.25f && d <= 0.33f && !(ang > 105 && ang < 175);
            float hx = 0.17f, hy = 0.55f, t = (y - (hy - 0.02f)) / 0.24f;
            // A triangle whose half-width shrinks from 0.14 at y=0.53 to zero at y=0.77, centred
            // on x=0.21.
            bool ponta = t >= 0 && t <= 1 && MathF.Abs(x - (hx + 0.04f)) <= 0.14f * (1 - t);
            return arco || ponta;
        });

        /// Teclado (keyboard): moldura, duas fileiras de teclas e barra de espaço.
        internal static Texture2D Teclado => Pegar("teclado", (x, y) => {
            bool Tecla(float cx, float cy) =>
                MathF.Abs(x - cx) <= 0.045f && MathF.Abs(y - cy) <= 0.040f;
            // Subtracting the inner rounded box from the outer one leaves a frame band about 0.07
            // wide.
            bool moldura = Ret(x, y, 0.06f, 0.22f, 0.94f, 0.78f, 0.10f)
                && !Ret(x, y, 0.13f, 0.29f, 0.87f, 0.71f, 0.05f);
            if (moldura) return true;
            for (int i = 0; i < 6; i++) if (Tecla(0.22f + i * 0.112f, 0.60f)) return true;
            // The second row is shifted by half a pitch (0.275 − 0.22 = 0.055), so its five keys
            // sit between the six above.
            for (int i = 0; i < 5; i++) if (Tecla(0.275f + i * 0.112f, 0.49f)) return true;
            return MathF.Abs(x - 0.50f) <= 0.22f && MathF.Abs(y - 0.38f) <= 0.035f;
        });

        internal static Texture2D Girar => Pegar("girar", (x, y) => {
            // Dividing by the semi-axes 0.40 and 0.16 makes d equal 1 on the ellipse, so the band
            // 0.8–1.18 traces a flat loop.
            float nx = (x - 0.5f) / 0.40f, ny = (y - 0.5f) / 0.16f, d = MathF.Sqrt(nx * nx + ny * ny);
            bool arco = d >= 0.8f && d <= 1.18f && !(y > 0.5f && MathF.Abs(x - 0.5f) < 0.12f);
            float px = (x - 0.53f) / 0.16f;
            // The arrowhead narrows from half-height 0.10 at x=0.53 to a point at x=0.69, centred
            // at the loop's top.
            bool ponta = px >= 0 && px <= 1 && MathF.Abs(y - 0.665f) <= 0.10f * (1 - px);
            return arco || ponta;
        });

        internal static Texture2D Lupa => Pegar("lupa", (x, y) => {
            float d = MathF.Sqrt((x - 0.43f) * (x - 0.43f) + (y - 0.57f) * (y - 0.57f));
            return (d >= 0.17f && d <= 0.245f) || Seg(x, y, 0.60f, 0.40f, 0.80f, 0.20f) <= 0.06f;
        });

        internal static Texture2D Externo => Pegar("externo", (x, y) =>
            Seg(x, y, 0.26f, 0.26f, 0.72f, 0.72f) <= 0.065f          // diagonal da seta
            || Seg(x, y, 0.38f, 0.72f, 0.72f, 0.72f) <= 0.065f       // haste
            || Seg(x, y, 0.72f, 0.72f, 0.72f, 0.38f) <= 0.065f);     // haste

        /// X: diagonal vazada com hastes nas pontas, cruzada por uma segunda diagonal.
        internal static Texture2D LogoX => Pegar("x", (x, y) => {
            float d = Seg(x, y, 0.2f, 0.86f, 0.8f, 0.14f);
            // Keeping only distances from 0.045 to 0.10 draws the stroke as a hollow outline.
            bool diag = d <= 0.10f && d >= 0.045f;
            bool hastes = MathF.Abs(y - 0.86f) <= 0.035f && x >= 0.10f && x <= 0.36f        // haste
                || MathF.Abs(y - 0.14f) <= 0.035f && x >= 0.64f && x <= 0.90f;              // haste
            // The crossing stroke is dropped wherever d ≤ 0.13, which leaves a gap around the
            // outlined diagonal.
            bool cruzada = Seg(x, y, 0.16f, 0.14f, 0.84f, 0.86f) <= 0.045f && d > 0.13f;
            return diag || hastes || cruzada;
        });

        internal static Texture2D Anel => Pegar("anel", (x, y) => {
            float d = MathF.Sqrt((x - 0.5f) * (x - 0.5f) + (y - 0.5f) * (y - 0.5f));
            float ang = MathF.Atan2(y - 0.5f, x - 0.5f) * Graus;
            // The ring leaves out the angles between 0° and 80°, which opens a gap.
            return d >= 0.28f && d <= 0.40f && !(ang > 0 && ang < 80);
        });
    }
}
