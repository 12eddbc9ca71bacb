/*
 * Checks the CT-e path end to end: one authorized sample is detected as CT-e and parsed, and its
 * parties, cargo measures, values, ICMS, linked NF-e keys and protocol are compared with the DACTE
 * text. Small inline documents then cover the toma4 and CT-e OS tomador variants, Simples Nacional
 * ICMS and the error on a non-CT-e XML.
 */
using System.Xml.Linq;
using VisualizadorDanfe.Services;
using Xunit;

namespace VisualizadorDanfe.Tests;

public class CteTests
{
    [Fact]
    public void CteAutorizadoMostraOsValoresDoDacte()
    {
        // As MainWindow.CarregarArquivo does: load, detect, parse.
        var doc = XDocument.Load(NfeTests.Dados("cte-autorizado.xml"));
        Assert.Equal(TipoDocumento.CTe, DetectorDocumento.Detectar(doc));
        var cte = CteParser.Parse(doc);

        // The key keeps only the digits of the Id attribute, so its letter prefix is dropped.
        Assert.Equal("35261299888777000166570010000045671000045678", cte.ChaveAcesso);
        Assert.Equal(("4567", "1", "57", "01", "0", "0"), (cte.Numero, cte.Serie, cte.Modelo, cte.Modal, cte.TipoCte, cte.TipoServico));
        Assert.Equal("11/12/2026 08:00:00", cte.DataEmissao);
        Assert.Equal(("6353", "PRESTACAO DE SERVICO DE TRANSPORTE"), (cte.Cfop, cte.NaturezaOperacao));
        Assert.Equal(("3550308", "SAO PAULO", "SP"), (cte.CodMunicipioInicio, cte.MunicipioInicio, cte.UfInicio));
        Assert.Equal(("3106200", "BELO HORIZONTE", "MG"), (cte.CodMunicipioFim, cte.MunicipioFim, cte.UfFim));

        Assert.Equal("TRANSPORTADORA MODELO LTDA", cte.Emitente.Nome);
        Assert.Equal("1140028922", cte.Emitente.Telefone);
        Assert.Equal("AV DOS TRANSPORTES, 1500", cte.Emitente.EnderecoCompleto);
        Assert.Equal("COMERCIAL EXEMPLO LTDA", cte.Remetente.Nome);
        Assert.Equal("01310-100", cte.Remetente.Cep);
        Assert.Equal("11987654321", cte.Remetente.Telefone);
        Assert.Equal(("ARMAZEM EXPEDIDOR", "GUARULHOS"), (cte.Expedidor.Nome, cte.Expedidor.Municipio));
        Assert.Equal(("CENTRO DE DISTRIBUICAO MG", "CONTAGEM"), (cte.Recebedor.Nome, cte.Recebedor.Municipio));
        Assert.Equal(("LOJA DESTINO SA", "30130-000"), (cte.Destinatario.Nome, cte.Destinatario.Cep));
        // toma3 = 3: the destinatário pays for the service.
        Assert.Same(cte.Destinatario, cte.TomadorEmpresa);

        Assert.Equal(52000.00m, cte.ValorCarga);
        Assert.Equal(("AUTOPECAS", "PALETIZADA"), (cte.ProdutoPredominante, cte.OutrasCaracteristicas));
        // Each tpMed is a key exactly as written, and qCarga uses N4 in pt-BR: a dot groups
        // thousands and a comma precedes four decimals, as in 1.500,0000.
        Assert.Equal(new Dictionary<string, string> { ["PESO BRUTO"] = "1.500,0000", ["M3"] = "3,2500", ["VOLUMES"] = "12,0000" }, cte.Medidas);

        Assert.Equal((1350.00m, 1350.00m), (cte.ValorTotalPrestacao, cte.ValorReceber));
        // Componente.ToString joins name and N2 pt-BR value with two spaces.
        Assert.Equal(new[] { "FRETE PESO  1.234,56", "PEDAGIO  115,44" }, cte.Componentes.Select(c => c.ToString()));
        Assert.Equal(("00", 1350.00m, 12.00m, 162.00m, false), (cte.CstIcms, cte.BaseIcms, cte.AliquotaIcms, cte.ValorIcms, cte.SimplesNacional));

        // Only infNFe elements directly under infDoc are collected, in document order.
        Assert.Equal(new[] { "35261212345678000195550010000012341000012340", "35261212345678000195550010000012351000012356" }, cte.DocumentosNFe);
        Assert.Equal("Entrega agendada\nRecebimento no 1º turno", cte.Observacoes);
        Assert.Equal("44556677", cte.Rntrc);
        Assert.StartsWith("https://consulta.exemplo/cte/qrcode?chCTe=3526", cte.QrCode);
        Assert.Equal("Autorizado o uso do CT-e", cte.Situacao);
        // Protocolo joins nProt and the formatted dhRecbto with " - ".
        Assert.Equal("135260009876543 - 11/12/2026 08:01:10", cte.Protocolo);
    }

    [Fact]
    public void RegrasDoCteParser()
    {
        // toma4 carries its own party inside ide, so the tomador is read from that element, its
        // address included.
        var toma4 = CteParser.Parse(XDocument.Parse("""
            <CTe><infCte Id="CTe1"><ide><toma4><toma>4</toma><CNPJ>55666777000188</CNPJ><xNome>PAGADOR</xNome><fone>3133335555</fone>
              <enderToma><xLgr>RUA E</xLgr><xMun>BETIM</xMun><UF>MG</UF></enderToma></toma4></ide>
              <rem><xNome>REMETENTE</xNome></rem></infCte></CTe>
            """));
        Assert.Equal(("PAGADOR", "BETIM", "3133335555"), (toma4.TomadorEmpresa.Nome, toma4.TomadorEmpresa.Municipio, toma4.TomadorEmpresa.Telefone));

        // The CTeOS root and model 67 each lead Detectar to CTeOS; toma sits directly under
        // infCte.
        var os = XDocument.Parse("""
            <CTeOS><infCte Id="CTe2"><ide><mod>67</mod></ide><emit><xNome>EMITENTE</xNome></emit>
              <toma><CNPJ>66777888000199</CNPJ><xNome>CONTRATANTE</xNome><enderToma><xMun>VITORIA</xMun><UF>ES</UF></enderToma></toma>
              <imp><ICMS><ICMSSN><CST>90</CST><indSN>1</indSN></ICMSSN></ICMS></imp></infCte></CTeOS>
            """);
        Assert.Equal(TipoDocumento.CTeOS, DetectorDocumento.Detectar(os));
        var cteOs = CteParser.Parse(os);
        Assert.Equal(("CONTRATANTE", "VITORIA"), (cteOs.TomadorEmpresa.Nome, cteOs.TomadorEmpresa.Municipio));
        // SimplesNacional follows the ICMS group's element name being ICMSSN.
        Assert.True(cteOs.SimplesNacional);
        Assert.Equal("90", cteOs.CstIcms);

        // A document without infCte throws, and the message names the missing element.
        var erro = Assert.Throws<InvalidOperationException>(() => CteParser.Parse(XDocument.Parse("<NFe><infNFe/></NFe>")));
        Assert.Contains("infCte", erro.Message);
    }
}
