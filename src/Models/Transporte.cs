/*
 * Keeps the carrier, vehicle and volume data as text; unlike the decimal amounts in Totais, no
 * numeric parsing or formatting is applied here, and every field starts as an empty string.
 */
namespace VisualizadorDanfe.Models;

/// <summary>Transportador, veículo e volumes (transp), como texto do XML.</summary>
public class Transporte
{
    public string Modalidade { get; set; } = "";
    public string Nome { get; set; } = "";
    public string CpfCnpj { get; set; } = "";
    public string InscricaoEstadual { get; set; } = "";
    public string Endereco { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string Uf { get; set; } = "";
    public string Placa { get; set; } = "";
    public string UfPlaca { get; set; } = "";
    public string CodigoAntt { get; set; } = "";
    /// <summary>
    /// Quantidade, PesoBruto and PesoLiquido are strings, so any sum or comparison on them needs
    /// parsing first.
    /// </summary>
    public string Quantidade { get; set; } = "";
    public string Especie { get; set; } = "";
    public string Marca { get; set; } = "";
    public string Numeracao { get; set; } = "";
    public string PesoBruto { get; set; } = "";
    public string PesoLiquido { get; set; } = "";
}
