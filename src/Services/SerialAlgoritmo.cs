using System.Security.Cryptography;
using System.Text;

namespace VisualizadorDanfe.Services;

/// <summary>
/// Algoritmo de serial/licensing — DO LADO PÚBLICO do app.
///
/// Só contém o ALGORITMO DE VERIFICAÇÃO: cálculo do código de instalação e
/// validação de assinatura. A chave PRIVADA para ASSINAR seriais NÃO está
/// aqui; sem ela ninguém consegue gerar serial.
///
/// Usa RSA-SHA256 do próprio .NET, sem dependência externa.
/// </summary>
public static class SerialAlgoritmo
{
    // Chave pública embutida — segura (não assina). Formato PEM (SPKI).
    private const string ChavePublica = """
-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAi67E17GNA/DsL50I3QcK
yBNr+ex3ZCk1Qc9Wv19VKJx59bM0zlC+HbNV9jsBlShOYbU7sxjmAZ3v2jYbOvur
nnw+yxNUy3yJsjYLGmxtxD9ZdatuSU01zmlNo+gsNQ2jygqLFL8irsA4OR9DekX5
gRpuEim0TRHBvWPwVVrJedKgBw7oQG/teYesUmEGUoB/4LRzDriMaW25zERZpIbV
gIC009GxUFOauXYLePMogeXZptms1TjQ8tk1mcFLlfk+ewhmaUkwyN3aCxx5YhUv
BqphGaCiUTF5fKYfIjSsdq/tu5PMKnG33N/WtxbFvDAYzAATwbdax70tUsNWLeBx
FQIDAQAB
-----END PUBLIC KEY-----
""";

    /// <summary>
    /// 32 symbols, so each character encodes 5 bits, which is why the index is masked with 31.
    /// </summary>
    private const string Base32Chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";   // sem 0/O, 1/I

    /// <summary>Tira espaços/hífens/tabulações, converte pra maiúsculas. Base32 é case-insensitive.</summary>
    public static string NormalizarCodigo(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder();
        // Every non-alphanumeric character is dropped, so "abcd-efgh" becomes "ABCDEFGH".
        foreach (var c in s.ToUpperInvariant())
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        return sb.ToString();
    }

    /// <summary>Converte bytes em código Base32 sem padding, sem caracteres confusos.</summary>
    private static string Base32(byte[] data, int qtdChars)
    {
        var sb = new StringBuilder();
        int buf = 0, left = 0;
        foreach (var b in data)
        {
            // Older bits shift past the top of the int and are lost. Only the lowest bits, still
            // unread (fewer than 13 after a byte is added), are ever used.
            buf = (buf << 8) | b;
            left += 8;
            while (left >= 5)
            {
                left -= 5;
                sb.Append(Base32Chars[(buf >> left) & 31]);
                // Stops as soon as enough characters exist. Twelve characters use 60 bits of the
                // 256-bit hash.
                if (sb.Length >= qtdChars) return sb.ToString();
            }
        }
        while (sb.Length < qtdChars) sb.Append(Base32Chars[0]);
        return sb.ToString();
    }

    /// <summary>Agrupa por quantidade fixa com hífen. Pra exibir legível pro cliente.</summary>
    private static string Agrupar(string s, int tam)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            // With tam 4, "ABCDEFGHJKLM" becomes "ABCD-EFGH-JKLM".
            if (i > 0 && i % tam == 0) sb.Append('-');
            sb.Append(s[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Gera o código de instalação exibido na tela de licença. Derivado de uma
    /// string (ex.: "MACHINE|VOLUME_ID") via SHA256 — estável enquanto a
    /// máquina não mudar. Se o cliente trocar de PC, o código muda, e aí tem
    /// que ativar de novo.
    /// </summary>
    public static string GerarCodigoInstalacao(string idMaquina)
    {
        using var sha = SHA256.Create();
        // The "INST|" prefix is part of the hash input; changing it changes every installation
        // code.
        var h = sha.ComputeHash(Encoding.UTF8.GetBytes($"INST|{idMaquina}"));
        return Agrupar(Base32(h, 12), 4);   // ex.: "ABCD-EFGH-JKLM"
    }

    /// <summary>
    /// Valida a serial contra o código de instalação. Formato: base64 da
    /// assinatura RSA-SHA256 (PKCS#1) de "SERIAL|" + código normalizado.
    /// </summary>
    public static bool ValidarSerial(string codigoInstalacao, string serial)
    {
        if (string.IsNullOrWhiteSpace(serial)) return false;
        try
        {
            // The code is normalized, so its hyphens and letter case don't affect the check. The
            // signer must sign exactly "SERIAL|" plus the normalized code.
            var assinado = Encoding.UTF8.GetBytes($"SERIAL|{NormalizarCodigo(codigoInstalacao)}");
            // Input that isn't Base64 throws and ends as false in the catch.
            var sig = Convert.FromBase64String(serial.Trim());
            using var rsa = RSA.Create();
            rsa.ImportFromPem(ChavePublica);
            return rsa.VerifyData(assinado, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }
}
