/*
 * STAND-IN for the game, not the real thing: the game's screens during a match, as UIDocuments.
 *
 * Team News ("TeamNews" document):
 *   TeamNewsPanel
 *     Header .team-talk-header     ContinueButton (the game's Button, with its Label), HeaderTitle
 *     MatchDetails                 HomeTeam > HomeTeamLogo (Image), HomeTeamName
 *                                  MatchInfo > CompetitionLogo (Image), CompetitionName, RoundText,
 *                                              Venue > StadiumIcon (Image), StadiumName,
 *                                              MatchDate, MatchTime, Weather > WeatherIcon (Image), WeatherText
 *                                  AwayTeam > AwayTeamLogo (Image), AwayTeamName
 *     TeamBlock                    the opponent (the player manages the home club): TeamName, TeamInfo
 * While Team News is up, the game's Continue shortcut (an InputAction on C) is enabled; Continue (the
 * shortcut or the ContinueButton) leaves Team News for the match screen.
 * Match screen ("MatchScreen" document), up QuadrosAteAPartida frames after Team News (or on
 * Continue), coloured by the game with the worn kits' colours:
 *   MatchPanel
 *     ScoreBug                     TeamBar .fm-club-primary-color > ClubHomeTeamText, Score,
 *                                  TeamBar .fm-club-primary-color > ClubAwayTeamText, MatchClock
 *                                  (left out with partida placar=cabecalho)
 *     MatchHeader .fm-scoreboard   HomeTeamText, HomeTeamColours > ShirtChip .fm-club-primary-color,
 *                                  DetailChip .fm-club-secondary-color, ShortsChip / SocksChip
 *                                  .fm-club-tertiary-color, HeaderScore, AwayTeamColours > ..., AwayTeamText
 *     CommentaryBar .fm-club-primary-color > CommentaryText
 *     TeamLineupPanel              HomeLineup / AwayLineup > Background .fm-club-primary-color, SIText,
 *                                  KitIcon (SI.UI.Image coloured through SetupImageColourReplacements)
 *     KitColours                   HomeTeamKitColours / AwayTeamKitColours (SIStyleSetter bound to
 *                                  Match.<Side>Team.Kit<Worn>.BackgroundColour / .ForegroundColour) > KitName, Stripe
 *     Stats                        FMPassMapPanel > PassLine..., Charts > FMMatchMomentumChart,
 *                                  FMXGMatchStoryChart, DefaultLegend > HomeTeamLegend, AwayTeamLegend
 *     PossessionBar                HomeTeamPossession / AwayTeamPossession .fm-club-primary-color > circle .fm-club-secondary-color
 * Tactics ("Tactics" document): TacticsPanel > Pitch > HomeFormation / AwayFormation > FMTacticsShirt...
 * Elements with the fm-club-*-color classes (and the texts on them) take their club colours from the
 * style sheet level (VisualElement.estiloDaFolha), as the game's USS gives them, so that clearing an
 * inline colour shows the game's again; everything else is coloured inline by the game's code.
 * Each screen is opened in the panel history with the match (a MatchReference) as its argument, and
 * the match is placed in the binding store under "Match".
 */
using System;
using System.Linq;
using FM.UI;
using FM.UI.Utility;
using Hospedeiro;
using SI.Bindable;
using SI.Core;
using SI.Match;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using GraphicsUtils = FM.Graphics.GraphicsUtils;
using Object = UnityEngine.Object;

namespace Jogo;

internal static class TelasDoJogo
{
    internal sealed class Detalhes
    {
        public string Rodada = "", Estadio = "", Data = "", Hora = "", Clima = "";
        /// <summary>The match screen without its ScoreBug: only the header chip row shows the clubs.</summary>
        public bool SoCabecalho;
    }

    private static GameObject teamNews, telaPartida, tatica;

    private static PanelHistoryManager Historico => ManualSingleton<PanelHistoryManagerModule>.Instance.PanelHistoryManager;

    /// <summary>Opens a screen in the panel history with the current match as its argument.</summary>
    private static void Abrir(string tela) => Historico.Abrir(tela, new PanelArgument("Match", JogoFM.ValorDaPartida()));

    /// <summary>Frames between the Team News screen and the match screen, as the game moves on to the match.</summary>
    internal const int QuadrosAteAPartida = 60;

    //  the match whose match screen is still to come, and its details
    private static PartidaFM pendente;
    private static Detalhes detalhesPendentes;

