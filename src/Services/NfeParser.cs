using System.Globalization;
using System.Xml.Linq;
using VisualizadorDanfe.Models;

namespace VisualizadorDanfe.Services;

/// <summary>
/// Leitura dos elementos necessários do XML da NF-e / NFC-e.
/// Os campos são localizados pelo nome local do elemento, ignorando namespace e prefixo —
/// assim funciona tanto com XML já autorizado (nfeProc) quanto com o XML bruto (NFe).
/// </summary>
public static class NfeParser
{
    /// <summary>
    /// XDocument.Load throws on a missing file or malformed XML; the exception reaches the caller.
    /// </summary>
    public static NotaFiscal Parse(string caminhoXml) => Parse(XDocument.Load(caminhoXml));

    public static NotaFiscal Parse(XDocument doc)
    {
        // The search covers the whole document, so an infNFe wrapped in nfeProc is found as well.
        var infNFe = Buscar(doc.Root, "infNFe")
            ?? throw new InvalidOperationException("XML inválido: elemento <infNFe> não encontrado. Confirme que é um XML de NF-e.");

        var nota = new NotaFiscal();
        var idAtributo = infNFe.Attribute("Id")?.Value ?? "";
        // Only the digits of the Id are kept, so the "NFe" prefix of the attribute is dropped.
        nota.ChaveAcesso = new string(idAtributo.Where(char.IsDigit).ToArray());

        // Identificação
        var ide = Buscar(infNFe, "ide");
        if (ide != null)
        {
            nota.NaturezaOperacao = Texto(ide, "natOp");
            nota.Numero = Texto(ide, "nNF");
            nota.Serie = Texto(ide, "serie");
            nota.Modelo = Texto(ide, "mod");
            nota.TipoOperacao = Texto(ide, "tpNF");
            nota.DataEmissao = FormatarData(Texto(ide, "dhEmi", "dEmi"));
            nota.DataSaidaEntrada = FormatarData(Texto(ide, "dhSaiEnt", "dSaiEnt"));
            // The hour is taken from dhSaiEnt when it parses; otherwise it comes from hSaiEnt.
            nota.HoraSaida = FormatarHora(Texto(ide, "dhSaiEnt"), Texto(ide, "hSaiEnt"));
        }

        // Emitente
        var emit = Buscar(infNFe, "emit");
        nota.Emitente = LerEmpresa(emit);
        nota.InscricaoMunicipal = emit != null ? Texto(emit, "IM") : "";

        // Destinatário
        nota.Destinatario = LerEmpresa(Buscar(infNFe, "dest"));

        // Local de entrega
        var entrega = Buscar(infNFe, "entrega") ?? Buscar(infNFe, "retirada");
        if (entrega != null)
        {
            nota.TemLocalEntrega = true;
            nota.LocalEntrega = new Empresa
            {
                CpfCnpj = Texto(entrega, "CNPJ", "CPF"),
                Nome = Texto(entrega, "xNome"),
                Logradouro = Texto(entrega, "xLgr"),
                Numero = Texto(entrega, "nro"),
                Complemento = Texto(entrega, "xCpl"),
                Bairro = Texto(entrega, "xBairro"),
                Municipio = Texto(entrega, "xMun"),
                Uf = Texto(entrega, "UF"),
                Cep = FormatarCep(Texto(entrega, "CEP")),
                InscricaoEstadual = Texto(entrega, "IE")
            };
        }

        // Itens
        foreach (var det in Todos(infNFe, "det"))
        {
            var prod = Buscar(det, "prod");
            var imposto = Buscar(det, "imposto");
            // An item without prod is skipped. imposto may be missing, so every tax lookup below
            // checks it for null.
            if (prod == null) continue;

            var produto = new Produto
            {
                Codigo = Texto(prod, "cProd"),
                Descricao = Texto(prod, "xProd"),
                Ncm = Texto(prod, "NCM"),
                Cfop = Texto(prod, "CFOP"),
                Unidade = Texto(prod, "uCom"),
                Quantidade = Decimal(prod, "qCom"),
                ValorUnitario = Decimal(prod, "vUnCom"),
                ValorTotal = Decimal(prod, "vProd")
            };

            var icmsElem = imposto != null ? Buscar(imposto, "ICMS") : null;
            // ICMS holds a single group child whose name varies by tax situation, so the first
            // child is taken whatever its name. Regular taxation carries CST and the Simples
            // regime carries CSOSN.
            var icmsDetalhe = icmsElem?.Elements().FirstOrDefault();
            if (icmsDetalhe != null)
            {
                produto.Cst = Texto(icmsDetalhe, "CST", "CSOSN");
                produto.BaseIcms = Decimal(icmsDetalhe, "vBC");
                produto.ValorIcms = Decimal(icmsDetalhe, "vICMS");
                produto.AliquotaIcms = Decimal(icmsDetalhe, "pICMS");
            }
            // Without IPITrib the IPI values stay at their defaults.
            var ipi = imposto != null ? Buscar(imposto, "IPITrib") : null;
            if (ipi != null)
            {
                produto.ValorIpi = Decimal(ipi, "vIPI");
                produto.AliquotaIpi = Decimal(ipi, "pIPI");
            }
            nota.Produtos.Add(produto);
        }

        // Totais
        var total = Buscar(infNFe, "ICMSTot");
        if (total != null)
        {
            nota.Totais = new Totais
            {
                BaseIcms = Decimal(total, "vBC"),
                ValorIcms = Decimal(total, "vICMS"),
                BaseIcmsST = Decimal(total, "vBCST"),
                ValorIcmsST = Decimal(total, "vST"),
                ValorProdutos = Decimal(total, "vProd"),
                ValorFrete = Decimal(total, "vFrete"),
                ValorSeguro = Decimal(total, "vSeg"),
                Desconto = Decimal(total, "vDesc"),
                OutrasDespesas = Decimal(total, "vOutro"),
                ValorIpi = Decimal(total, "vIPI"),
                ValorNota = Decimal(total, "vNF")
            };
        }

        var issqn = Buscar(infNFe, "ISSQNtot");
        if (issqn != null)
        {
            nota.TotalServicos = Decimal(issqn, "vServ");
            nota.BaseIssqn = Decimal(issqn, "vBC");
            nota.ValorIssqn = Decimal(issqn, "vISS");
        }

        // Transporte
        var transp = Buscar(infNFe, "transp");
        if (transp != null)
        {
            nota.Transporte.Modalidade = Texto(transp, "modFrete");
            var transportadora = Buscar(transp, "transporta");
            if (transportadora != null)
            {
                nota.Transporte.Nome = Texto(transportadora, "xNome");
                nota.Transporte.CpfCnpj = Texto(transportadora, "CNPJ", "CPF");
                nota.Transporte.InscricaoEstadual = Texto(transportadora, "IE");
                nota.Transporte.Endereco = Texto(transportadora, "xEnder");
                nota.Transporte.Municipio = Texto(transportadora, "xMun");
                nota.Transporte.Uf = Texto(transportadora, "UF");
            }
            var veiculo = Buscar(transp, "veicTransp");
            if (veiculo != null)
            {
                nota.Transporte.Placa = Texto(veiculo, "placa");
                nota.Transporte.UfPlaca = Texto(veiculo, "UF");
                nota.Transporte.CodigoAntt = Texto(veiculo, "RNTC");
            }
            var volume = Buscar(transp, "vol");
            if (volume != null)
            {
                nota.Transporte.Quantidade = Texto(volume, "qVol");
                nota.Transporte.Especie = Texto(volume, "esp");
                nota.Transporte.Marca = Texto(volume, "marca");
                nota.Transporte.Numeracao = Texto(volume, "nVol");
                nota.Transporte.PesoBruto = Texto(volume, "pesoB");
                nota.Transporte.PesoLiquido = Texto(volume, "pesoL");
            }
        }

        // Cobrança / duplicatas
        foreach (var dup in Todos(infNFe, "dup"))
        {
            nota.Duplicatas.Add(new Duplicata
            {
                Numero = Texto(dup, "nDup"),
                Vencimento = FormatarData(Texto(dup, "dVenc")),
                Valor = Decimal(dup, "vDup")
            });
        }

        // Informações adicionais
        var info = Buscar(infNFe, "infAdic");
        if (info != null)
        {
            nota.InformacoesAdicionais = NormalizarQuebras(Texto(info, "infCpl"));
            nota.InformacoesFisco = NormalizarQuebras(Texto(info, "infAdFisco"));
        }

        // Protocolo de autorização (disponível em xml/nfeProc)
        var protNFe = Buscar(doc.Root, "protNFe");
        if (protNFe != null)
        {
            nota.NumeroProtocolo = Texto(protNFe, "nProt");
            nota.Situacao = Texto(protNFe, "xMotivo");
            var dhRecbto = FormatarData(Texto(protNFe, "dhRecbto"));
            // Left empty when there is no protocol number, so no lone " - date" is shown.
            nota.ProtocoloAutorizacao = string.IsNullOrEmpty(nota.NumeroProtocolo)
                ? ""
                : $"{nota.NumeroProtocolo} - {dhRecbto}";
        }

        return nota;
    }

