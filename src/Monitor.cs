/*
 * Runs every frame inside the game's update loop and drives the add-on's recurring work in a fixed
 * order: catalogue rereads, animation and window, match processing, the once-per-second
 * AplicarEscudoAutomatico, warm-up, scoreboard colours, ball and referee watchers, then F9
 * diagnostics. Each step has its own try/catch, so one failing step logs and the rest of the frame
 * still runs. After an error, the timed steps back off for 30 s, or 5 s for the menu. Every half
 * second it samples whether a match is active. When a match goes from active to inactive, it
 * releases all textures and per-match state before updating the menu.
 */
using System.Diagnostics;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using SI.Bindable;
using SI.UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FMKitSwitcher;

/// <summary>
/// Componente MonoBehaviour que roda no update loop do jogo. Polling: a cada 0.5s verifica
/// se a partida esta ativa, e quando ela termina libera as texturas.
/// </summary>
public class Monitor : MonoBehaviour
{
    /// <summary>
    /// Built with the component and updated only from the half-second check below. Its Montado flag
    /// gates warm-up.
    /// </summary>
    private readonly Menu menu = new Menu();
    /// <summary>
    /// Next unscaled time for the half-second match check. It starts at zero, so the first frame
    /// runs the check.
    /// </summary>
    private float proxVerificacao;
    /// <summary>
    /// Earliest time Aquecer may run again. It moves 1 s ahead when nothing was left to prepare,
    /// and 30 s ahead after an exception.
    /// </summary>
    private float aquecerEm;
    /// <summary>
    /// Match state seen at the previous check. Compared with the current value, it finds the single
    /// check where a match ends.
    /// </summary>
    private bool estavaAtiva;

    /// <summary>
    /// Prepara de antemao, a cada segundo, o que a janela e a partida vao precisar,
    /// um passo por vez. Pula quando a janela esta aberta ou nao ha partida.
    /// </summary>
    private void Aquecer()
    {
        if (Modal.Aberta || !Partida.Ativa || !menu.Montado || Time.unscaledTime < aquecerEm)
        {
            return;
        }

        // Garantir is called on every pass. While Boneco3D is not Pronto, the method returns
        // without moving aquecerEm, so it retries on the next frame.
        Boneco3D.Garantir();
        if (!Boneco3D.Pronto) return;

        Boneco3D.Aquecer();

        // When a step reports work done, the method returns without moving aquecerEm, so the next
        // step runs on the very next frame. The 1 s wait starts only when Memoria and Modal both
        // have nothing left.
        if (Memoria.AquecerProximo()) return;

        if (Modal.Preaquecer()) return;

        aquecerEm = Time.unscaledTime + 1f;
    }

    private float proxEscudo;