    //  the Continue shortcut of the Team News screen up now
    private static InputAction atalhoContinuar;

    /// <summary>
    /// The screens the game puts up for a match: Team News now, the match screen
    /// QuadrosAteAPartida frames later (or at once on Continue).
    /// </summary>
    internal static void Montar(PartidaFM p, Detalhes d)
    {
        var valor = JogoFM.ValorDaPartida();
        if (valor == null) { Console.WriteLine("telas: a partida nao tem MatchReference"); return; }
        GameSubsystems.Get<BindingSubsystem>().Definir("Match", valor);
        Abrir("TeamNews");
        teamNews = TeamNews(p, d);
        var atalho = atalhoContinuar = new InputAction("Continue", InputActionType.Button, "<Keyboard>/c");
        atalho.performed += _ => { if (atalho == atalhoContinuar) Continuar(); };
        atalho.Enable();
        pendente = p;
        detalhesPendentes = d;
        JogoFM.Agendar(Esperar(p));
        Console.WriteLine($"telas: TeamNews; MatchScreen{(d.SoCabecalho ? " (sem ScoreBug)" : "")} em {QuadrosAteAPartida} quadros ou em Continue (ContinueButton, tecla C)");
    }

    /// <summary>Continue on Team News: the screen and its shortcut go, and the match screen comes if it is not up yet.</summary>
    private static void Continuar()
    {
        Console.WriteLine("jogo: Continue (Team News)");
        atalhoContinuar?.Disable();
        atalhoContinuar = null;
        if (teamNews != null) Object.Destroy(teamNews);
        teamNews = null;
        MontarPartida();
    }

    private static System.Collections.IEnumerator Esperar(PartidaFM p)
    {
        for (int i = 0; i < QuadrosAteAPartida; i++)
        {
            if (pendente != p) yield break;
            yield return null;
        }
        MontarPartida();
    }

    /// <summary>The match screen of the pending match, if it is still the current one.</summary>
    private static void MontarPartida()
    {
        var p = pendente;
        pendente = null;
        if (p == null || p != JogoFM.Atual || p.Terminada) return;
        Abrir("MatchScreen");
        telaPartida = TelaDaPartida(p, detalhesPendentes);
        Console.WriteLine($"telas: MatchScreen no quadro {Hospedeiro.Motor.Quadro}");
    }

    /// <summary>Takes the screens down; the match screen stays when asked (full time).</summary>
    internal static void Tirar(bool manterPartida)
    {
        pendente = null;
        atalhoContinuar?.Disable();
        atalhoContinuar = null;
        foreach (var go in new[] { teamNews, tatica }) if (go != null) Object.Destroy(go);
        teamNews = tatica = null;
        if (manterPartida) return;
        if (telaPartida != null) Object.Destroy(telaPartida);
        telaPartida = null;
        GameSubsystems.Get<BindingSubsystem>().Remover("Match");
        if (Historico.m_current.HasValue) Historico.Abrir("Inbox");
    }

    // ------------------------------------------------------------ Team News

