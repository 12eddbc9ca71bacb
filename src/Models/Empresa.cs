namespace VisualizadorDanfe.Models;

/// <summary>Emitente, destinatário, local de entrega ou parte de um CT-e.</summary>
public class Empresa
{
    public string CpfCnpj { get; set; } = "";
    public string Nome { get; set; } = "";
    public string NomeFantasia { get; set; } = "";
    public string InscricaoEstadual { get; set; } = "";
    public string InscricaoEstadualST { get; set; } = "";
    public string Logradouro { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Complemento { get; set; } = "";
    public string Bairro { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string Uf { get; set; } = "";
    public string Cep { get; set; } = "";
    public string Telefone { get; set; } = "";

    /// <summary>Logradouro, número e complemento, sem as partes vazias (ex.: "Rua A, 100 - Sala 2").</summary>
    public string EnderecoCompleto
    {
        get
        {
            var texto = string.Join(", ", new[] { Logradouro, Numero }.Where(p => !string.IsNullOrWhiteSpace(p)));
            if (string.IsNullOrWhiteSpace(Complemento)) return texto;
            return texto.Length == 0 ? Complemento : texto + " - " + Complemento;
        }
    }
}
