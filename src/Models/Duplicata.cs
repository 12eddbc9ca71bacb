using System.Globalization;

namespace VisualizadorDanfe.Models;

/// <summary>Parcela da cobrança (dup).</summary>
public class Duplicata
{
    public string Numero { get; set; } = "";
    public string Vencimento { get; set; } = "";
    public decimal Valor { get; set; }

    // listaDuplicatas has no item template, so this text is what the DANFE shows for each item.
    public override string ToString() =>
        $"{Numero}  {Vencimento}  {Valor.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))}";
}