    private static GameObject TeamNews(PartidaFM p, Detalhes d)
    {
        var r = p.Referencia;
        var go = new GameObject("TeamNews");
        var raiz = go.AddComponent<UIDocument>().rootVisualElement;
        var painel = Caixa("TeamNewsPanel", FlexDirection.Column);
        painel.style.flexGrow = 1;
        painel.style.backgroundColor = new Color(0.09f, 0.09f, 0.11f);
        raiz.Add(painel);

        var cabecalho = Caixa("Header", FlexDirection.Row, "team-talk-header");
        cabecalho.style.height = 64;
        cabecalho.style.alignItems = Align.Center;
        cabecalho.style.paddingLeft = 16;
        cabecalho.style.backgroundColor = new Color(0.13f, 0.13f, 0.16f);
        var continuar = new Button { name = "ContinueButton" };
        continuar.ClearClassList();
        foreach (var c in new[] { "unity-button", "row-direction-normal", "buttons-button-primary-default", "navigatable-no-cursor" }) continuar.AddToClassList(c);
        continuar.style.width = 180;
        continuar.style.height = 44;
        continuar.style.paddingLeft = 16;
        continuar.style.paddingRight = 16;
        continuar.style.backgroundColor = new Color(0.2f, 0.2f, 0.25f);
        continuar.style.borderTopColor = continuar.style.borderBottomColor = continuar.style.borderLeftColor = continuar.style.borderRightColor = new Color(0.3f, 0.3f, 0.36f);
        continuar.style.borderTopWidth = continuar.style.borderBottomWidth = continuar.style.borderLeftWidth = continuar.style.borderRightWidth = 1;
        continuar.Add(Texto("ContinueLabel", "Continue", Color.white, "sitext", "body-regular-14px-regular", "global-text-primary"));
        continuar.clicked += Continuar;
        cabecalho.Add(continuar);
        var titulo = Texto("HeaderTitle", "Team News", Color.white, "sitext");
        titulo.style.marginLeft = 24;
        cabecalho.Add(titulo);
        painel.Add(cabecalho);

        var detalhes = Caixa("MatchDetails", FlexDirection.Row);
        detalhes.style.height = 220;
        detalhes.style.justifyContent = Justify.SpaceBetween;
        detalhes.style.alignItems = Align.Center;
        detalhes.style.paddingLeft = detalhes.style.paddingRight = 40;
        detalhes.Add(Lado(r.HomeTeam, "HomeTeam"));
        var info = Caixa("MatchInfo", FlexDirection.Column);
        info.style.alignItems = Align.Center;
        info.Add(Icone("CompetitionLogo", $"competition_logo_{r.CompetitionId}", 48, Color.HSVToRGB((float)((r.CompetitionId * 0.381966) % 1.0), 0.6f, 0.55f), Color.white, 1));
        info.Add(Texto("CompetitionName", r.CompetitionName, Color.white, "sitext"));
        info.Add(Texto("RoundText", d.Rodada, new Color(0.7f, 0.7f, 0.75f), "sitext"));
        var local = Caixa("Venue", FlexDirection.Row);
        local.Add(Icone("StadiumIcon", "stadium_icon", 20, new Color(0.6f, 0.6f, 0.65f), Color.white, 2));
        local.Add(Texto("StadiumName", d.Estadio, Color.white, "sitext"));
        info.Add(local);
        info.Add(Texto("MatchDate", d.Data, Color.white, "sitext"));
        info.Add(Texto("MatchTime", d.Hora, Color.white, "sitext"));
        var clima = Caixa("Weather", FlexDirection.Row);
        clima.Add(Icone("WeatherIcon", "weather_sunny", 20, new Color(1f, 0.8f, 0.2f), new Color(1f, 0.95f, 0.6f), 0));
        clima.Add(Texto("WeatherText", d.Clima, Color.white, "sitext"));
        info.Add(clima);
        detalhes.Add(info);
        detalhes.Add(Lado(r.AwayTeam, "AwayTeam"));
        painel.Add(detalhes);

        // The opponent's block: the player manages the home club.
        var bloco = Caixa("TeamBlock", FlexDirection.Column);
        bloco.style.paddingLeft = 40;
        bloco.Add(Texto("TeamName", r.AwayTeam.Name, Color.white, "sitext"));
        bloco.Add(Texto("TeamInfo", "Opposition - predicted line-up", new Color(0.7f, 0.7f, 0.75f), "sitext"));
        painel.Add(bloco);
        return go;
    }

    private static VisualElement Lado(MatchTeam time, string prefixo)
    {
        var kit = Vestido(time);
        var lado = Caixa(prefixo, FlexDirection.Column);
        lado.style.alignItems = Align.Center;
        lado.style.width = 320;
        lado.Add(Icone(prefixo + "Logo", $"club_logo_{time.UniqueId}", 96, kit.BackgroundColour, kit.ForegroundColour, 3));
        lado.Add(Texto(prefixo + "Name", time.Name, Color.white, "sitext"));
        return lado;
    }

    // ------------------------------------------------------------ the match screen