    // -------- utilitários --------

    internal static Empresa LerEmpresa(XElement? e)
    {
        var empresa = new Empresa();
        if (e == null) return empresa;

        empresa.CpfCnpj = Texto(e, "CNPJ", "CPF");
        empresa.Nome = Texto(e, "xNome");
        empresa.NomeFantasia = Texto(e, "xFant");
        empresa.InscricaoEstadual = Texto(e, "IE");
        empresa.InscricaoEstadualST = Texto(e, "IEST");

        // The address element is named by role (enderEmit, enderDest, or in a CT-e enderReme,
        // enderExped, enderReceb and enderToma), or ender in other groups; the first that exists is used.
        var ender = Buscar(e, "enderEmit") ?? Buscar(e, "enderDest") ?? Buscar(e, "enderReme")
            ?? Buscar(e, "enderExped") ?? Buscar(e, "enderReceb") ?? Buscar(e, "enderToma") ?? Buscar(e, "ender");
        if (ender != null)
        {
            empresa.Logradouro = Texto(ender, "xLgr");
            empresa.Numero = Texto(ender, "nro");
            empresa.Complemento = Texto(ender, "xCpl");
            empresa.Bairro = Texto(ender, "xBairro");
            empresa.Municipio = Texto(ender, "xMun");
            empresa.Uf = Texto(ender, "UF");
            empresa.Cep = FormatarCep(Texto(ender, "CEP"));
            empresa.Telefone = Texto(ender, "fone");
        }
        // In a CT-e the phone of rem, dest, exped and receb is a child of the party, not of its address.
        if (empresa.Telefone.Length == 0) empresa.Telefone = Texto(e, "fone");
        return empresa;
    }

