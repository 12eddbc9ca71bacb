using System.Globalization;
using System.Xml.Linq;
using VisualizadorDanfe.Models;
using static VisualizadorDanfe.Services.NfeParser;

namespace VisualizadorDanfe.Services;

/// <summary>
/// Leitura dos elementos necessários do XML do CT-e / CT-e OS, pelo nome local do elemento
/// (mesmos utilitários do <see cref="NfeParser"/>) — com ou sem o envelope cteProc.
/// </summary>
public static class CteParser
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    public static ConhecimentoTransporte Parse(XDocument doc)
    {
        var infCte = Buscar(doc.Root, "infCte")
            ?? throw new InvalidOperationException("XML inválido: elemento <infCte> não encontrado. Confirme que é um XML de CT-e.");

        var cte = new ConhecimentoTransporte();
        var idAtributo = infCte.Attribute("Id")?.Value ?? "";
        cte.ChaveAcesso = new string(idAtributo.Where(char.IsDigit).ToArray());

        // Identificação
        var ide = Buscar(infCte, "ide");
        if (ide != null)
        {
            cte.Numero = Texto(ide, "nCT");
            cte.Serie = Texto(ide, "serie");
            cte.Modelo = Texto(ide, "mod");
            cte.DataEmissao = FormatarData(Texto(ide, "dhEmi"));
            cte.Modal = Texto(ide, "modal");
            cte.TipoCte = Texto(ide, "tpCTe");
            cte.TipoServico = Texto(ide, "tpServ");
            cte.Cfop = Texto(ide, "CFOP");
            cte.NaturezaOperacao = Texto(ide, "natOp");
            cte.CodMunicipioInicio = Texto(ide, "cMunIni");
            cte.MunicipioInicio = Texto(ide, "xMunIni");
            cte.UfInicio = Texto(ide, "UFIni");
            cte.CodMunicipioFim = Texto(ide, "cMunFim");
            cte.MunicipioFim = Texto(ide, "xMunFim");
            cte.UfFim = Texto(ide, "UFFim");
        }

        // Partes
        cte.Emitente = LerEmpresa(Buscar(infCte, "emit"));
        cte.Remetente = LerEmpresa(Buscar(infCte, "rem"));
        cte.Destinatario = LerEmpresa(Buscar(infCte, "dest"));
        cte.Expedidor = LerEmpresa(Buscar(infCte, "exped"));
        cte.Recebedor = LerEmpresa(Buscar(infCte, "receb"));
        cte.TomadorEmpresa = LerTomador(infCte, ide, cte);

        // Carga
        var infCarga = Buscar(infCte, "infCarga");
        if (infCarga != null)
        {
            cte.ValorCarga = Decimal(infCarga, "vCarga");
            cte.ProdutoPredominante = Texto(infCarga, "proPred");
            cte.OutrasCaracteristicas = Texto(infCarga, "xOutCat");
            // The key is tpMed as written, since DacteView looks labels up exactly; the first
            // infQ of a label wins.
            foreach (var infQ in Todos(infCarga, "infQ"))
                cte.Medidas.TryAdd(Texto(infQ, "tpMed"), Decimal(infQ, "qCarga").ToString("N4", PtBr));
        }

        // Valores da prestação
        var vPrest = Buscar(infCte, "vPrest");
        if (vPrest != null)
        {
            cte.ValorTotalPrestacao = Decimal(vPrest, "vTPrest");
            cte.ValorReceber = Decimal(vPrest, "vRec");
            foreach (var comp in Todos(vPrest, "Comp"))
                cte.Componentes.Add(new Componente { Nome = Texto(comp, "xNome"), Valor = Decimal(comp, "vComp") });
        }

        // ICMS: a single group child whose name varies by tax situation (ICMS00, ICMS20, ICMSSN...).
        var icms = Buscar(Buscar(infCte, "imp"), "ICMS")?.Elements().FirstOrDefault();
        if (icms != null)
        {
            cte.CstIcms = Texto(icms, "CST");
            cte.BaseIcms = Decimal(icms, "vBC");
            cte.AliquotaIcms = Decimal(icms, "pICMS");
            cte.ValorIcms = Decimal(icms, "vICMS");
            cte.SimplesNacional = icms.Name.LocalName == "ICMSSN";
        }

        // Documentos originários (NF-e)
        foreach (var infNFe in Todos(infCte, "infNFe").Where(x => x.Parent?.Name.LocalName == "infDoc"))
            cte.DocumentosNFe.Add(Texto(infNFe, "chave"));

        var compl = Buscar(infCte, "compl");
        if (compl != null) cte.Observacoes = NormalizarQuebras(Texto(compl, "xObs"));
        var rodo = Buscar(infCte, "rodo");
        if (rodo != null) cte.Rntrc = Texto(rodo, "RNTRC");
        // infCTeSupl is a sibling of infCte, so it is searched from the root.
        var supl = Buscar(doc.Root, "infCTeSupl");
        if (supl != null) cte.QrCode = Texto(supl, "qrCodCTe");

        // Protocolo de autorização (disponível em cteProc)
        var protCTe = Buscar(doc.Root, "protCTe");
        if (protCTe != null)
        {
            cte.Situacao = Texto(protCTe, "xMotivo");
            var nProt = Texto(protCTe, "nProt");
            // Left empty when there is no protocol number, so no lone " - date" is shown.
            cte.Protocolo = string.IsNullOrEmpty(nProt) ? "" : $"{nProt} - {FormatarData(Texto(protCTe, "dhRecbto"))}";
        }

        return cte;
    }

    /// <summary>
    /// Tomador do serviço: toma3 aponta uma das partes (0 remetente, 1 expedidor, 2 recebedor,
    /// 3 destinatário); toma4 é uma parte própria; no CT-e OS é o elemento toma sob infCte.
    /// </summary>
    private static Empresa LerTomador(XElement infCte, XElement? ide, ConhecimentoTransporte cte)
    {
        var toma3 = Buscar(ide, "toma3") ?? Buscar(ide, "toma03");
        if (toma3 != null)
        {
            return Texto(toma3, "toma") switch
            {
                "0" => cte.Remetente,
                "1" => cte.Expedidor,
                "2" => cte.Recebedor,
                "3" => cte.Destinatario,
                _ => new Empresa()
            };
        }
        var toma4 = Buscar(ide, "toma4") ?? Buscar(ide, "toma04");
        return LerEmpresa(toma4 ?? infCte.Elements().FirstOrDefault(x => x.Name.LocalName == "toma"));
    }
}
