/*
 * Holds one kit's club, country, type, paths, goalkeeper flag and priority, and derives a
 * thumbnail path and a list label from them.
 */
using System;
using System.IO;

namespace FMKitSwitcher;

internal class Kit
{
    public long Id;
    public int AltNum;
    public string AltRotulo = "";
    public string Clube;
    public string Pais;
    public string Tipo;
    public string Caminho;
    public string Relativo;
    public bool Goleiro;
    public int Prioridade = 1;

    // miniatura 2D: para kits sob "3D" ou "GK", troca a raiz por "2D" e o sufixo
    // "_3d.png" por "_2d.png"; se esse arquivo não existir, usa o próprio caminho do kit.
    public string Miniatura
    {
        get
        {
            var r = Relativo;
            // Relativo must be non-null here, or StartsWith throws, and only the platform's own
            // directory separator is matched.
            if (r.StartsWith("3D" + Path.DirectorySeparatorChar) ||
                r.StartsWith("GK" + Path.DirectorySeparatorChar))
            {
                // r[2..] keeps the separator, so "3D/Club/home_3d.png" becomes
                // "2D/Club/home_2d.png" under Catalogo.Raiz.
                var p = Path.Combine(Catalogo.Raiz, "2D" +
                    r[2..].Replace("_3d.png", "_2d.png", StringComparison.OrdinalIgnoreCase));
                if (File.Exists(p)) return p;
            }
            return Caminho;
        }
    }

    // rótulo no formato "Clube (Tipo GK)"
    public string Rotulo => $"{Clube} ({(Tipo == "alt" ? AltRotulo : Textos.Tipo(Tipo))}{(Goleiro ? " GK" : "")})";
}
