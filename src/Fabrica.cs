/*
 * Hooks the game's player factory with Harmony so that each generated player can be tied to its
 * side, club, kit type and goalkeeper status, and so the match gender is learned. A postfix on the
 * factory constructor and prefixes on the create methods and their coroutine MoveNext read the
 * match environment through name-based reflection. That fills the per-side club and kit arrays and
 * the gender, then records the player being built with the current frame number. A caller takes
 * that record once through Usar in the same frame, and Reiniciar clears everything between
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FMKitSwitcher;

// Em vez de deduzir goleiro e time pelas cores do short e da meia, vigiar de onde
// o jogo realmente escolhe a roupa: a fabrica cria o jogador e sabe se e goleiro
// ou linha, de qual time ele e e qual uniforme esta vestindo.
internal static class Fabrica
{
    /// <summary>
    /// One player as the factory sees it, stamped with the frame it was built in so a consumer can
    /// tell whether it still belongs to the current frame.
    /// </summary>
    internal sealed class Personagem
    {
        /// <summary>
        /// Side index: 0 is the home kit of the environment, 1 the away kit.
        /// </summary>
        public int Lado;
        public long Clube;
        public string? Tipo;
        public bool Goleiro;
        /// <summary>
        /// Frame number when Definir created the record; Usar accepts it only within that same
        /// frame.
        /// </summary>
        public int Quadro;
        public bool Usado;
        /// <summary>
        /// Set when another unconsumed player with a different side or goalkeeper status was
        /// defined in the same frame.
        /// </summary>
        public bool Duvida;

        /// <summary>
        /// Only side and goalkeeper status matter; two players that agree on both would get the
        /// same kit, so replacing one with the other is not treated as a conflict.
        /// </summary>
        internal bool Igual(Personagem o) => o.Lado == Lado && o.Goleiro == Goleiro;
    }

    /// <summary>
    /// DeclaredOnly keeps the search to members declared on the factory or iterator type itself,
    /// not inherited ones.
    /// </summary>
    private const BindingFlags Todos = BindingFlags.Instance | BindingFlags.Public |
        BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    // Membros recuperados por nome inclusive em campos nao publicos.
    private const BindingFlags Qualquer = BindingFlags.Instance | BindingFlags.Public |
        BindingFlags.NonPublic | BindingFlags.Static;

    /// <summary>
    /// Index 0 holds the home club, index 1 the away club; 0 means not yet known.
    /// </summary>
    private static readonly long[] clubeDoLado = new long[2];
    private static readonly string?[] tipoDoLado = new string[2];
    private static Personagem? atual;
    private static string ambienteLogado = "";
    /// <summary>
    /// Shared by every inspected type; misses are stored as null so a name absent on a type is
    /// looked up only once.
    /// </summary>
    private static readonly Dictionary<(Type, string), MemberInfo?> cache = new();

    // Genero da partida: depois que o jogador o informa, o da fabrica deixa de valer.
    internal static bool? Feminina;
    internal static bool JaInformouGenero;
    private static bool porJogador;

    // Diagnostico do desfecho de cada classificacao
    private static int comContexto, semContexto, emDuvida;

    /// <summary>
    /// Booleans are read as IsMale, so true gives a men's match. Text is lower-cased and checked
    /// for "fem" and "wom" first, because "female" contains "male" and "women" contains "men". For
    /// example, "Female" gives feminine and "Men" gives masculine.
    /// </summary>
    private static void Genero(object? valor, string origem, bool jogador)
    {
        // Once a player has reported the gender, values coming from the factory or its environment
        // are ignored.
        if (valor == null || (porJogador && !jogador)) return;

        bool? feminina = null;
        if (valor is bool b) feminina = !b;
        else
        {
            var s = valor.ToString()?.ToLowerInvariant() ?? "";
            if (s.Contains("fem") || s.Contains("wom") || s.Contains("girl")) feminina = true;
            else if (s.Contains("male") || s.Contains("men") || s == "man") feminina = false;
        }

        // Unrecognised values are logged and leave the current gender unchanged.
        if (feminina == null)
        {
            Plugin.Escrever($"fabrica: genero desconhecido em {origem}: '{valor}'");
            return;
        }

        if (jogador) porJogador = true;
        JaInformouGenero = true;
        // Repeating the known gender writes no log line.
        if (Feminina == feminina) return;

        Feminina = feminina;
        Plugin.Escrever($"fabrica: partida {(feminina.Value ? "feminina" : "masculina")} ({origem} = {valor})");
    }

    /// <summary>
    /// Any side other than 0 or 1 yields 0, the same as an unknown club.
    /// </summary>
    internal static long Clube(int lado) => lado is 0 or 1 ? clubeDoLado[lado] : 0;

    // vigiar a fabrica; sem ela o jogo segue pelas cores.
    internal static void Patches(Harmony h)
    {
        var fab = AccessTools.TypeByName("FM.Match.MatchCharacterFactory");
        if (fab is null)
        {
            Plugin.Escrever("fabrica: FM.Match.MatchCharacterFactory nao encontrada; time e goleiro dos kits gerados pela deducao por cores");
            return;
        }

        // Counts every hook that was installed, for the log line at the end.
        var vigiados = 0;
        try
        {
            // o construtor com mais parametros recebe o ambiente da partida.
            var ctor = fab.GetConstructors(Todos).OrderByDescending(x => x.GetParameters().Length).FirstOrDefault();
            if (ctor != null)
            {
                h.Patch(ctor, postfix: new HarmonyMethod(typeof(Fabrica), nameof(DepoisDoConstrutor)));
                vigiados++;
            }
        }
        catch (Exception e) { Plugin.Escrever("fabrica: construtor nao vigiado (" + e.Message + ")"); }

        vigiados += Vigiar(h, fab, "CreateMatchCharacter");
        vigiados += Vigiar(h, fab, "CreateKitAndCopyToTextureArray");
        // Em corrotina o MoveNext e o que corre.
        vigiados += VigiarIterador(h, fab, "CreateMatchCharacter");
        vigiados += VigiarIterador(h, fab, "CreateKitAndCopyToTextureArray");

        Plugin.Escrever($"fabrica: {vigiados} ponto(s) vigiado(s)");
    }

    private static int Vigiar(Harmony h, Type fabrica, string nome)
    {
        int n = 0;
        // Each concrete, non-generic overload with that name gets its own prefix, and a failure on
        // one overload does not stop the others.
        foreach (var m in fabrica.GetMethods(Todos)
            .Where(x => x.Name == nome && !x.IsGenericMethod && !x.ContainsGenericParameters && !x.IsAbstract))
        {
            try
            {
                h.Patch(m, prefix: new HarmonyMethod(typeof(Fabrica), nameof(AntesDoMetodo)));
                n++;
            }
            catch (Exception e) { Plugin.Escrever($"fabrica: {nome} nao vigiado ({e.Message})"); }
        }
        if (n == 0) Plugin.Escrever("fabrica: metodo " + nome + " nao encontrado");
        return n;
    }

    // o jogo cria os personagens dentro de corrotinas; sem vigiar os iteradores os
    // kits gerados caem na deducao por cores.
    private static int VigiarIterador(Harmony h, Type fabrica, string metodo)
    {
        int n = Iteradores(h, new[] { fabrica.Assembly }, metodo);
        // nao achando no assembly da fabrica, varre os demais.
        if (n == 0)
            n = Iteradores(h, AppDomain.CurrentDomain.GetAssemblies().Where(a => a != fabrica.Assembly), metodo);
        if (n == 0) Plugin.Escrever("fabrica: iterador de " + metodo + " nao encontrado");
        return n;
    }

    /// <summary>
    /// Walks the types of each assembly looking for the state-machine type of the named method, and
    /// prefixes its MoveNext.
    /// </summary>
    private static int Iteradores(Harmony h, IEnumerable<Assembly> assemblies, string metodo)
    {
        int n = 0;
        foreach (var a in assemblies)
        {
            Type[] tipos;
            try { tipos = a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { tipos = e.Types.Where(t => t != null).ToArray()!; }
            catch { continue; }

            foreach (var t in tipos)
            {
                try
                {
                    // o compilador cria o iterador dentro do tipo da fabrica: <Nome>d__NNN
                    var tn = t.FullName ?? "";
                    // The type's full name must mention the factory and carry either the <Method>
                    // or the _Method_d__ marker.
                    if (!tn.Contains("MatchCharacterFactory")) continue;
                    // exigir o marcador do metodo real evita iteradores vizinhos.
                    if (!tn.Contains("<" + metodo + ">") && !tn.Contains("_" + metodo + "_d__")) continue;

                    var mn = t.GetMethod("MoveNext", Todos);
                    if (mn == null) continue;
                    h.Patch(mn, prefix: new HarmonyMethod(typeof(Fabrica), nameof(AntesDoIterador)));
                    n++;
                }
                catch (Exception e) { Plugin.Escrever($"fabrica: iterador de {metodo} nao vigiado ({e.Message})"); }
            }
        }
        return n;
    }

    // DepoisDoConstrutor vigia o construtor da fabrica e recolhe do objeto recem
    // criado o que for de ambiente (clube, uniforme, genero), por nome.
    public static void DepoisDoConstrutor(object __instance)
    {
        // Exceptions are swallowed so a failed read never breaks the game's own constructor.
        try { ColherAmbiente(__instance); } catch { }
    }

    /// <summary>
    /// Refreshes the environment, then defines the player from the first argument that has both the
    /// goalkeeper and team members; the remaining arguments are ignored.
    /// </summary>
    public static void AntesDoMetodo(object __instance, object[] __args)
    {
        try
        {
            ColherAmbiente(__instance);
            if (__args == null) return;
            foreach (var a in __args)
            {
                if (EPersonagem(a))
                {
                    Definir(a);
                    return;
                }
            }
        }
        catch { }
    }

    // No iterador a fabrica fica no <>4__this; o personagem vem do campo
    // characterSetup ou, faltando ele, de qualquer propriedade que pareca um.
    public static void AntesDoIterador(object __instance)
    {
        try
        {
            if (__instance == null) return;
            // Both spellings of the field that holds the factory are tried, and the first non-null
            // one wins.
            ColherAmbiente(Membro(__instance, "__4__this", "<>4__this"));

            var setup = Membro(__instance, "characterSetup");
            if (!EPersonagem(setup))
            {
                setup = null;
                foreach (var p in __instance.GetType().GetProperties(Qualquer))
                {
                    // Indexed properties cannot be read without arguments, so they are skipped.
                    if (p.GetIndexParameters().Length != 0) continue;
                    object? v = null;
                    try { v = p.GetValue(__instance); } catch { }
                    if (EPersonagem(v))
                    {
                        setup = v;
                        break;
                    }
                }
            }

            if (setup != null) Definir(setup);
        }
        catch { }
    }

    /// <summary>
    /// A member whose value is null counts as missing, because Membro returns only non-null values.
    /// </summary>
    private static bool EPersonagem(object? o) =>
        o != null && Membro(o, "IsGoalkeeper", "isGoalkeeper") != null && Membro(o, "teamID", "TeamID", "teamId") != null;

    /// <summary>
    /// Factory gender is read before environment gender, so when both are present and differ, the
    /// environment's value is the one kept.
    /// </summary>
    private static void ColherAmbiente(object? fabrica)
    {
        if (fabrica == null) return;

        Genero(Membro(fabrica, "MatchGender", "m_matchGender", "matchGender"), "MatchGender da fabrica", jogador: false);

        var ambiente = Membro(fabrica, "m_environmentSetup", "environmentSetup", "EnvironmentSetup");
        if (ambiente == null) return;

        Genero(Membro(ambiente, "MatchGender", "m_matchGender", "matchGender"), "MatchGender do ambiente", jogador: false);
        DoLado(0, Membro(ambiente, "homeTeamKit", "HomeTeamKit"));
        DoLado(1, Membro(ambiente, "awayTeamKit", "AwayTeamKit"));

        var texto = $"casa={clubeDoLado[0]}/{tipoDoLado[0]} fora={clubeDoLado[1]}/{tipoDoLado[1]}";
        // Logs only when side, club or kit actually change, since this runs on every hooked call.
        if (texto != ambienteLogado)
        {
            ambienteLogado = texto;
            Plugin.Escrever("fabrica: " + texto);
        }
    }

    private static void DoLado(int lado, object? kit)
    {
        // Values are kept across calls: a missing kit, a club of 0 or less, or a kit type outside
        // 0..2 leaves the previous entry in place until Reiniciar.
        if (kit == null) return;

        if (Inteiro(kit, out var clube, "teamID", "teamId", "TeamID", "TeamId") && clube > 0)
            clubeDoLado[lado] = clube;

        if (Inteiro(kit, out var k, "kitType", "KitType"))
        {
            var tipo = k switch { 0 => "home", 1 => "away", 2 => "third", _ => null };
            if (tipo != null) tipoDoLado[lado] = tipo;
        }
    }

    /// <summary>
    /// Replaces the current player record, or clears it when the setup is not a usable player.
    /// </summary>
    private static void Definir(object setup)
    {
        // So os personagens de jogador; goleiro e jogador de linha vao pela mesma
        // fabrica, que os diferencia por este campo.
        if (Inteiro(setup, out var ent, "EntityKind", "entityKind", "m_EntityKind", "m_entityKind") && ent != 0)
        {
            atual = null;
            return;
        }

        // Here teamID is the side index, not the club; values other than 0 or 1 discard the
        // player.
        if (!Inteiro(setup, out var lado, "teamID", "TeamID", "teamId", "m_teamID", "m_teamId") || lado is not (0 or 1))
        {
            atual = null;
            return;
        }

        // Narrowed to int only after the 0-or-1 check above, so the cast cannot lose a value.
        var ladoDoJogador = (int)lado;

        Genero(Membro(setup, "IsMale", "isMale", "m_isMale"), "IsMale do jogador", jogador: true);

        var clube = clubeDoLado[ladoDoJogador]; // preenchido em ColherAmbiente
        // Without a club from the environment there is nothing to match the kit to, so no record
        // is kept.
        if (clube <= 0)
        {
            atual = null;
            return;
        }

        var tipo = Inteiro(setup, out var k, "kitType", "KitType")
            ? k switch { 0 => "home", 1 => "away", 2 => "third", _ => null }
            : null;
        // o uniforme do ambiente prevalece sobre o do personagem.
        var p = new Personagem { Lado = ladoDoJogador, Clube = clube, Tipo = tipoDoLado[ladoDoJogador] ?? tipo, Goleiro = Booleano(setup, "IsGoalkeeper", "isGoalkeeper"), Quadro = Time.frameCount };
        var anterior = atual;
        // Example: in frame 100 a home goalkeeper is defined and not yet used, then an away
        // outfield player follows; they differ, so the new record is marked in doubt and Usar will
        // return null for it.
        p.Duvida = anterior != null && !anterior.Usado && anterior.Quadro == p.Quadro && !anterior.Igual(p);
        atual = p;
    }

    /// <summary>
    /// Hands out the current player at most once, and only within the frame it was defined in;
    /// every call updates one of the three counters.
    /// </summary>
    internal static Personagem? Usar()
    {
        var personagem = atual;
        if (personagem is null || personagem.Quadro != Time.frameCount || personagem.Usado)
        {
            semContexto++;
            return null;
        }
        // Marked used before the doubt check, so a second call in the same frame counts as without
        // context.
        personagem.Usado = true;

        if (personagem.Duvida)
        {
            emDuvida++;
            return null; // dois personagens no mesmo quadro, desfecho nao decidido
        }
        comContexto++;
        return personagem;
    }

    internal static string Resumo => $"kits com contexto={comContexto} sem={semContexto} em duvida={emDuvida}";

    internal static void Reiniciar()
    {
        // sem isto o terceiro uniforme de uma partida vaza para a seguinte
        if (comContexto + semContexto + emDuvida > 0)
            Plugin.Escrever("fabrica: " + Resumo);
        atual = null;
        emDuvida = semContexto = comContexto = 0;
        Feminina = null;
        porJogador = false;
        clubeDoLado[0] = clubeDoLado[1] = 0;
        tipoDoLado[0] = tipoDoLado[1] = null;
        ambienteLogado = "";
    }

    // leitura por nome, em campos e propriedades nao publicos
    private static object? Membro(object? o, params string[] nomes)
    {
        // Properties are tried before fields for each name; the first name giving a non-null value
        // wins, and names that throw are skipped.
        if (o is null) return null;
        Type t;
        try { t = o.GetType(); } catch { return null; }
        foreach (var nome in nomes)
        {
            if (!cache.TryGetValue((t, nome), out var info))
            {
                info = (MemberInfo?)t.GetProperty(nome, Qualquer) ?? t.GetField(nome, Qualquer);
                // Propriedade indexadora nao entra na recuperacao por nome
                if (info is PropertyInfo pi && pi.GetIndexParameters().Length != 0)
                    info = null;
                cache[(t, nome)] = info;
            }
            if (info is null) continue;
            try
            {
                var v = info is PropertyInfo pr ? pr.GetValue(o) : ((FieldInfo)info).GetValue(o);
                if (v != null) return v;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Accepts enums as their underlying number, other convertible values except strings and bools,
    /// and otherwise parses the text. For example, a kit enum holding 2 gives 2, which the callers
    /// map to "third".
    /// </summary>
    private static bool Inteiro(object o, out long valor, params string[] nomes)
    {
        valor = 0;
        var v = Membro(o, nomes);
        if (v == null) return false;
        try
        {
            if (v is Enum) { valor = Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture); return true; }
            // Bools are left out, so a true/false member is not taken as 1 or 0.
            if (v is IConvertible && v is not string && v is not bool)
                { valor = Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture); return true; }
            return long.TryParse(v.ToString(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out valor);
        }
        catch { return false; }
    }

    /// <summary>
    /// A missing member reads as false; when conversion throws, only the text "true" in any case
    /// counts as true.
    /// </summary>
    private static bool Booleano(object o, params string[] nomes)
    {
        var v = Membro(o, nomes);
        if (v == null) return false;
        try { return Convert.ToBoolean(v, System.Globalization.CultureInfo.InvariantCulture); }
        catch { return string.Equals(v.ToString(), "true", StringComparison.OrdinalIgnoreCase); }
    }
}
