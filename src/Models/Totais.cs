/*
 * Carries the note's tax and value totals as plain decimals; each starts at zero until set, so an
 * unset total reads as zero, never as blank.
 */
namespace VisualizadorDanfe.Models;

/// <summary>Totais do imposto (ICMSTot).</summary>
public class Totais
{
    public decimal BaseIcms { get; set; }
    public decimal ValorIcms { get; set; }
    public decimal BaseIcmsST { get; set; }
    public decimal ValorIcmsST { get; set; }
    public decimal ValorProdutos { get; set; }
    public decimal ValorFrete { get; set; }
    public decimal ValorSeguro { get; set; }
    public decimal Desconto { get; set; }
    public decimal OutrasDespesas { get; set; }
    public decimal ValorIpi { get; set; }
    public decimal ValorNota { get; set; }
}
