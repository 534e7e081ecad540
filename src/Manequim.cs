/*
 * Reads Wavefront .obj models and turns them into Unity meshes. Analisar parses the text on any
 * thread (it makes no engine calls) into one Bruta per object or group: a flat triangle list where
 * every three entries of Pos, Nor and Uv are one triangle, with zero normals and zero UVs where the
 * file gives none. It accepts v, vt, vn and f (i, i/t, i//n and i/t/n, negative indices counted
 * from the end), splits polygons into fans and ignores every other statement. Like Unity's own
 * model importer it negates x and reverses the winding, so a model made for Unity looks the same
 * here. Malha then builds the Mesh on the main thread with the vertices exactly as in Pos, in
 * order, and triangles 0..n-1, switching to 32-bit indices past 65535 vertices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace FMKitSwitcher;

// O leitor de .obj das bolas e dos corpos 3D: texto para triangulos soltos, e depois a malha do Unity.
internal static class Manequim
{
    /// <summary>
    /// One part of the model as a flat triangle list: entries 3k, 3k+1 and 3k+2 of the three arrays
    /// form triangle k. The arrays always have the same length. A normal is zero when the face
    /// vertex had none, so callers detect a file without normals by all-zero normals.
    /// </summary>
    internal sealed class Bruta
    {
        public Vector3[] Pos = Array.Empty<Vector3>();
        public Vector3[] Nor = Array.Empty<Vector3>();
        public Vector2[] Uv = Array.Empty<Vector2>();
    }

    // Uma parte ainda sendo lida: as listas crescem face a face.
    private sealed class Parte
    {
        public readonly List<Vector3> Pos = new();
        public readonly List<Vector3> Nor = new();
        public readonly List<Vector2> Uv = new();
    }

    /// <summary>
    /// Parses the whole reader. Keys are the names given by the latest o or g line ("padrao" before
    /// any, and for a bare o or g); a name seen again adds to its earlier part. Parts without faces
    /// are left out, so a file without faces gives an empty dictionary. The order of the values is
    /// the order in which the parts first appeared. Indices are global to the file as in the
    /// format; an index out of range or a number that does not parse throws a FormatException that
    /// names the line. Runs on worker threads: no Unity object is touched.
    /// </summary>
    internal static Dictionary<string, Bruta> Analisar(StreamReader r)
    {
        var v = new List<Vector3>();
        var vt = new List<Vector2>();
        var vn = new List<Vector3>();
        var partes = new Dictionary<string, Parte>();
        var ordem = new List<string>();
        string nome = "padrao";
        Parte atual = null;
        int numero = 0;
        string linha;
        // os vertices de uma face: (posicao, uv, normal), -1 quando falta
        var face = new List<(int, int, int)>();
        while ((linha = r.ReadLine()) != null)
        {
            numero++;
            var p = linha.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) continue;
            switch (p[0])
            {
                case "v":
                    // x negado, como o importador do Unity faz
                    v.Add(new Vector3(-Num(p, 1, numero), Num(p, 2, numero), Num(p, 3, numero)));
                    break;
                case "vt":
                    vt.Add(new Vector2(Num(p, 1, numero), p.Length > 2 ? Num(p, 2, numero) : 0f));
                    break;
                case "vn":
                    vn.Add(new Vector3(-Num(p, 1, numero), Num(p, 2, numero), Num(p, 3, numero)));
                    break;
                case "o":
                case "g":
                    // O nome e o resto da linha; 'g' sem nome volta para a parte padrao.
                    nome = p.Length > 1 ? linha.Trim().Substring(p[0].Length).Trim() : "padrao";
                    atual = null;
                    break;
                case "f":
                    face.Clear();
                    for (int i = 1; i < p.Length; i++) face.Add(Vertice(p[i], v.Count, vt.Count, vn.Count, numero));
                    // Menos de tres vertices nao faz triangulo: a linha e ignorada.
                    if (face.Count < 3) break;
                    if (atual is null && !partes.TryGetValue(nome, out atual))
                    {
                        partes[nome] = atual = new Parte();
                        ordem.Add(nome);
                    }
                    // Leque a partir do primeiro vertice, na ordem inversa (0, k+1, k) porque o x
                    // foi negado: as faces continuam de frente para fora.
                    for (int k = 1; k + 1 < face.Count; k++)
                    {
                        Somar(atual, face[0], v, vt, vn);
                        Somar(atual, face[k + 1], v, vt, vn);
                        Somar(atual, face[k], v, vt, vn);
                    }
                    break;
            }
        }
        var brutas = new Dictionary<string, Bruta>();
        foreach (var n in ordem)
        {
            var parte = partes[n];
            brutas[n] = new Bruta { Pos = parte.Pos.ToArray(), Nor = parte.Nor.ToArray(), Uv = parte.Uv.ToArray() };
        }
        return brutas;
    }

    /// <summary>
    /// Builds the mesh on the main thread. Vertex i is Pos[i], unwelded and untransformed, because
    /// Bolas.Encaixar later rewrites the vertices of a copy by index; triangle k is vertices 3k,
    /// 3k+1 and 3k+2. Normals and UVs are set as given (zero normals included: callers recalculate
    /// them when the file had none). The caller owns and destroys the mesh.
    /// </summary>
    internal static Mesh Malha(Bruta b, string nome)
    {
        var m = new Mesh { name = nome };
        // Acima de 65535 vertices os indices de 16 bits nao alcancam.
        if (b.Pos.Length > 65535) m.indexFormat = IndexFormat.UInt32;
        m.vertices = b.Pos;
        m.normals = b.Nor;
        m.uv = b.Uv;
        var tri = new int[b.Pos.Length];
        for (int i = 0; i < tri.Length; i++) tri[i] = i;
        m.triangles = tri;
        m.RecalculateBounds();
        return m;
    }

    // Le o numero p[i] com ponto decimal em qualquer idioma; um campo que falta vale 0.
    private static float Num(string[] p, int i, int linha)
    {
        if (i >= p.Length) return 0f;
        if (float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) return f;
        throw new FormatException($"linha {linha} do .obj: numero invalido '{p[i]}'");
    }

    /// <summary>
    /// One face vertex in any of the forms i, i/t, i//n and i/t/n. Returns zero-based indices, -1
    /// for a missing uv or normal. Positive indices count from 1, negative ones back from the
    /// element count read so far (-1 is the last).
    /// </summary>
    private static (int, int, int) Vertice(string s, int nv, int nt, int nn, int linha)
    {
        var c = s.Split('/');
        int pos = Indice(c[0], nv, linha);
        int uv = c.Length > 1 && c[1].Length > 0 ? Indice(c[1], nt, linha) : -1;
        int nor = c.Length > 2 && c[2].Length > 0 ? Indice(c[2], nn, linha) : -1;
        return (pos, uv, nor);
    }

    private static int Indice(string s, int total, int linha)
    {
        if (!int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var i) || i == 0)
            throw new FormatException($"linha {linha} do .obj: indice invalido '{s}'");
        int r = i > 0 ? i - 1 : total + i;
        if (r < 0 || r >= total) throw new FormatException($"linha {linha} do .obj: indice {i} fora da faixa (ha {total})");
        return r;
    }

    // Acrescenta um vertice da face a parte; uv e normal que faltam ficam zerados.
    private static void Somar(Parte parte, (int, int, int) f, List<Vector3> v, List<Vector2> vt, List<Vector3> vn)
    {
        parte.Pos.Add(v[f.Item1]);
        parte.Uv.Add(f.Item2 >= 0 ? vt[f.Item2] : default);
        parte.Nor.Add(f.Item3 >= 0 ? vn[f.Item3] : default);
    }
}
