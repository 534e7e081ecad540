/*
 * Checks that Manequim.Analisar splits OBJ text into named parts of triangle data, and that
 * Manequim.Malha turns such data into a Unity mesh. Ler passes a string through a UTF-8 stream, so
 * each case can be written inline.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using FMKitSwitcher;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Testes;

public class ManequimTestes
{
    static System.Collections.Generic.Dictionary<string, Manequim.Bruta> Ler(string obj) =>
        Manequim.Analisar(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(obj))));

    [Fact]
    public void FacesEmTodasAsFormasViramTriangulosPorParte()
    {
        var partes = Ler("""
            mtllib ball.mtl
            v 1 0 0
            v 2 0 0
            v 2 3 0
            v 1 3 0
            vt 0 0
            vt 1 0
            vt 1 1
            vn 0 0 1
            vn 0 1 0
            f 1 2 3
            f 1 2
            o quad
            usemtl couro
            s off
            f 1/1 2/2 3/3 4/1
            g normais
            f 1//2 2//2 3//2
            f -4/-3/-2 -3/-2/-2 -2/-1/-1
            o quad
            f 1 3 4
            """);

        // Faces that come before any o or g line go to "padrao". The repeated "quad" keeps its
        // first place, so there are three keys.
        Assert.Equal(new[] { "padrao", "quad", "normais" }, partes.Keys);
        Vector3 V(int i) => new[] { new Vector3(-1, 0, 0), new Vector3(-2, 0, 0), new Vector3(-2, 3, 0), new Vector3(-1, 3, 0) }[i - 1];
        Vector2 T(int i) => new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1) }[i - 1];

        var padrao = partes["padrao"];                    // "f 1 2" makes no triangle
        Assert.Equal(new[] { V(1), V(3), V(2) }, padrao.Pos);  // x mirrored, winding reversed, as Unity's importer
        Assert.All(padrao.Nor, n => Assert.Equal(Vector3.zero, n));

        var quad = partes["quad"];                        // a fan of two, then the same name again adds to it
        // The quad fans into 1 2 3 and 1 3 4, and each triangle is stored reversed. The later f 1
        // 3 4 under the second o quad appends 1 4 3.
        Assert.Equal(new[] { V(1), V(3), V(2), V(1), V(4), V(3), V(1), V(4), V(3) }, quad.Pos);
        Assert.Equal(new[] { T(1), T(3), T(2), T(1), T(1), T(3) }, quad.Uv.Take(6));

        var normais = partes["normais"];
        // At this point four v, three vt and two vn have been read, so -4/-3/-2 resolves to 1/1/1
        // and -2/-1/-1 resolves to 3/3/2.
        Assert.Equal(new[] { V(1), V(3), V(2), V(1), V(3), V(2) }, normais.Pos); // negative indices count from the end
        Assert.Equal(new[] { T(1), T(3), T(2) }, normais.Uv.Skip(3));
        Assert.Equal(new Vector3(0, 0, 1), normais.Nor[5]);
        Assert.Equal(new Vector3(0, 1, 0), normais.Nor[4]);
        // Faces written as 1//2 carry no UV, so their UVs are left as zero.
        Assert.Equal(Vector2.zero, normais.Uv[0]);

        // The face uses index 3 when only two vertices have been read.
        Assert.Throws<FormatException>(() => Ler("v 0 0 0\nv 1 0 0\nf 1 2 3\n"));
        Assert.Empty(Ler("v 0 0 0\n"));
    }

    [Fact]
    public void MalhaGuardaOsVerticesNaOrdemComIndicesDe32BitsAcimaDe65535()
    {
        // 65538 is above 65535, the largest 16-bit index, and divides into 21846 whole triangles.
        int n = 65538;
        var b = new Manequim.Bruta
        {
            Pos = Enumerable.Range(0, n).Select(i => new Vector3(i, i % 7, 0)).ToArray(),
            Nor = new Vector3[n],
            Uv = new Vector2[n],
        };

        var m = Manequim.Malha(b, "bola");

        Assert.Equal(IndexFormat.UInt32, m.indexFormat);
        Assert.Equal(b.Pos, m.vertices.ToArray());
        // Each vertex gets its own index, in order, with no sharing.
        Assert.Equal(Enumerable.Range(0, n), m.triangles.ToArray());
        Assert.Equal(IndexFormat.UInt16, Manequim.Malha(new Manequim.Bruta { Pos = b.Pos[..3], Nor = b.Nor[..3], Uv = b.Uv[..3] }, "x").indexFormat);
    }
}
