/*
 * Reads the match from the game's Team News panel. Ler gathers the two clubs (names from
 * HomeTeamName and AwayTeamName, resolved to catalogue ids the way Menu resolves the player's
 * club), the competition, round, stadium, date, time and weather, and the icons the screen shows,
 * into a Dados for the picker window, and writes kits/team_news_screen.txt with what it read and
 * the visible tree of the panel. Tipos marks the home club "home" and the away club "away" in
 * Catalogo.TipoPorClube and stores both ids in DadosKits. NomeCompeticao keeps the competition's
 * name and tells Bolas when a new one is known. AplicarEscudo, run once a second through
 * Partida.AplicarEscudoAutomatico, stores each club's crest seen on the panel in EscudoTela and,
 * when a crest is new, has the club's game kits redone with it. Icone is a reference to an image
 * the game shows (a texture or a sprite) that can be turned into a UI Toolkit Image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

namespace FMKitSwitcher;

/// <summary>
/// Os dados da partida como a tela de team news mostra, para a janela de escolha. Textos vazios e
/// icones nulos quando a tela nao mostra o detalhe; clubes -1 quando nao foram achados.
/// </summary>
internal class Dados
{
    /// <summary>Id do clube da casa (-1 sem id).</summary>
    public long Casa = -1;
    /// <summary>Id do clube de fora (-1 sem id).</summary>
    public long Fora = -1;
    public string NomeCasa = "";
    public string NomeFora = "";
    public string Competicao = "";
    public string Rodada = "";
    public string Estadio = "";
    public string Data = "";
    public string Hora = "";
    public string Clima = "";
    /// <summary>Logo da competicao.</summary>
    public Icone Logo;
    /// <summary>Icone do estadio; sem ele na tela, a bandeira do pais do estadio, se houver.</summary>
    public Icone IcoEstadio;
    /// <summary>Icone do clima.</summary>
    public Icone IcoClima;
}

/// <summary>
/// Uma imagem que o jogo esta mostrando: a textura ou o sprite, como o jogo os tem (nao e copia).
/// </summary>
internal class Icone
{
    /// <summary>A textura mostrada; tem a preferencia sobre o sprite.</summary>
    public Texture Tex;
    /// <summary>O sprite mostrado, quando nao ha textura.</summary>
    public Sprite Spr;

    /// <summary>
    /// A imagem do elemento ou, se ele nao tiver, do primeiro descendente visivel que tenha: o
    /// image/sprite de um Image, senao o fundo resolvido. Null sem elemento ou sem imagem.
    /// </summary>
    internal static Icone De(VisualElement el)
    {
        if (el == null) return null;
        Icone achado = null;
        Menu.Achar(el, e => (achado = Proprio(e)) != null);
        return achado;
    }

    /// <summary>A imagem do proprio elemento, sem olhar os filhos; null se ele nao mostra nenhuma.</summary>
    internal static Icone Proprio(VisualElement e)
    {
        var img = e.TryCast<Image>();
        if (img != null)
        {
            if (img.image != null) return new Icone { Tex = img.image };
            if (img.sprite != null) return new Icone { Spr = img.sprite };
        }
        var fundo = e.resolvedStyle.backgroundImage;
        if (fundo.texture != null) return new Icone { Tex = fundo.texture };
        if (fundo.sprite != null) return new Icone { Spr = fundo.sprite };
        return null;
    }

    /// <summary>Um Image quadrado do tamanho pedido, com a imagem inteira e sem pegar o ponteiro.</summary>
    internal Image Criar(float tamanho)
    {
        var img = new Image { scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
        if (Tex != null) img.image = Tex;
        else if (Spr != null) img.sprite = Spr;
        img.style.width = tamanho;
        img.style.height = tamanho;
        img.style.flexShrink = 0;
        return img;
    }

    /// <summary>Nome da textura ou do sprite, para o log e o arquivo da tela.</summary>
    public override string ToString() => Tex != null ? "textura '" + Tex.name + "'" : Spr != null ? "sprite '" + Spr.name + "'" : "nada";
}

/// <summary>
/// Le a partida da tela de team news do jogo: clubes, nomes, competicao, rodada, estadio, data,
/// hora, clima e os icones; marca os lados dos clubes e guarda os escudos que a tela mostra.
/// </summary>
internal static class InfoPartida
{
    //  nomes dos elementos da tela de team news (os dos times sao os mesmos que o Menu procura)
    private const string NomeCasaTela = "HomeTeamName";
    private const string NomeForaTela = "AwayTeamName";
    private const string EscudoCasaTela = "HomeTeamLogo";
    private const string EscudoForaTela = "AwayTeamLogo";
    private const string CompeticaoTela = "CompetitionName";
    private const string LogoTela = "CompetitionLogo";
    private const string RodadaTela = "RoundText";
    private const string EstadioTela = "StadiumName";
    private const string IconeEstadioTela = "StadiumIcon";
    private const string DataTela = "MatchDate";
    private const string HoraTela = "MatchTime";
    private const string ClimaTela = "WeatherText";
    private const string IconeClimaTela = "WeatherIcon";

    //  o ultimo painel lido (por Tipos ou Ler); o escudo automatico olha so ele
    private static VisualElement ultimoPainel;
    //  os ultimos nomes resolvidos e os ids deles, para o escudo automatico nao resolver de novo
    private static string cacheCasa, cacheFora;
    private static long cacheIdCasa = -1, cacheIdFora = -1;
    //  bandeiras ja lidas, por codigo do pais (null tambem fica, para nao reabrir o zip)
    private static readonly Dictionary<string, Texture2D> bandeiras = new();

    private static string nomeCompeticao = "";

    /// <summary>
    /// O nome da competicao da partida ("" sem partida). Quando muda para um nome conhecido, a bola
    /// automatica e resolvida de novo (Bolas.CompeticaoNomeada), porque o amistoso depende dele.
    /// </summary>
    internal static string NomeCompeticao
    {
        get => nomeCompeticao;
        set
        {
            value ??= "";
            if (value == nomeCompeticao) return;
            nomeCompeticao = value;
            if (value.Length == 0) return;
            Plugin.Escrever($"competicao da partida: '{value}'");
            Bolas.CompeticaoNomeada();
        }
    }

    /// <summary>
    /// Marca os lados: o clube da casa fica "home" e o de fora "away" em Catalogo.TipoPorClube
    /// (so os desta partida ficam la), e os dois ids vao para DadosKits. Tambem guarda o nome da
    /// competicao.
    /// </summary>
    internal static void Tipos(VisualElement painel)
    {
        if (painel == null) return;
        ultimoPainel = painel;
        var (casa, fora) = Clubes(painel, out var nomeCasa, out var nomeFora);
        Catalogo.TipoPorClube.Clear();
        if (casa >= 0) Catalogo.TipoPorClube[casa] = "home";
        if (fora >= 0 && fora != casa) Catalogo.TipoPorClube[fora] = "away";
        DadosKits.IdCasa = casa;
        DadosKits.IdFora = fora;
        NomeCompeticao = TextoEm(painel, CompeticaoTela);
        Plugin.Escrever($"lados: casa '{nomeCasa}' ({casa}) home, fora '{nomeFora}' ({fora}) away");
    }

    /// <summary>
    /// Le a partida do painel para a janela e grava kits/team_news_screen.txt com o que foi lido.
    /// Sem painel, devolve Dados vazios (clubes -1).
    /// </summary>
    internal static Dados Ler(VisualElement painel)
    {
        var d = new Dados();
        if (painel == null) return d;
        ultimoPainel = painel;
        (d.Casa, d.Fora) = Clubes(painel, out d.NomeCasa, out d.NomeFora);
        d.Competicao = TextoEm(painel, CompeticaoTela);
        d.Rodada = TextoEm(painel, RodadaTela);
        d.Estadio = TextoEm(painel, EstadioTela);
        d.Data = TextoEm(painel, DataTela);
        d.Hora = TextoEm(painel, HoraTela);
        d.Clima = TextoEm(painel, ClimaTela);
        d.Logo = IconeEm(painel, LogoTela);
        d.IcoEstadio = IconeEm(painel, IconeEstadioTela);
        d.IcoClima = IconeEm(painel, IconeClimaTela);
        //  sem icone do estadio na tela: a bandeira do pais do estadio (tabela embutida)
        if (d.IcoEstadio == null && d.Estadio.Length > 0)
        {
            var bandeira = BandeiraDe(Estadios.Achar(d.Estadio, d.NomeCasa).Pais);
            if (bandeira != null) d.IcoEstadio = new Icone { Tex = bandeira };
        }
        NomeCompeticao = d.Competicao;
        Plugin.Escrever($"team news lida: '{d.NomeCasa}' ({d.Casa}) x '{d.NomeFora}' ({d.Fora}), competicao '{d.Competicao}', rodada '{d.Rodada}', estadio '{d.Estadio}'");
        Gravar(painel, d);
        return d;
    }

    /// <summary>
    /// Escudo automatico (uma vez por segundo, via Partida.AplicarEscudoAutomatico): o escudo que o
    /// ultimo painel lido mostra para cada clube vai para EscudoTela, uma vez por clube; quando um
    /// escudo e guardado, os kits do jogo daquele clube sao refeitos com ele e reaplicados.
    /// </summary>
    internal static void AplicarEscudo()
    {
        var painel = ultimoPainel;
        // Painel que saiu da tela (sem panel) nao e lido mais.
        if (painel == null || painel.panel == null) return;
        var (casa, fora) = Clubes(painel, out var nomeCasa, out var nomeFora);
        GuardarEscudo(painel, casa, EscudoCasaTela, nomeCasa);
        GuardarEscudo(painel, fora, EscudoForaTela, nomeFora);
    }

    private static void GuardarEscudo(VisualElement painel, long clube, string elemento, string nome)
    {
        if (clube < 0 || EscudoTela.De(clube) != null) return;
        var ic = IconeEm(painel, elemento);
        if (ic == null || !EscudoTela.Guardar(clube, ic, nome)) return;
        //  os kits gerados do jogo levam o escudo: descarta os ja feitos e reaplica o clube
        Memoria.Esquecer($"jogo://{clube}/");
        Partida.Reaplicar(clube, 2);
    }

    //  os dois clubes do painel: nomes da tela e ids. Pelo catalogo (nome = pasta); o que faltar sai
    //  dos times da partida, como o Menu faz com o clube do jogador.
    private static (long Casa, long Fora) Clubes(VisualElement painel, out string nomeCasa, out string nomeFora)
    {
        nomeCasa = TextoEm(painel, NomeCasaTela);
        nomeFora = TextoEm(painel, NomeForaTela);
        if (nomeCasa == cacheCasa && nomeFora == cacheFora) return (cacheIdCasa, cacheIdFora);
        long casa = nomeCasa.Length > 0 ? Catalogo.IdDoClube(nomeCasa) ?? -1 : -1;
        long fora = nomeFora.Length > 0 ? Catalogo.IdDoClube(nomeFora) ?? -1 : -1;
        if (casa == fora) fora = -1;
        if (casa < 0 || fora < 0)
        {
            var consultados = Partida.Consultados();
            if (casa < 0 && fora < 0)
            {
                //  nenhum no catalogo: os dois consultados, o primeiro e a casa
                if (consultados.Count == 2) { casa = consultados[0]; fora = consultados[1]; }
            }
            else
            {
                //  um no catalogo: o outro e o unico time da partida que sobra
                var conhecido = casa >= 0 ? casa : fora;
                var outros = Partida.Times().Where(t => t > 0 && t != conhecido).Distinct().ToList();
                if (outros.Count != 1 && consultados.Count == 2 && consultados.Contains(conhecido))
                    outros = consultados.Where(t => t != conhecido).ToList();
                if (outros.Count == 1)
                {
                    if (casa < 0) casa = outros[0];
                    else fora = outros[0];
                }
            }
        }
        // So os pares completos ficam guardados; com um lado faltando, a proxima leitura tenta de novo.
        if (casa >= 0 && fora >= 0) { cacheCasa = nomeCasa; cacheFora = nomeFora; cacheIdCasa = casa; cacheIdFora = fora; }
        return (casa, fora);
    }

    //  o texto do primeiro elemento visivel com esse nome; se ele nao tiver texto, o do primeiro
    //  descendente que tenha. "" sem elemento.
    private static string TextoEm(VisualElement painel, string nome)
    {
        var el = Menu.Achar(painel, e => e.name == nome);
        if (el == null) return "";
        var t = Menu.Texto(el);
        if (t.Length > 0) return t;
        return Menu.Texto(Menu.Achar(el, e => e != el && Menu.Texto(e).Length > 0));
    }

    private static Icone IconeEm(VisualElement painel, string nome) =>
        Icone.De(Menu.Achar(painel, e => e.name == nome));

    //  bandeira do pais, lida uma vez por codigo e mantida (a janela nao destroi os icones)
    private static Texture2D BandeiraDe(string codigo)
    {
        if (string.IsNullOrEmpty(codigo)) return null;
        // Null guardado vale (pais sem bandeira); textura destruida e lida de novo.
        if (bandeiras.TryGetValue(codigo, out var t) && (ReferenceEquals(t, null) || t != null)) return t;
        t = Estadios.Bandeira(codigo);
        if (t != null) t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return bandeiras[codigo] = t;
    }

    //  kits/team_news_screen.txt: o que foi lido e a arvore visivel do painel
    private static void Gravar(VisualElement painel, Dados d)
    {
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine($"casa={d.Casa} '{d.NomeCasa}'");
            sb.AppendLine($"fora={d.Fora} '{d.NomeFora}'");
            sb.AppendLine($"competicao='{d.Competicao}' logo={d.Logo?.ToString() ?? "nenhum"}");
            sb.AppendLine($"rodada='{d.Rodada}'");
            sb.AppendLine($"estadio='{d.Estadio}' icone={d.IcoEstadio?.ToString() ?? "nenhum"}");
            sb.AppendLine($"data='{d.Data}' hora='{d.Hora}'");
            sb.AppendLine($"clima='{d.Clima}' icone={d.IcoClima?.ToString() ?? "nenhum"}");
            sb.AppendLine();
            Arvore(sb, painel, 0);
            Directory.CreateDirectory(Plugin.Pasta);
            File.WriteAllText(Path.Combine(Plugin.Pasta, "team_news_screen.txt"), sb.ToString());
        }
        catch (Exception e) { Plugin.Escrever("team news: nao gravei a tela (" + e.Message + ")"); }
    }

    //  uma linha por elemento visivel: tipo, nome, classes, texto e imagem, recuada pelo nivel
    private static void Arvore(StringBuilder sb, VisualElement e, int nivel)
    {
        if (e == null || nivel > 60) return;
        var estilo = e.resolvedStyle;
        if (estilo.display == DisplayStyle.None || estilo.visibility == Visibility.Hidden) return;
        sb.Append(' ', nivel * 2).Append(e.GetIl2CppType().Name).Append(" '").Append(e.name).Append('\'');
        try
        {
            var classes = new Il2CppSystem.Collections.Generic.List<string>(e.GetClasses());
            for (var i = 0; i < classes.Count; i++) sb.Append(" .").Append(classes[i]);
        }
        catch { }
        var texto = Menu.Texto(e);
        if (texto.Length > 0) sb.Append(" \"").Append(texto).Append('"');
        var icone = Icone.Proprio(e);
        if (icone != null) sb.Append(" [").Append(icone).Append(']');
        sb.AppendLine();
        for (var i = 0; i < e.hierarchy.childCount; i++) Arvore(sb, e.hierarchy[i], nivel + 1);
    }
}
