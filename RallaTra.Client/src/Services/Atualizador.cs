using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using RallaTra.Client.Config;
using RallaTra.Shared.Infrastructure;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Services;

/// <summary>
/// Auto-atualização do cliente. Baixa o instalador do mesmo host do WebSocket, só por
/// https (conexão wss), confere o SHA-256 e instala com switches silenciosos.
/// </summary>
/// <remarks>
/// O instalador roda num PowerShell separado, que espera o setup terminar e depois
/// inicia o serviço de novo; o lock só é liberado quando esse processo acaba.
/// </remarks>
public sealed class Atualizador
{
    /// <summary>
    /// Holds at most one update at a time; when an installer is launched, AcompanharAsync takes
    /// over releasing it.
    /// </summary>
    private readonly SemaphoreSlim _umaPorVez = new(1, 1);
    private readonly Uri? _base;
    private ILogger<Atualizador> logger;
    private const int MaxTentativas = 3;

    public Atualizador(AppSettings settings, ILogger<Atualizador> logger)
    {
        this.logger = logger;
        // Null when the WebSocket URL is not wss: the installer runs with the service's rights, so
        // neither it nor its hash is fetched over plain http. AtualizarAsync then reports it
        // cannot update.
        _base = UrlDeAtualizacao(settings.Server.WebSocketUrl);
    }

    /// <summary>Só atualiza quando roda como serviço instalado pelo instalador e sem <c>terminals.json</c> na pasta.</summary>
    public static bool Habilitado => OperatingSystem.IsWindows()
        && WindowsServiceHelpers.IsWindowsService()
        && File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"))
        && !File.Exists(Path.Combine(AppContext.BaseDirectory, "terminals.json"));

    /// <param name="aviso">Se já conhece a versão nova, não baixa o <c>client.json</c> pra conferir.</param>
    /// <param name="manual">O botão da bandeja: ignora o limite de tentativas e a espera aleatória.</param>
    public async Task<string> AtualizarAsync(ClientUpdateMessage? aviso, bool manual, CancellationToken ct)
    {
        if (!Habilitado || _base is null)
        {
            return Habilitado
                ? "A atualização automática só baixa o instalador por conexão segura (wss://)."
                : "A atualização automática só funciona no RallaTra instalado pelo RallaTraSetup.";
        }

        // Zero timeout: a second request gets an answer at once instead of queuing behind a
        // running update.
        if (!await _umaPorVez.WaitAsync(0, ct))
        {
            return "Já tem uma atualização em andamento.";
        }

        // Cleared only after the PowerShell helper starts, so every earlier return or exception
        // still frees the lock in finally.
        var liberar = true; // o helper que acompanha o instalador segura o lock enquanto durar
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            aviso ??= JsonHelper.Deserialize<ClientUpdateMessage>(await http.GetStringAsync(new Uri(_base, "client.json"), ct));
            var atual = typeof(Atualizador).Assembly.GetName().Version!;
            // An unreadable or not-newer version ends here; e.g. server 1.4.0 with local 1.4.0
            // reports up to date.
            if (aviso is null || !Version.TryParse(aviso.Versao, out var nova) || nova <= atual)
            {
                return $"Este computador já está na versão mais nova ({atual.ToString(3)}).";
            }

            var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "RallaTra", "atualizacao");
            Directory.CreateDirectory(pasta);

            // Contador de tentativas por versão: fora do botão, desiste depois de MaxTentativas.
            var marca = Path.Combine(pasta, $"tentativas-{nova}.txt");
            // A missing or unparsable counter file counts as zero attempts.
            var tentativas = File.Exists(marca) && int.TryParse(await File.ReadAllTextAsync(marca, ct), out var n) ? n : 0;
            if (!manual && tentativas >= MaxTentativas)
            {
                return $"A versão {aviso.Versao} já falhou {tentativas}x aqui; só pelo botão \"Procurar atualização\".";
            }

            // Espalha os downloads automáticos pra não chegarem todos juntos no servidor.
            if (!manual)
            {
                // Random.Shared.Next(60) gives 0 to 59 whole seconds of delay.
                await Task.Delay(TimeSpan.FromSeconds(Random.Shared.Next(60)), ct);
            }

