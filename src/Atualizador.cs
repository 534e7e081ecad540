/*
 * Checks a remote manifest a little after the game opens and, if it announces a newer version that
 * passes every check, installs it for the next start. The flow runs from Iniciar through
 * VerificarAsync, then MotivoInvalida and AssinaturaValida, then BaixarAsync and Instalar, with
 * nothing touching the plugin folder until the downloaded bytes match the signed length and hash.
 * Progress is published through the volatile static fields for the settings panel. Every failure
 * ends as a status and a log line, never as an exception to the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FMKitSwitcher;

/// <summary>
/// Atualiza o plugin sozinho. O pacote TEM que vir assinado pelo dono (a
/// chave publica esta aqui dentro): assinatura errada e o download e jogado fora.
///
/// Tem que ser bem chato pra nao virar um problema. O FM trancaria a propria dll
/// em uso, entao a gente nunca toca no que esta rodando: baixa pro lado, confere
/// o checksum, troca os nomes de arquivo, e o código novo só vale quando o
/// próprio FM reabrir. Qualquer falha e só deixa anotado e segue a vida.
/// </summary>
internal static class Atualizador
{
    /// <summary>
    /// Starts at Verificando. EmDia means no newer version was found, SemConexao means the network
    /// failed before one was known, and Falhou means a newer version was known but could not be
    /// taken.
    /// </summary>
    public enum Situacao
    {
        Verificando,
        EmDia,
        SemConexao,
        Baixando,
        Instalada,
        Falhou,
    }

    /// <summary>
    /// This is the first field of the signed text, so a signature made for any other name never
    /// verifies here.
    /// </summary>
    public const string NomeAssinatura = "FMKitSwitcherPlugin";
    private const string BaseProducao = "https://download.example/kitswitcher/";
    private const string PastaNoZip = "FMKitSwitcher/";
    /// <summary>
    /// 50 MiB, or 52,428,800 bytes. It caps both the advertised size and the Content-Length of the
    /// download.
    /// </summary>
    private const long TamanhoMaximoBytes = 50L * 1024 * 1024;

    /// <summary>
    /// Each entry is a base64 SPKI DER public key. A manifest is accepted if any one of them
    /// verifies its signature.
    /// </summary>
    private static readonly string[] ChavesPublicas =
    {
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEqZOJEPVDSjdi7ISXl/XesW78Y/LSVbK4n1b6Ak8Dhdc9Ob+QMSG1GBTWu4i60g+Nd2xGYAuGjqs4r57acIN6ew==",
    };

    /// <summary>
    /// Matches exactly 64 lowercase hex characters. MotivoInvalida lowercases the value before
    /// testing it.
    /// </summary>
    private static readonly Regex ShaRegex = new("^[0-9a-f]{64}$");
    /// <summary>
    /// A single client is shared for the process lifetime and serves both the manifest and the
    /// archive.
    /// </summary>
    private static readonly HttpClient Http = CriarCliente();

    /// <summary>
    /// These fields are written from the background task after ConfigureAwait(false), so the panel
    /// reads them from another thread.
    /// </summary>
    public static volatile Situacao Estado = Situacao.Verificando;

    /// <summary>Versão que terá quando o jogo reabrir. Null enquanto nada foi instalado.</summary>
    public static volatile string? Instalada;

    /// <summary>Versão que está no latest.json (para tons de aviso no painel).</summary>
    public static volatile string? Nova;

    /// <summary>True quando o jogo acabou de abrir e a versão instalada é diferente da última vista.</summary>
    public static bool AcabouDeAtualizar;

    /// <summary>
    /// True whenever a newer version is known: downloading, installed and waiting for a restart, or
    /// failed.
    /// </summary>
    public static bool Desatualizado => Estado is Situacao.Baixando or Situacao.Instalada or Situacao.Falhou;

    /// <summary>
    /// The folder of the running assembly. All .new and .old files and seen_version.txt live here.
    /// </summary>
    private static string Pasta => Path.GetDirectoryName(typeof(Atualizador).Assembly.Location)!;

    /// <summary>Endereço dos arquivos. Fora o de produção, só aceita 127.0.0.1 pela variável de ambiente.</summary>
    private static string Base
    {
        get
        {
            // The override is only taken when it names the loopback address with an explicit port.
            // Any other value falls back to production, and a missing trailing slash is added.
            var env = Environment.GetEnvironmentVariable("FMKITSWITCHER_UPDATE_BASE");
            if (!string.IsNullOrWhiteSpace(env) && env.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
                return env.EndsWith("/") ? env : env + "/";

            return BaseProducao;
        }
    }

    private static HttpClient CriarCliente()
    {
        // Each request is bounded by a two-minute timeout, and the User-Agent carries the running
        // plugin version.
        var cliente = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        cliente.DefaultRequestHeaders.UserAgent.ParseAdd("FMKitSwitcher/" + Plugin.Versao);
        return cliente;
    }

    /// <summary>
    /// Leftovers from an earlier swap are cleared before the version is recorded. The check task is
    /// not awaited, so Iniciar returns at once.
    /// </summary>
    public static void Iniciar()
    {
        LimparSobras();
        LembrarVersao();
        VerificarEInstalarAsync();
    }

    private static async Task VerificarEInstalarAsync()
    {
        // Um pouco depois de abrir, pra nao disputar com a tela de login.
        await Task.Delay(TimeSpan.FromSeconds(20)).ConfigureAwait(false);

        // Any exception from checking, downloading or installing stops here, so nothing reaches
        // the game.
        try
        {
            var info = await VerificarAsync();
            if (info == null)
            {
                // VerificarAsync may already have set SemConexao or Falhou, so only an untouched
                // Verificando becomes EmDia.
                if (Estado == Situacao.Verificando) Estado = Situacao.EmDia;
                return;
            }

            // Nova is set before the download so that a later failure is reported as Falhou rather
            // than SemConexao.
            Nova = info.Versao;
            Estado = Situacao.Baixando;
            Plugin.Escrever("atualizacao do plugin: baixando " + info.Versao);

            var zip = await BaixarAsync(info);
            // Instalar only receives bytes whose length and hash already matched the signed
            // values.
            Instalar(zip);

            Instalada = info.Versao;
            Estado = Situacao.Instalada;
            Plugin.Escrever("atualizacao do plugin: " + info.Versao + " instalada, vale quando o FM reiniciar");
        }
        catch (Exception e)
        {
            // Nunca atrapalha o jogo. Se já sabia da nova, falhou; senão, é falta de conexão.
            Estado = Nova != null ? Situacao.Falhou : Situacao.SemConexao;
            Plugin.Escrever("atualizacao do plugin nao foi feita: " + e.Message);
        }
    }

    private static async Task<Info?> VerificarAsync()
    {
        using var resp = await Http.GetAsync(Base + "latest.json").ConfigureAwait(false);
        // A 404 returns null without touching Estado, so the caller then reports EmDia.
        if (!resp.IsSuccessStatusCode)
        {
            // 404 é "ainda não publicaram nada", não é falta de rede.
            if (resp.StatusCode != HttpStatusCode.NotFound) Estado = Situacao.SemConexao;
            return null;
        }

        var info = System.Text.Json.JsonSerializer.Deserialize<Info>(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
        // Version compares numerically per component, so 1.2.10 is newer than 1.2.9. An unparsable
        // version, or one that is not newer, counts as nothing to do.
        if (info == null || !Version.TryParse(info.Versao, out var nova) || !Version.TryParse(Plugin.Versao, out var atual) || nova <= atual)
            return null;

        // Validation runs only for newer versions, so a bad announcement of an older version is
        // silently ignored.
        var invalido = MotivoInvalida(info);
        if (invalido != null)
        {
            // Veio algo que não é o nosso binário assinado: não tocamos em nada.
            Plugin.Escrever("atualizacao " + info.Versao + " ignorada: " + invalido);
            Nova = info.Versao;
            Estado = Situacao.Falhou;
            return null;
        }
        return info;
    }

    /// <summary>O que disqualifica um anúncio, ou null se está tudo certo.</summary>
    private static string? MotivoInvalida(Info info)
    {
        // The value is normalised in place so that BaixarAsync compares it against its own
        // lowercased hex hash.
        info.Sha256 = info.Sha256.Trim().ToLowerInvariant();
        if (!ShaRegex.IsMatch(info.Sha256)) return "sha256 invalido";

        // The archive must sit under the same Base the manifest came from.
        if (!Uri.TryCreate(info.Url, UriKind.Absolute, out var uri) || !info.Url.StartsWith(Base, StringComparison.Ordinal))
            return "endereco inesperado";

        // Plain http is allowed only while Base is the local override.
        if (uri.Scheme != Uri.UriSchemeHttps && !Base.StartsWith("http://127.0.0.1", StringComparison.Ordinal))
            return "nao e https";

        // The advertised size must fall between 1 byte and TamanhoMaximoBytes.
        if (info.TamanhoBytes <= 0 || info.TamanhoBytes > TamanhoMaximoBytes)
            return "tamanho inesperado";

        if (!AssinaturaValida(info))
            return "assinatura nao confere";

        return null;
    }

    /// <summary>Aceita se bate com alguma chave da lista. Chave nova = soltar plugin novo antes de rodar a publicar.</summary>
    private static bool AssinaturaValida(Info info)
    {
        byte[] assinatura;
        // Malformed base64 counts as an invalid signature instead of throwing.
        try { assinatura = Convert.FromBase64String(info.Assinatura.Trim()); }
        catch (FormatException) { return false; }

        // Campo a campo com barra vertical no meio: assim uma versão com cara de hash não dá pra confundir uma com a outra.
        var texto = $"{NomeAssinatura}|{info.Versao}|{info.Sha256}";
        // For example, the signed text is "FMKitSwitcherPlugin|1.3.0|" followed by the 64 hex
        // characters of the hash, encoded as UTF-8.
        var bytes = Encoding.UTF8.GetBytes(texto);

        foreach (var chave in ChavesPublicas)
        {
            try
            {
                // A bad key or a bad signature raises an exception that is caught below, and the
                // loop moves on to the next key.
                using var ecdsa = ECDsa.Create();
                // SPKI DER em base64: o mesmo jeito do .pub do openssl, sem instalar nenhuma ferramenta.
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(chave), out _);
                // Signatures are expected as fixed-width r and s concatenated, not in DER form.
                if (ecdsa.VerifyData(bytes, assinatura, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return true;
            }
            catch (CryptographicException) { }
            catch (FormatException) { }
        }
        return false;
    }

    /// <summary>Baixa o zip e confere os 64 caracteres inteiros, não só o começo.</summary>
    private static async Task<byte[]> BaixarAsync(Info info)
    {
        // Reading headers first lets the declared Content-Length be rejected before the body is
        // downloaded.
        using var resp = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();

        // When Content-Length is absent, only the length check after the read applies.
        if (resp.Content.Headers.ContentLength is { } tamanho && tamanho > TamanhoMaximoBytes)
            throw new InvalidDataException("o download e maior que o esperado");

        var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
        // Both the exact length and the full hash must match. Because the signature covers Sha256,
        // this ties the bytes to it.
        if (bytes.Length != info.TamanhoBytes || hash != info.Sha256)
            throw new InvalidDataException("o arquivo baixado nao confere com o checksum publicado");

        return bytes;
    }

    private static void Instalar(byte[] zip)
    {
        var pasta = Pasta;
        var vivos = new List<string>();

        using (var arquivo = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
        {
            foreach (var entrada in arquivo.Entries)
            {
                // Backslashes are normalised so archives built with Windows separators still match
                // the folder prefix.
                var nome = entrada.FullName.Replace('\\', '/');
                if (!nome.StartsWith(PastaNoZip, StringComparison.OrdinalIgnoreCase)) continue;

                // "FMKitSwitcher/Foo.dll" becomes "Foo.dll" and is kept. "FMKitSwitcher/sub/x.dll"
                // and non-dll files are skipped.
                var sem = nome[PastaNoZip.Length..];
                // Só as dlls daqui, nenhum pasta nem nada que venha do zip.
                if (sem.Length == 0 || sem.Contains('/') || sem != Path.GetFileName(sem) || !sem.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    continue;

                var destino = Path.Combine(pasta, sem);
                // Each file is extracted beside its target as .new, overwriting any leftover. The
                // live files are untouched in this phase.
                entrada.ExtractToFile(destino + ".new", true);
                vivos.Add(destino);
            }
        }
        // An archive with no matching dll throws before any rename happens.
        if (vivos.Count == 0) throw new InvalidDataException("o zip nao tem as DLLs do plugin");

        var guardados = new List<string>();
        try
        {
            // Each live dll is renamed to .old and then its .new file is renamed into place, so
            // the running file is moved rather than overwritten.
            foreach (var destino in vivos)
            {
                if (File.Exists(destino))
                {
                    TentarApagar(destino + ".old");
                    File.Move(destino, destino + ".old");
                }
                // A target is recorded before its .new move, so rollback also covers a move that
                // failed halfway.
                guardados.Add(destino);
                File.Move(destino + ".new", destino);
            }
        }
        catch
        {
            // No meio da troca deu ruim: volta tudo pro lado de antes.
            foreach (var destino in guardados)
            {
                try
                {
                    // Rollback moves any new file back to .new and restores .old. A dll the update
                    // added has no .old file and only goes back to .new, to be removed below.
                    if (File.Exists(destino)) File.Move(destino, destino + ".new", true);
                    if (File.Exists(destino + ".old")) File.Move(destino + ".old", destino);
                }
                catch { }
            }
            // Every .new leftover is removed, then the exception is rethrown so the caller reports
            // Falhou.
            foreach (var destino in vivos) TentarApagar(destino + ".new");
            throw;
        }
    }

    /// <summary>Guarda a versão que o jogo abriu, pra saber se acabou de instalar uma nova.</summary>
    private static void LembrarVersao()
    {
        try
        {
            var caminho = Path.Combine(Pasta, "seen_version.txt");
            var anterior = File.Exists(caminho) ? File.ReadAllText(caminho).Trim() : null;
            // The first run, with no file, gives false. The file is rewritten only when the
            // version changed, and any IO error leaves the flag false.
            AcabouDeAtualizar = anterior != null && anterior != Plugin.Versao;
            if (anterior != Plugin.Versao) File.WriteAllText(caminho, Plugin.Versao);
        }
        catch { }
    }

    private static void LimparSobras()
    {
        try
        {
            // Every .old and .new file in the plugin folder is deleted on a best-effort basis, and
            // errors are ignored.
            foreach (var velho in Directory.GetFiles(Pasta, "*.old")) TentarApagar(velho);
            foreach (var sobra in Directory.GetFiles(Pasta, "*.new")) TentarApagar(sobra);
        }
        catch { }
    }

    private static void TentarApagar(string caminho)
    {
        // Delete failures are swallowed, so callers never stop on a file they cannot remove.
        try { if (File.Exists(caminho)) File.Delete(caminho); } catch { }
    }

    /// <summary>
    /// Describes the shape of latest.json. Missing strings default to empty, so a missing field
    /// fails validation instead of being null.
    /// </summary>
    private sealed class Info
    {
        [JsonPropertyName("versao")] public string Versao { get; set; } = "";
        [JsonPropertyName("url")] public string Url { get; set; } = "";
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("tamanho_bytes")] public long TamanhoBytes { get; set; }
        [JsonPropertyName("assinatura")] public string Assinatura { get; set; } = "";
    }
}