    private static GameObject TelaDaPartida(PartidaFM p, Detalhes d)
    {
        var r = p.Referencia;
        MatchKit kc = Vestido(r.HomeTeam), kf = Vestido(r.AwayTeam);
        var go = new GameObject("MatchScreen");
        var raiz = go.AddComponent<UIDocument>().rootVisualElement;
        var painel = Caixa("MatchPanel", FlexDirection.Column);
        painel.style.flexGrow = 1;
        raiz.Add(painel);

        if (!d.SoCabecalho)
        {
            var bug = Caixa("ScoreBug", FlexDirection.Row);
            bug.style.height = 48;
            bug.style.alignItems = Align.Center;
            bug.style.backgroundColor = new Color(0.06f, 0.06f, 0.08f);
            bug.Add(Barra(kc, "ClubHomeTeamText", r.HomeTeam.Name));
            var placar = Texto("Score", "0 - 0", Color.white, "sitext");
            placar.style.width = 100;
            placar.style.unityTextAlign = TextAnchor.MiddleCenter;
            bug.Add(placar);
            bug.Add(Barra(kf, "ClubAwayTeamText", r.AwayTeam.Name));
            var relogio = Texto("MatchClock", "0'", Color.white, "sitext");
            relogio.style.marginLeft = 16;
            bug.Add(relogio);
            painel.Add(bug);
        }

        var cab = Caixa("MatchHeader", FlexDirection.Row, "fm-scoreboard");
        cab.style.height = 56;
        cab.style.alignItems = Align.Center;
        cab.style.backgroundColor = new Color(0.1f, 0.1f, 0.12f);
        cab.Add(Texto("HomeTeamText", r.HomeTeam.Name, Color.white, "sitext"));
        cab.Add(Chips("HomeTeamColours", kc));
        var meio = Texto("HeaderScore", "0 - 0", Color.white, "sitext");
        meio.style.width = 120;
        meio.style.unityTextAlign = TextAnchor.MiddleCenter;
        cab.Add(meio);
        cab.Add(Chips("AwayTeamColours", kf));
        cab.Add(Texto("AwayTeamText", r.AwayTeam.Name, Color.white, "sitext"));
        painel.Add(cab);

        var comentario = Caixa("CommentaryBar", FlexDirection.Row, "fm-club-primary-color");
        comentario.style.height = 40;
        comentario.style.alignItems = Align.Center;
        comentario.style.paddingLeft = 16;
        comentario.estiloDaFolha.backgroundColor = kc.BackgroundColour;
        comentario.Add(TextoDaFolha("CommentaryText", $"{r.HomeTeam.Name} get the match under way.", kc.TextColour, "sitext"));
        painel.Add(comentario);

        var escalacao = Caixa("TeamLineupPanel", FlexDirection.Row);
        escalacao.style.height = 64;
        escalacao.Add(Escalacao("HomeLineup", r.HomeTeam, kc, out var iconeCasa));
        escalacao.Add(Escalacao("AwayLineup", r.AwayTeam, kf, out var iconeFora));
        painel.Add(escalacao);

        var cores = Caixa("KitColours", FlexDirection.Row);
        cores.style.height = 60;
        var setterCasa = Setter("HomeTeamKitColours", "Match.HomeTeam." + NomeDoKit(r.HomeTeam), kc);
        var setterFora = Setter("AwayTeamKitColours", "Match.AwayTeam." + NomeDoKit(r.AwayTeam), kf);
        cores.Add(setterCasa);
        cores.Add(setterFora);
        painel.Add(cores);

        var numeros = Caixa("Stats", FlexDirection.Row);
        numeros.style.height = 320;
        var mapa = new FMPassMapPanel();
        mapa.style.width = 500;
        mapa.style.height = 300;
        mapa.style.backgroundColor = new Color(0.15f, 0.4f, 0.2f);
        for (int i = 0; i < 6; i++)
        {
            var linha = Caixa("PassLine", FlexDirection.Row);
            linha.style.position = Position.Absolute;
            linha.style.left = 40 + 60 * i;
            linha.style.top = 30 + 40 * i;
            linha.style.width = 80;
            linha.style.height = 3;
            linha.style.backgroundColor = i % 2 == 0 ? kc.BackgroundColour : kf.BackgroundColour;
            mapa.Add(linha);
        }
        numeros.Add(mapa);
        var graficos = Caixa("Charts", FlexDirection.Column);
        var impeto = new FMMatchMomentumChart();
        impeto.style.width = 600;
        impeto.style.height = 120;
        var xg = new FMXGMatchStoryChart();
        xg.style.width = 600;
        xg.style.height = 160;
        foreach (var (m, v) in new[] { (12f, 0.1f), (34f, 0.45f), (60f, 0.8f) }) xg.HomeChartData.Datapoints.Add(new MatchStoryDatapoint { Minute = m, Value = v });
        foreach (var (m, v) in new[] { (20f, 0.05f), (71f, 0.3f) }) xg.AwayChartData.Datapoints.Add(new MatchStoryDatapoint { Minute = m, Value = v });
        var legenda = new SI.Bindable.Charts.DefaultLegend { name = "DefaultLegend" };
        legenda.style.flexDirection = FlexDirection.Row;
        legenda.Add(Legenda("HomeTeamLegend", r.HomeTeam.Name, kc.BackgroundColour));
        legenda.Add(Legenda("AwayTeamLegend", r.AwayTeam.Name, kf.BackgroundColour));
        graficos.Add(impeto);
        graficos.Add(xg);
        graficos.Add(legenda);
        numeros.Add(graficos);
        painel.Add(numeros);

        var posse = Caixa("PossessionBar", FlexDirection.Row);
        posse.style.height = 20;
        posse.Add(Posse("HomeTeamPossession", kc, 55));
        posse.Add(Posse("AwayTeamPossession", kf, 45));
        painel.Add(posse);

        // The game colours what is bound to the kits: the style setters from the bound data, the kit
        // icons through their colour replacements, the pass map and the charts through their handlers.
        var dados = GameSubsystems.Get<BindingSubsystem>();
        setterCasa.AplicarDados(dados);
        setterFora.AplicarDados(dados);
        Colorir(iconeCasa, r.HomeTeam, kc);
        Colorir(iconeFora, r.AwayTeam, kf);
        mapa.SetTeamColours(kc.BackgroundColour, kf.BackgroundColour);
        impeto.OnHomeTeamColourValueChanged(kc.BackgroundColour);
        impeto.OnAwayTeamColourValueChanged(kf.BackgroundColour);
        xg.OnHomeTeamColourValueChanged(kc.BackgroundColour);
        xg.OnAwayTeamColourValueChanged(kf.BackgroundColour);
        return go;
    }

