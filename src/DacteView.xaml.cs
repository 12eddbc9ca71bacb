/*
 * Fills a WPF user control with the fields of a ConhecimentoTransporte so it shows as a
 * printed-style form. Preencher is the entry point: it writes formatted text into controls named
 * in the XAML, sets the barcode and QR images, binds two lists, and calls MontarParte to rebuild
 * each party panel from scratch. The static helpers are pure formatters that turn raw digit
 * strings, codes and decimals into display text. When a value does not match an expected length or
 * code, they return the input unchanged. Money and rates use the shared pt-BR culture, so a comma
 * is the decimal separator.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;
using VisualizadorDanfe.Models;
using VisualizadorDanfe.Services;

namespace VisualizadorDanfe
{
    public partial class DacteView : UserControl
    {
        /// <summary>
        /// Shared by Moeda and the rate field, so 1234.5m is shown as "1.234,50".
        /// </summary>
        private static readonly System.Globalization.CultureInfo PtBr =
            new System.Globalization.CultureInfo("pt-BR");
        /// <summary>
        /// Gray brush for the small field labels built by Campo; it is static, so every instance
        /// uses the same brush.
        /// </summary>
        private static readonly Brush CinzaRotulo = new SolidColorBrush(Color.FromRgb(85, 85, 85));

        public DacteView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Can be called again on the same view, because every control is overwritten and every
        /// party panel is cleared. cte and its Emitente must be non-null. The Emitente and each
        /// party passed to MontarParte need non-null CpfCnpj, and the parties also need non-null
        /// Telefone, since those strings are enumerated by FormatarCnpjCpf and FormatarFone.
        /// </summary>
        public void Preencher(ConhecimentoTransporte cte)
        {
            // Canhoto
            txtCanhotoNum.Text = "N. " + FormatarNumero(cte.Numero);
            txtCanhotoSerie.Text = "SÉRIE: " + cte.Serie;

            // Emitente
            txtEmitNome.Text = cte.Emitente.Nome;
            txtEmitEndereco.Text = cte.Emitente.EnderecoCompleto;
            txtEmitBairro.Text = cte.Emitente.Bairro;
            txtEmitCidade.Text = $"CEP: {cte.Emitente.Cep} - {cte.Emitente.Municipio} - {cte.Emitente.Uf}";
            txtEmitCnpj.Text = "CNPJ: " + FormatarCnpjCpf(cte.Emitente.CpfCnpj);
            txtEmitIe.Text = "INSCRIÇÃO ESTADUAL: " + cte.Emitente.InscricaoEstadual;
            // An empty phone leaves the whole line blank instead of showing a bare "TELEFONE:"
            // label.
            txtEmitFone.Text = string.IsNullOrWhiteSpace(cte.Emitente.Telefone)
                ? "" : "TELEFONE: " + FormatarFone(cte.Emitente.Telefone);

            // Cabeçalho do DACTE
            txtModal.Text = DescreverModal(cte.Modal);
            txtModelo.Text = cte.Modelo;
            txtSerie.Text = cte.Serie;
            txtNumero.Text = FormatarNumero(cte.Numero);
            txtDataEmissao.Text = cte.DataEmissao;
            txtChave.Text = FormatarChave(cte.ChaveAcesso);
            txtProtocolo.Text = cte.Protocolo;

            imgBarcode.Source = string.IsNullOrEmpty(cte.ChaveAcesso) ? null : Code128.Gerar(cte.ChaveAcesso, 44);
            // The barcode and QR images are cleared to null when there is no key or QR text, so a
            // reused view never keeps a stale code.
            imgQr.Source = string.IsNullOrWhiteSpace(cte.QrCode) ? null : GerarQr(cte.QrCode);

            // Dados da prestação
            txtTipoCte.Text = DescreverTipoCte(cte.TipoCte);
            txtTipoServ.Text = DescreverTipoServico(cte.TipoServico);
            txtCfopNat.Text = cte.Cfop + " - " + cte.NaturezaOperacao;
            // The start and end places use the same layout, e.g. municipality "X", UF "SP", code
            // "123" gives "X - SP - 123".
            txtOrigem.Text = MontarLocal(cte.MunicipioInicio, cte.UfInicio, cte.CodMunicipioInicio);
            txtDestino.Text = MontarLocal(cte.MunicipioFim, cte.UfFim, cte.CodMunicipioFim);

            // Each party gets its own panel and heading; an empty party still produces the
            // labelled boxes with blank values.
            MontarParte(boxRem, "REMETENTE", cte.Remetente);
            MontarParte(boxDest, "DESTINATÁRIO", cte.Destinatario);
            MontarParte(boxExp, "EXPEDIDOR", cte.Expedidor);
            MontarParte(boxReceb, "RECEBEDOR", cte.Recebedor);
            MontarParte(boxTomador, "TOMADOR DO SERVIÇO", cte.TomadorEmpresa);

            // Características da carga + quantidades + componentes
            txtProdPred.Text = cte.ProdutoPredominante;
            txtOutrasCar.Text = cte.OutrasCaracteristicas;
            txtValorMerc.Text = Moeda(cte.ValorCarga);
            // Each measure tries several key spellings in order, and the first one in Medidas
            // wins. A missing measure shows as an empty string.
            txtPesoBruto.Text     = Medida(cte, new[] { "PESO BRUTO" });
            txtPesoBase.Text      = Medida(cte, new[] { "PESO BASE DE CALCULO", "PESO BASE CALCULO", "PESO BASE DE CÁLCULO" });
            txtPesoAferido.Text   = Medida(cte, new[] { "PESO AFERIDO" });
            txtCubagem.Text       = Medida(cte, new[] { "CUBAGEM", "M3" });
            txtQtdeVol.Text       = Medida(cte, new[] { "UNIDADE", "VOLUME", "VOLUMES" });

            // Componentes
            listaComponentes.ItemsSource = cte.Componentes;

            // Imposto
            txtValorTotalServ.Text = Moeda(cte.ValorTotalPrestacao);
            txtValorReceber.Text    = Moeda(cte.ValorReceber);
            // With Simples Nacional the CST gets a suffix; if CstIcms is null here, C#
            // concatenation yields just " - SIMPLES NACIONAL". Otherwise the CST is shown as is,
            // or blank.
            txtSitTrib.Text         = cte.SimplesNacional ? cte.CstIcms + " - SIMPLES NACIONAL"
                                       : (!string.IsNullOrWhiteSpace(cte.CstIcms) ? cte.CstIcms : "");
            txtBaseIcms.Text   = Moeda(cte.BaseIcms);
            txtAliqIcms.Text   = cte.AliquotaIcms.ToString("N2", PtBr);
            txtValorIcms.Text  = Moeda(cte.ValorIcms);
            // The base-reduction field is always the fixed text "0,00" and is not read from the
            // document.
            txtRedBc.Text      = "0,00";

            // Documentos
            listaDocumentos.ItemsSource = cte.DocumentosNFe.Select(FormatarChave).ToList();

            txtObs.Text = cte.Observacoes;
            txtRntrc.Text = cte.Rntrc;
        }

        /// <summary>
        /// Renderiza o bloco de uma parte (remetente, destinatário, etc.) em linhas:
        /// título, nome, endereço/CEP, município/IE, CNPJ/telefone/país.
        /// </summary>
        private void MontarParte(Panel painel, string titulo, Empresa e)
        {
            // Clearing first keeps repeated Preencher calls from stacking duplicate rows.
            painel.Children.Clear();
            painel.Children.Add(new TextBlock
            {
                Text = titulo,
                FontWeight = FontWeights.Bold,
                FontSize = 7,
                Margin = new Thickness(2, 1, 2, 0)
            });
            painel.Children.Add(new TextBlock
            {
                Text = e.Nome,
                FontWeight = FontWeights.Bold,
                FontSize = 8.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 0, 2, 1)
            });

            // Trim strips the separator when one side is empty: "" + " - " + "Centro" becomes
            // "Centro". It also strips spaces or dashes at the edges of the real values.
            string endereco = (e.EnderecoCompleto + " - " + e.Bairro).Trim(' ', '-');
            painel.Children.Add(Colunas(
                (Campo("ENDEREÇO", endereco), 3),
                (Campo("CEP", e.Cep), 1)));
            painel.Children.Add(Colunas(
                (Campo("MUNICÍPIO", MontarMunicipio(e)), 2),
                (Campo("INSCRIÇÃO ESTADUAL", e.InscricaoEstadual), 1)));
            // The country is shown only when the party has a name, so an absent party leaves this
            // box blank.
            painel.Children.Add(Colunas(
                (Campo("CNPJ/CPF", FormatarCnpjCpf(e.CpfCnpj)), 2),
                (Campo("FONE", FormatarFone(e.Telefone)), 1),
                (Campo("PAÍS", string.IsNullOrWhiteSpace(e.Nome) ? "" : "BRASIL"), 1)));
        }

        /// <summary>
        /// Star widths split the row in proportion, e.g. weights 3 and 1 give 75% and 25%. Each
        /// element is added as a child here, so it must not already belong to another panel.
        /// </summary>
        private static Grid Colunas(params (FrameworkElement el, double star)[] cols)
        {
            var grid = new Grid();
            for (int i = 0; i < cols.Length; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(cols[i].star, GridUnitType.Star)
                });
                Grid.SetColumn(cols[i].el, i);
                grid.Children.Add(cols[i].el);
            }
            return grid;
        }

        /// <summary>
        /// Builds a small gray caption over a wrapping value; used for every cell of a party row.
        /// </summary>
        private static FrameworkElement Campo(string rotulo, string valor)
        {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock
            {
                Text = rotulo,
                FontSize = 6,
                Foreground = CinzaRotulo,
                Margin = new Thickness(2, 1, 2, 0)
            });
            sp.Children.Add(new TextBlock
            {
                Text = valor,
                FontSize = 8.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 0, 2, 1)
            });
            return sp;
        }

        /// <summary>
        /// An empty municipality returns "" instead of a dangling " - SP".
        /// </summary>
        private static string MontarMunicipio(Empresa e)
        {
            if (string.IsNullOrWhiteSpace(e.Municipio)) return "";
            return e.Municipio + " - " + e.Uf;
        }

        /// <summary>
        /// Without a municipality nothing is shown, even if the UF or code is present. The code
        /// suffix is added only when it is non-blank.
        /// </summary>
        private static string MontarLocal(string municipio, string uf, string cod)
        {
            if (string.IsNullOrWhiteSpace(municipio)) return "";
            var codS = string.IsNullOrWhiteSpace(cod) ? "" : " - " + cod;
            return municipio + " - " + uf + codS;
        }

        /// <summary>
        /// Receives the alias array through params; the lookup follows the dictionary's own key
        /// comparison.
        /// </summary>
        private static string Medida(ConhecimentoTransporte cte, params string[] chaves)
        {
            foreach (var chave in chaves)
            {
                if (cte.Medidas.TryGetValue(chave, out var v)) return v;
            }
            return "";
        }

        /// <summary>
        /// Encodes at error-correction level M with 20 pixels per module, then decodes the PNG
        /// bytes into a BitmapImage. OnLoad reads the whole stream during EndInit, so disposing the
        /// MemoryStream afterwards does no harm. Freeze makes the image immutable. Any exception
        /// returns null, which leaves the QR area empty.
        /// </summary>
        private static BitmapImage GerarQr(string texto)
        {
            try
            {
                using var gerador = new QRCodeGenerator();
                var dados = gerador.CreateQrCode(texto, QRCodeGenerator.ECCLevel.M);
                var png = new PngByteQRCode(dados);
                var bytes = png.GetGraphic(pixelsPerModule: 20);
                var img = new BitmapImage();
                using var ms = new System.IO.MemoryStream(bytes);
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = ms;
                img.EndInit();
                img.Freeze();
                return img;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unknown modal codes pass through unchanged, so new or bad codes still show something.
        /// </summary>
        private static string DescreverModal(string m) => m switch
        {
            "01" => "RODOVIÁRIO",
            "02" => "AÉREO",
            "03" => "AQUAVIÁRIO",
            "04" => "FERROVIÁRIO",
            "05" => "DUTOVIÁRIO",
            "06" => "MULTIMODAL",
            _    => m
        };

        private static string DescreverTipoCte(string t) => t switch
        {
            "0" => "NORMAL",
            "1" => "COMPLEMENTO",
            "2" => "ANULAÇÃO",
            "3" => "SUBSTITUTO",
            _   => t
        };

        private static string DescreverTipoServico(string t) => t switch
        {
            "0" => "NORMAL",
            "1" => "SUBCONTRATAÇÃO",
            "2" => "REDESPACHO",
            "3" => "REDESPACHO INTERMEDIÁRIO",
            "4" => "VINCULADO A MULTIMODAL",
            _   => t
        };

        private static string Moeda(decimal v) => v.ToString("N2", PtBr);

        /// <summary>
        /// A numeric string is padded and grouped with literal dots: "12345" becomes "000.012.345".
        /// Text that does not parse as a long is returned untouched.
        /// </summary>
        private static string FormatarNumero(string numero)
        {
            if (!long.TryParse(numero, out var n)) return numero;
            return n.ToString("000\\.000\\.000", PtBr);
        }

        /// <summary>
        /// Only the digits are kept. Eleven digits, "11987654321", give "(11)98765-4321"; ten
        /// digits, "1134567890", give "(11)3456-7890". Any other length returns the input as given.
        /// </summary>
        private static string FormatarFone(string fone)
        {
            var digits = new string(fone.Where(char.IsDigit).ToArray());
            if (digits.Length == 11)
                return $"({digits[..2]}){digits[2..7]}-{digits[7..]}";
            if (digits.Length == 10)
                return $"({digits[..2]}){digits[2..6]}-{digits[6..]}";
            return fone;
        }

        /// <summary>
        /// Splits into groups of four separated by spaces; the last group may be shorter, e.g.
        /// "ABCDEF" gives "ABCD EF". Trim drops the trailing space.
        /// </summary>
        private static string FormatarChave(string chave)
        {
            if (string.IsNullOrEmpty(chave)) return "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < chave.Length; i += 4)
                sb.Append(chave.Substring(i, Math.Min(4, chave.Length - i))).Append(' ');
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Punctuation is stripped before counting, so already formatted input comes out the same.
        /// Fourteen digits, "12345678000195", give "12.345.678/0001-95"; eleven give
        /// "123.456.789-09". Any other count returns the input unchanged.
        /// </summary>
        private static string FormatarCnpjCpf(string doc)
        {
            var digits = new string(doc.Where(char.IsDigit).ToArray());
            if (digits.Length == 14)
                return $"{digits[..2]}.{digits[2..5]}.{digits[5..8]}/{digits[8..12]}-{digits[12..]}";
            if (digits.Length == 11)
                return $"{digits[..3]}.{digits[3..6]}.{digits[6..9]}-{digits[9..]}";
            return doc;
        }
    }
}
