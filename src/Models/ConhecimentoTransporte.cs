using System.Globalization;

namespace VisualizadorDanfe.Models;

/// <summary>Dados do CT-e / CT-e OS lidos do XML, na forma em que o DACTE os mostra.</summary>
public class ConhecimentoTransporte
{
    public string ChaveAcesso { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Serie { get; set; } = "";
    public string Modelo { get; set; } = "";
    public string DataEmissao { get; set; } = "";
    public string Modal { get; set; } = "";
    public string TipoCte { get; set; } = "";
    public string TipoServico { get; set; } = "";
    public string Cfop { get; set; } = "";
    public string NaturezaOperacao { get; set; } = "";
    public string CodMunicipioInicio { get; set; } = "";
    public string MunicipioInicio { get; set; } = "";
    public string UfInicio { get; set; } = "";
    public string CodMunicipioFim { get; set; } = "";
    public string MunicipioFim { get; set; } = "";
    public string UfFim { get; set; } = "";

    public Empresa Emitente { get; set; } = new();
    public Empresa Remetente { get; set; } = new();
    public Empresa Destinatario { get; set; } = new();
    public Empresa Expedidor { get; set; } = new();
    public Empresa Recebedor { get; set; } = new();
    public Empresa TomadorEmpresa { get; set; } = new();

    public decimal ValorCarga { get; set; }
    public string ProdutoPredominante { get; set; } = "";
    public string OutrasCaracteristicas { get; set; } = "";
    /// <summary>Quantidades da carga por tipo de medida (tpMed), já formatadas em pt-BR.</summary>
    public Dictionary<string, string> Medidas { get; set; } = new();

    public decimal ValorTotalPrestacao { get; set; }
    public decimal ValorReceber { get; set; }
    public List<Componente> Componentes { get; set; } = new();

    public string CstIcms { get; set; } = "";
    public decimal BaseIcms { get; set; }
    public decimal AliquotaIcms { get; set; }
    public decimal ValorIcms { get; set; }
    public bool SimplesNacional { get; set; }

    public List<string> DocumentosNFe { get; set; } = new();
    public string Observacoes { get; set; } = "";
    public string Rntrc { get; set; } = "";
    public string QrCode { get; set; } = "";
    public string Situacao { get; set; } = "";
    public string Protocolo { get; set; } = "";
}

/// <summary>Componente do valor da prestação (Comp).</summary>
public class Componente
{
    public string Nome { get; set; } = "";
    public decimal Valor { get; set; }

    // listaComponentes has no item template, so this text is what the DACTE shows for each item.
    public override string ToString() =>
        $"{Nome}  {Valor.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))}";
}