            // O nome do arquivo vem do servidor; só o nome, sem pasta.
            var arquivo = Path.GetFileName(aviso.Arquivo);
            logger.LogInformation("Atualização {Atual} → {Nova}: baixando {Arquivo}", atual.ToString(3), aviso.Versao, arquivo);
            var bytes = await http.GetByteArrayAsync(new Uri(_base, arquivo), ct);
            // The hash is checked in memory before anything is written to disk; hex case is
            // ignored.
            if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(aviso.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"o SHA-256 de {arquivo} não confere — nada foi instalado.");
            }

            var setup = Path.Combine(pasta, arquivo);
            await File.WriteAllBytesAsync(setup, bytes, ct);
            // The counter is raised before launching, so an install that kills this process still
            // counts as an attempt.
            await File.WriteAllTextAsync(marca, (tentativas + 1).ToString(), ct);

            logger.LogWarning("Instalando a versão {Nova} (tentativa {T}) — o serviço reinicia em seguida", aviso.Versao, tentativas + 1);
            var log = Path.Combine(pasta, $"setup-{nova}.log");
            File.Delete(log);
            // Single quotes are doubled because the path goes inside a single-quoted PowerShell
            // string.
            var setupPs = setup.Replace("'", "''");
            // The setup gets 300000 ms (5 minutes); after that it is killed and the service is
            // started regardless.
            var ps = $$"""
                $p = Start-Process -FilePath '{{setupPs}}' -ArgumentList '/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /AUTO=1 /LOG="{{log}}"' -PassThru
                if (-not $p.WaitForExit(300000)) { Get-Process RallaTraSetup* -ErrorAction SilentlyContinue | Stop-Process -Force }
                sc.exe start RallaTraClient
                """;
            // EncodedCommand takes Base64 of UTF-16LE text, hence Encoding.Unicode.
            using var cmd = Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {Convert.ToBase64String(Encoding.Unicode.GetBytes(ps))}")
            { UseShellExecute = false, CreateNoWindow = true });
            liberar = false; // quem libera o lock é o AcompanharAsync
            _ = AcompanharAsync(cmd!, aviso, log, ct);

            return $"Atualizando para a versão {aviso.Versao} — a impressão volta em alguns segundos.";
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            logger.LogWarning("Atualização: {Erro}", ex.Message);
            return $"Não deu para atualizar: {ex.Message}";
        }
        finally
        {
            if (liberar)
            {
                _umaPorVez.Release();
            }
        }
    }

    /// <summary>Espera o helper do instalador; se ele terminar sem o serviço ter reiniciado, registra o motivo e tenta de novo depois de um minuto.</summary>
    private async Task AcompanharAsync(Process cmd, ClientUpdateMessage aviso, string log, CancellationToken ct)
    {
        try
        {
            await cmd.WaitForExitAsync(ct);
            // A successful install restarts the service and ends this process, so reaching here
            // means the update did not take; the last 3 log lines give the reason.
            var motivo = File.Exists(log) ? string.Join(" | ", File.ReadLines(log).TakeLast(3)) : "o instalador nem começou (antivírus segurando o arquivo?)";
            logger.LogError("A versão {Nova} não foi instalada: {Motivo}", aviso.Versao, motivo);
        }
        catch (OperationCanceledException)
        {
            return; // o serviço está parando
        }
        finally
        {
            _umaPorVez.Release();
        }

        // The lock is already released, so this retry goes through the normal path, with the
        // attempt limit ending the loop after MaxTentativas.
        await Task.Delay(TimeSpan.FromMinutes(1), ct);
        await AtualizarAsync(aviso, manual: false, ct);
    }

    /// <summary>
    /// <c>wss://host:porta</c> → a pasta de atualização no mesmo host e porta da conexão, por https.
    /// </summary>
    internal static Uri? UrlDeAtualizacao(string webSocketUrl)
        => Uri.TryCreate(webSocketUrl, UriKind.Absolute, out var ws) && ws.Scheme == "wss"
            ? new UriBuilder(ws) { Scheme = "https", Path = "/atualizacao/" }.Uri
            : null;
}
