using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace VisualizadorDanfe.Services;

/// <summary>
/// Controle local de licença: trial de 7 dias + ativação com serial.
///
/// Armazenamento em camadas, TODAS com o mesmo envelope (dados + HMAC):
///   - AppData do usuário  (%LocalAppData%\...\lic.dat)   — não exige admin
///   - ProgramData          (C:\ProgramData\...\lic.dat)  — sobrevive ao uninstall
/// Cada camada guarda o histórico completo (mais antiga/mais nova/serial). Ao ler
/// várias camadas, leva-se a data mais antiga entre todas e a data mais recente
/// entre todas. Se o relógio estiver mais de 24h antes da data mais recente, ou
/// se uma camada estiver corrompida, o trial é tratado como adulterado.
/// Cliente ATIVADO (serial assinado válido) não é punido.
///
/// A revogação vinda do servidor é aplicada por <see cref="AplicarRevalidacao"/> e
/// fica gravada nas camadas até a próxima checagem online.
/// </summary>
public class LicencaManager
{
    // Chave do HMAC e do XOR — não é segurança forte, é só pra um .dat
    // rabiscado à mão não ser aceito.
    private static readonly byte[] Chave = Encoding.UTF8.GetBytes("<HMAC_KEY>");

    /// <summary>
    /// Elapsed days are counted from the oldest recorded date. Three days after it, 7 - 3 = 4 days
    /// remain; from day 7 on it is 0 and the state becomes Expirado.
    /// </summary>
    public const int DiasTrial = 7;

    /// <summary>
    /// Oldest first-use date across all layers. Every save writes it back, so each layer carries
    /// the full history.
    /// </summary>
    private DateTime _primeira;
    /// <summary>
    /// Most recent date seen across all layers. It is compared with today's date to detect a clock
    /// set backwards.
    /// </summary>
    private DateTime _ultima;

    public EstadoLicenca Estado { get; private set; }
    /// <summary>Dias restantes (só faz sentido em Trial).</summary>
    public int DiasRestantes { get; private set; }
    public string CodigoInstalacao { get; }
    public string? Serial { get; private set; }
    public string? Email { get; private set; }
    /// <summary>
    /// Servidor avisou que pediu liberação desta instalação. A serial não é excluída;
    /// com serial válido, <see cref="Estado"/> vira <see cref="EstadoLicenca.Revogado"/>.
    /// </summary>
    public bool Revogado { get; private set; }
    /// <summary>"Pode usar o app" = Trial com dias sobrando OU Ativado.</summary>
    public bool PodeUsar => Estado == EstadoLicenca.Trial || Estado == EstadoLicenca.Ativado;
    public bool TemSerialValido => !string.IsNullOrEmpty(Serial)
        && SerialAlgoritmo.ValidarSerial(CodigoInstalacao, Serial!);

    public LicencaManager()
    {
        // The installation code must exist before Carregar, because serial validation is checked
        // against it.
        CodigoInstalacao = SerialAlgoritmo.GerarCodigoInstalacao(ObterIdMaquina());
        Carregar();
    }

    // ============================================================
    // INICIALIZAÇÃO / VERIFICAÇÃO
    // ============================================================