    private static VisualElement Barra(MatchKit kit, string nomeTexto, string nome)
    {
        var barra = Caixa("TeamBar", FlexDirection.Row, "fm-club-primary-color");
        barra.style.width = 260;
        barra.style.height = 48;
        barra.style.alignItems = Align.Center;
        barra.style.paddingLeft = 12;
        barra.estiloDaFolha.backgroundColor = kit.BackgroundColour;
        barra.Add(TextoDaFolha(nomeTexto, nome, kit.TextColour, "sitext"));
        return barra;
    }

    private static VisualElement Chips(string nome, MatchKit kit)
    {
        var fila = Caixa(nome, FlexDirection.Row);
        fila.style.marginLeft = fila.style.marginRight = 12;
        void Chip(string n, Color cor, string classe)
        {
            var c = Caixa(n, FlexDirection.Row, classe);
            c.style.width = 24;
            c.style.height = 24;
            c.style.marginRight = 4;
            c.estiloDaFolha.backgroundColor = cor;
            fila.Add(c);
        }
        Chip("ShirtChip", kit.BackgroundColour, "fm-club-primary-color");
        Chip("DetailChip", kit.ForegroundColour, "fm-club-secondary-color");
        Chip("ShortsChip", kit.ShortsBackgroundColour, "fm-club-tertiary-color");
        Chip("SocksChip", kit.SocksBackgroundColour, "fm-club-tertiary-color");
        return fila;
    }

    private static VisualElement Escalacao(string nome, MatchTeam time, MatchKit kit, out SI.UI.Image icone)
    {
        var bloco = Caixa(nome, FlexDirection.Row);
        bloco.style.width = 480;
        bloco.style.height = 64;
        bloco.style.alignItems = Align.Center;
        var fundo = Caixa("Background", FlexDirection.Row, "fm-club-primary-color");
        fundo.style.position = Position.Absolute;
        fundo.style.left = 0;
        fundo.style.top = 0;
        fundo.style.width = 480;
        fundo.style.height = 64;
        fundo.estiloDaFolha.backgroundColor = kit.BackgroundColour;
        bloco.Add(fundo);
        icone = new SI.UI.Image { name = "KitIcon", scaleMode = ScaleMode.ScaleToFit };
        icone.style.width = 48;
        icone.style.height = 48;
        icone.style.marginLeft = 8;
        bloco.Add(icone);
        var texto = new SIText { name = "SIText", text = time.Name };
        texto.AddToClassList("sitext");
        texto.style.marginLeft = 12;
        texto.SetTextColour(kit.TextColour);
        bloco.Add(texto);
        return bloco;
    }

