/*
 * Holds one item of the note and its tax amounts as plain values; ValorTotal and the tax values
 * are stored as given, and nothing here computes them from quantity, price or rates.
 */
namespace VisualizadorDanfe.Models;

/// <summary>Item (det) da nota.</summary>
public class Produto
{
    public string Codigo { get; set; } = "";
    public string Descricao { get; set; } = "";
    public string Ncm { get; set; } = "";
    public string Cfop { get; set; } = "";
    public string Unidade { get; set; } = "";
    public decimal Quantidade { get; set; }
    public decimal ValorUnitario { get; set; }
    public decimal ValorTotal { get; set; }
    public string Cst { get; set; } = "";
    public decimal BaseIcms { get; set; }
    public decimal ValorIcms { get; set; }
    public decimal AliquotaIcms { get; set; }
    public decimal ValorIpi { get; set; }
    public decimal AliquotaIpi { get; set; }
}