    /// <summary>Primeiro elemento descendente com o nome informado (qualquer namespace).</summary>
    internal static XElement? Buscar(XElement? raiz, string nomeLocal)
    {
        if (raiz == null) return null;
        // Descendants walks in document order, so the first match may sit at any depth.
        return raiz.Descendants().FirstOrDefault(x => x.Name.LocalName == nomeLocal);
    }

    internal static IEnumerable<XElement> Todos(XElement raiz, string nomeLocal) =>
        raiz.Descendants().Where(x => x.Name.LocalName == nomeLocal);

    /// <summary>Texto do primeiro filho direto (ou depois descendente) com um dos nomes, testando em ordem.</summary>
    internal static string Texto(XElement raiz, params string[] nomesLocais)
    {
        foreach (var nome in nomesLocais)
        {
            // A direct child is preferred, so a same-named element nested deeper is not picked.
            // For example, "UF" in transporta won't come from a nested block if it has its own.
            var e = raiz.Elements().FirstOrDefault(x => x.Name.LocalName == nome)
                 ?? raiz.Descendants().FirstOrDefault(x => x.Name.LocalName == nome);
            // Value joins all descendant text, then it is trimmed.
            if (e != null) return e.Value.Trim();
        }
        return "";
    }

    internal static decimal Decimal(XElement? raiz, params string[] nomesLocais)
    {
        // Callers pass a non-null element; every call site checks it for null first.
        var texto = Texto(raiz!, nomesLocais);
        // Parsed in invariant culture, so "1234.56" gives 1234.56. A missing or unreadable value
        // gives 0.
        return decimal.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out var valor) ? valor : 0m;
    }

    /// <summary>
    /// Converte data/hora do XML para dd/MM/aaaa HH:mm:ss na hora local.
    /// Valores com offset (ex.: 2026-07-23T09:48:18-05:00) são convertidos para o fuso local;
    /// valores sem offset são tomados como hora local.
    /// </summary>
    internal static string FormatarData(string valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return "";
        // Example: "2026-07-23T09:48:18-05:00" shown as local time. Without an offset, the value
        // is taken as already local.
        if (DateTimeOffset.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dto))
            return dto.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
        return valor;
    }

    private static string FormatarCep(string cep)
    {
        var digitos = new string(cep.Where(char.IsDigit).ToArray());
        // "01310100" becomes "01310-100". Any value that isn't 8 digits is returned unchanged.
        return digitos.Length == 8 ? $"{digitos[..5]}-{digitos[5..]}" : cep;
    }

    /// <summary>Hora de saída/entrada: converte dhSaiEnt para a hora local;
    /// sem ele cai no campo avulso de hora (hSaiEnt).</summary>
    private static string FormatarHora(string dataHora, string horaAvulsa = "")
    {
        // Like FormatarData, a value without an offset is taken as already local. An empty value
        // fails to parse and falls back to horaAvulsa.
        if (DateTimeOffset.TryParse(dataHora, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d))
            return d.ToLocalTime().ToString("HH:mm:ss");
        return horaAvulsa.Trim();
    }

    /// <summary>
    /// Normaliza quebras de linha e escapes literais em campos de texto livre e troca
    /// ordinais digitados como dígito + "o"/"a" (ex.: "1o", "3a") por º/ª.
    /// </summary>
    internal static string NormalizarQuebras(string texto)
    {
        if (string.IsNullOrEmpty(texto)) return texto;

        // Quebras de linha e tabulações literais (\r\n, \n, \r, \t) — às vezes o XML do emitente
        // traz a sequência de escape como texto em vez do caractere real
        texto = texto.Replace("\\r\\n", "\n")
                     .Replace("\\n", "\n")
                     .Replace("\\r", "\n")
                     .Replace("\\t", " ");

        // Ordinais: dígito seguido de "o" ou "a" no fim da palavra vira º / ª.
        texto = System.Text.RegularExpressions.Regex.Replace(texto, @"(\d)o\b", "$1º");
        texto = System.Text.RegularExpressions.Regex.Replace(texto, @"(\d)a\b", "$1ª");

        // Apara cada linha e descarta as vazias, mantendo as quebras entre as restantes
        var linhas = texto.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
        return string.Join("\n", linhas);
    }
}