    private void Carregar()
    {
        var hoje = DateTime.Today;

        // Junta as camadas válidas: data mais antiga (primeira) e mais recente (ultima)
        // entre todas; serial, e-mail e flag 'revogado' de qualquer camada.
        // Camada ilegível ou com HMAC inválido conta como adulteração.
        DateTime? minPrimeira = null, maxUltima = null;
        string? serialEncontrado = null;
        string? emailEncontrado = null;
        bool revogadoEncontrado = false;   // flag 'revogado' de qualquer camada
        // Set when a layer file exists but can't be decoded or fails its HMAC, and later when the
        // clock check trips. It only matters on the trial path; a valid serial returns before it
        // is looked at.
        bool camadaNaoPrasada = false;

        foreach (var caminho in Locais())
        {
            var dados = LerArquivo(caminho);
            // A missing file is not tampering. On first run neither layer exists.
            if (dados == null) continue;
            if (!dados.Value.Valid) { camadaNaoPrasada = true; continue; }

            if (minPrimeira == null || dados.Value.Primeira < minPrimeira)
                minPrimeira = dados.Value.Primeira;
            if (maxUltima == null || dados.Value.Ultima > maxUltima)
                maxUltima = dados.Value.Ultima;
            // If more than one layer holds a serial, the last one read wins. Salvar writes the
            // same payload everywhere, so they normally match.
            if (!string.IsNullOrEmpty(dados.Value.Serial)) serialEncontrado = dados.Value.Serial;
            if (!string.IsNullOrEmpty(dados.Value.Email)) emailEncontrado = dados.Value.Email;
            if (dados.Value.Revogado) revogadoEncontrado = true;
        }

        // With no readable layer the trial starts today.
        _primeira = minPrimeira ?? hoje;
        _ultima = maxUltima ?? hoje;
        Email = emailEncontrado;
        Revogado = revogadoEncontrado;

        // 1) Serial válido → ATIVADO (a revalidação do servidor pode mudar o estado depois —
        //    ver AplicarRevalidacao; aqui só registra o que está gravado no .dat).
        if (!string.IsNullOrEmpty(serialEncontrado) && SerialAlgoritmo.ValidarSerial(CodigoInstalacao, serialEncontrado!))
        {
            Serial = serialEncontrado;
            DiasRestantes = 0;
            if (revogadoEncontrado)
            {
                // Servidor já tinha pedido liberação numa abertura anterior. A serial
                // é mantida, mas o estado fica "Revogado" até a próxima checagem.
                Estado = EstadoLicenca.Revogado;
                // Saving rewrites every layer, which recreates a layer that was deleted.
                Salvar();
                return;
            }
            Estado = EstadoLicenca.Ativado;
            // Atualiza ultima pra manter rastro
            if (hoje > _ultima) _ultima = hoje;
            Salvar();
            return;
        }

        // 2) Sem serial (ou inválido). Continua trial.
        // Adulteração: relógio mais de 24h antes da data mais recente gravada.
        if (hoje < _ultima.AddDays(-1)) camadaNaoPrasada = true;

        // This returns without Salvar, so a damaged layer stays as it is and the state is worked
        // out again on the next start.
        if (camadaNaoPrasada)
        {
            Estado = EstadoLicenca.Adulterado;
            DiasRestantes = 0;
            return;
        }

        // "hoje" estar antes de "primeira" (mais antiga entre todas) é tratado como fuso
        // horário — não conta como adulteração.
        if (hoje > _ultima) _ultima = hoje;

        // Days are whole calendar days between two midnights. A first date 3 days back gives
        // decorridos = 3.
        var decorridos = (hoje - _primeira).Days;
        DiasRestantes = Math.Max(0, DiasTrial - decorridos);
        Estado = DiasRestantes > 0 ? EstadoLicenca.Trial : EstadoLicenca.Expirado;
        Salvar();
    }

    /// <summary>Tenta ativar com <paramref name="serialDigitado"/>. Retorna false se a serial não bate.</summary>
    public bool Ativar(string serialDigitado, string? email = null)
    {
        // ValidarSerial trims the input itself, so the value stored below is the trimmed form of
        // the same serial.
        if (!SerialAlgoritmo.ValidarSerial(CodigoInstalacao, serialDigitado)) return false;
        Serial = serialDigitado.Trim();
        if (!string.IsNullOrWhiteSpace(email)) Email = email!.Trim();
        // A new activation clears any earlier revocation flag.
        Revogado = false;
        Estado = EstadoLicenca.Ativado;
        DiasRestantes = 0;
        Salvar();
        return true;
    }

    /// <summary>
    /// Aplica o resultado da checagem de revogação no estado de licença e persiste o flag 'revogado'.
    /// Nunca apaga a serial. Com revogação e serial válido, vira <see cref="EstadoLicenca.Revogado"/>;
    /// sem revogação, volta a <see cref="EstadoLicenca.Ativado"/> se a serial for válida.
    /// </summary>
    /// <param name="conectou">false = falha de internet/erro — não mexe em nada (mantém o que estava).</param>
    /// <param name="revogadoPeloServidor">true = servidor pediu liberação</param>
    public void AplicarRevalidacao(bool conectou, bool revogadoPeloServidor)
    {
        if (!conectou) return;   // sem internet: mantém o que está gravado
        if (revogadoPeloServidor)
        {
            Revogado = true;
            // Serial válido + revogação: estado fica REVOGADO, e o serial continua guardado.
            if (TemSerialValido) Estado = EstadoLicenca.Revogado;
            DiasRestantes = 0;
            Salvar();
            return;
        }
        // Sem revogação, restaura Ativado se tiver serial válido.
        if (Revogado)
        {
            Revogado = false;
            // Only reached when a revocation was recorded before and the server no longer reports
            // it.
            if (TemSerialValido) Estado = EstadoLicenca.Ativado;
            Salvar();
        }
    }

