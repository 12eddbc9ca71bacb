/*
 * Exercises AtivacaoOnline and AtualizacaoOnline through real HTTP calls: a refused activation, a
 * revocation seen on revalidation, the update check with installer download and progress, and the
 * error for a missing file.
 */
using System.Net.Http;
using VisualizadorDanfe.Services;
using Xunit;

namespace VisualizadorDanfe.Tests;

/// <summary>
/// Runs against the stand-in server of stubs/ that .ci/run starts and names in VISUALIZADOR_API;
/// it offers version 99.0.0 and serves Dados/instalador-teste.bin.
/// </summary>
public class OnlineTests
{
    private const string Email = "cliente@exemplo.com.br";

    /// <summary>
    /// Keeps every reported value in order, so the test can read the last one.
    /// </summary>
    private sealed class Progresso : IProgress<double>
    {
        public readonly List<double> Valores = new();
        public void Report(double valor) => Valores.Add(valor);
    }

    [Fact]
    public async Task AtivacaoOnlineRecusadaTrazAMensagemDoServidor()
    {
        // The server refuses this key: no serial comes back, and the message must contain the
        // e-mail that was sent.
        var resultado = await AtivacaoOnline.AtivarAsync("ABCD-EFGH-JKLM", Email);
        Assert.False(resultado.Ok);
        Assert.Null(resultado.Serial);
        Assert.Contains(Email, resultado.Mensagem);
    }

    [Fact]
    public async Task RevalidacaoRecebeARevogacao()
    {
        // Conectou and Revogado are separate flags. Here the call must both reach the server
        // within eight seconds and learn that the key is revoked.
        var verificacao = await AtivacaoOnline.VerificarAsync("ABCD-EFGH-JKLM", Email, TimeSpan.FromSeconds(8));
        Assert.True(verificacao.Conectou);
        Assert.True(verificacao.Revogado);
    }

    [Fact]
    public async Task AtualizacaoEncontraEBaixaOInstalador()
    {
        var info = await AtualizacaoOnline.VerificarAsync();
        Assert.NotNull(info);
        Assert.Equal("99.0.0", info!.Versao);
        Assert.False(info.Obrigatoria);
        // Only the file name at the end of the URL is fixed, so the host part may vary.
        Assert.EndsWith("/instalador-teste.bin", info.Url);

        var progresso = new Progresso();
        var destino = await AtualizacaoOnline.BaixarInstaladorAsync(info.Url, progresso);
        // The downloaded file must match the fixture byte for byte; the test deletes the returned
        // path afterwards.
        Assert.Equal(File.ReadAllBytes(NfeTests.Dados("instalador-teste.bin")), File.ReadAllBytes(destino));
        // Progress is reported in percent, and the final report must be exactly 100.
        Assert.Equal(100, progresso.Valores[^1]);
        File.Delete(destino);
    }

    [Fact]
    public async Task DownloadInexistenteLancaErro()
    {
        // The URL is built on the same API base, and a path the server lacks must raise
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(
            () => AtualizacaoOnline.BaixarInstaladorAsync(AtivacaoOnline.UrlApi + "/nao-existe.exe", new Progresso()));
    }
}
