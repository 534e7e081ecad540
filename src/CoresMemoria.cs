/*
 * Reads each requested club's kit colours straight out of the running process's own memory and
 * serves them from a cache without blocking the caller. Callers go through Kits, Conhecidas or
 * Numero, which all call Pegar: a club already in the cache is answered at once, while a new club
 * is queued and a single background thread is started if none is running. That thread (Rodar)
 * repeatedly takes the queued clubs, has Varrer scan committed private read-write regions for club
 * objects whose first field points into game_plugin.dll, and has LerClube decode each club's block
 * table into shirt, shorts, sock and number colours. All shared state (the cache, the queue and
 * the thread reference) is guarded by one lock, and the results are final once stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace FMKitSwitcher;

// -- Cores da memoria do game_plugin, lidas uma vez por clube (CoresMemoria) --
internal static class CoresMemoria
{
    /// <summary>
    /// The handle from GetCurrentProcess is a pseudo-handle for this process, so every read below
    /// targets the game's own address space.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", EntryPoint = "ReadProcessMemory", SetLastError = true)]
    private static extern bool ReadProcessMemory(IntPtr h, IntPtr end,
        byte[] buf, int n, out IntPtr lidos);

    [DllImport("kernel32.dll", EntryPoint = "VirtualQueryEx")]
    private static extern int VirtualQueryEx(IntPtr h, IntPtr end, out MBI info, int tam);

    /// <summary>
    /// The sequential layout must match the record VirtualQueryEx fills in, since Varrer passes
    /// Marshal.SizeOf of this struct as the buffer size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MBI
    {
        public IntPtr BaseAddress, AllocationBase;
        public uint AllocationProtect;
        public ushort PartitionId;
        public IntPtr RegionSize;
        public uint State, Protect, Type;
    }

    /// <summary>
    /// Colours of a shirt number; Texto only holds a read value when TemTexto is true, otherwise it
    /// stays at its default.
    /// </summary>
    internal class NumCores
    {
        public Color32 Numero;
        public Color32 Contorno;
        public Color32 Texto;
        public bool TemTexto;
    }
    /// <summary>
    /// Every array is indexed by family (0 home, 1 away, 2 third), and each inner Color32 array
    /// holds the three colours principal, secundaria and terciaria in that order.
    /// </summary>
    internal class Dados
    {
        public KitJogo[] Gk;
        public NumCores[] Linha = new NumCores[3];
        public NumCores[] Goleiro = new NumCores[3];
        public Color32[][] CamisaLinha = new Color32[3][];
        public Color32[][] CalcaoLinha = new Color32[3][];
        public Color32[][] MeiaoLinha = new Color32[3][];
    }
    /// <summary>
    /// Results per club id, filled only by Rodar; a club that was never found still gets an empty
    /// Dados here, so it is not searched again.
    /// </summary>
    private static readonly Dictionary<long, Dados> prontos = new();
    /// <summary>
    /// Club ids waiting to be scanned; Rodar removes an id once it has stored that club's result.
    /// </summary>
    private static readonly HashSet<long> pedidos = new();
    /// <summary>
    /// Lock shared by Pegar and Rodar around prontos, pedidos and fio.
    /// </summary>
    private static readonly object trava = new();
    /// <summary>
    /// At most one scanning thread is kept; Pegar only starts a new one when this is null or has
    /// finished.
    /// </summary>
    private static Thread fio;

    /// palette do goleiro LIDA DA MEMORIA e montada clonando o shape da linha;
    /// todos os campos de cor vem do kit lido, nada hardcoded.
    internal static List<KitJogo> Kits(long clube, KitJogo molde)
    {
        // Empty when the club is not ready yet, was not found, or no template kit was given.
        var r = new List<KitJogo>();
        var d = Pegar(clube);
        if (d == null || d.Gk == null || molde == null) return r;
        foreach (var g in d.Gk)
        {
            if (g == null) continue;
            // The garment shapes come from the outfield template molde and only the colours come
            // from memory, so the goalkeeper kits share the outfield kit's design.
            r.Add(new KitJogo
            {
                Tipo = g.Tipo, Goleiro = true,
                Camisa = molde.Camisa, Calcao = molde.Calcao, Meiao = molde.Meiao,
                CamisaFundo = g.CamisaFundo, CamisaDetalhe = g.CamisaDetalhe,
                CamisaContorno = g.CamisaContorno, CalcaoFundo = g.CalcaoFundo,
                CalcaoDetalhe = g.CalcaoDetalhe, MeiaoFundo = g.MeiaoFundo,
                MeiaoDetalhe = g.MeiaoDetalhe
            });
        }
        return r;
    }

    /// Cores conhecidas do clube, por familia e peca, com chave clube.familia.peca.
    internal static List<(string, Color)> Conhecidas(long clube)
    {
        // Ids look like "42.away.camisa.secundaria" for club 42; nothing is added for a club that
        // is not yet in the cache.
        var conhecidas = new List<(string, Color)>();
        var d = Pegar(clube);
        if (d == null) return conhecidas;
        var fams = new[] { "home", "away", "third" };
        var pecas = new[] { "principal", "secundaria", "terciaria" };
        for (int f = 0; f < 3; f++)
        {
            // A garment whose colours could not be read is null and is skipped, so the list may
            // hold fewer than the full set of entries per family.
            var cores = new[] { ("camisa", d.CamisaLinha[f]), ("calcao", d.CalcaoLinha[f]), ("meiao", d.MeiaoLinha[f]) };
            foreach (var (nome, p) in cores)
                if (p != null)
                    for (int i = 0; i < 3; i++)
                        conhecidas.Add(($"{clube}.{fams[f]}.{nome}.{pecas[i]}", p[i]));
            if (d.Linha[f] != null)
            {
                conhecidas.Add(($"{clube}.{fams[f]}.numero", d.Linha[f].Numero));
                conhecidas.Add(($"{clube}.{fams[f]}.numero.contorno", d.Linha[f].Contorno));
            }
            // Gk always has three slots, but guarding the length also covers the empty Dados
            // stored for a club that was not found.
            var goleiro = d.Gk != null && f < d.Gk.Length ? d.Gk[f] : null;
            if (goleiro != null)
            {
                conhecidas.Add(($"{clube}.{fams[f]}.goleiro.camisa.principal", goleiro.CamisaFundo));
                conhecidas.Add(($"{clube}.{fams[f]}.goleiro.camisa.secundaria", goleiro.CamisaDetalhe));
                conhecidas.Add(($"{clube}.{fams[f]}.goleiro.calcao", goleiro.CalcaoFundo));
                conhecidas.Add(($"{clube}.{fams[f]}.goleiro.meiao", goleiro.MeiaoFundo));
            }
        }
        return conhecidas;
    }

    /// Liga para pegar os numeros do clube: devolve so o que JA esta pronto, sem travar.
    /// Se for clube novo, agenda a leitura num fio de fundo.
    private static Dados Pegar(long clube)
    {
        // Relies on kernel32 calls, so on any other OS nothing is ever queued and every caller
        // gets its empty result.
        if (!OperatingSystem.IsWindows()) return null;
        lock (trava)
        {
            if (prontos.TryGetValue(clube, out var d)) return d;
            // Ids of zero or below are never queued, and HashSet.Add returning false stops a club
            // that is already pending from starting another thread.
            if (clube > 0 && pedidos.Add(clube) &&
                (fio == null || !fio.IsAlive))
            {
                fio = new Thread(Rodar) { IsBackground = true,
                    Priority = ThreadPriority.BelowNormal };
                fio.Start();
            }
            // A club seen for the first time always gets null back; later calls return its data
            // once the background scan has stored it.
            return null;
        }
    }

    /// Cores do numero da familia pedida (home/away/third), da linha ou do goleiro.
    internal static NumCores Numero(long clube, string tipo, bool goleiro)
    {
        // Any family name other than home, away or third maps to -1 and gives null.
        int fam = tipo == "away" ? 1 : tipo == "third" ? 2 : tipo == "home" ? 0 : -1;
        var d = Pegar(clube);
        if (d == null || fam < 0) return null;
        // An array slot may itself be null, for example goalkeeper numbers when the family had
        // fewer than two shirt blocks.
        return (goleiro ? d.Goleiro : d.Linha)[fam];
    }

    // Fio de fundo: le da memoria os clubes pedidos que ainda nao estao prontos,
    // guarda o resultado e registra no log o que foi achado.
    private static void Rodar()
    {
        try
        {
            // The pause lets several clubs requested in a burst go into the same memory scan.
            Thread.Sleep(1500);
            // The loop repeats so that clubs queued during a scan are handled by this same thread;
            // it ends only when nothing is left pending.
            while (true)
            {
                HashSet<long> alvo;
                lock (trava)
                {
                    alvo = new HashSet<long>(pedidos.Where(p => !prontos.ContainsKey(p)));
                    // fio vira null na mesma trava, para o Pegar de um clube novo abrir outro fio
                    if (alvo.Count == 0) { fio = null; return; }
                }
                var sw = Stopwatch.StartNew();
                var achados = Varrer(alvo);
                lock (trava)
                {
                    // Achado ou nao, marca como pronto e para de pedir.
                    foreach (var id in alvo)
                    {
                        // Storing an empty Dados for a club that was not found means Pegar answers
                        // from the cache from now on and never queues that club again.
                        prontos[id] = achados.TryGetValue(id, out var d) ? d : new Dados();
                        pedidos.Remove(id);
                    }
                }
                Plugin.Escrever($"memoria: kits de goleiro de {string.Join(",", alvo)} lidos em " +
                    $"{sw.ElapsedMilliseconds} ms ({achados.Count} achados)");
                foreach (var kvDiag in achados)
                {
                    foreach (var kit in kvDiag.Value.Gk ?? new KitJogo[0])
                        if (kit != null) Plugin.Escrever(
                            $"  memoria {kvDiag.Key} {kit.Tipo}: camisa={C(kit.CamisaFundo)}/{C(kit.CamisaDetalhe)} " +
                            $"calcao={C(kit.CalcaoFundo)} meiao={C(kit.MeiaoFundo)}");
                    for (int i = 0; i < 3; i++)
                    {
                        var linha = kvDiag.Value.Linha[i];
                        var goleiro = kvDiag.Value.Goleiro[i];
                        Plugin.Escrever($"  memoria {kvDiag.Key} fam{i}: linha numero=" +
                            (linha != null ? C(linha.Numero) + " contorno=" + C(linha.Contorno) +
                                (linha.TemTexto ? " texto=" + C(linha.Texto) : "") : "-") +
                            " | goleiro numero=" + (goleiro != null ? C(goleiro.Numero) + " contorno=" + C(goleiro.Contorno) : "-"));
                    }
                }
                // Formats colours as [r,g,b] for the log lines above.
                string C(Color32 c) => $"[{c.r},{c.g},{c.b}]";
            }
        }
        catch (Exception e) { Plugin.Escrever("memoria: erro " + e.Message); }
    }

    // Varre a memoria privada gravavel do processo atras de objetos de clube cujo primeiro
    // campo aponta para dentro do game_plugin.dll; para assim que todos os alvos foram achados.
    private static Dictionary<long, Dados> Varrer(HashSet<long> alvo)
    {
        var achados = new Dictionary<long, Dados>();
        var h = GetCurrentProcess();
        long ini = 0, fim = 0;
        // The address range of game_plugin.dll is what identifies a club object: its first eight
        // bytes must point inside that range.
        foreach (ProcessModule m in Process.GetCurrentProcess().Modules)
        {
            if (string.Equals(m.ModuleName, "game_plugin.dll", StringComparison.OrdinalIgnoreCase))
            {
                ini = m.BaseAddress.ToInt64();
                fim = ini + m.ModuleMemorySize;
                break;
            }
        }
        if (ini == 0)
        {
            Plugin.Escrever("memoria: game_plugin.dll nao encontrado");
            return achados;
        }
        // Four MiB chunks plus spare room; each read takes up to 184 extra bytes so that a
        // candidate near the end of a chunk still has its field at +176 (eight bytes, ending at
        // +184) in the buffer.
        var buf = new byte[4194496];
        // The walk starts above the lowest 64 KiB, which is never readable, and moves region by
        // region.
        long end = 0x10000;
        var vistos = new HashSet<long>();
        while (VirtualQueryEx(h, (IntPtr)end, out var info, Marshal.SizeOf<MBI>()) != 0)
        {
            long baseReg = info.BaseAddress.ToInt64();
            long tam = info.RegionSize.ToInt64();
            // MEM_COMMIT, MEM_PRIVATE, PAGE_READWRITE
            if (info.State == 0x1000 && info.Type == 0x20000 && info.Protect == 0x04)
            {
                for (long r = 0; r < tam; r += 4194304)
                {
                    // For a 10 MiB region the chunks start at 0, 4 MiB and 8 MiB, and the last
                    // read is only the remaining 2 MiB.
                    int s = (int)Math.Min(4194488L, tam - r);
                    // A failed or short read skips only this chunk, not the whole region.
                    if (!ReadProcessMemory(h, (IntPtr)(baseReg + r), buf, s, out var lidos) || (long)lidos != s)
                        continue;
                    // Stopping 184 bytes before the end keeps every offset read below, up to
                    // v+184, inside what was actually read; if fewer than 184 bytes were read the
                    // inner loop does not run.
                    int lim = Math.Min(4194304, s - 184);
                    for (int v = 0; v < lim; v += 8)
                    {
                        long w = BitConverter.ToInt64(buf, v);
                        if (w < ini || w >= fim) continue;
                        // A candidate must repeat the same positive id at +12 and +16, must be one
                        // of the targets and must not be found already.
                        int id = BitConverter.ToInt32(buf, v + 12);
                        if (id <= 0 || BitConverter.ToInt32(buf, v + 16) != id ||
                            !alvo.Contains(id) || achados.ContainsKey(id)) continue;
                        long filho = BitConverter.ToInt64(buf, v + 176);
                        // vistos keeps the same child object from being decoded twice when several
                        // candidates point to it.
                        if (filho > 0x10000 && vistos.Add(filho))
                        {
                            var d = LerClube(h, filho);
                            if (d != null) achados[id] = d;
                        }
                    }
                    // Returns early once every target has data, avoiding a scan of the rest of the
                    // address space.
                    if (alvo.All(achados.ContainsKey)) return achados;
                }
            }
            long prox = baseReg + tam;
            // Stops if the next address does not move forward, which also guards against wrapping
            // around at the top of the address space.
            if (prox <= end) break;
            end = prox;
        }
        return achados;
    }

    // Le a tabela de blocos do clube: cada bloco traz familia (0 home, 1 away, 2 third)
    // e peca (camisa 1/33, calcao 4, meiao 5, texto do numero 3).
    // Lemos somente memoria do proprio processo, sem escrever nada e sem chutar
    // modelo quando a estrutura nao fecha.
    private static Dados LerClube(IntPtr h, long filho)
    {
        // The 16 bytes are read as the start and end pointers of an array of 8-byte block
        // pointers.
        var tab = Ler(h, filho + 0x78, 16);
        if (tab == null) return null;
        long ini = BitConverter.ToInt64(tab, 0), fim = BitConverter.ToInt64(tab, 8);
        var n = (fim - ini) / 8;
        // Rejects tables that are empty, hold more than 128 entries or do not end on an 8-byte
        // boundary, so a wrong candidate is dropped before any large read.
        if (ini == 0 || n <= 0 || n > 128 || (fim - ini) % 8 != 0) return null;
        var tabela = Ler(h, ini, (int)n * 8);
        if (tabela == null) return null;
        var blocos = new List<(long Ptr, int Fam, int Peca)>();
        for (int i = 0; i < n; i++)
        {
            long p = BitConverter.ToInt64(tabela, i * 8);
            var id = p != 0 ? Ler(h, p + 0x20, 4) : null;
            // Byte 2 of the four read at +0x20 is the family and byte 3 is the piece; null entries
            // and failed reads are skipped.
            if (id != null) blocos.Add((p, id[2], id[3]));
        }
        // One block outside the expected family or piece range rejects the whole club rather than
        // keeping part of a wrong structure.
        if (blocos.Count == 0 || blocos.Any(b => b.Fam > 5 || b.Peca < 1 || b.Peca > 63))
            return null;

        var fams = new[] { "home", "away", "third" };
        var gk = new KitJogo[3];
        for (int f = 0; f < 3; f++)
        {
            var camisa = CoresGoleiro(f, p => p == 1 || p == 33);
            if (camisa == null) continue;
            // Without separate shorts or sock blocks, the goalkeeper kit reuses the shirt colours.
            var calcao = CoresGoleiro(f, p => p == 4) ?? camisa;
            var meiao = CoresGoleiro(f, p => p == 5) ?? camisa;
            gk[f] = new KitJogo
            {
                Tipo = fams[f], Goleiro = true,
                CamisaFundo = camisa[0], CamisaDetalhe = camisa[1], CamisaContorno = camisa[2],
                CalcaoFundo = calcao[0], CalcaoDetalhe = calcao[1],
                MeiaoFundo = meiao[0], MeiaoDetalhe = meiao[1]
            };
        }
        // A club with no goalkeeper shirt in any family counts as not found, so Varrer goes on
        // looking for another candidate with the same id.
        if (!gk.Any(x => x != null)) return null;
        var d = new Dados { Gk = gk };
        for (int f = 0; f < 3; f++)
        {
            var camisas = blocos.Where(b => b.Fam == f && (b.Peca == 1 || b.Peca == 33)).ToList();
            NumCores Num(int i)
            {
                if (i < 0 || i >= camisas.Count) return null;
                var c = Ler(h, camisas[i].Ptr, 20);
                if (c == null) return null;
                var nc = new NumCores
                {
                    Numero = CorEm(12),
                    Contorno = CorEm(16)
                };
                // The number text colour comes from the family's first piece-3 block, so outfield
                // and goalkeeper numbers of one family share it.
                var blocoTexto = blocos.FirstOrDefault(b => b.Fam == f && b.Peca == 3);
                if (blocoTexto.Ptr != 0 && Ler(h, blocoTexto.Ptr, 4) is { } bytesTexto)
                {
                    var t = BitConverter.ToUInt32(bytesTexto, 0);
                    // Each colour is a 32-bit value with red in bits 16–23, green in 8–15 and blue
                    // in 0–7, and alpha is forced to 255; for example 0x00FF8000 gives
                    // (255,128,0).
                    nc.Texto = new Color32((byte)(t >> 16), (byte)(t >> 8), (byte)t, 255);
                    nc.TemTexto = true;
                }
                return nc;

                Color32 CorEm(int o)
                {
                    var t = BitConverter.ToUInt32(c, o);
                    return new Color32((byte)(t >> 16), (byte)(t >> 8), (byte)t, 255);
                }
            }
            // The first shirt block of a family gives the outfield numbers and, when there are at
            // least two, the last one gives the goalkeeper's.
            d.Linha[f] = Num(0);
            d.Goleiro[f] = camisas.Count >= 2 ? Num(camisas.Count - 1) : null;
            d.CamisaLinha[f] = CoresLinha(camisas);
            d.CalcaoLinha[f] = CoresLinha(blocos.Where(b => b.Fam == f && b.Peca == 4).ToList());
            d.MeiaoLinha[f] = CoresLinha(blocos.Where(b => b.Fam == f && b.Peca == 5).ToList());
        }
        return d;

        Color32[] CoresGoleiro(int fam, Func<int, bool> peca)
        {
            var l = blocos.Where(b => b.Fam == fam && peca(b.Peca)).ToList();
            // Needs at least two blocks of the piece and uses the last one, the same rule that
            // picks goalkeeper numbers; the first three 32-bit values become the three colours.
            if (l.Count < 2) return null;
            var p = Ler(h, l[l.Count - 1].Ptr, 12);
            if (p == null) return null;
            var cor = new Color32[3];
            for (int i = 0; i < 3; i++)
            {
                var x = BitConverter.ToUInt32(p, i * 4);
                cor[i] = new Color32((byte)(x >> 16), (byte)(x >> 8), (byte)x, 255);
            }
            return cor;
        }

        // Primeiro bloco da lista: as tres cores da peca (principal, secundaria, terciaria).
        Color32[] CoresLinha(List<(long Ptr, int Fam, int Peca)> l)
        {
            // Returns null when the family has no block of this piece or the read fails, and
            // Conhecidas then skips that garment.
            if (l.Count == 0) return null;
            var p = Ler(h, l[0].Ptr, 12);
            if (p == null) return null;
            var cor = new Color32[3];
            for (int i = 0; i < 3; i++)
            {
                var x = BitConverter.ToUInt32(p, i * 4);
                cor[i] = new Color32((byte)(x >> 16), (byte)(x >> 8), (byte)x, 255);
            }
            return cor;
        }
    }

    // Uma leitura exata e sem metadados; devolve null em qualquer falha.
    private static byte[] Ler(IntPtr h, long end, int n)
    {
        var b = new byte[n];
        // A partial read counts as a failure, so callers never see a buffer that was only partly
        // filled.
        if (!ReadProcessMemory(h, (IntPtr)end, b, n, out var l) || (long)l != n) return null;
        return b;
    }
}