    /// <summary>
    /// Persiste o histórico (primeira, ultima, serial, email, revogado) no envelope
    /// (XOR + HMAC), em TODAS as pastas: %LocalAppData% (sem admin) e
    /// %ProgramData% (sobrevive à reinstalação). Payload é idêntico — assim, ao ler,
    /// compara datas entre as camadas pra decidir.
    /// </summary>
    private void Salvar()
    {
        // The field order must match the indexes read in LerArquivo. Dates keep day precision
        // only, for example "2024-03-05".
        var dados = $"{_primeira:yyyy-MM-dd}|{_ultima:yyyy-MM-dd}|{Serial ?? ""}|{Email ?? ""}|{(Revogado ? "1" : "0")}";
        using var hmac = new HMACSHA256(Chave);
        // The HMAC covers only the plain fields. It is appended after a final pipe, which is why
        // LerArquivo splits at the last '|'.
        var hashHex = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(dados)));
        var bruto = Encoding.UTF8.GetBytes(dados + "|" + hashHex);
        // Base64 keeps the XOR output, which can hold any byte, as plain text in the file.
        var codificado = Convert.ToBase64String(Xor(bruto));

        foreach (var caminho in Locais())
        {
            try
            {
                // Has no effect if the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
                File.WriteAllText(caminho, codificado);
            }
            catch { /* sem permissão? fica só a camada que conseguiu */ }
        }
    }

    /// <summary>
    /// Lê uma camada e valida formato+hash. Retorna null se o arquivo não existe.
    /// Retorna tupla com Valid=false se o conteúdo está malformado.
    /// </summary>
    private (bool Valid, DateTime Primeira, DateTime Ultima, string? Serial, string? Email, bool Revogado)? LerArquivo(string caminho)
    {
        try
        {
            if (!File.Exists(caminho)) return null;
            var textoCod = File.ReadAllText(caminho).Trim();
            // Text that isn't Base64 throws here and ends in the catch as Valid=false.
            var bruto = Xor(Convert.FromBase64String(textoCod));
            var texto = Encoding.UTF8.GetString(bruto);
            var ultimoPipe = texto.LastIndexOf('|');
            if (ultimoPipe < 0) return (false, default, default, null, null, false);

            var dados = texto[..ultimoPipe];
            var hash = texto[(ultimoPipe + 1)..];
            using var h = new HMACSHA256(Chave);
            var hashEsperado = Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(dados)));
            // ToHexString produces upper case; the comparison also accepts lower case.
            if (!string.Equals(hash, hashEsperado, StringComparison.OrdinalIgnoreCase))
                return (false, default, default, null, null, false);

            var partes = dados.Split('|');
            var primeira = DateTime.ParseExact(partes[0], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var ultima = DateTime.ParseExact(partes[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Files with fewer fields are still accepted. Missing serial and e-mail become empty
            // and revogado becomes false.
            var serial = partes.Length > 2 ? partes[2] : "";
            var email = partes.Length > 3 ? partes[3] : "";
            var revogado = partes.Length > 4 && partes[4] == "1";
            return (true, primeira, ultima, serial, email, revogado);
        }
        catch
        {
            return (false, default, default, null, null, false);
        }
    }

    /// <summary>Xor simétrico com a chave — só obscurece o conteúdo, não é criptografia.</summary>
    private static byte[] Xor(byte[] data)
    {
        var outData = new byte[data.Length];
        // The key repeats every Chave.Length bytes. Applying the XOR twice gives back the input,
        // so the same function encodes and decodes.
        for (int i = 0; i < data.Length; i++) outData[i] = (byte)(data[i] ^ Chave[i % Chave.Length]);
        return outData;
    }

    /// <summary>
    /// Lista de pastas em que a licença é guardada:
    ///   1. %LocalAppData%  — não exige admin
    ///   2. %ProgramData%    — sobrevive ao uninstall
    /// </summary>
    private static IEnumerable<string> Locais()
    {
        // The order of layers doesn't change the result, because Carregar merges them by min/max.
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   @"CyroTec\VisualizadorDanfe\lic.dat");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                   @"CyroTec\VisualizadorDanfe\lic.dat");
    }

    /// <summary>
    /// Identifica a máquina pela combinação do nome da máquina com o número de série
    /// do volume do sistema. Identifica só a máquina, não o usuário.
    /// </summary>
    private static string ObterIdMaquina()
    {
        // If the call fails, the serial stays 0 and the id ends in "00000000".
        uint serial = 0;
        try
        {
            // Número de série (32 bits) do volume onde está a pasta do sistema.
            GetVolumeInformation(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\",
                                  null, 0, out serial,
                                  out _, out _, null, 0);
        }
        catch { }
        // Example: "PC01|1A2B3C4D". Renaming the machine or formatting the system volume changes
        // the installation code.
        return $"{Environment.MachineName}|{serial:X8}";
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool GetVolumeInformation(
        string rootPathName,
        StringBuilder? volumeNameBuffer, int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maximumComponentLength,
        out uint fileSystemFlags,
        StringBuilder? fileSystemNameBuffer, int fileSystemNameSize);
}
