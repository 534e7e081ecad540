/*
 * Supplies every user-visible string in one of six languages, selected by one shared language
 * index that Detectar sets and T reads. Detectar first looks for an idioma= line in a config.txt,
 * and a valid code there wins at once. Otherwise it counts language keywords in the screen text
 * and takes the language with the most hits. With no hits it falls back to the system UI culture,
 * and then to English. Each property calls T on every read, so wording follows the latest
 * detection, but until Detectar runs everything is English. Helpers turn referee kit file names
 * into translated colour names, and three constants hold bilingual read-me texts.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FMKitSwitcher;

// Textos da interface em 6 idiomas + detecção automática (texto da tela tem prioridade sobre o idioma do
// Windows: usar o Football Manager em outro idioma, com o Windows em português, carrega a interface
// em EN mas com textos no idioma do jogo). Sem palavras de nenhum idioma na tela, vale o idioma do Windows;
// se ele não for um dos 6, fica o inglês.
//
// Lógica extraída do Plugin.cs pra ele não ficar grande demais. A escrita (Plugin.Escrever) continua no Plugin, que
// é a casa das variáveis globais desse assunto.
internal static class Textos
{
    /// <summary>
    /// Current language as an index into Cod, and also the selector inside T; it stays 0 (English)
    /// until Detectar assigns it, and only Detectar writes it.
    /// </summary>
    private static int L = 0;
    /// <summary>
    /// Codes are compared exactly, both against the lower-cased value from config.txt and against
    /// CultureInfo.TwoLetterISOLanguageName, so they must stay lowercase two-letter ISO codes;
    /// their order must match the rows of Palavras and the parameter order of T.
    /// </summary>
    private static readonly string[] Cod = { "en", "pt", "es", "fr", "de", "it" };
    /// <summary>
    /// Row i holds the keywords for Cod[i]; they are matched as substrings of the lower-cased
    /// screen text, so entries must be lowercase, and accented letters stay as written because
    /// ToLowerInvariant keeps them.
    /// </summary>
    private static readonly string[][] Palavras =
    {
        new[] { "team", "stadium", "manager", "address", "squad", "fixture" },
        new[] { "equipa", "equipe", "partida", "jogo", "estádio", "estadio", "treinador", "dirigir", "plantel", "elenco" },
        new[] { "equipo", "partido", "entrenador", "plantilla", "dirigirse", "estadio" },
        new[] { "équipe", "stade", "entraîneur", "effectif", "rencontre", "s'adresser" },
        new[] { "mannschaft", "spiel", "stadion", "trainer", "kader", "ansprache" },
        new[] { "squadra", "partita", "stadio", "allenatore", "rosa", "rivolgersi" },
    };
    // ordem: inglês, português, espanhol, francês, alemão, italiano (default = en)

    internal static void Detectar(string textoDaTela)
    {
        // 1) config.txt (na pasta acima da do plugin) manda: com um idioma válido nele, vale na hora,
        //    sem esperar a detecção pela tela.
        try
        {
            // GetDirectoryName returns null for a root or null path; the ?? turns that into an
            // empty string, so Path.Combine yields just "config.txt", resolved against the
            // process's current directory.
            var cfg = Path.Combine(Path.GetDirectoryName(Plugin.Pasta) ?? "", "config.txt");
            // A missing file just skips to screen detection; any I/O or parsing exception is
            // swallowed by the empty catch below and has the same effect.
            if (File.Exists(cfg))
            {
                // The file is re-read on every call, so editing config.txt takes effect on the
                // next Detectar without a restart.
                foreach (var linha in File.ReadAllLines(cfg))
                {
                    // Leading spaces are ignored and the key is case-insensitive, so "  IDIOMA=de"
                    // counts; lines with any other key are skipped.
                    if (!linha.TrimStart().StartsWith("idioma=", StringComparison.OrdinalIgnoreCase)) continue;
                    // Everything after the first '=' is trimmed and lower-cased, e.g. "idioma= PT
                    // " gives "pt"; a value containing a further '=' keeps it and then fails the
                    // lookup.
                    var cod = linha[(linha.IndexOf('=') + 1)..].Trim().ToLowerInvariant();
                    // An unknown code gives -1, and the loop moves on to the next idioma= line, so
                    // a later valid line can still win.
                    var i = Array.IndexOf(Cod, cod);
                    // Returning here skips the screen count and the log line, so a language forced
                    // by the file changes L silently.
                    if (i >= 0) { L = i; return; }
                }
            }
        }
        catch { }
        // 2) idioma da partida: a tela do FM mostra no idioma do jogo (postos, localização, competição)
        var texto = (textoDaTela ?? "").ToLowerInvariant();
        // -1 means no language has had a hit yet; it also flags the fallback to the system culture
        // below.
        var melhor = -1;
        // Starting at 0 with a strict > below means a language needs at least one keyword hit to
        // be picked.
        var melhorContagem = 0;
        for (var i = 0; i < Palavras.Length; i++)
        {
            // Counts how many distinct keywords of the row occur anywhere in the text, as
            // substrings: "squadra" also counts as the English "squad", and "estadio" scores for
            // both Portuguese and Spanish.
            var contagem = Palavras[i].Count(texto.Contains);
            // Strict > keeps the earlier row on a tie, so the order of Palavras breaks ties: a
            // text whose only hit is "estadio" gives pt 1, es 1, and Portuguese (index 1) wins
            // over Spanish (index 2).
            if (contagem > melhorContagem) { melhorContagem = contagem; melhor = i; }
        }
        // 3) se não achou palavras, o idioma do Windows como última pista (melhor do que inglês seco pra esse caso)
        if (melhor < 0)
        {
            // Reached only when the screen text has no keyword at all, including a null or empty
            // argument, since null was turned into an empty string above.
            var cod = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // A culture outside the six gives -1, which Math.Max lifts to 0 (English): "de" gives
            // 4, "ja" gives 0.
            melhor = Math.Max(0, Array.IndexOf(Cod, cod));
        }
        // Logs only when the language actually changes, so repeated calls with the same outcome
        // write nothing; Cod[melhor] is the code that was chosen.
        if (melhor != L) Plugin.Escrever("idioma da interface: " + Cod[melhor]);
        // Screen detection always overwrites L, so a later screen with other-language words
        // switches the interface again.
        L = melhor;
    }

    /// <summary>
    /// Arguments follow the Cod order; any L outside 1 to 5 yields the English text, so a bad index
    /// degrades to English instead of throwing.
    /// </summary>
    internal static string T(string en, string pt, string es, string fr, string de, string it) =>
        L == 1 ? pt : L == 2 ? es : L == 3 ? fr : L == 4 ? de : L == 5 ? it : en;

    /// <summary>
    /// Translates a kit type key; "alt" comes back unchanged in every language, and any other key,
    /// null included, gets the "third" wording, since _ also matches null.
    /// </summary>
    internal static string Tipo(string t) => t switch
    {
        "home" => T("home", "casa", "local", "domicile", "heim", "casa"),
        "away" => T("away", "fora", "visitante", "extérieur", "auswärts", "trasferta"),
        "alt" => "alt",
        _ => T("third", "3o", "tercero", "troisième", "dritt", "terza"),
    };

    /// <summary>
    /// These properties are evaluated on every access, so each read reflects the current L; a
    /// string a caller keeps in a variable does not change after a later language switch.
    /// </summary>
    internal static string KitCompleto => T("Full kit", "Kit completo", "Equipación completa", "Tenue complète", "Komplettes Trikot", "Kit completo");
    internal static string Camisa => T("Shirt", "Camisa", "Camiseta", "Maillot", "Trikot", "Maglia");
    internal static string Calcao => T("Shorts", "Calção", "Pantalón", "Short", "Hose", "Pantaloncini");
    internal static string Meiao => T("Socks", "Meião", "Medias", "Chaussettes", "Stutzen", "Calzettoni");
    internal static string Goleiro => T("Keeper", "Goleiro", "Portero", "Gardien", "Torwart", "Portiere");
    internal static string Original => T("original", "original", "original", "original", "Original", "originale");
    internal static string Restaurar => T("Restore original kit", "Restaurar o kit original", "Restaurar la equipación original", "Rétablir la tenue d'origine", "Original-Trikot wiederherstellen", "Ripristina il kit originale");
    internal static string Dica => T("‹ previous   › next", "‹ anterior   › próximo", "‹ anterior   › siguiente", "‹ précédent   › suivant", "‹ zurück   › weiter", "‹ precedente   › successivo");
    internal static string Valendo => T("applies to the match", "vale na partida", "vale para el partido", "valable pour le match", "gilt für das Spiel", "valido per la partita");

    internal static string NotaPartida => T("Choices are saved and apply from the next match.", "As escolhas ficam salvas e valem a partir da próxima partida.", "Las elecciones se guardan y valen desde el próximo partido.", "Les choix sont enregistrés et valent dès le prochain match.", "Die Auswahl wird gespeichert und gilt ab dem nächsten Spiel.", "Le scelte vengono salvate e valgono dalla prossima partita.");

    internal static string Fechar => T("Close", "Fechar", "Cerrar", "Fermer", "Schließen", "Chiudi");
    internal static string RestaurarTudo => T("Restore all", "Restaurar tudo", "Restaurar todo", "Tout rétablir", "Alles zurücksetzen", "Ripristina tutto");
    internal static string Anterior => T("Previous", "Anterior", "Anterior", "Précédent", "Zurück", "Precedente");
    internal static string Proximo => T("Next", "Próximo", "Siguiente", "Suivant", "Weiter", "Successivo");
    internal static string CarregandoPrevia => T("Loading 3D preview…", "Carregando prévia 3D…", "Cargando vista previa 3D…", "Chargement de l'aperçu 3D…", "3D-Vorschau wird geladen…", "Caricamento anteprima 3D…");
    internal static string AbaCampo => T("OUTFIELD PLAYERS", "JOGADORES DE CAMPO", "JUGADORES DE CAMPO", "JOUEURS DE CHAMP", "FELDSPIELER", "GIOCATORI DI MOVIMENTO");
    internal static string AbaGoleiros => T("GOALKEEPERS", "GOLEIROS", "PORTEROS", "GARDIENS", "TORWÄRTER", "PORTIERI");
    internal static string BotaoSubtitulo => T("Select kits", "Selecionar uniformes", "Seleccionar equipaciones", "Sélectionner les tenues", "Trikots auswählen", "Seleziona i kit");
    /// <summary>
    /// The {0} placeholder is a composite-format slot for the version, and it must stay in every
    /// translation or the value silently disappears from that language.
    /// </summary>
    internal static string AtualizacaoPronta => T("Version {0} installed: restart FM", "Versão {0} instalada: reinicie o FM", "Versión {0} instalada: reinicia FM", "Version {0} installée : redémarrez FM", "Version {0} installiert: FM neu starten", "Versione {0} installata: riavvia FM");
    internal static string SemKits => T("No 3D kits in this club's folder: using the game's original kit", "Sem kits 3D na pasta deste clube: usando o kit original do jogo", "Sin equipaciones 3D en la carpeta de este club: se usa la original del juego", "Aucune tenue 3D dans le dossier de ce club : tenue d'origine du jeu", "Keine 3D-Trikots im Ordner dieses Vereins: Original des Spiels", "Nessun kit 3D nella cartella di questo club: kit originale del gioco");
    internal static string Girar => T("Drag to rotate", "Arraste para girar", "Arrastra para girar", "Faites glisser pour tourner", "Zum Drehen ziehen", "Trascina per ruotare");
    internal static string Confirmar => T("Confirm kits", "Confirmar uniformes", "Confirmar equipaciones", "Confirmer les tenues", "Trikots bestätigen", "Conferma i kit");
    internal static string ValeSoPartida => T("Applies to this match only", "Vale apenas para esta partida", "Vale solo para este partido", "Valable pour ce match uniquement", "Gilt nur für dieses Spiel", "Valido solo per questa partita");
    internal static string Confirmados => T("Kits confirmed", "Uniformes confirmados", "Equipaciones confirmadas", "Tenues confirmées", "Trikots bestätigt", "Kit confermati");
    internal static string PreviaIndisponivel => T("3D preview unavailable", "Prévia 3D indisponível", "Vista previa 3D no disponible", "Aperçu 3D indisponible", "3D-Vorschau nicht verfügbar", "Anteprima 3D non disponibile");
    internal static string Iluminacao => T("Lighting", "Iluminação", "Iluminación", "Éclairage", "Beleuchtung", "Illuminazione");
    internal static string LuzDirecao => T("Direction", "Direção", "Dirección", "Direction", "Richtung", "Direzione");
    internal static string LuzAltura => T("Height", "Altura", "Altura", "Hauteur", "Höhe", "Altezza");
    internal static string LuzTom => T("Warmth", "Tom (frio/quente)", "Tono (frío/cálido)", "Teinte (froid/chaud)", "Ton (kalt/warm)", "Tono (freddo/caldo)");
    internal static string PersonalizadoCurto => T("custom", "personalizado", "personalizado", "personnalisé", "individuell", "personalizzato");
    internal static string Personalizada => T("Custom combination", "Combinação personalizada", "Combinación personalizada", "Combinaison personnalisée", "Eigene Kombination", "Combinazione personalizzata");
    internal static string SegCampo => T("Outfield players", "Jogadores de campo", "Jugadores de campo", "Joueurs de champ", "Feldspieler", "Giocatori di movimento");
    internal static string SegGoleiros => T("Goalkeepers", "Goleiros", "Porteros", "Gardiens", "Torhüter", "Portieri");
    internal static string Bola => T("Ball", "Bola", "Balón", "Ballon", "Ball", "Pallone");
    internal static string BolaCompeticao => T("Competition ball", "Bola da competição", "Balón de la competición", "Ballon de la compétition", "Wettbewerbsball", "Pallone della competizione");
    internal static string BolaDica => T("Match ball, saved for this competition", "Bola da partida, salva para esta competição", "Balón del partido, guardado para esta competición", "Ballon du match, enregistré pour cette compétition", "Spielball, für diesen Wettbewerb gespeichert", "Pallone della partita, salvato per questa competizione");
    /// <summary>
    /// Double backslashes in the C# literal print as single path separators, so the folder path
    /// reads as a normal path.
    /// </summary>
    internal static string BolaSemPasta => T("No balls yet: add them to plugins\\FMKitSwitcher\\balls (one folder per ball, with the .obj and the PNG textures)", "Nenhuma bola ainda: coloque em plugins\\FMKitSwitcher\\balls (uma pasta por bola, com o .obj e as texturas PNG)", "Aún no hay balones: añádelos en plugins\\FMKitSwitcher\\balls (una carpeta por balón, con el .obj y las texturas PNG)", "Aucun ballon : ajoutez-les dans plugins\\FMKitSwitcher\\balls (un dossier par ballon, avec le .obj et les textures PNG)", "Noch keine Bälle: in plugins\\FMKitSwitcher\\balls ablegen (ein Ordner pro Ball, mit der .obj und den PNG-Texturen)", "Nessun pallone: aggiungili in plugins\\FMKitSwitcher\\balls (una cartella per pallone, con il .obj e le texture PNG)");
    internal static string Arbitro => T("Referee", "Árbitro", "Árbitro", "Arbitre", "Schiedsrichter", "Arbitro");
    internal static string ArbitroPadrao => T("Default", "Padrão", "Predeterminado", "Par défaut", "Standard", "Predefinito");
    internal static string ArbitroAutoDica => T("Colour closest to the one FM picked for the referee", "Cor mais parecida com a que o FM escolheu para o árbitro", "Color más parecido al que FM eligió para el árbitro", "Couleur la plus proche de celle choisie par FM pour l'arbitre", "Farbe, die der von FM für den Schiedsrichter gewählten am nächsten ist", "Colore più simile a quello scelto da FM per l'arbitro");
    internal static string ArbitroAuto => T("Automatic", "Automático", "Automático", "Automatique", "Automatisch", "Automatico");
    internal static string CorDoNumero => T("Name & number", "Nome e número", "Nombre y número", "Nom et numéro", "Name & Nummer", "Nome e numero");
    internal static string CorDoNumeroDica => T("Colour of the name and number in the match. Click to choose", "Cor do nome e do número na partida. Clique para escolher", "Color del nombre y el número en el partido. Haz clic para elegir", "Couleur du nom et du numéro pendant le match. Cliquez pour choisir", "Farbe von Name und Nummer im Spiel. Zum Auswählen klicken", "Colore di nome e numero in partita. Clicca per scegliere");
    internal static string CorDoNumeroAutoDica => T("The game's colours, checked against the back of the chosen kit", "As cores do jogo, conferidas contra as costas do kit escolhido", "Los colores del juego, comprobados con la espalda del kit elegido", "Les couleurs du jeu, vérifiées sur le dos du maillot choisi", "Die Farben des Spiels, geprüft am Rücken des gewählten Trikots", "I colori del gioco, verificati sul retro della maglia scelta");
    internal static string Numero => T("Number", "Número", "Número", "Numéro", "Nummer", "Numero");
    internal static string Borda => T("Outline", "Borda", "Borde", "Contour", "Umrandung", "Bordo");
    internal static string SemBorda => T("None", "Sem", "Sin", "Aucun", "Keine", "Nessuno");
    internal static string SemBordaDica => T("No outline", "Sem borda", "Sin borde", "Sans contour", "Ohne Umrandung", "Senza bordo");
    internal static string BordaAutoDica => T("Outline only when the number does not stand out on the back", "Borda só quando o número não se destaca nas costas", "Borde solo cuando el número no destaca en la espalda", "Contour seulement si le numéro ne ressort pas sur le dos", "Umrandung nur, wenn die Nummer auf dem Rücken nicht hervorsticht", "Bordo solo quando il numero non risalta sulla schiena");
    internal static string DoKit => T("From the kit", "Do kit", "Del kit", "Du maillot", "Vom Trikot", "Dalla maglia");
    internal static string PoucoContraste => T("hard to read on the back", "pouco contraste nas costas", "poco contraste en la espalda", "peu lisible sur le dos", "auf dem Rücken schlecht lesbar", "poco leggibile sulla schiena");
    internal static string CorEscolhida => T("chosen", "escolhida", "elegido", "choisie", "gewählt", "scelto");
    internal static string ArbitroDoJogo => T("Game's kit", "Uniforme do jogo", "Equipación del juego", "Tenue du jeu", "Spiel-Trikot", "Divisa del gioco");
    internal static string ArbitroDica => T("Arrows: any competition's referee kits. Dots below: only the colour. Saved for this competition", "Setas: uniformes de árbitro de qualquer campeonato. Bolinhas embaixo: só a cor. Fica salvo para esta competição", "Flechas: equipaciones de árbitro de cualquier competición. Puntos de abajo: solo el color. Se guarda para esta competición", "Flèches : tenues d'arbitre de n'importe quelle compétition. Pastilles : seulement la couleur. Enregistré pour cette compétition", "Pfeile: Schiedsrichter-Trikots jedes Wettbewerbs. Punkte darunter: nur die Farbe. Für diesen Wettbewerb gespeichert", "Frecce: divise arbitrali di qualsiasi competizione. Pallini sotto: solo il colore. Salvato per questa competizione");
    /// <summary>
    /// "&lt;competition id&gt;" here is literal text for the user to replace, not a format
    /// placeholder, so no argument is expected.
    /// </summary>
    internal static string ArbitroSemPasta => T("No referee kits for this competition: add PNGs to plugins\\FMKitSwitcher\\referees\\<competition id> - Name", "Sem uniformes de árbitro para esta competição: coloque os PNG em plugins\\FMKitSwitcher\\referees\\<id da competição> - Nome", "No hay equipaciones de árbitro para esta competición: añade los PNG en plugins\\FMKitSwitcher\\referees\\<id de la competición> - Nombre", "Aucune tenue d'arbitre pour cette compétition : ajoutez les PNG dans plugins\\FMKitSwitcher\\referees\\<id de la compétition> - Nom", "Keine Schiedsrichter-Trikots für diesen Wettbewerb: PNGs in plugins\\FMKitSwitcher\\referees\\<Wettbewerbs-ID> - Name ablegen", "Nessuna divisa arbitrale per questa competizione: aggiungi i PNG in plugins\\FMKitSwitcher\\referees\\<id competizione> - Nome");
    /// <summary>
    /// Both prefixes are shared by EhAssistente and NomeCorReconhecido, so adding a prefix here
    /// changes what both treat as an assistant file.
    /// </summary>
    private static readonly string[] PrefixosAssistente = { "assistente", "assistant" };

    /// <summary>
    /// A case-insensitive prefix test, so "Assistant yellow" and "ASSISTENTE_azul" match, as does
    /// any name that merely begins with a prefix; a null name throws.
    /// </summary>
    internal static bool EhAssistente(string arquivo) =>
        PrefixosAssistente.Any(p => arquivo.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    // nome curto pra exibir (fallback: o próprio nome do arquivo)
    internal static string NomeCor(string arquivo) => NomeCorReconhecido(arquivo) ?? arquivo;

    // nome da cor traduzido, ou null se o nome do arquivo não for uma cor reconhecida
    internal static string NomeCorReconhecido(string arquivo)
    {
        // Lower-casing once lets the prefix test and every switch label below be written in
        // lowercase.
        var nome = arquivo.ToLowerInvariant();
        // "assistente" does not begin with "assistant" (they differ at "en" versus "an"), so the
        // order of the prefixes does not change which one matches.
        var prefixo = PrefixosAssistente.FirstOrDefault(nome.StartsWith);
        // The translated word carries its trailing space so it can be concatenated straight onto
        // the colour name.
        var assistente = prefixo is not null ? T("Assistant ", "Assistente ", "Asistente ", "Assistant ", "Assistent ", "Assistente ") : "";
        // Strips the prefix and any leading spaces, hyphens or underscores: "Assistant - Yellow"
        // becomes "yellow", and in Portuguese the result is "Assistente Amarelo".
        if (prefixo is not null) nome = nome[prefixo.Length..].TrimStart(' ', '-', '_');
        // After any prefix removal the rest must equal one key exactly, in English or Portuguese;
        // any extra text such as trailing characters or a second word falls to null, and a file
        // named only "assistant" leaves an empty string, which is also null.
        var cor = nome switch
        {
            "yellow" or "amarelo" => T("Yellow", "Amarelo", "Amarillo", "Jaune", "Gelb", "Giallo"),
            "blue" or "azul" => T("Blue", "Azul", "Azul", "Bleu", "Blau", "Blu"),
            "grey" or "gray" or "cinza" => T("Grey", "Cinza", "Gris", "Gris", "Grau", "Grigio"),
            "grafite" or "graphite" => T("Graphite", "Grafite", "Grafito", "Graphite", "Graphit", "Grafite"),
            "black" or "preto" => T("Black", "Preto", "Negro", "Noir", "Schwarz", "Nero"),
            "vermelho" or "red" => T("Red", "Vermelho", "Rojo", "Rouge", "Rot", "Rosso"),
            "green" or "verde" => T("Green", "Verde", "Verde", "Vert", "Grün", "Verde"),
            "orange" or "laranja" => T("Orange", "Laranja", "Naranja", "Orange", "Orange", "Arancione"),
            "pink" or "rosa" => T("Pink", "Rosa", "Rosa", "Rose", "Pink", "Rosa"),
            "purple" or "roxo" => T("Purple", "Roxo", "Morado", "Violet", "Lila", "Viola"),
            "branco" or "white" => T("White", "Branco", "Blanco", "Blanc", "Weiß", "Bianco"),
            "dourado" or "gold" => T("Gold", "Dourado", "Dorado", "Or", "Gold", "Oro"),
            "maroon" or "grena" => T("Maroon", "Grená", "Granate", "Bordeaux", "Weinrot", "Granata"),
            "marinho" or "navy" => T("Navy", "Azul-marinho", "Azul marino", "Bleu marine", "Marineblau", "Blu navy"),
            "celeste" or "sky" => T("Sky blue", "Azul-celeste", "Celeste", "Bleu ciel", "Himmelblau", "Celeste"),
            _ => null,
        };
        // A null colour discards the assistant prefix too, so NomeCor then shows the raw file name
        // rather than a half-translated one.
        return cor is null ? null : assistente + cor;
    }

    internal static string EmUso => T("In use", "Em uso", "En uso", "Utilisée", "Aktiv", "In uso");
    internal static string VerTodas => T("Click: see all", "Clique: ver todas", "Clic: ver todos", "Clic : tout voir", "Klick: alle anzeigen", "Clic: vedi tutti");

    internal static string EscolherBola => T("Choose the match ball", "Escolha a bola da partida", "Elige el balón del partido", "Choisissez le ballon du match", "Spielball auswählen", "Scegli il pallone della partita");
    internal static string EscolherArbitro => T("Choose the referee kit", "Escolha o uniforme do árbitro", "Elige la equipación del árbitro", "Choisissez la tenue de l'arbitre", "Schiedsrichter-Trikot auswählen", "Scegli la divisa dell'arbitro");
    /// <summary>
    /// Format strings with {0}: each translation must keep the placeholder for the count.
    /// </summary>
    internal static string QuantasBolas => T("{0} balls", "{0} bolas", "{0} balones", "{0} ballons", "{0} Bälle", "{0} palloni");
    internal static string GaleriaDica => T("Click an item to use it right away · Esc closes", "Clique num item para usá-lo na hora · Esc fecha", "Haz clic en un elemento para usarlo al momento · Esc cierra", "Cliquez sur un élément pour l'utiliser aussitôt · Échap ferme", "Element anklicken, um es sofort zu verwenden · Esc schließt", "Clicca un elemento per usarlo subito · Esc chiude");
    internal static string ConfirmarEscolha => T("Confirm", "Confirmar", "Confirmar", "Confirmer", "Bestätigen", "Conferma");
    internal static string PesquisaAtiva => T("Type to search…", "Digite para pesquisar…", "Escribe para buscar…", "Tapez pour rechercher…", "Tippen zum Suchen…", "Digita per cercare…");
    internal static string BolaSorteada => T("Friendly: random ball from your pack: {0}", "Amistoso: bola sorteada do pack: {0}", "Amistoso: balón sorteado de tu pack: {0}", "Match amical : ballon tiré au sort dans le pack : {0}", "Freundschaftsspiel: zufälliger Ball aus dem Paket: {0}", "Amichevole: pallone estratto dal pack: {0}");
    internal static string EstaCompeticao => T("This competition", "Esta competição", "Esta competición", "Cette compétition", "Dieser Wettbewerb", "Questa competizione");
    internal static string Jogo => T("Game", "Jogo", "Juego", "Jeu", "Spiel", "Gioco");
    internal static string Previa => T("Preview", "Prévia", "Vista previa", "Aperçu", "Vorschau", "Anteprima");
    internal static string UsarPesquisa => T("Use the first result", "Usar o primeiro resultado", "Usar el primer resultado", "Utiliser le premier résultat", "Ersten Treffer verwenden", "Usa il primo risultato");
    internal static string Pesquisar => T("Search…", "Pesquisar…", "Buscar…", "Rechercher…", "Suchen…", "Cerca…");
    internal static string NCompeticoes => T("{0} competitions", "{0} competições", "{0} competiciones", "{0} compétitions", "{0} Wettbewerbe", "{0} competizioni");
    internal static string BolaMapeada => T("Default for this competition: {0}", "Padrão desta competição: {0}", "Predeterminado de esta competición: {0}", "Par défaut pour cette compétition : {0}", "Standard für diesen Wettbewerb: {0}", "Predefinito per questa competizione: {0}");
    /// <summary>
    /// Takes two arguments in a fixed order, {0} for where the ball is inherited from and {1} for
    /// the ball; every translation must keep both slots.
    /// </summary>
    internal static string BolaHerdada => T("Inherited from {0}: {1}", "Herdada de {0}: {1}", "Heredado de {0}: {1}", "Hérité de {0} : {1}", "Übernommen von {0}: {1}", "Ereditato da {0}: {1}");
    internal static string BolaAutoJogo => T("No ball set for this country: uses the game's ball", "Nenhuma bola definida para o país: usa a bola do jogo", "Ningún balón definido para el país: usa el del juego", "Aucun ballon défini pour ce pays : celui du jeu", "Kein Ball für dieses Land festgelegt: Spielball", "Nessun pallone definito per il paese: usa quello del gioco");
    internal static string BolaDicaJogo => T("The ball FM uses in this competition", "A bola que o FM usa nesta competição", "El balón que FM usa en esta competición", "Le ballon que FM utilise dans cette compétition", "Der Ball, den FM in diesem Wettbewerb verwendet", "Il pallone che FM usa in questa competizione");
    internal static string ArbitroJogoDica => T("The referee kit FM chose, untouched", "O uniforme de árbitro que o FM escolheu, sem alterar", "La equipación de árbitro que eligió FM, sin cambios", "La tenue d'arbitre choisie par FM, sans changement", "Das von FM gewählte Schiedsrichter-Trikot, unverändert", "La divisa arbitrale scelta da FM, senza modifiche");
    internal static string SemPrevia => T("No preview", "Sem prévia", "Sin vista previa", "Pas d'aperçu", "Keine Vorschau", "Nessuna anteprima");
    internal static string Carregando => T("Loading…", "Carregando…", "Cargando…", "Chargement…", "Lädt…", "Caricamento…");
    internal static string QuantosKits => T("{0} kits", "{0} uniformes", "{0} equipaciones", "{0} tenues", "{0} Trikots", "{0} kit");
    /// <summary>
    /// The key names (Esc, Enter, arrows, A D, Tab) describe the window's shortcuts; translating
    /// this text changes only the label, not the keys themselves.
    /// </summary>
    internal static string Atalhos => T("Shortcuts: Esc close · Enter confirm · ← → home team kit · A D away team kit · Tab outfield / goalkeepers", "Atalhos: Esc fecha · Enter confirma · ← → kit do time da casa · A D kit do visitante · Tab campo / goleiros", "Atajos: Esc cierra · Enter confirma · ← → equipación local · A D equipación visitante · Tab campo / porteros", "Raccourcis : Échap ferme · Entrée confirme · ← → tenue domicile · A D tenue extérieur · Tab champ / gardiens", "Tasten: Esc schließt · Enter bestätigt · ← → Heimtrikot · A D Auswärtstrikot · Tab Feldspieler / Torhüter", "Scorciatoie: Esc chiude · Invio conferma · ← → kit di casa · A D kit in trasferta · Tab movimento / portieri");

    internal static string VersaoEmDia => T("You have the latest version", "Você está na versão mais recente", "Tienes la versión más reciente", "Vous avez la dernière version", "Du hast die neueste Version", "Hai la versione più recente");
    internal static string VersaoVerificando => T("Checking for updates…", "Verificando atualizações…", "Buscando actualizaciones…", "Recherche de mises à jour…", "Suche nach Updates…", "Ricerca aggiornamenti…");
    internal static string VersaoSemConexao => T("Couldn't check for updates (offline?)", "Não foi possível verificar atualizações (sem internet?)", "No se pudo buscar actualizaciones (¿sin internet?)", "Impossible de vérifier les mises à jour (hors ligne ?)", "Update-Prüfung nicht möglich (offline?)", "Impossibile verificare gli aggiornamenti (offline?)");
    internal static string Atualizando => T("Updating…", "Atualizando…", "Actualizando…", "Mise à jour…", "Aktualisiere…", "Aggiornamento…");
    internal static string BaixandoVersao => T("Downloading version {0}…", "Baixando a versão {0}…", "Descargando la versión {0}…", "Téléchargement de la version {0}…", "Version {0} wird geladen…", "Download della versione {0}…");
    internal static string Desatualizada => T("Version {0} is available: click to download", "Versão {0} disponível: clique para baixar", "Versión {0} disponible: haz clic para descargar", "Version {0} disponible : cliquez pour télécharger", "Version {0} verfügbar: zum Herunterladen klicken", "Versione {0} disponibile: clicca per scaricare");
    internal static string AtualizadoPara => T("Updated to v{0}", "Atualizado para v{0}", "Actualizado a v{0}", "Mis à jour en v{0}", "Auf v{0} aktualisiert", "Aggiornato alla v{0}");
    internal static string AtualizadoDetalhe => T("Kit Switcher is running the new version", "O Kit Switcher já está rodando a versão nova", "Kit Switcher ya usa la nueva versión", "Kit Switcher utilise la nouvelle version", "Kit Switcher läuft mit der neuen Version", "Kit Switcher usa già la nuova versione");
    internal static string NovaVersaoMenu => T("Kit Switcher update available", "Atualização do Kit Switcher disponível", "Actualización de Kit Switcher disponible", "Mise à jour de Kit Switcher disponible", "Kit Switcher-Update verfügbar", "Aggiornamento di Kit Switcher disponibile");
    internal static string AbrirSite => T("Open jerseyvault.example", "Abrir jerseyvault.example", "Abrir jerseyvault.example", "Ouvrir jerseyvault.example", "jerseyvault.example öffnen", "Apri jerseyvault.example");

    /// <summary>
    /// Bilingual read-me, Portuguese then English, using CRLF line breaks; it documents the ball
    /// folder layout and the map.txt line formats &lt;id&gt;=&lt;ball&gt;,
    /// &lt;id&gt;=&lt;ball&gt;|&lt;winter ball&gt; and &lt;id&gt;=*jogo. Editing this constant
    /// changes only the wording, not how any file is read.
    /// </summary>
    internal const string BolasLeiaMe = "FMKitSwitcher - BOLAS / BALLS\r\n\r\nPT: Cada bola fica numa pasta propria, com o nome da bola:\r\n      <nome da bola>\\<nome da bola>.fmball   a bola (o app 'FM Ball Converter' grava assim)\r\n      <nome da bola>\\preview.png             so para voce ver qual e a bola no Explorer (o plugin nao precisa dela)\r\n    Um .fmball solto nesta pasta tambem vale.\r\n    Bola feita a mao: uma pasta com o modelo (.obj) e as texturas (.png ou .jpg); o nome da pasta e o nome da bola:\r\n      - cor:    nome com 'albedo', 'color', 'base' ou '_c'          (PES: ballXXX_c_bsm_alp.png)\r\n      - normal: nome com 'normal' ou 'nrm'                          (PES: ballXXX_n_nrm.png)\r\n      - ao (opcional): nome com '_ao' ou 'occlusion'\r\n    O tamanho do modelo e ajustado sozinho ao da bola do jogo.\r\n\r\n    map.txt (nesta pasta): a bola de cada competicao. Ja vem configurado no pacote de bolas; baixar o pacote de\r\n    novo substitui este arquivo (guarde uma copia se mudar algo). Uma linha por competicao (a aba 'Mapa das\r\n    competicoes' do FM Ball Converter edita este arquivo pelo nome de cada competicao):\r\n      <id da competicao>=<nome da bola>      ex.: 11=Puma Stellar Nitro Ultimate EPL 26-27\r\n      <id>=<bola>|<bola de inverno>           (a segunda vale quando o FM usa a bola de inverno)\r\n      <id da competicao>=*jogo                 (usa a bola do jogo)\r\n    O id aparece no log: 'bola: competicao 11'. Competicao sem linha herda a bola do pais dela.\r\n    A bola escolhida na janela vale so para a partida em andamento: nada e salvo.\r\n\r\n    Bola do PES 2020/2021: use o app 'FM Ball Converter'. Ele converte, salva aqui (pasta da bola + .fmball +\r\n    preview.png) e, na aba 'Mapa das competicoes', escolhe a bola de cada competicao pelo nome e grava o map.txt.\r\n\r\nEN: Each ball has its own folder, named after the ball:\r\n      <ball name>\\<ball name>.fmball   the ball (the 'FM Ball Converter' app saves it like this)\r\n      <ball name>\\preview.png         only so you can see which ball it is in Explorer (the plugin doesn't need it)\r\n    A loose .fmball in this folder also works.\r\n    Hand-made ball: a folder with the model (.obj) and the textures (.png or .jpg); the folder name is the ball name:\r\n      - colour: name with 'albedo', 'color', 'base' or '_c'           (PES: ballXXX_c_bsm_alp.png)\r\n      - normal: name with 'normal' or 'nrm'                           (PES: ballXXX_n_nrm.png)\r\n      - ao (optional): name with '_ao' or 'occlusion'\r\n    The model is scaled to the game's ball automatically.\r\n\r\n    map.txt (in this folder): the ball of each competition. It comes configured in the balls pack; downloading the\r\n    pack again replaces this file (keep a copy if you change it). One line per competition (the FM Ball Converter's\r\n    'Competition map' tab edits this file by competition name):\r\n      <competition id>=<ball name>      e.g. 11=Puma Stellar Nitro Ultimate EPL 26-27\r\n      <id>=<ball>|<winter ball>           (the second one is used when FM uses its winter ball)\r\n      <competition id>=*jogo              (uses the game's ball)\r\n    The id is in the log: 'bola: competicao 11'. A competition with no line inherits its country's ball.\r\n    A ball chosen in the window only applies to the match in progress: nothing is saved.\r\n\r\n    PES 2020/2021 ball: use the 'FM Ball Converter' app. It converts the ball, saves it here (ball folder + .fmball +\r\n    preview.png) and, in the 'Competition map' tab, picks each competition's ball by name and writes map.txt.\r\n\r\nJersey Vault - https://jerseyvault.example\r\n";

    /// <summary>
    /// Bilingual read-me for the referee folders with CRLF line breaks; it explains the id-prefixed
    /// folder names, the fallback to the country's folder and then 'default', the map.txt format
    /// &lt;id&gt;=&lt;folder&gt;|&lt;colour&gt;, and the 'assistant' file prefix that EhAssistente
    /// tests.
    /// </summary>
    internal const string ArbitrosLeiaMe = "FMKitSwitcher - ARBITROS / REFEREES\r\n\r\nPT: Uma pasta por competicao, com o id da competicao no comeco do nome:  referees\\67 - LaLiga\\\r\n    (o id aparece no log: 'bola: competicao 67'). Competicao sem pasta usa a da primeira divisao do pais dela\r\n    (ou outra pasta do mesmo pais); sem nenhuma, a pasta 'default'.\r\n    Dentro: um PNG por uniforme (atlas de kit do FM, 1024 ou 2048). Use o nome da cor em ingles: yellow, blue,\r\n    grey, black, red, green, orange, pink, purple, white, graphite (outros nomes tambem funcionam).\r\n    Nao precisa configurar nada: no modo Automatico o plugin mede a cor de cada uniforme e usa o mais\r\n    parecido com a cor que o FM escolheu para o arbitro. Na janela do Kit Switcher da para escolher um (tecla J);\r\n    a escolha vale so para a partida em andamento (nada e salvo).\r\n    map.txt (nesta pasta): o uniforme das competicoes sem pasta propria (copas continentais, eliminatorias...)\r\n    ou de qualquer outra. Ja vem configurado no pacote de arbitros; baixar o pacote de novo substitui este arquivo.\r\n    Uma linha por competicao:\r\n      <id>=<pasta>|<cor>   ex.: 67=67 - LaLiga|referee_3   (pasta vazia = a da propria competicao; cor vazia = automatica)\r\n      <id>=*jogo            (usa o uniforme do jogo)\r\n    Arquivo com nome comecando com 'assistant' (ex.: assistant yellow.png) = so para os assistentes.\r\n    Pastas do RefKitInjector (ex.: 11_PremierLeague) funcionam do jeito que vem.\r\n\r\nEN: One folder per competition, starting with the competition id:  referees\\67 - LaLiga\\\r\n    (the id is in the log: 'bola: competicao 67'). A competition without a folder uses its country's top division\r\n    folder (or another folder from the same country); if there is none, the 'default' folder.\r\n    Inside: one PNG per kit (FM kit atlas, 1024 or 2048), named after its colour: yellow, blue, grey, black,\r\n    red, green, orange, pink, purple, white, graphite (any name works).\r\n    Nothing to configure: in Automatic mode the plugin measures each kit's colour and uses the one closest to\r\n    the colour FM picked for the referee. In the Kit Switcher window you can pick one (key J);\r\n    the choice only applies to the match in progress (nothing is saved).\r\n    map.txt (in this folder): the kit of competitions without their own folder (continental cups, qualifiers...)\r\n    or of any other. It comes configured in the referees pack; downloading the pack again replaces this file.\r\n    One line per competition:\r\n      <id>=<folder>|<colour>   e.g. 67=67 - LaLiga|referee_3   (empty folder = the competition's own; empty colour = automatic)\r\n      <id>=*jogo                (uses the game's kit)\r\n    Files starting with 'assistant' (e.g. assistant yellow.png) are used only for the assistant referees.\r\n    RefKitInjector folders (e.g. 11_PremierLeague) work as they are.\r\n\r\nJersey Vault - https://jerseyvault.example\r\n";

    /// <summary>
    /// Bilingual read-me for alternate kits with CRLF line breaks; it describes files named
    /// &lt;club id&gt;_&lt;number&gt;.png under 3D and GK, where the number becomes the label "Alt
    /// n" and only the file name counts, whatever the subfolder.
    /// </summary>
    internal const string AltLeiaMe = "FMKitSwitcher - KITS ALTERNATIVOS / ALTERNATE KITS\r\n\r\nPT: Kits a mais de cada clube, alem dos de casa, fora e terceiro. Coloque nesta pasta (Kits\\Alt):\r\n      3D\\<id do clube>_<numero>.png   jogadores de linha   ex.: 3D\\322_1.png, 3D\\322_2.png\r\n      GK\\<id do clube>_<numero>.png   goleiro              ex.: GK\\322_1.png\r\n    O id do clube e o mesmo numero dos kits normais dele (ex.: 322_home_3d.png). O numero vira o nome na janela:\r\n    Alt 1, Alt 2...\r\n    Pode criar subpastas para organizar (ex.: 3D\\Brazil\\Flamengo\\322_1.png): vale so o nome do arquivo.\r\n    O PNG e uma textura de kit 3D do FM, como a dos kits de casa e fora (1024 ou 2048).\r\n    O alternativo nunca entra sozinho: escolha na janela do Kit Switcher, antes da partida. A escolha vale so\r\n    para essa partida.\r\n    Arquivo novo aparece ao abrir a janela de novo, sem reiniciar o jogo.\r\n    Arquivo com outro nome fica de fora (o log do BepInEx diz qual). O jogo nao usa esta pasta e o Jersey Vault\r\n    nao mexe nela.\r\n\r\nEN: Extra kits for each club, besides home, away and third. Put them in this folder (Kits\\Alt):\r\n      3D\\<club id>_<number>.png   outfield players   e.g. 3D\\322_1.png, 3D\\322_2.png\r\n      GK\\<club id>_<number>.png   goalkeeper         e.g. GK\\322_1.png\r\n    The club id is the same number as in the club's normal kits (e.g. 322_home_3d.png). The number becomes the\r\n    name in the window: Alt 1, Alt 2...\r\n    You can use subfolders to organise them (e.g. 3D\\Brazil\\Flamengo\\322_1.png): only the file name matters.\r\n    The PNG is an FM 3D kit texture, like the home and away kits (1024 or 2048).\r\n    An alternate kit is never used on its own: pick it in the Kit Switcher window before the match. The choice\r\n    only applies to that match.\r\n    A new file shows up when you open the window again, no need to restart the game.\r\n    Files with any other name are skipped (the BepInEx log says which). The game doesn't use this folder and\r\n    Jersey Vault doesn't touch it.\r\n\r\nJersey Vault - https://jerseyvault.example\r\n";
}
