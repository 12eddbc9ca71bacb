/*
 * Checks the path the viewer takes with an XML file: it is loaded, DetectorDocumento decides what
 * kind of document it is, and NfeParser turns an NF-e into the object whose text and decimal
 * fields fill the DANFE. One fixture file is checked field by field. A table of small inline
 * documents checks each detected kind. A short hand-written nfeProc pins the parser's rules for a
 * missing infNFe, CEPs, local times, free text and the protocol line.
 */
using System.Xml.Linq;
using VisualizadorDanfe.Services;
using Xunit;

namespace VisualizadorDanfe.Tests;

public class NfeTests
{
    /// <summary>
    /// Resolves fixture files under AppContext.BaseDirectory, so the Dados folder must be copied
    /// next to the test binaries; OnlineTests also uses this to find the installer fixture.
    /// </summary>
    internal static string Dados(string nome) => Path.Combine(AppContext.BaseDirectory, "Dados", nome);

    [Fact]
    public void NfeAutorizadaMostraOsValoresDoDanfe()
    {
        // As MainWindow.CarregarArquivo does: load, detect, parse.
        var doc = XDocument.Load(Dados("nfe-autorizada.xml"));
        // Detection must say NFe before parsing, or this test would not follow the viewer's real
        // path.
        Assert.Equal(TipoDocumento.NFe, DetectorDocumento.Detectar(doc));
        var nf = NfeParser.Parse(doc);

        Assert.Equal("35261212345678000195550010000012341000012340", nf.ChaveAcesso);
        Assert.Equal("1234", nf.Numero);
        Assert.Equal("1", nf.Serie);
        Assert.Equal("VENDA DE MERCADORIA", nf.NaturezaOperacao);
        // Dates come back as dd/MM/yyyy HH:mm:ss text, not as DateTime values.
        Assert.Equal("10/12/2026 09:30:00", nf.DataEmissao);
        Assert.Equal("10/12/2026 14:15:00", nf.DataSaidaEntrada);
        // HoraSaida holds only the time part of the departure date and time.
        Assert.Equal("14:15:00", nf.HoraSaida);

        Assert.Equal("COMERCIAL EXEMPLO LTDA", nf.Emitente.Nome);
        Assert.Equal("RUA DAS FLORES, 100 - SALA 2", nf.Emitente.EnderecoCompleto);
        Assert.Equal("01310-100", nf.Emitente.Cep);
        Assert.Equal("1133334444", nf.Emitente.Telefone);
        Assert.Equal("111222333444", nf.Emitente.InscricaoEstadual);
        Assert.Equal("98765", nf.InscricaoMunicipal);
        Assert.Equal("MARIA DA SILVA", nf.Destinatario.Nome);
        Assert.Equal("12345678901", nf.Destinatario.CpfCnpj);
        Assert.Equal("AV BRASIL, 500", nf.Destinatario.EnderecoCompleto);
        Assert.True(nf.TemLocalEntrega);
        Assert.Equal("DEPOSITO CENTRAL", nf.LocalEntrega!.Nome);
        Assert.Equal("13200-000", nf.LocalEntrega.Cep);

        Assert.Equal(2, nf.Produtos.Count);
        var (tributado, simples) = (nf.Produtos[0], nf.Produtos[1]);
        // Comparing tuples checks several fields in one assertion, and a failure shows the whole
        // expected and actual group.
        Assert.Equal(("A-01", "00", 18.00m, 4.50m, 1.25m), (tributado.Codigo, tributado.Cst, tributado.AliquotaIcms, tributado.ValorIcms, tributado.ValorIpi));
        // The second item, with CST "102", is expected to carry a zero ICMS value.
        Assert.Equal(("ARRUELA LISA", "102", 2m, 2000.00m, 0m), (simples.Descricao, simples.Cst, simples.Quantidade, simples.ValorTotal, simples.ValorIcms));

        Assert.Equal(2025.00m, nf.Totais.ValorProdutos);
        Assert.Equal(30.00m, nf.Totais.ValorFrete);
        Assert.Equal(5.00m, nf.Totais.Desconto);
        // The expected figures agree: 2025.00 products + 30.00 freight − 5.00 discount + 1.25 IPI
        // of the first item = 2051.25.
        Assert.Equal(2051.25m, nf.Totais.ValorNota);

        Assert.Equal("0", nf.Transporte.Modalidade);
        Assert.Equal("TRANSPORTES RAPIDOS", nf.Transporte.Nome);
        Assert.Equal("SP", nf.Transporte.Uf);
        Assert.Equal(("ABC1D23", "MG", "12345678"), (nf.Transporte.Placa, nf.Transporte.UfPlaca, nf.Transporte.CodigoAntt));
        Assert.Equal(("3", "CAIXA", "42.500", "40.000"), (nf.Transporte.Quantidade, nf.Transporte.Especie, nf.Transporte.PesoBruto, nf.Transporte.PesoLiquido));

        // Each duplicata prints its number, due date and value in Brazilian format, separated by
        // two spaces; 1,025.63 + 1,025.62 = 2,051.25, the note total.
        Assert.Equal(new[] { "001  10/01/2027 00:00:00  1.025,63", "002  10/02/2027 00:00:00  1.025,62" },
                     nf.Duplicatas.Select(d => d.ToString()));
        // Lines of the additional information are joined with a bare \n.
        Assert.Equal("Pedido 778\nEntregar no 2º andar", nf.InformacoesAdicionais);
        Assert.Equal("DOCUMENTO EMITIDO POR ME OU EPP", nf.InformacoesFisco);
        Assert.Equal("Autorizado o uso da NF-e", nf.Situacao);
        Assert.Equal("135260000123456 - 10/12/2026 09:31:05", nf.ProtocoloAutorizacao);
    }