    /// <summary>The 2D kit icon as the game draws it: its mask, with the kit's three colours in place of red, green and blue.</summary>
    private static void Colorir(SI.UI.Image icone, MatchTeam time, MatchKit kit)
    {
        var convertor = new KitConvertor(TypedValue.Objeto(kit), false);
        var referencia = DatabaseObjectImageHelpers.GetKit2DResourceID(convertor);
        var endereco = DatabaseObjectImageHelpers.ConvertDynamicReferenceToAddressableID(referencia, time.UniqueId, (int)kit.Type, 64, 64);
        icone.Mascara = JogoFM.MascaraKit2D(endereco, convertor.ShirtStyle);
        icone.image = icone.Mascara;
        icone.SetupImageColourReplacements(convertor.BackgroundColour, convertor.ForegroundColour, convertor.OutlineColour);
        icone.ReapplyImageFromAddressableID();
    }

    private static SIStyleSetter Setter(string nome, string caminhoDoKit, MatchKit kit)
    {
        var s = new SIStyleSetter { name = nome };
        s.PrimaryColorDataLink = new DataLink(caminhoDoKit + ".BackgroundColour");
        s.SecondaryColorDataLink = new DataLink(caminhoDoKit + ".ForegroundColour");
        s.style.width = 300;
        s.style.height = 60;
        s.style.marginRight = 16;
        s.style.paddingLeft = 8;
        s.style.flexDirection = FlexDirection.Column;
        s.Add(Texto("KitName", kit.Name, kit.ForegroundColour, "sitext"));
        var faixa = Caixa("Stripe", FlexDirection.Row);
        faixa.style.height = 8;
        faixa.style.width = 200;
        faixa.style.backgroundColor = kit.ForegroundColour;
        s.Add(faixa);
        return s;
    }

    private static VisualElement Legenda(string nome, string texto, Color cor)
    {
        var item = Caixa(nome, FlexDirection.Row);
        item.style.marginRight = 16;
        var amostra = Caixa("Swatch", FlexDirection.Row);
        amostra.style.width = 12;
        amostra.style.height = 12;
        amostra.style.backgroundColor = cor;
        item.Add(amostra);
        item.Add(Texto("LegendText", texto, Color.white, "sitext"));
        return item;
    }

    private static VisualElement Posse(string nome, MatchKit kit, float porcento)
    {
        var metade = Caixa(nome, FlexDirection.Row, "fm-club-primary-color");
        metade.style.width = Length.Percent(porcento);
        metade.style.height = 20;
        metade.style.alignItems = Align.Center;
        metade.estiloDaFolha.backgroundColor = kit.BackgroundColour;
        var bola = Caixa("circle", FlexDirection.Row, "fm-club-secondary-color");
        bola.style.width = 12;
        bola.style.height = 12;
        bola.style.marginLeft = 4;
        bola.estiloDaFolha.backgroundColor = kit.ForegroundColour;
        metade.Add(bola);
        return metade;
    }

    // ------------------------------------------------------------ tactics

