/*
 * Loads the mod in several steps. It first moves old data folders and files to their new names. It
 * then creates the kits folder, starts loading the catalogue and stadiums, installs Harmony hooks
 * grouped under separate Harmony ids, and logs how long each stage took in one line. The hooks in
 * Patches watch how the game builds kits: the licensed-kit lookup records the team and kit type
 * asked for, and the two texture-array methods register the slot in Partida and can swap the shirt
 * or number texture through ref parameters. PatchesManga keeps kit patch textures and logs sleeve
 * keys, and PatchesGraphics passes each registered graphics path to Catalogo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using SI.Match;
using UnityEngine;
using KitMaterials = FM.Graphics.CharacterBuilder.KitCreator.KitMaterials;
using KitType = FM.Graphics.GraphicsUtils.KitType;
using AssetRegistry = FM.Graphics.CharacterBuilder.AssetRegistry;

namespace FMKitSwitcher;

/// <summary>
/// Seleciona kits alternativos do Football Manager 2026 a partir da
/// pasta "kits" dentro da pasta do mod (a mesma da dll).
/// </summary>
[BepInPlugin(Guid, "FMKitSwitcher", Versao)]
public class Plugin : BasePlugin
{
    /// <summary>Identificador do mod na BepInEx.</summary>
    public const string Guid = "fmkitswitcher";

    /// <summary>
    /// This is passed to the BepInPlugin attribute, so it must stay a compile-time constant.
    /// </summary>
    public const string Versao = "0.2.2";

    /// <summary>
    /// Set to the plugin's log source at the start of Load. It is null before that, which is why
    /// Escrever and MigrarNomes reach it with ?.
    /// </summary>
    internal static ManualLogSource Registro;
    /// <summary>
    /// Full path of the kits folder beside the dll. It is only set in Load, after the migration has
    /// run.
    /// </summary>
    internal static string Pasta = "";
    /// <summary>
    /// Pairs of old and new relative paths, using '/' as separator, applied in row order. Rows for
    /// paths inside referees, balls, body and kits come after the row that renames that parent
    /// folder, so they find the file under its new parent name. Two old names lead to
    /// referees/map.txt and two to balls/map.txt. When the target already exists, the second source
    /// is deleted only if its bytes are identical to the target.
    /// </summary>
    private static readonly string[,] NomesAntigos =
    {
        { "uniformes", "kits" }, { "arbitros", "referees" }, { "bolas", "balls" },
        { "corpo", "body" }, { "padroes", "patterns" }, { "versao_vista.txt", "seen_version.txt" },
        { "fmkh_jogador.bundle", "fmkh_player.bundle" },
        { "kits/selecao.txt", "kits/selection.txt" },
        { "kits/dados_kits.txt", "kits/kit_data.txt" },
        { "kits/tela_team_news.txt", "kits/team_news_screen.txt" },
        { "kits/diagnostico", "kits/diagnostics" },
        { "kits/dump_estilos", "kits/style_dump" },
        { "referees/escolha.txt", "referees/map.txt" },
        { "referees/choice.txt", "referees/map.txt" },
        { "referees/cores.txt", "referees/colors.txt" },
        { "referees/padrao", "referees/default" },
        { "balls/escolha.txt", "balls/map.txt" },
        { "balls/choice.txt", "balls/map.txt" },
        { "patterns/estilos.txt", "patterns/styles.txt" },
        { "body/corpo.fmbody", "body/body.fmbody" },
        { "body/corpo_fora.fmbody", "body/body_away.fmbody" },
        { "body/corpo_goleiro.fmbody", "body/body_goalkeeper.fmbody" },
        { "body/corpo_goleiro_fora.fmbody", "body/body_goalkeeper_away.fmbody" },
        { "body/corpo_arbitro.fmbody", "body/body_referee.fmbody" },
    };
    /// <summary>
    /// Old generated files that are deleted rather than moved. File.Delete on a missing file does
    /// nothing, and any other error is ignored.
    /// </summary>
    private static readonly string[] GeradosAntigos =
    [
        "kits/luz.txt", "kits/previa.txt",
        "referees/COMO-ADICIONAR.txt", "balls/COMO-ADICIONAR.txt",
    ];

    public override void Load()
    {
        Registro = Log;
        var cron = Stopwatch.StartNew();
        var etapas = new StringBuilder();
        // Etapa appends " name=ms" and restarts the stopwatch, so each figure is the time since
        // the previous stage. For example, " pastas=12 ganchos=40" appears in the log as
        // "(pastas=12 ganchos=40 ...)".
        void Etapa(string nome) { etapas.Append(' ').Append(nome).Append('=').Append(cron.ElapsedMilliseconds); cron.Restart(); }

        var total = Stopwatch.StartNew();
        // Falls back to BepInEx's plugin path when no directory can be taken from the assembly
        // location.
        var raiz = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? Paths.PluginPath;
        // Must run before the kits folder is created. Otherwise an empty kits folder would already
        // exist, and an old folder would be merged entry by entry instead of simply renamed.
        MigrarNomes(raiz);
        Pasta = Path.Combine(raiz, "kits");
        Directory.CreateDirectory(Pasta);
        // The catalogue keeps loading after Load returns, so its time is not part of the measured
        // stages.
        Catalogo.CarregarEmSegundoPlano();
        Estadios.PreCarregar();
        Etapa("pastas");
        try
        {
            // A failure here is logged as an error, and loading still goes on with the remaining
            // groups.
            new Harmony(Guid).PatchAll(typeof(Patches));
        }
        catch (Exception e)
        {
            Log.LogError($"[FMKitSwitcher] ERRO ao aplicar patches: {e}");
        }

        // Each of these groups has its own Harmony id and its own try, so if one group fails to
        // patch, the next is still applied.
        try { new Harmony(Guid + ".manga").PatchAll(typeof(PatchesManga)); } catch (Exception e) { Log.LogError($"[FMKitSwitcher] patches de manga nao vigiados: {e.Message}"); }
        try { new Harmony(Guid + ".graphics").PatchAll(typeof(PatchesGraphics)); } catch (Exception e) { Log.LogError($"[FMKitSwitcher] pasta graphics do jogo nao vigiada: {e.Message}"); }
        PatchesKit2D.Aplicar(new Harmony(Guid + ".kit2d"));
        PatchesCoresUI.Aplicar(new Harmony(Guid + ".cores"));
        Etapa("ganchos");
        Bolas.Patches(new Harmony(Guid + ".bolas"));
        Bolas.Ler();
        Etapa("bolas");
        Arbitros.Patches(new Harmony(Guid + ".arbitros"));
        Arbitros.Ler();
        Etapa("arbitros");
        // A factory patch failure is only a warning. The message notes that team and goalkeeper
        // then come from deduction by colours.
        try { Fabrica.Patches(new Harmony(Guid + ".fabrica")); }
        catch (Exception e) { Log.LogWarning($"[FMKitSwitcher] fabrica nao vigiada (time e goleiro pela deducao por cores): {e.Message}"); }
        TeclasLivres.Patches(new Harmony(Guid + ".teclas"));
        // Monitor is attached as a Unity component through BasePlugin.
        AddComponent<Monitor>();
        Atualizador.Iniciar();
        Etapa("resto");
        Log.LogInfo($"[FMKitSwitcher] carregado em {total.ElapsedMilliseconds} ms ({etapas.ToString().Trim()}; catalogo em segundo plano). selecao em {Pasta}");
    }

    /// <summary>
    /// Adds the mod prefix and logs at info level. It does nothing while Registro is still null.
    /// </summary>
    internal static void Escrever(string texto) => Registro?.LogInfo("[FMKitSwitcher] " + texto);

    /// <summary>Renomeia as pastas e arquivos de nomes antigos, apaga os gerados antigos e atualiza o mapa dos arbitros.</summary>
    private static void MigrarNomes(string raiz)
    {
        // Relative paths in the tables always use '/'. They are converted to the platform
        // separator here.
        string Caminho(string rel) => Path.Combine(raiz, rel.Replace('/', Path.DirectorySeparatorChar));

        for (int i = 0; i < NomesAntigos.GetLength(0); i++)
        {
            // Each row has its own try, so one rename that fails is logged and the rest still run.
            try
            {
                Mover(Caminho(NomesAntigos[i, 0]), Caminho(NomesAntigos[i, 1]));
            }
            catch (Exception e)
            {
                Registro?.LogWarning($"[FMKitSwitcher] nao renomeei {NomesAntigos[i, 0]}: {e.Message}");
            }
        }
        foreach (string gerado in GeradosAntigos)
        {
            try { File.Delete(Caminho(gerado)); } catch { }
        }
        // Runs after the renames, so a map that was moved from escolha.txt or choice.txt is
        // included. It rewrites references to the folder renamed from referees/padrao to
        // referees/default.
        try
        {
            string mapa = Caminho("referees/map.txt");
            if (File.Exists(mapa))
            {
                string texto = File.ReadAllText(mapa);
                if (texto.Contains("=padrao|"))
                {
                    File.WriteAllText(mapa, texto.Replace("=padrao|", "=default|"));
                }
            }
        }
        catch { }
    }

    /// <summary>Junta uma pasta antiga a nova ou troca o nome inteiro; ao acabar a antiga, nao fica lixo.</summary>
    private static void Mover(string de, string para)
    {
        // When the target folder is missing, the whole folder is renamed in one move. When it
        // exists, each entry is merged in recursively.
        if (Directory.Exists(de))
        {
            if (!Directory.Exists(para))
            {
                Directory.Move(de, para); return;
            }
            foreach (string e in Directory.GetFileSystemEntries(de))
            {
                Mover(e, Path.Combine(para, Path.GetFileName(e)));
            }
            // The old folder is deleted only once it is empty. A file that differs from the one in
            // the new folder keeps its folder alive.
            if (Directory.GetFileSystemEntries(de).Length == 0)
            {
                Directory.Delete(de);
            }
        }
        else if (File.Exists(de))
        {
            // A file either moves when the target is free, or is deleted when the target has
            // exactly the same bytes. A source path that does not exist does nothing.
            if (!File.Exists(para))
            {
                File.Move(de, para);
            }
            else if (File.ReadAllBytes(de).AsSpan().SequenceEqual(File.ReadAllBytes(para)))
            {
                File.Delete(de); // igual ao da pasta nova: o antigo e lixo
            }
            // diferente do da pasta nova: e arquivo do usuario, fica como esta
        }
    }
}

[HarmonyPatch]
internal static class Patches
{
    /// <summary>
    /// These sets hold keys already logged so each setup, texture name and mismatch is written
    /// once. Nothing is ever removed from them.
    /// </summary>
    private static readonly HashSet<string> setupsVistos = [];
    private static readonly HashSet<string> texturasVistas = [];
    private static readonly HashSet<string> divergentes = [];

    /// <summary>
    /// Scales each channel to 0–255 and truncates it. For example, (1, 0.5, 0) gives "255,127,0"
    /// because 0.5 × 255 = 127.5 becomes 127.
    /// </summary>
    private static string Cor(Color c) => $"{(int)(c.r * 255)},{(int)(c.g * 255)},{(int)(c.b * 255)}";

    /// <summary>
    /// A consulta do kit licenciado de um clube: guarda o time consultado e o tipo do kit (home, away, third).
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(KitMaterials), nameof(KitMaterials.TryGetLicensedKitTextureResourceID))]
    private static void ClubeConsultado(long teamID, KitType kitType, string resourceID, bool __result)
    {
        // While Partida.ConsultaPropria is set, the lookup leaves UltimoTime and TipoConsultado
        // untouched.
        if (Partida.ConsultaPropria)
        {
            return;
        }
        // Called before UltimoTime is overwritten with this team.
        Partida.CorrigirPrimeiraVaga(teamID, __result);
        Partida.UltimoTime = teamID;
        Partida.Consultar(teamID);
        var tipoConsultado = kitType.ToString().ToLowerInvariant();
        // Kit types whose lowercase name contains "oal" or "gk" are skipped, so for example
        // "goalkeeper" matches "oal". The others map to away, third or home, in that order of
        // checks, so a name containing "third" but not "away" becomes "third".
        if (!tipoConsultado.Contains("oal") && !tipoConsultado.Contains("gk"))
        {
            Partida.TipoConsultado[teamID] = tipoConsultado.Contains("away") ? "away" : tipoConsultado.Contains("third") ? "third" : "home";
        }
        Plugin.Escrever($"consulta time={teamID} tipo={kitType} -> {(__result ? resourceID : "sem kit")}");
    }

    /// <summary>
    /// O kit GERADO: registra a vaga pelo setup (cor da camisa e time da fabrica) e troca o numero da camisa.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(KitMaterials), nameof(KitMaterials.ApplyGenericKitToTextureArray))]
    private static void KitGenerico(PlayerKitSetup playerKitSetup, AssetRegistry.KitBuilderRegistry __1, RenderTextureDescriptor renderTextureDescriptor, Texture2DArray renderTarget, int kitTextureIndex, ref Texture2D kitNumberTexture, Mesh numberProjectionMesh)
    {
        // Calls made while Arbitros.Repintando is set register nothing and pass through unchanged.
        if (Arbitros.Repintando)
        {
            return;
        }
        Fabrica.Personagem c = null;
        try
        {
            // During a dump no factory character is taken. The team then comes from
            // Partida.TimeDaVagaGerada.
            c = Partida.DumpEmCurso ? null : Fabrica.Usar();

            // Only calls on an array whose name starts with "Character Kits Array" are stored as
            // the last call, with the arguments in this fixed order, and clear that slot's
            // patches.
            if (!Partida.DumpEmCurso && renderTarget != null && renderTarget.name.StartsWith("Character Kits Array"))
            {
                Partida.UltimaChamada = [__1, playerKitSetup, renderTextureDescriptor, renderTarget, kitTextureIndex, kitNumberTexture, numberProjectionMesh];
                Partida.LimparPatches(kitTextureIndex);
            }
            PlayerKitSetup setup = playerKitSetup;
            long time = c?.Clube ?? Partida.TimeDaVagaGerada;
            var setupStr = $"camisa={setup.shirtStyle} [{Cor(setup.shirtBackgroundColor)}|{Cor(setup.shirtForegroundColor)}|{Cor(setup.shirtOutlineColor)}] calcao={setup.shortsStyle} [{Cor(setup.shortsBackgroundColor)}|{Cor(setup.shortsForegroundColor)}] meiao={setup.socksStyle} [{Cor(setup.socksBackgroundColor)}|{Cor(setup.socksForegroundColor)}] costas={setup.backOfShirtType}";
            Partida.RegistrarGenerico(time, kitTextureIndex, renderTarget, setupStr);
            // A slot is only registered when the game supplies a number texture. Without one, only
            // the generic setup is recorded and logged.
            if (kitNumberTexture != null)
            {
                Partida.Vaga v = Partida.Registrar(renderTarget, kitTextureIndex, time, false, null, kitNumberTexture, numberProjectionMesh, renderTextureDescriptor);
                if (v != null)
                {
                    v.Generico = true;
                    v.Cor = setup.shirtBackgroundColor;
                    v.Setup = setup;
                    v.NomeNumero = kitNumberTexture.name;
                    if (c != null)
                    {
                        // Slots filled from the factory are marked exact and take its goalkeeper
                        // flag and kit type instead of a deduced one.
                        v.Exato = true;
                        v.Goleiro = c.Goleiro;
                        v.TipoKit = c.Tipo;
                    }
                    // The shirt background colour is the only colour entry, paired with 1f. A
                    // non-null result replaces the game's number texture through the ref
                    // parameter.
                    var substituta = Partida.NumeroParaCamisa(v, v.Time, v.Goleiro, null, [(setup.shirtBackgroundColor, 1f)], true);
                    if (substituta != null)
                    {
                        kitNumberTexture = substituta;
                    }
                }
            }
            if (c != null && !c.Goleiro)
            {
                Partida.TipoDoJogo(time, c.Tipo);
            }
            if (setupsVistos.Add(time + setupStr))
            {
                Plugin.Escrever($"setup generico time={time}: {setupStr}");
            }
        }
        catch (Exception e)
        {
            Plugin.Escrever("ERRO no setup: " + e.Message);
        }
        // A separate try, so this log line is still written after a failure above. Here c may be
        // null.
        try
        {
            Plugin.Escrever($"kit generico: indice={kitTextureIndex} array={(renderTarget != null ? renderTarget.name : "null")} ultimoTime={Partida.UltimoTime} timeDaVaga={Partida.TimeDaVagaGerada} fabrica={(c == null ? "nao" : $"{c.Clube}/{(c.Goleiro ? "gk" : "linha")}/{c.Tipo}")} numero={(kitNumberTexture != null ? kitNumberTexture.name : "null")}");
        }
        catch (Exception e)
        {
            Plugin.Escrever("ERRO no kit generico: " + e.Message);
        }
    }

    /// <summary>Vigilancia da textura da partida: ao chegar a licenciada, guarda-a como "do jogo", troca-a quando ha substituta e refaz o numero.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(KitMaterials), nameof(KitMaterials.ApplyLicensedKitWithNumberToTextureArray))]
    private static void KitLicenciado(ref Texture2D licensedTexture, ref Texture2D kitNumberTexture, Mesh numberProjectionMesh, RenderTextureDescriptor renderTextureDescriptor, Texture2DArray renderTarget, int kitTextureIndex)
    {
        try
        {
            // While Partida.Aplicando is set, or when there is no texture, the call passes through
            // unchanged.
            if (licensedTexture == null || Partida.Aplicando)
            {
                return;
            }
            Partida.LimparPatches(kitTextureIndex);
            var gk = licensedTexture.name.Contains("_gk_");
            long time = Partida.UltimoTime;
            if (gk)
            {
                // A goalkeeper texture named like "123_gk_..." gives team 123. Without leading
                // digits the team stays UltimoTime, and a digit run too long for a long throws,
                // which the catch below logs.
                var mm = Regex.Match(licensedTexture.name, "^(\\d+)_gk_");
                if (mm.Success)
                {
                    time = long.Parse(mm.Groups[1].Value);
                }
            }
            Partida.Vaga v = Partida.Registrar(renderTarget, kitTextureIndex, time, gk, licensedTexture, kitNumberTexture, numberProjectionMesh, renderTextureDescriptor);
            // Team 0 is not recorded as the last goalkeeper.
            if (gk && time != 0)
            {
                Partida.UltimoGoleiro = time;
            }
            // Checagem de fabrica: o jogo diz qual clube monta (pela textura) e a deducao pela textura diz outro?
            var fb = Partida.DumpEmCurso ? null : Fabrica.Usar();
            // A mismatch between the factory's club and the deduced team is logged once for each
            // club, team and goalkeeper combination.
            if (fb != null && fb.Clube != time)
            {
                if (divergentes.Add($"{fb.Clube}|{time}|{gk}"))
                {
                    Plugin.Escrever($"fabrica: o jogo diz clube {fb.Clube} ({(fb.Goleiro ? "gk" : "linha")}) e a deducao diz {time} (gk={gk}) na vaga {kitTextureIndex}");
                }
            }
            // guarda a textura licenciada do jogo SEMPRE
            Partida.GuardarLicenciada(time, gk, licensedTexture);
            // Memoria.Para returns the replacement texture, or null to keep the game's.
            var nova = Memoria.Para(time, licensedTexture, gk);
            Plugin.Escrever($"kit da partida: time={time} indice={kitTextureIndex} gk={gk} trocou={nova != null}");
            if (texturasVistas.Add(licensedTexture.name))
            {
                Plugin.Escrever($"textura licenciada: '{licensedTexture.name}' {licensedTexture.width}x{licensedTexture.height} {licensedTexture.format} mips={licensedTexture.mipmapCount} time={time} gk={gk}");
            }
            // With a replacement, the number is rebuilt against the new texture even if no slot
            // was registered. Without one, it is only rebuilt for a registered slot.
            if (nova != null)
            {
                licensedTexture = nova;
                var substituta = Partida.NumeroParaCamisa(v, time, gk, nova);
                if (substituta != null)
                {
                    kitNumberTexture = substituta;
                }
            }
            else if (v != null)
            {
                var substituta = Partida.NumeroParaCamisa(v, time, gk, licensedTexture);
                if (substituta != null)
                {
                    kitNumberTexture = substituta;
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Escrever("ERRO no kit licenciado: " + e.Message);
        }
    }
}

[HarmonyPatch]
internal static class PatchesManga
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(KitMaterials), nameof(KitMaterials.ApplyKitPatchTexture))]
    private static void PatchPintado(Texture2D texture, Texture2DArray renderTarget, int kitTextureIndex)
    {
        try
        {
            // Patch textures painted while Partida.Aplicando is set are not recorded.
            if (!Partida.Aplicando)
            {
                Partida.RegistrarPatch(renderTarget, kitTextureIndex, texture);
            }
        }
        catch (Exception e) { Plugin.Escrever("ERRO ao guardar o patch: " + e.Message); }
    }
    private static readonly HashSet<string> chavesManga = [];

    /// <summary>A chave da manga da competicao: registra uma vez cada competicao.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(KitMaterials), nameof(KitMaterials.GetSleeveTextureResourceKey))]
    private static void ChaveManga(int competitionId, bool areChampions, string __result)
    {
        try
        {
            // The key joins the id and the flag, for example "45|True", so each competition is
            // logged once for each champion state.
            if (chavesManga.Add(competitionId + "|" + areChampions))
            {
                Plugin.Escrever($"manga da competicao: id={competitionId} campeao={areChampions} chave='{__result}'");
            }
        }
        catch { }
    }
}

[HarmonyPatch]
internal static class PatchesGraphics
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // The type is looked up by name when patching. If it is absent, no method is targeted.
        Type rs = AccessTools.TypeByName("SI.Core.ResourcesSubsystem");
        if (rs == null)
        {
            yield break;
        }
        // Every declared, non-abstract overload named RegisterLocalPath gets the same prefix.
        foreach (MethodInfo m in rs.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            if (m.Name == "RegisterLocalPath" && !m.IsAbstract)
            {
                yield return m;
            }
        }
    }

    [HarmonyPrefix]
    private static void Registrando(object[] __args)
    {
        try
        {
            if (__args != null && __args.Length > 0 && __args[0] is string caminho)
            {
                Catalogo.GraphicsRegistrado(caminho);
            }
        }
        catch { }
    }
}
