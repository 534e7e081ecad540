/*
 * STAND-IN for the game, not the real thing: the game's part of a match, typed as commands.
 *   jogo <pasta>                    the game's own data: <pasta>/kits/<club>_<home|away|third>.png and
 *                                   <club>_gk_<...>.png (licensed kits; "_2d" names are 2D icons), and
 *                                   <pasta>/graphics registered through SI.Core.ResourcesSubsystem.RegisterLocalPath.
 *   partida <casa> <fora> [competicao [inverno]] [feminino] [nacao=<id>] [sub=<id>] [kitcasa=home|away|third]
 *           [kitfora=...] [jogadores=<n>] [tamanho=<px>] [placar=bug|cabecalho] [rodada=..] [estadio=..]
 *           [data=..] [hora=..] [clima=..]
 *                                   clubs and the competition written id:Nome ('_' stands for a space);
 *                                   runs the match set-up through JogoFM (one step a frame), puts up the
 *                                   Team News screen and, 60 frames later or on its Continue (button or
 *                                   C), the match screen (TelasDoJogo.cs; placar=cabecalho: without
 *                                   the ScoreBug). Defaults: away club in its away kit, 1 outfield player
 *                                   a side, 1024 px kit arrays, competition 0, nation 0, sub = competition;
 *                                   feminino: a women's match (the environment's and the players' gender).
 *   salvar vaga <n> <arquivo.png>   slot n of the players' "Character Kits Array"
 *   salvar bola <arquivo.png>       the base map of the scene ball's material
 *   salvar arbitro <0..2> <arquivo.png>  a slot of the officials' kit array
 *   tatica                          the tactics screen: an FMTacticsShirt for each player of both clubs
 *   fim [manter]                    the match ends: kit arrays destroyed (JogoFM.Fim), screens taken down
 *                                   ("manter" leaves the match screen up, as at full time)
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Hospedeiro;
using SI.Core;
using UnityEngine;
using KitType = FM.Graphics.GraphicsUtils.KitType;
using Object = UnityEngine.Object;

namespace Jogo;

public static partial class Programa
{
    [Comando("jogo")]
    private static void ComandoJogo(string[] a)
    {
        if (a.Length < 1) { Console.WriteLine("uso: jogo <pasta>"); return; }
        var pasta = Path.GetFullPath(string.Join(" ", a));
        var kits = Path.Combine(pasta, "kits");
        int n = JogoFM.CarregarPastaDeKits(kits);
        Console.WriteLine($"jogo: {n} kit(s) do jogo em {kits}{(Directory.Exists(kits) ? "" : " (pasta nao existe)")}");
        // As the game does at start: its graphics folder becomes a local resource path.
        var graphics = Path.Combine(pasta, "graphics");
        var recursos = GameSubsystems.Get<ResourcesSubsystem>();
        recursos.RegisterLocalPath(graphics);
        Console.WriteLine($"jogo: RegisterLocalPath({graphics}){(Directory.Exists(graphics) ? "" : " (pasta nao existe)")}");
    }

    [Comando("partida")]
    private static void ComandoPartida(string[] a)
    {
        var pos = a.Where(x => !x.Contains('=')).ToList();
        bool feminino = pos.RemoveAll(x => x.Equals("feminino", StringComparison.OrdinalIgnoreCase)) > 0;
        var chaves = a.Where(x => x.Contains('=')).Select(x => x.Split('=', 2)).ToDictionary(p => p[0].ToLowerInvariant(), p => p[1]);
        if (pos.Count < 2)
        {
            Console.WriteLine("uso: partida <id:Nome> <id:Nome> [competicao[:Nome] [inverno]] [feminino] [nacao=<id>] [sub=<id>] [kitcasa=home|away|third] [kitfora=...] [jogadores=<n>] [tamanho=<px>] [placar=bug|cabecalho]");
            return;
        }
        var (casa, nomeCasa) = Clube(pos[0]);
        var (fora, nomeFora) = Clube(pos[1]);
        if (casa <= 0 || fora <= 0) { Console.WriteLine("partida: clube invalido (escreva id:Nome)"); return; }
        int competicao = 0;
        string nomeCompeticao = "";
        if (pos.Count > 2)
        {
            var (c, n) = Clube(pos[2]);
            competicao = (int)c;
            nomeCompeticao = pos[2].Contains(':') ? n : $"Competition {competicao}";
        }
        bool inverno = pos.Count > 3 && new[] { "inverno", "winter", "1", "true", "sim", "yes" }.Contains(pos[3].ToLowerInvariant());
        int Inteiro(string chave, int padrao) => chaves.TryGetValue(chave, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : padrao;
        KitType Kit(string chave, KitType padrao) => chaves.TryGetValue(chave, out var v) ? v.ToLowerInvariant() switch { "away" or "fora" => KitType.Away, "third" or "terceiro" => KitType.Third, _ => KitType.Home } : padrao;
        var dados = new DadosPartida
        {
            Casa = casa, Fora = fora, NomeCasa = nomeCasa, NomeFora = nomeFora,
            Competicao = competicao, SubCompeticao = Inteiro("sub", competicao), Nacao = Inteiro("nacao", 0),
            NomeCompeticao = nomeCompeticao, Inverno = inverno, Feminino = feminino,
            KitCasa = Kit("kitcasa", KitType.Home), KitFora = Kit("kitfora", KitType.Away),
            JogadoresDeLinha = Inteiro("jogadores", 1),
            Tamanho = Inteiro("tamanho", 1024),
        };
        string Texto(string chave, string padrao) => chaves.TryGetValue(chave, out var v) ? v.Replace('_', ' ') : padrao;
        var detalhes = new TelasDoJogo.Detalhes
        {
            Rodada = Texto("rodada", "Matchday 1"),
            Estadio = Texto("estadio", nomeCasa + " Ground"),
            Data = Texto("data", "Sat 16 Aug 2025"),
            Hora = Texto("hora", "15:00"),
            Clima = Texto("clima", "Sunny, 18°C"),
            SoCabecalho = Texto("placar", "bug").Equals("cabecalho", StringComparison.OrdinalIgnoreCase),
        };

        // A new match: the last one's screens go first (JogoFM ends the last match itself).
        TelasDoJogo.Tirar(false);
        Console.WriteLine($"partida: {casa} '{nomeCasa}' x {fora} '{nomeFora}', competicao {competicao} '{nomeCompeticao}'{(inverno ? " (inverno)" : "")}{(feminino ? " (feminino)" : "")}, sub {dados.SubCompeticao}, nacao {dados.Nacao}");
        int antes = Hospedeiro.Motor.Quadro;
        var p = JogoFM.Partida(dados);
        foreach (var v in p.Vagas) Console.WriteLine("partida:   " + v);
        Console.WriteLine($"partida: preparada em {Hospedeiro.Motor.Quadro - antes} quadro(s); bola {(p.Bola != null ? "na cena" : "nenhuma")}");
        TelasDoJogo.Montar(p, detalhes);
    }

    [Comando("salvar")]
    private static void ComandoSalvar(string[] a)
    {
        var p = JogoFM.Atual;
        if (a.Length < 2) { Console.WriteLine("uso: salvar vaga <n> <arquivo.png> | salvar bola <arquivo.png> | salvar arbitro <0..2> <arquivo.png>"); return; }
        Texture2D copia = null;
        string arquivo;
        switch (a[0])
        {
            case "vaga":
            case "arbitro":
                if (a.Length < 3 || !int.TryParse(a[1], out var n)) { Console.WriteLine($"uso: salvar {a[0]} <n> <arquivo.png>"); return; }
                arquivo = string.Join(" ", a.Skip(2));
                var array = a[0] == "vaga" ? p?.Kits : p?.KitsOficiais;
                if (p == null || array == null) { Console.WriteLine($"salvar: sem {(a[0] == "vaga" ? "kits dos jogadores" : "kits dos arbitros")} (partida terminada ou nao iniciada)"); return; }
                if (n < 0 || n >= array.depth) { Console.WriteLine($"salvar: vaga {n} fora de 0..{array.depth - 1}"); return; }
                copia = JogoFM.CopiaDaVaga(array, n);
                break;
            case "bola":
                arquivo = string.Join(" ", a.Skip(1));
                var bola = JogoFM.BaseDaBola();
                if (bola == null) { Console.WriteLine("salvar: a bola da cena nao tem textura base"); return; }
                copia = JogoFM.Legivel(bola, Math.Max(1, bola.width), Math.Max(1, bola.height));
                break;
            default:
                Console.WriteLine($"salvar: '{a[0]}'? (vaga, bola, arbitro)");
                return;
        }
        try
        {
            var caminho = Path.GetFullPath(arquivo);
            var dir = Path.GetDirectoryName(caminho);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            byte[] png = ImageConversion.EncodeToPNG(copia);
            File.WriteAllBytes(caminho, png);
            Console.WriteLine($"salvar: {copia.name} ({copia.width}x{copia.height}) -> {caminho}");
        }
        finally { Object.Destroy(copia); }
    }

    [Comando("tatica")]
    private static void ComandoTatica(string[] a)
    {
        var p = JogoFM.Atual;
        if (p == null || p.Terminada || p.Referencia == null) { Console.WriteLine("tatica: sem partida"); return; }
        var n = TelasDoJogo.MontarTatica(p);
        Console.WriteLine($"tatica: tela com {n} camisa(s)");
    }

    [Comando("fim")]
    private static void ComandoFim(string[] a)
    {
        var p = JogoFM.Atual;
        if (p == null || p.Terminada) { Console.WriteLine("fim: sem partida em curso"); return; }
        bool manter = a.Length > 0 && a[0] == "manter";
        JogoFM.Fim();
        TelasDoJogo.Tirar(manter);
        Console.WriteLine($"fim: arrays de kits destruidos; telas {(manter ? "tiradas, menos a da partida" : "tiradas")}");
    }

    /// <summary>"id:Nome" (underscores as spaces); a bare id is named "Club id".</summary>
    private static (long id, string nome) Clube(string s)
    {
        var i = s.IndexOf(':');
        var idTexto = i >= 0 ? s.Substring(0, i) : s;
        if (!long.TryParse(idTexto, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)) return (-1, "");
        var nome = i >= 0 ? s.Substring(i + 1).Replace('_', ' ').Trim() : "";
        return (id, nome.Length > 0 ? nome : "Club " + id);
    }
}
