/*
 * Exercises LicencaManager against the licence layers in the user and machine data folders: trial
 * start on first run, trial counted from the oldest layer, expiry, a clock set back, a damaged
 * file, refused keys and revalidation. Gravar writes layers directly using the manager's private
 * key, so each case is set up before any manager runs.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using VisualizadorDanfe.Services;
using Xunit;

namespace VisualizadorDanfe.Tests;

/// <summary>
/// The licence layers are shared files, so these tests run one at a time and each starts and
/// ends with neither file present.
/// </summary>
public class LicencaTests : IDisposable
{
    /// <summary>
    /// Layer 0 is in the per-user local data folder and layer 1 in the machine-wide one; camada
    /// picks the index.
    /// </summary>
    private static readonly string[] Arquivos =
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"CyroTec\VisualizadorDanfe\lic.dat"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"CyroTec\VisualizadorDanfe\lic.dat"),
    };

    public LicencaTests() => Apagar();
    public void Dispose() => Apagar();

    private static void Apagar()
    {
        foreach (var arquivo in Arquivos) File.Delete(arquivo);
    }

    /// <summary>Writes one layer in the envelope's format, as LicencaManager.Salvar writes it.</summary>
    private static void Gravar(string dados, int camada = 0)
    {
        // The key comes from LicencaManager's private static Chave field by reflection; renaming
        // that field makes this line throw.
        var chave = (byte[])typeof(LicencaManager).GetField("Chave", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // Envelope: payload, a pipe and the uppercase hex HMAC-SHA256 of the payload, all XORed
        // byte by byte with the repeating key, then Base64-encoded.
        var hash = Convert.ToHexString(HMACSHA256.HashData(chave, Encoding.UTF8.GetBytes(dados)));
        var bruto = Encoding.UTF8.GetBytes(dados + "|" + hash);
        for (int i = 0; i < bruto.Length; i++) bruto[i] ^= chave[i % chave.Length];
        File.WriteAllText(Arquivos[camada], Convert.ToBase64String(bruto));
    }

    private static void GravarDatas(int diasPrimeira, int diasUltima, int camada = 0) =>
        Gravar($"{DateTime.Today.AddDays(diasPrimeira):yyyy-MM-dd}|{DateTime.Today.AddDays(diasUltima):yyyy-MM-dd}|||0", camada);

    [Fact]
    public void PrimeiraExecucaoComecaOTrialDeSeteDias()
    {
        var licenca = new LicencaManager();
        Assert.Equal(EstadoLicenca.Trial, licenca.Estado);
        Assert.Equal(LicencaManager.DiasTrial, licenca.DiasRestantes);
        Assert.True(licenca.PodeUsar);
        Assert.All(Arquivos, arquivo => Assert.True(File.Exists(arquivo)));

        var segunda = new LicencaManager();
        Assert.Equal((EstadoLicenca.Trial, 7), (segunda.Estado, segunda.DiasRestantes));
        Assert.Equal(licenca.CodigoInstalacao, segunda.CodigoInstalacao);
    }

    [Fact]
    public void TrialContadoPelaDataMaisAntigaVencidoRelogioAtrasadoEArquivoDanificado()
    {
        GravarDatas(-8, -1);
        var vencido = new LicencaManager();
        // A first date eight days back is past the seven-day trial, so no days remain.
        Assert.Equal((EstadoLicenca.Expirado, 0), (vencido.Estado, vencido.DiasRestantes));
        Assert.False(vencido.PodeUsar);

        Apagar();
        // The trial counts from the oldest first date among the layers.
        GravarDatas(-3, -1);
        GravarDatas(-5, -1, camada: 1);
        var emCurso = new LicencaManager();
        // The oldest first date, five days back, leaves 7 - 5 = 2 days.
        Assert.Equal((EstadoLicenca.Trial, 2), (emCurso.Estado, emCurso.DiasRestantes));

        Apagar();
        // The last recorded date is two days ahead of today: the clock was set back.
        GravarDatas(-1, 2);
        var atrasado = new LicencaManager();
        Assert.Equal(EstadoLicenca.Adulterado, atrasado.Estado);
        Assert.False(atrasado.PodeUsar);

        Apagar();
        File.WriteAllText(Arquivos[0], "isto não é um envelope");
        Assert.Equal(EstadoLicenca.Adulterado, new LicencaManager().Estado);
    }

    [Fact]
    public void AtivacaoPorChaveRecusaChaveInventada()
    {
        var licenca = new LicencaManager();
        var inventada = Convert.ToBase64String(new byte[256]);
        Assert.False(licenca.Ativar(inventada, "cliente@exemplo.com.br"));
        // Both a made-up key and an empty key are refused, leaving the state Trial and no saved
        // serial.
        Assert.False(licenca.Ativar(""));
        Assert.Equal(EstadoLicenca.Trial, licenca.Estado);
        Assert.Null(new LicencaManager().Serial);
    }

    [Fact]
    public void RevalidacaoSoMudaComRespostaDoServidor()
    {
        var licenca = new LicencaManager();
        // Without a connection, the server's revocation answer changes nothing.
        licenca.AplicarRevalidacao(conectou: false, revogadoPeloServidor: true);
        Assert.False(licenca.Revogado);

        // Without a valid serial the revocation is recorded but the trial state stays.
        licenca.AplicarRevalidacao(conectou: true, revogadoPeloServidor: true);
        Assert.True(licenca.Revogado);
        Assert.Equal(EstadoLicenca.Trial, licenca.Estado);
        var relida = new LicencaManager();
        Assert.True(relida.Revogado);
        Assert.Equal(EstadoLicenca.Trial, relida.Estado);
    }
}
