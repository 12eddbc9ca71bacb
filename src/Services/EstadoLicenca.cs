namespace VisualizadorDanfe.Services;

/// <summary>Situação da licença calculada pelo <see cref="LicencaManager"/>.</summary>
public enum EstadoLicenca
{
    Trial,
    Expirado,
    Adulterado,
    Ativado,
    Revogado
}