    /// <summary>The tactics screen: the goalkeeper and ten outfield players of each club, as FMTacticsShirt elements.</summary>
    internal static int MontarTatica(PartidaFM p)
    {
        if (tatica != null) Object.Destroy(tatica);
        Abrir("Tactics");
        tatica = new GameObject("Tactics");
        var raiz = tatica.AddComponent<UIDocument>().rootVisualElement;
        var painel = Caixa("TacticsPanel", FlexDirection.Column);
        painel.style.flexGrow = 1;
        raiz.Add(painel);
        var campo = Caixa("Pitch", FlexDirection.Row);
        campo.style.width = 1200;
        campo.style.height = 700;
        campo.style.backgroundColor = new Color(0.15f, 0.4f, 0.2f);
        painel.Add(campo);
        int[] numeros = { 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        int n = 0;
        for (int lado = 0; lado < 2; lado++)
        {
            var formacao = Caixa(lado == 0 ? "HomeFormation" : "AwayFormation", FlexDirection.Row);
            formacao.style.width = 600;
            formacao.style.flexWrap = Wrap.Wrap;
            campo.Add(formacao);
            formacao.Add(Camisa(lado, true, 1, "Goalkeeper 1"));
            foreach (var numero in numeros) formacao.Add(Camisa(lado, false, numero, "Player " + numero));
            n += 1 + numeros.Length;
        }
        return n;
    }

    private static FMTacticsShirt Camisa(int lado, bool goleiro, int numero, string nome)
    {
        var c = JogoFM.CriarCamisaTatica(lado, goleiro, numero, nome);
        c.style.width = 96;
        c.style.height = 100;
        c.style.alignItems = Align.Center;
        if (c.m_kitImage != null)
        {
            c.m_kitImage.style.width = 64;
            c.m_kitImage.style.height = 64;
            c.m_kitImage.scaleMode = ScaleMode.ScaleToFit;
        }
        return c;
    }

    // ------------------------------------------------------------ pieces

    /// <summary>The outfield kit a side wears.</summary>
    private static MatchKit Vestido(MatchTeam time) => time.Kit(time.KitWorn) ?? time.KitHome;

    /// <summary>"KitHome", "KitAway" or "KitThird": the worn kit's name in the bound data.</summary>
    private static string NomeDoKit(MatchTeam time) => GraphicsUtils.SlotName(time.KitWorn) switch { "away" => "KitAway", "third" => "KitThird", _ => "KitHome" };

    private static VisualElement Caixa(string nome, FlexDirection direcao, params string[] classes)
    {
        var e = new VisualElement { name = nome };
        e.style.flexDirection = direcao;
        foreach (var c in classes) e.AddToClassList(c);
        return e;
    }

    private static Label Texto(string nome, string texto, Color cor, params string[] classes)
    {
        var l = new Label(texto ?? "") { name = nome };
        foreach (var c in classes) l.AddToClassList(c);
        l.style.color = cor;
        return l;
    }

    /// <summary>A label whose colour comes from the style sheet (the club colour classes' text colour).</summary>
    private static Label TextoDaFolha(string nome, string texto, Color cor, params string[] classes)
    {
        var l = new Label(texto ?? "") { name = nome };
        foreach (var c in classes) l.AddToClassList(c);
        l.estiloDaFolha.color = cor;
        return l;
    }

    /// <summary>An Image showing one of the game's small pictures (kept for the session, as the game's assets are).</summary>
    private static Image Icone(string nome, string textura, float tamanho, Color fundo, Color frente, int forma)
    {
        var t = JogoFM.Guardada(textura + "|" + (Color32)fundo + (Color32)frente, textura, 64, () => Figura(64, fundo, frente, forma));
        var img = new Image { name = nome, image = t, scaleMode = ScaleMode.ScaleToFit };
        img.style.width = tamanho;
        img.style.height = tamanho;
        return img;
    }

    /// <summary>
    /// The pixels of a small picture on transparent: 0 a sun (disc with rays), 1 a round logo with a ring, 2 a
    /// stadium (a bowl), 3 a crest (a shield in the two colours, the right half in the second).
    /// </summary>
    private static Color32[] Figura(int n, Color fundo, Color frente, int forma)
    {
        var px = new Color32[n * n];
        float c = (n - 1) / 2f, r = n / 2f - 2f;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float dx = x - c, dy = y - c, d = Mathf.Sqrt(dx * dx + dy * dy);
                Color? cor = null;
                switch (forma)
                {
                    case 0:
                        if (d < r * 0.55f) cor = fundo;
                        else if (d < r && ((int)((MathF.Atan2(dy, dx) + Mathf.PI) / (Mathf.PI / 6f)) % 2 == 0)) cor = frente;
                        break;
                    case 1:
                        if (d < r) cor = d > r * 0.75f ? frente : fundo;
                        break;
                    case 2:
                        if (y > n * 0.2f && y < n * 0.7f && Mathf.Abs(dx) < r * (0.6f + 0.4f * (y - n * 0.2f) / (n * 0.5f))) cor = (y / 6) % 2 == 0 ? fundo : frente;
                        break;
                    default:
                        // A shield: straight top, sides narrowing to a point at the bottom (y = 0 is the bottom row).
                        float topo = n * 0.92f, baixo = n * 0.06f;
                        if (y > baixo && y < topo)
                        {
                            float meia = r * Mathf.Min(1f, (y - baixo) / (n * 0.45f));
                            if (Mathf.Abs(dx) < meia) cor = Mathf.Abs(dx) > meia - 3f || y > topo - 3f ? Color.white : (dx >= 0 ? frente : fundo);
                        }
                        break;
                }
                if (cor.HasValue) { Color32 k = cor.Value; k.a = 255; px[y * n + x] = k; }
            }
        return px;
    }
}