    /// <summary>
    /// The cases vary the root name, wrapping proc elements, namespaces and mod. An NFe root with
    /// mod 65 must yield NFCe, a prefixed NFSe namespace must still be recognized, and an unknown
    /// root yields Desconhecido instead of an exception.
    /// </summary>
    [Theory]
    [InlineData("<NFe xmlns='http://www.portalfiscal.inf.br/nfe'><infNFe><ide><mod>65</mod></ide></infNFe></NFe>", TipoDocumento.NFCe)]
    [InlineData("<cteProc><CTe><infCte><ide><mod>57</mod></ide></infCte></CTe></cteProc>", TipoDocumento.CTe)]
    [InlineData("<CTeOS><infCte><ide><mod>67</mod></ide></infCte></CTeOS>", TipoDocumento.CTeOS)]
    [InlineData("<mdfeProc><MDFe><infMDFe/></MDFe></mdfeProc>", TipoDocumento.MDFe)]
    [InlineData("<ns:CompNfse xmlns:ns='urn:exemplo:nfse'><ns:Nfse/></ns:CompNfse>", TipoDocumento.NFSe)]
    [InlineData("<pedido><item/></pedido>", TipoDocumento.Desconhecido)]
    public void DetectaCadaTipoDeDocumento(string xml, TipoDocumento esperado)
    {
        Assert.Equal(esperado, DetectorDocumento.Detectar(XDocument.Parse(xml)));
    }

    [Fact]
    public void RegrasDoNfeParser()
    {
        // A document with no infNFe must throw, and the message must name the missing element.
        var erro = Assert.Throws<InvalidOperationException>(() => NfeParser.Parse(XDocument.Parse("<CTe><infCte/></CTe>")));
        Assert.Contains("infNFe", erro.Message);

        var nf = NfeParser.Parse(XDocument.Parse("""
            <nfeProc><NFe><infNFe Id="NFe1">
              <ide><dhSaiEnt>2026-12-01T14:30:00</dhSaiEnt></ide>
              <dest><xNome>X</xNome><enderDest><CEP>1234</CEP></enderDest></dest>
              <infAdic><infCpl>  Linha 1\r\nLinha 2\t3a via \n\n Pagamento em 1o vencimento  </infCpl></infAdic>
            </infNFe></NFe><protNFe><infProt><dhRecbto>2026-12-10T09:31:05-03:00</dhRecbto><xMotivo>Rejeicao</xMotivo></infProt></protNFe></nfeProc>
            """));
        // A CEP that is not 8 digits is shown as written.
        Assert.Equal("1234", nf.Destinatario.Cep);
        // A departure time without an offset is local in both the date and the hour.
        Assert.Equal("01/12/2026 14:30:00", nf.DataSaidaEntrada);
        Assert.Equal("14:30:00", nf.HoraSaida);
        // The raw string leaves \r\n, \t and \n as written backslash sequences in the XML. The
        // expected text turns them into single line breaks or a space, trims the spaces around
        // lines, drops the empty line, and turns 3a into 3ª and 1o into 1º.
        Assert.Equal("Linha 1\nLinha 2 3ª via\nPagamento em 1º vencimento", nf.InformacoesAdicionais);
        // There is no delivery-place element, so no LocalEntrega is expected.
        Assert.False(nf.TemLocalEntrega);
        Assert.Equal("Rejeicao", nf.Situacao);
        // protNFe has a receipt time but no protocol number, and the protocol line is expected to
        // be empty, not partly filled.
        Assert.Equal("", nf.ProtocoloAutorizacao);
    }
}
