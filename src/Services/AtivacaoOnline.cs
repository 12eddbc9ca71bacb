using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace VisualizadorDanfe.Services;

/// <summary>
/// Ativação online da licença via API.
/// Envia o código de instalação + e-mail e recebe o código (chave) de volta.
/// </summary>
public static class AtivacaoOnline
{
    // The VISUALIZADOR_API environment variable points the program at another server.
    public static readonly string UrlApi = Environment.GetEnvironmentVariable("VISUALIZADOR_API") ?? "https://vendor.example/visualizador/api";
    public const string UrlComprar = "https://vendor.example/visualizador/";

    // Cliente HTTP reutilizável
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    /// <param name="Ok">true = ativado.</param>
    /// <param name="Serial">Código (chave) de ativação.</param>
    /// <param name="Mensagem">Texto exibido ao cliente.</param>
    public record Resultado(bool Ok, string? Serial, string Mensagem);

    /// <param name="Conectou">true se o servidor respondeu.</param>
    /// <param name="Revogado">true se o servidor pediu para zerar a ativação local (licença desativada/revogada).</param>
    public record Verificacao(bool Conectou, bool Revogado, string Mensagem);

    /// <summary>
    /// Ativa a instalação junto à API. Em erro de
    /// rede/servidor devolve <see cref="Resultado"/> com Ok=false e mensagem própria.
    /// </summary>
    public static async Task<Resultado> AtivarAsync(string codigoInstalacao, string email)
    {
        try
        {
            // Field names codigo and email form the request contract with the server.
            var body = JsonSerializer.Serialize(new { codigo = codigoInstalacao, email });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(UrlApi + "/ativar.php", content);
            var json = await resp.Content.ReadAsStringAsync();

            // A non-JSON reply (for example an HTML error page) throws here and ends up as the
            // connection-failure message below.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Ok is true only when "ok" is present and is a boolean true; a non-boolean "ok"
            // throws and is reported as a connection failure.
            var ok = root.TryGetProperty("ok", out var ookEl) && ookEl.GetBoolean();
            string? serial = root.TryGetProperty("serial", out var sEl) ? sEl.GetString() : null;
            string mensagem = root.TryGetProperty("mensagem", out var mEl) ? mEl.GetString() ?? "" : "";

            return new Resultado(ok, serial, mensagem);
        }
        catch (Exception ex)
        {
            return new Resultado(false, null,
                "Não foi possível conectar ao servidor de ativação. Verifique sua internet e tente novamente.\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// Consulta o servidor se ESTA ativação ainda é válida
    /// (endpoint api/verificar.php, com código de instalação + e-mail).
    /// </summary>
    /// <param name="timeout">Opcional — limita o tempo da consulta.</param>
    public static async Task<Verificacao> VerificarAsync(string codigoInstalacao, string email, TimeSpan? timeout = null)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { codigo = codigoInstalacao, email });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            // This per-call token only shortens the wait; the shared client's 25-second timeout
            // still caps any longer value.
            using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(25));
            using var resp = await Http.PostAsync(UrlApi + "/verificar.php", content, cts.Token);
            var json = await resp.Content.ReadAsStringAsync(cts.Token);

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            bool ok = root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
            // Unlike "ok", "revogar" counts only when it is literally true, so any other kind is
            // read as false instead of throwing.
            bool revogar = root.TryGetProperty("revogar", out var revEl) && revEl.ValueKind == JsonValueKind.True;
            string mensagem = root.TryGetProperty("mensagem", out var msgEl) ? msgEl.GetString() ?? "" : "";
            // Revocation is reported only when the server also denies ok, so a reply with both
            // flags set keeps the activation.
            return new Verificacao(Conectou: true, Revogado: revogar && !ok, Mensagem: mensagem);
        }
        catch
        {
            // sem conexão/erro → não conectou (Conectou=false). Não sabe se foi revogado.
            return new Verificacao(false, false, "sem conexão");
        }
    }
}