    private void Update()
    {
        // Antes de tudo: se houver um pedido novo de releitura do catalogo, rele os kits
        // antes do resto do frame.
        try { Catalogo.AplicarPedido(); } catch (System.Exception e) { Plugin.Escrever("ERRO ao reler o catalogo: " + e.Message); }

        // Depois do pedido: reconcilia o que mudou dentro das pastas de kits.
        try { Catalogo.AplicarMudancas(); } catch (System.Exception e) { Plugin.Escrever("ERRO ao reler pastas de kits que mudaram: " + e.Message); }

        // Times the window work separately from the rest, so the slow-frame log can split the
        // cost.
        var relogio = Stopwatch.StartNew();
        try { Pele.Atualizar(); } catch (System.Exception e) { Plugin.Escrever("ERRO na animacao: " + e.Message); }
        try { Modal.Atualizar(); }
        catch (System.Exception e)
        {
            Plugin.Escrever($"ERRO na janela: {e}");
            // Sem isso o proximo quadro tentaria desenhar a mesma coisa outra vez.
            Modal.Fechar();
        }

        // A janela (3D incluso) fica aqui antes da marca, de proposito.
        var ate3d = relogio.ElapsedMilliseconds;

        // A cada quadro: processa a partida sem esperar.
        Partida.Processar(false);

        // A cada segundo: aplica o escudo automatico.
        if (Time.unscaledTime >= proxEscudo)
        {
            // The next slot is set before the call, so a throw can replace it with the 30 s
            // backoff.
            proxEscudo = Time.unscaledTime + 1f;
            try { Partida.AplicarEscudoAutomatico(); }
            catch (System.Exception e)
            {
                Plugin.Escrever("ERRO no escudo automatico: " + e.Message);
                proxEscudo = Time.unscaledTime + 30f; // nao martela: se quebrou, nao quebra a cada segundo
            }
        }

        try { Aquecer(); } catch (System.Exception e)
        {
            Plugin.Escrever("ERRO no aquecimento: " + e.Message);
            aquecerEm = Time.unscaledTime + 30f;
        }

        // So avisa quando a janela ESTA aberta.
        if (relogio.ElapsedMilliseconds > 25 && Modal.Aberta)
        {
            // Example: 40 ms in total with ate3d at 30 logs "janela+3D 30 ms, reaplicacao 10 ms".
            // The second figure covers Partida.Processar, AplicarEscudoAutomatico and Aquecer.
            Plugin.Escrever($"quadro lento: janela+3D {ate3d} ms, reaplicacao {relogio.ElapsedMilliseconds - ate3d} ms");
        }

        // Cores do placar: vem depois do processamento.
        try { PlacarCores.Atualizar(); } catch (System.Exception e) { Plugin.Escrever("ERRO no placar: " + e.Message); }

        try { Bolas.Vigiar(); } catch (System.Exception e) { Plugin.Escrever("ERRO na bola: " + e.Message); }
        try { Arbitros.Vigiar(); } catch (System.Exception e) { Plugin.Escrever("ERRO no arbitro: " + e.Message); }

        // Keyboard.current can be null, hence the checks. The Shift branch is tested first, so
        // Shift+F9 only dumps UI colours and never also runs the full diagnostic.
        var teclado = Keyboard.current;
        // Shift+F9: dump das cores da UI. F9 sozinho: diagnostico completo da partida.
        if (teclado != null && teclado.f9Key.wasPressedThisFrame && teclado.shiftKey.isPressed)
        {
            try { DiagCores.DumparUI(); }
            catch (System.Exception e) { Plugin.Escrever($"ERRO no dump de cores: {e}"); }
        }
        else if (teclado != null && teclado.f9Key.wasPressedThisFrame)
        {
            try { Partida.DiagnosticoCompleto(); }
            catch (System.Exception e) { Plugin.Escrever($"ERRO no dump: {e}"); }
        }

        // Reavalia o estado da partida a cada 0.5s.
        if (Time.unscaledTime >= proxVerificacao)
        {
            proxVerificacao = Time.unscaledTime + 0.5f;
            var agora = Partida.Ativa;

            // True only on the check where a previously active match is no longer active, so the
            // release below runs once per match end.
            if (estavaAtiva && !agora)
            {
                // Acabou: libera TODAS as texturas criadas.
                Memoria.Liberar("fim da partida");
                Bolas.Liberar("fim da partida");
                Arbitros.Liberar("fim da partida");
                Bolas.EsquecerSessao();
                Boneco3D.LiberarEkit();
                Partida.Esquecer();
                Partida.EsquecerConsultas();
                Fabrica.Reiniciar();
                // Limpar also rewrites the saved selection file, so menu choices are dropped along
                // with the match state.
                Selecao.Limpar();
                Numeros.LimparManual();
                Partida.LiberarPrevia();
                InfoPartida.NomeCompeticao = "";
            }
            // Stored after the release, so the next check compares against the new state.
            estavaAtiva = agora;

            try { menu.Atualizar(); }
            catch (System.Exception e)
            {
                Plugin.Escrever($"ERRO no menu: {e}");
                // This also pushes back the half-second check, so a menu error delays match-end
                // detection by up to 5 s.
                proxVerificacao = Time.unscaledTime + 5f; // nao martela em loop se quebrou
            }
        }
    }
}
