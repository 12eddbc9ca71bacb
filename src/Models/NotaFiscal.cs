/*
 * Holds one NF-e or NFC-e as read from XML, ready for display: identifying fields stay as strings,
 * amounts are decimals, and nested Empresa, Produto, Totais, Transporte and Duplicata objects
 * carry the grouped parts.
 */
namespace VisualizadorDanfe.Models;

/// <summary>Dados da NF-e / NFC-e lidos do XML, na forma em que o DANFE os mostra.</summary>
public class NotaFiscal
{
    public string ChaveAcesso { get; set; } = "";
    public string NaturezaOperacao { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Serie { get; set; } = "";
    public string Modelo { get; set; } = "";
    public string TipoOperacao { get; set; } = "";
    public string DataEmissao { get; set; } = "";
    public string DataSaidaEntrada { get; set; } = "";
    public string HoraSaida { get; set; } = "";

    public Empresa Emitente { get; set; } = new();
    public string InscricaoMunicipal { get; set; } = "";
    public Empresa Destinatario { get; set; } = new();
    public bool TemLocalEntrega { get; set; }
    /// <summary>
    /// Unlike Emitente and Destinatario, which start as empty objects, LocalEntrega starts null;
    /// TemLocalEntrega is a separate property, not derived from it.
    /// </summary>
    public Empresa? LocalEntrega { get; set; }

    /// <summary>
    /// Produtos and Duplicatas start as empty lists, so a note with no items or installments can be
    /// iterated without a null check.
    /// </summary>
    public List<Produto> Produtos { get; set; } = new();
    public Totais Totais { get; set; } = new();
    public decimal TotalServicos { get; set; }
    public decimal BaseIssqn { get; set; }
    public decimal ValorIssqn { get; set; }
    public Transporte Transporte { get; set; } = new();
    public List<Duplicata> Duplicatas { get; set; } = new();

    public string InformacoesAdicionais { get; set; } = "";
    public string InformacoesFisco { get; set; } = "";
    public string NumeroProtocolo { get; set; } = "";
    public string Situacao { get; set; } = "";
    public string ProtocoloAutorizacao { get; set; } = "";
}
