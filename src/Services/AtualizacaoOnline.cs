using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace VisualizadorDanfe.Services;

/// <summary>
/// Verificação de nova versão na API (versao.php) e download do instalador.
/// </summary>
public static class AtualizacaoOnline
{
    // Cliente HTTP reutilizável; the timeout covers the reply's headers, not the whole download.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    /// <param name="Versao">Versão oferecida, como o servidor a escreve.</param>
    /// <param name="Notas">Novidades da versão.</param>
    /// <param name="Obrigatoria">true = a janela não oferece "Depois".</param>
    /// <param name="Url">Endereço do instalador.</param>
    public record Info(string Versao, string Notas, bool Obrigatoria, string Url);

    /// <summary>Versão deste programa (versão do assembly).</summary>
    public static Version VersaoAtual => typeof(AtualizacaoOnline).Assembly.GetName().Version ?? new Version(0, 0);

    /// <summary>
    /// Consulta a versão publicada. Devolve <see cref="Info"/> só quando ela é mais nova que a
    /// atual; null quando não é, e também em erro de rede ou resposta ilegível (a checagem ao abrir é silenciosa).
    /// </summary>
    public static async Task<Info?> VerificarAsync()
    {
        try
        {
            var json = await Http.GetStringAsync(AtivacaoOnline.UrlApi + "/versao.php");
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var versao = root.TryGetProperty("versao", out var vEl) ? vEl.GetString() ?? "" : "";
            if (!Version.TryParse(versao, out var publicada) || publicada <= VersaoAtual) return null;
            string notas = root.TryGetProperty("notas", out var nEl) ? nEl.GetString() ?? "" : "";
            bool obrigatoria = root.TryGetProperty("obrigatoria", out var oEl) && oEl.ValueKind == JsonValueKind.True;
            string url = root.TryGetProperty("url", out var uEl) ? uEl.GetString() ?? "" : "";
            return new Info(versao, notas, obrigatoria, url);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Baixa o instalador para a pasta temporária, com o nome que encerra a URL, informando o
    /// progresso (0-100) pelo Content-Length. Devolve o caminho do arquivo; erro HTTP ou de rede lança exceção.
    /// </summary>
    public static async Task<string> BaixarInstaladorAsync(string url, IProgress<double> progresso)
    {
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        var destino = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));
        var total = resp.Content.Headers.ContentLength ?? 0;

        await using var origem = await resp.Content.ReadAsStreamAsync();
        await using var arquivo = File.Create(destino);
        var buffer = new byte[81920];
        long recebidos = 0;
        int lidos;
        while ((lidos = await origem.ReadAsync(buffer)) > 0)
        {
            await arquivo.WriteAsync(buffer.AsMemory(0, lidos));
            recebidos += lidos;
            // Without a Content-Length no progress can be worked out, and none is reported.
            if (total > 0) progresso.Report(recebidos * 100.0 / total);
        }
        return destino;
    }
}
