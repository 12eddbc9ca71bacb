namespace VisualizadorDanfe.Services;

/// <summary>Tipo de documento fiscal identificado no XML por <see cref="DetectorDocumento"/>.</summary>
public enum TipoDocumento
{
    Desconhecido,
    NFe,
    NFCe,
    CTe,
    CTeOS,
    MDFe,
    NFSe
}
