using System.Xml.Linq;
using static VisualizadorDanfe.Services.NfeParser;

namespace VisualizadorDanfe.Services;

/// <summary>
/// Identifica o tipo de documento fiscal pelo nome local dos elementos, ignorando namespace e
/// prefixo — vale para o XML bruto e para o autorizado (nfeProc, cteProc...).
/// </summary>
public static class DetectorDocumento
{
    public static TipoDocumento Detectar(XDocument doc)
    {
        var raiz = doc.Root;
        if (raiz == null) return TipoDocumento.Desconhecido;

        // A CT-e lists the NF-e it carries as infDoc/infNFe, so infCte is looked for first.
        var infCte = Buscar(raiz, "infCte");
        if (infCte != null)
            return raiz.Name.LocalName is "CTeOS" or "cteOSProc" || Modelo(infCte) == "67"
                ? TipoDocumento.CTeOS : TipoDocumento.CTe;

        var infNFe = Buscar(raiz, "infNFe");
        if (infNFe != null)
            // Model 65 is the consumer note (NFC-e); any other model is read as NF-e.
            return Modelo(infNFe) == "65" ? TipoDocumento.NFCe : TipoDocumento.NFe;

        if (Buscar(raiz, "infMDFe") != null) return TipoDocumento.MDFe;

        // Each city uses its own NFS-e layout; they share only "nfse" in some element name
        // (CompNfse, InfNfse, infNFSe...).
        if (raiz.DescendantsAndSelf().Any(x => x.Name.LocalName.Contains("nfse", StringComparison.OrdinalIgnoreCase)))
            return TipoDocumento.NFSe;

        return TipoDocumento.Desconhecido;
    }

    private static string Modelo(XElement inf)
    {
        var ide = Buscar(inf, "ide");
        return ide != null ? Texto(ide, "mod") : "";
    }
}
