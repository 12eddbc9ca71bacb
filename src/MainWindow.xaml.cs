/*
 * Main window of a WPF viewer that reads an electronic fiscal XML and fills either the DANFE panel
 * (NF-e/NFC-e) or the DACTE view (CT-e), with zoom, product filtering, text and key copying,
 * printing and PDF export. Every way of opening a file (constructor argument, Open dialog, Ctrl+O,
 * drag and drop) ends in CarregarArquivo. That method detects the type, parses the document,
 * records the current key and suggested file name, then enables the actions that need a document.
 * Printing and PDF export both temporarily strip areaDanfe's zoom transform and border and fix its
 * width at 800 DIPs. They then render it to a bitmap through RenderizarAreaDanfe and restore the
 * on-screen state in a finally block.
 */
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using VisualizadorDanfe.Models;
using VisualizadorDanfe.Services;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Printing;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using PrintPageOrientation = System.Printing.PageOrientation;

namespace VisualizadorDanfe;

public partial class MainWindow : Window
{
    /// <summary>
    /// Brazilian culture for every number shown: '.' groups thousands and ',' separates decimals,
    /// so Moeda turns 1234.5 into "1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    // ================= Zoom =================
    private const double ZoomMin = 0.3, ZoomMax = 3.0, ZoomPasso = 0.1;
    /// <summary>
    /// Current zoom factor, kept within ZoomMin..ZoomMax (0.3 to 3.0) by AplicarZoom; each
    /// ZoomPasso step moves it by 10 percentage points.
    /// </summary>
    private double _zoom = 1.0;
    private NotaFiscal? _notaAtual;          // null quando é CT-e
    private string? _chaveAtual;             // chave do documento atualmente aberto (p/ copiar)
    /// <summary>
    /// Base of the file name offered by the PDF save dialog, set on each successful load to a
    /// prefix plus the digits of the number; the initial value applies until the first document
    /// loads.
    /// </summary>
    private string _nomeSugerido = "documento";

    // A4 em DIPs (96 DPI)
    private const double A4LarguraDip = 793.7007874015749;
    /// <summary>
    /// A4 converted from millimetres at 96 DIPs per inch: 210 / 25.4 × 96 ≈ 793.70 and 297 / 25.4 ×
    /// 96 ≈ 1122.52; Imprimir_Click falls back to these when the dialog reports no printable area.
    /// </summary>
    private const double A4AlturaDip = 1122.5196850393702;

    // Seleção de texto habilitada só uma vez por TextBlock
    private readonly HashSet<TextBlock> _selecaoHabilitada = new();

    /// <summary>
    /// arquivoInicial is loaded only if it is non-empty and exists on disk, so a missing path
    /// simply opens the window with no document and no error message.
    /// </summary>
    public MainWindow(string? arquivoInicial = null)
    {
        InitializeComponent();

        // banner da versão de avaliação / trial
        var lic = App.Licenca;
        // The banner appears only for a trial license, with the remaining day count read at
        // construction time; Sobre_Click refreshes it later.
        if (lic != null && lic.Estado == EstadoLicenca.Trial)
        {
            bannerTrial.Visibility = Visibility.Visible;
            txtBannerTrial.Text = $"Versão de avaliação — faltam {lic.DiasRestantes} dia(s). Ative para uso ilimitado.";
        }

        if (!string.IsNullOrEmpty(arquivoInicial) && File.Exists(arquivoInicial))
            CarregarArquivo(arquivoInicial);

        // checa atualização ao carregar, em segundo plano, sem atrapalhar
        Loaded += async (_, _) => await VerificarAtualizacaoAsync(silencioso: true);
    }

    /// <summary>
    /// A non-null result from AtualizacaoOnline opens the update dialog modally over this window;
    /// null means there is nothing to offer and is reported only when silencioso is false, while
    /// the start-up check passes true.
    /// </summary>
    public async Task VerificarAtualizacaoAsync(bool silencioso)
    {
        var info = await AtualizacaoOnline.VerificarAsync();
        if (info != null)
        {
            new AtualizacaoWindow(info) { Owner = this }.ShowDialog();
        }
        else if (!silencioso)
        {
            MessageBox.Show(this, "Você já está com a versão mais recente.", "Atualização",
                            MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Sobre_Click(object sender, RoutedEventArgs e)
    {
        // The license is read again after the About dialog closes so the banner matches its state
        // at that moment: still trial refreshes the day count, any other state hides the banner.
        new SobreWindow(App.Licenca) { Owner = this }.ShowDialog();
        var lic = App.Licenca;
        if (lic.Estado == EstadoLicenca.Trial)
            txtBannerTrial.Text = $"Versão de avaliação — faltam {lic.DiasRestantes} dia(s). Ative para uso ilimitado.";
        else
            bannerTrial.Visibility = Visibility.Collapsed;
    }

    // ================= Abrir / Parse =================

    private void AbrirXml_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Selecione o XML (NF-e, NFC-e, CT-e...)",
            Filter = "XML de documento fiscal (*.xml)|*.xml|Todos os arquivos (*.*)|*.*",
        };
        // Cancelling the dialog leaves the current document untouched.
        if (dlg.ShowDialog() != true) return;
        CarregarArquivo(dlg.FileName);
    }

    private void CarregarArquivo(string caminho)
    {
        try
        {
            // XDocument.Load and either parser may throw, and the catch below reports the message;
            // the state fields are only assigned after Parse returns, so a parse failure keeps the
            // previously shown document and its key.
            var doc = XDocument.Load(caminho);
            var tipo = DetectorDocumento.Detectar(doc);
            var nomeArquivo = Path.GetFileName(caminho);

            switch (tipo)
            {
                // NF-e and NFC-e share the DANFE parser and layout, differing only in status label
                // and file prefix; CT-e and CT-e OS share the DACTE view.
                case TipoDocumento.NFe:
                case TipoDocumento.NFCe:
                {
                    var nf = NfeParser.Parse(doc);
                    _notaAtual = nf;
                    _chaveAtual = nf.ChaveAcesso;
                    MostrarLayout(dacte: false);
                    Preencher(nf);
                    var rotulo = tipo == TipoDocumento.NFCe ? "NFC-e" : "NF-e";
                    var sit = string.IsNullOrWhiteSpace(nf.Situacao) ? "" : $" — {nf.Situacao}";
                    txtStatus.Text = $"{rotulo} {nf.Numero} carregada{sit} — {nomeArquivo}";
                    // Example: NFC-e with Numero "000123" gives "DANFCE_000123"; SoDigitos drops
                    // any non-digit such as separators.
                    _nomeSugerido = (tipo == TipoDocumento.NFCe ? "DANFCE" : "DANFE") + "_" + SoDigitos(nf.Numero);
                    HabilitarAcoes();
                    break;
                }
                case TipoDocumento.CTe:
                case TipoDocumento.CTeOS:
                {
                    var cte = CteParser.Parse(doc);
                    // Cleared for CT-e so no NotaFiscal from an earlier load stays recorded as
                    // current.
                    _notaAtual = null;
                    _chaveAtual = cte.ChaveAcesso;
                    MostrarLayout(dacte: true);
                    viewDacte.Preencher(cte);
                    var sit = string.IsNullOrWhiteSpace(cte.Situacao) ? "" : $" — {cte.Situacao}";
                    txtStatus.Text = $"CT-e {cte.Numero} carregado{sit} — {nomeArquivo}";
                    _nomeSugerido = "DACTE_" + SoDigitos(cte.Numero);
                    HabilitarAcoes();
                    break;
                }
                // MDF-e, NFS-e and unrecognised XML only show a message; no field or view changes,
                // so whatever was loaded before stays on screen with its actions still enabled.
                case TipoDocumento.MDFe:
                    MessageBox.Show("Este XML é um MDF-e (Manifesto de Documentos Fiscais).\n\n" +
                                    "O layout DAMDFE ainda não está disponível — envie um XML de exemplo para a Velarion adicionar.",
                                    "Ainda não suportado", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                case TipoDocumento.NFSe:
                    MessageBox.Show("Este XML é um NFS-e (Nota Fiscal de Serviço).\n\n" +
                                    "Cada prefeitura usa um layout diferente — envie um XML de exemplo desta cidade para a Velarion adicionar.",
                                    "Ainda não suportado", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                default:
                    MessageBox.Show("Não foi possível identificar o tipo de documento fiscal neste XML.\n" +
                                    "Verifique se é um XML válido de NF-e, NFC-e ou CT-e.",
                                    "Documento desconhecido", MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não foi possível ler o XML:\n\n" + ex.Message, "Erro",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void HabilitarAcoes()
    {
        btnImprimir.IsEnabled = true;
        btnSalvarPdf.IsEnabled = true;
        btnCopiarChave.IsEnabled = true;
        // Clearing the search box resets the product filter text for the new document; TextBlocks
        // that were already hooked for selection are skipped later through _selecaoHabilitada.
        txtBusca.Clear();

        // o template atual é instanciado de forma assíncrona — habilita a seleção após a renderização
        Dispatcher.BeginInvoke(new Action(HabilitarSelecaoDeTexto), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Keeps only digits, e.g. "1.234" → "1234"; null becomes an empty string.
    /// </summary>
    private static string SoDigitos(string s) => new((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>Alterna o painel visível entre DANFE (NF-e/NFC-e) e DACTE (CT-e).</summary>
    private void MostrarLayout(bool dacte)
    {
        viewDacte.Visibility = dacte ? Visibility.Visible : Visibility.Collapsed;
        conteudoDanfe.Visibility = dacte ? Visibility.Collapsed : Visibility.Visible;
    }

    // ================= Preenchimento =================

    private void Preencher(NotaFiscal nf)
    {
        // canhoto
        txtCanhoto.Text = $"RECEBEMOS DE {nf.Emitente.Nome} OS PRODUTOS/SERVIÇOS CONSTANTES DA NOTA FISCAL ELETRÔNICA " +
                          $"INDICADA AO LADO. EMISSÃO: {nf.DataEmissao}   VALOR TOTAL: R$ {Moeda(nf.Totais.ValorNota)}   " +
                          $"DESTINATÁRIO: {nf.Destinatario.Nome}";
        // Canhoto and header both show the number through FormatarNumero, e.g. "12345" → "12.345".
        txtCanhotoNumero.Text = "Nº " + FormatarNumero(nf.Numero);
        txtCanhotoSerie.Text = "SÉRIE " + nf.Serie;

        // identificação / numeração
        txtNumeroDanfe.Text = "Nº " + FormatarNumero(nf.Numero);
        txtSerieDanfe.Text = "SÉRIE " + nf.Serie;
        txtTipoOper.Text = nf.TipoOperacao;

        // emitente
        txtEmitNome.Text = nf.Emitente.Nome;
        txtEmitEndereco.Text = nf.Emitente.EnderecoCompleto + " - " + nf.Emitente.Bairro;
        txtEmitCidade.Text = $"{nf.Emitente.Municipio} - {nf.Emitente.Uf}   CEP: {nf.Emitente.Cep}";
        txtEmitCnpj.Text = "CNPJ: " + FormatarCnpjCpf(nf.Emitente.CpfCnpj);
        // The phone label is written only when a phone exists, so a blank field shows nothing
        // instead of a bare "Fone: ".
        txtEmitFone.Text = string.IsNullOrWhiteSpace(nf.Emitente.Telefone) ? "" : "Fone: " + nf.Emitente.Telefone;
        txtEmitIe.Text = nf.Emitente.InscricaoEstadual;
        txtEmitIeSt.Text = nf.Emitente.InscricaoEstadualST;
        // The same formatted CNPJ/CPF is written to two header fields.
        txtEmitCnpj2.Text = FormatarCnpjCpf(nf.Emitente.CpfCnpj);

        // chave + código de barras
        txtChave.Text = FormatarChave(nf.ChaveAcesso);
        // The bar code encodes the raw key, while txtChave shows it in groups of four through
        // FormatarChave.
        imgBarcode.Source = Code128.Gerar(nf.ChaveAcesso, 50);

        // natureza + protocolo
        txtNatOp.Text = nf.NaturezaOperacao;
        txtProtocolo.Text = nf.ProtocoloAutorizacao;

        // destinatário
        txtDestNome.Text = nf.Destinatario.Nome;
        txtDestCnpj.Text = FormatarCnpjCpf(nf.Destinatario.CpfCnpj);
        txtDataEmissao.Text = nf.DataEmissao;
        txtDestEndereco.Text = nf.Destinatario.EnderecoCompleto;
        txtDestBairro.Text = nf.Destinatario.Bairro;
        txtDataSaida.Text = nf.DataSaidaEntrada;
        txtDestMunicipio.Text = nf.Destinatario.Municipio;
        txtDestUf.Text = nf.Destinatario.Uf;
        txtDestCep.Text = nf.Destinatario.Cep;
        txtDestIe.Text = nf.Destinatario.InscricaoEstadual;
        txtHoraSaida.Text = nf.HoraSaida;

        // local de entrega
        painelLocalEntrega.Visibility = nf.TemLocalEntrega ? Visibility.Visible : Visibility.Collapsed;
        // Delivery fields are written only when the panel is visible; the null-forgiving access to
        // LocalEntrega depends on TemLocalEntrega being true.
        if (nf.TemLocalEntrega)
        {
            txtEntNome.Text = nf.LocalEntrega!.Nome;
            txtEntCnpj.Text = FormatarCnpjCpf(nf.LocalEntrega.CpfCnpj);
            txtEntIe.Text = nf.LocalEntrega.InscricaoEstadual;
            // Trim removes the joining separator when one part is blank: an empty address with
            // district "Centro" gives " - Centro" → "Centro", and both blank give "".
            txtEntEndereco.Text = (nf.LocalEntrega.EnderecoCompleto + " - " + nf.LocalEntrega.Bairro).Trim(' ', '-');
            txtEntMun.Text = nf.LocalEntrega.Municipio;
            txtEntUf.Text = nf.LocalEntrega.Uf;
            txtEntCep.Text = nf.LocalEntrega.Cep;
        }

        // totais do imposto
        txtBaseIcms.Text = Moeda(nf.Totais.BaseIcms);
        txtValorIcms.Text = Moeda(nf.Totais.ValorIcms);
        txtBaseIcmsSt.Text = Moeda(nf.Totais.BaseIcmsST);
        txtValorIcmsSt.Text = Moeda(nf.Totais.ValorIcmsST);
        txtTotalProdutos.Text = Moeda(nf.Totais.ValorProdutos);
        txtFrete.Text = Moeda(nf.Totais.ValorFrete);
        txtSeguro.Text = Moeda(nf.Totais.ValorSeguro);
        txtDesconto.Text = Moeda(nf.Totais.Desconto);
        txtOutras.Text = Moeda(nf.Totais.OutrasDespesas);
        txtIpi.Text = Moeda(nf.Totais.ValorIpi);
        txtTotalNota.Text = Moeda(nf.Totais.ValorNota);

        // transporte
        txtTranspNome.Text = nf.Transporte.Nome;
        // Modalidade is a code turned into a label by DescreverFrete; unknown codes appear
        // unchanged.
        txtTranspFrete.Text = DescreverFrete(nf.Transporte.Modalidade);
        txtTranspAntt.Text = nf.Transporte.CodigoAntt;
        txtTranspPlaca.Text = nf.Transporte.Placa;
        txtTranspUfPlaca.Text = nf.Transporte.UfPlaca;
        txtTranspCnpj.Text = FormatarCnpjCpf(nf.Transporte.CpfCnpj);
        txtTranspEndereco.Text = nf.Transporte.Endereco;
        txtTranspMun.Text = nf.Transporte.Municipio;
        txtTranspUf.Text = nf.Transporte.Uf;
        txtTranspIe.Text = nf.Transporte.InscricaoEstadual;
        txtVolQtd.Text = nf.Transporte.Quantidade;
        txtVolEspecie.Text = nf.Transporte.Especie;
        txtVolMarca.Text = nf.Transporte.Marca;
        txtVolNumeracao.Text = nf.Transporte.Numeracao;
        txtPesoBruto.Text = nf.Transporte.PesoBruto;
        txtPesoLiquido.Text = nf.Transporte.PesoLiquido;

        // fatura / duplicatas
        listaDuplicatas.ItemsSource = nf.Duplicatas;
        // The invoice panel is hidden when the note has no duplicatas.
        painelFatura.Visibility = nf.Duplicatas.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // produtos
        gridProdutos.ItemsSource = nf.Produtos;

        // ISSQN
        var temIssqn = nf.TotalServicos > 0 || nf.ValorIssqn > 0 || !string.IsNullOrWhiteSpace(nf.InscricaoMunicipal);
        // The ISSQN block appears if there is a services total, an ISSQN value or a municipal
        // registration; its fields are only written in that case.
        painelIssqn.Visibility = temIssqn ? Visibility.Visible : Visibility.Collapsed;
        if (temIssqn)
        {
            txtInscrMunicipal.Text = nf.InscricaoMunicipal;
            txtTotalServicos.Text = Moeda(nf.TotalServicos);
            txtBaseIssqn.Text = Moeda(nf.BaseIssqn);
            txtValorIssqn.Text = Moeda(nf.ValorIssqn);
        }

        // informações adicionais
        txtInfoAdicional.Text = nf.InformacoesAdicionais;
        txtInfoFisco.Text = nf.InformacoesFisco;
    }

    // ================= Zoom =================

    private void AplicarZoom(double zoom)
    {
        // Clamping keeps every entry point (buttons, Ctrl+wheel, keys, fit-to-width) inside
        // 0.3–3.0, e.g. 2.95 + 0.1 becomes 3.0; both axes get the same factor so the page keeps
        // its proportions.
        _zoom = Math.Clamp(zoom, ZoomMin, ZoomMax);
        zoomTransform.ScaleX = _zoom;
        zoomTransform.ScaleY = _zoom;
        // The label rounds to whole percent: 1.2 → "120%", and a float sum such as
        // 0.30000000000000004 → "30%".
        txtZoom.Text = $"{_zoom * 100:0}%";
    }

    private void ZoomMais_Click(object sender, RoutedEventArgs e) => AplicarZoom(_zoom + ZoomPasso);
    private void ZoomMenos_Click(object sender, RoutedEventArgs e) => AplicarZoom(_zoom - ZoomPasso);
    private void Zoom100_Click(object sender, RoutedEventArgs e) => AplicarZoom(1.0);

    private void AjustarLargura_Click(object sender, RoutedEventArgs e)
    {
        // ActualWidth is measured before the LayoutTransform, so it is already the unscaled width;
        // 40 DIPs are left for the border's 20 DIP margins on each side.
        var larguraNatural = areaDanfe.ActualWidth;
        // ActualWidth is 0 before the area has been measured; returning avoids dividing by zero.
        if (larguraNatural <= 0) return;
        var disponivel = scrollDanfe.ViewportWidth - 40;
        // Example: natural width 800 and viewport 1000 give (1000 - 40) / 800 = 1.2, shown as
        // 120%; results outside 0.3–3.0 are clamped.
        AplicarZoom(disponivel / larguraNatural);
    }

    private void Scroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Ctrl on its own turns the wheel into zoom; each notch changes the zoom by one step,
        // whatever the size of Delta.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            AplicarZoom(_zoom + (e.Delta > 0 ? ZoomPasso : -ZoomPasso));
            e.Handled = true;
        }
        else
        {
            // A plain wheel scrolls by Delta DIPs (a standard notch is 120), and marking the event
            // handled keeps the ScrollViewer from scrolling a second time.
            scrollDanfe.ScrollToVerticalOffset(scrollDanfe.VerticalOffset - e.Delta);
            e.Handled = true;
        }
    }

    // ================= Copiar chave de acesso =================

    private void CopiarChave_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing until a document with a key has loaded.
        if (string.IsNullOrEmpty(_chaveAtual)) return;
        try
        {
            // Clipboard access can throw when another process holds the clipboard; the failure is
            // swallowed and the status text keeps its previous message.
            Clipboard.SetText(_chaveAtual);
            txtStatus.Text = "Chave de acesso copiada para a área de transferência.";
        }
        catch { /* área de transferência indisponível */ }
    }

    // ================= Seleção de texto (copiar pedaços do DANFE) =================

    private void HabilitarSelecaoDeTexto()
    {
        // Calls SelecaoTexto.Habilitar only the first time each TextBlock instance is seen; the
        // set is never cleared here, so it also holds TextBlocks from earlier documents.
        foreach (var tb in EnumerarVisual<TextBlock>(areaDanfe))
        {
            if (_selecaoHabilitada.Add(tb))
                SelecaoTexto.Habilitar(tb);
        }
    }

    /// <summary>
    /// Depth-first, pre-order walk of the visual tree: each matching child is yielded before its
    /// own descendants, through nested iterators, one per level.
    /// </summary>
    private static IEnumerable<T> EnumerarVisual<T>(DependencyObject raiz) where T : DependencyObject
    {
        int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(raiz);
        for (int i = 0; i < n; i++)
        {
            var filho = System.Windows.Media.VisualTreeHelper.GetChild(raiz, i);
            if (filho is T t) yield return t;
            foreach (var r in EnumerarVisual<T>(filho)) yield return r;
        }
    }

    // ================= Busca de produtos =================

    private void Busca_TextChanged(object sender, TextChangedEventArgs e)
    {
        // With no products bound yet, for example before any NF-e, there is nothing to filter.
        if (gridProdutos.ItemsSource == null) return;
        var view = CollectionViewSource.GetDefaultView(gridProdutos.ItemsSource);
        if (view == null) return;

        // The term is trimmed and lower-cased once; a blank term removes the filter so every
        // product shows again.
        var termo = txtBusca.Text.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(termo))
        {
            view.Filter = null;
            return;
        }
        // Example: " Parafuso " becomes "parafuso" and matches a Descricao of "PARAFUSO M6";
        // Descricao and Codigo are compared lower-cased, Ncm as stored, and null fields never
        // match.
        view.Filter = obj => obj is Produto p &&
            (p.Descricao?.ToLowerInvariant().Contains(termo) == true ||
             p.Codigo?.ToLowerInvariant().Contains(termo) == true ||
             p.Ncm?.Contains(termo) == true);
    }

    // ================= Atalhos de teclado =================

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The exact comparison lets Ctrl+Shift or Ctrl+Alt combinations fall through. The print
        // and save shortcuts act only while their buttons are enabled, that is after a load, and
        // unhandled keys go on to the focused control.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        switch (e.Key)
        {
            case Key.O:
                AbrirXml_Click(sender, e);
                e.Handled = true;
                break;
            case Key.P:
                if (btnImprimir.IsEnabled) { Imprimir_Click(sender, e); e.Handled = true; }
                break;
            case Key.S:
                if (btnSalvarPdf.IsEnabled) { SalvarPdf_Click(sender, e); e.Handled = true; }
                break;
            case Key.OemPlus:
            case Key.Add:
                AplicarZoom(_zoom + ZoomPasso);
                e.Handled = true;
                break;
            case Key.OemMinus:
            case Key.Subtract:
                AplicarZoom(_zoom - ZoomPasso);
                e.Handled = true;
                break;
            case Key.D0:
            case Key.NumPad0:
                AplicarZoom(1.0);
                e.Handled = true;
                break;
        }
    }

    // ================= Arrastar e soltar XML =================

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor; anything else is refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var arquivos = (string[])e.Data.GetData(DataFormats.FileDrop);
        // Only the first path ending in .xml (any letter case) is loaded; other dropped files are
        // ignored, and a drop with no XML does nothing.
        var xml = arquivos.FirstOrDefault(a => a.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
        if (xml != null) CarregarArquivo(xml);
    }

    // ================= Imprimir / Salvar PDF =================

    /// <summary>Força A4 Retrato no driver de impressão selecionado, para o conteúdo coincidir com o que foi calculado para caber em uma página.</summary>
    private static void ForcarA4Retrato(PrintDialog dlg)
    {
        try
        {
            // A null ticket is replaced by a new one; any exception from the driver is swallowed,
            // so the dialog keeps the printer's defaults.
            var ticket = dlg.PrintTicket ?? new PrintTicket();
            ticket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
            ticket.PageOrientation = PrintPageOrientation.Portrait;
            dlg.PrintTicket = ticket;
        }
        catch
        {
            // alguns drivers recusam o ticket — usa o padrão da impressora
        }
    }

    private void Imprimir_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new PrintDialog();
        // Forced before showing so the dialog opens on A4 portrait, and again afterwards because
        // the user may have changed paper or orientation in the dialog.
        ForcarA4Retrato(dlg);
        if (dlg.ShowDialog() != true) return;
        ForcarA4Retrato(dlg);

        // A zero printable area falls back to the A4 size in DIPs.
        double larguraMedia = dlg.PrintableAreaWidth > 0 ? dlg.PrintableAreaWidth : A4LarguraDip;
        double alturaMedia = dlg.PrintableAreaHeight > 0 ? dlg.PrintableAreaHeight : A4AlturaDip;

        double originX = 0, originY = 0;
        double mediaW = larguraMedia, mediaH = alturaMedia;
        try
        {
            // When available and wider and taller than 100 DIPs, the driver's imageable area
            // replaces the dialog values: its origin becomes the offset and its extent the usable
            // size. Otherwise the origin stays 0 and the extent equals the printable area.
            var caps = dlg.PrintQueue?.GetPrintCapabilities(dlg.PrintTicket);
            var area = caps?.PageImageableArea;
            if (area != null && area.ExtentWidth > 100 && area.ExtentHeight > 100)
            {
                originX = area.OriginWidth;
                originY = area.OriginHeight;
                mediaW = area.ExtentWidth;
                mediaH = area.ExtentHeight;
            }
        }
        catch
        {
            // usa o valor do PrintableArea do PrintDialog como aproximação
        }

        // The zoom transform and border are saved so the finally block can restore the on-screen
        // view even if layout or printing throws.
        var transformOriginal = areaDanfe.LayoutTransform;
        var bordaOriginal = areaDanfe.BorderThickness;
        try
        {
            // larguraMedia and alturaMedia become the page canvas size, and the imageable extent
            // (mediaW and mediaH here) becomes extentW and extentH for the fit, with 12 DIP
            // margins.
            var pagina = MontarPaginaUnica(margem: 12, larguraMedia, alturaMedia, originX, originY, mediaW, mediaH);
            // A null page means the area had no height, and nothing is sent to the printer.
            if (pagina != null)
                dlg.PrintVisual(pagina, "DANFE");
        }
        finally
        {
            RestaurarAposImpressao(transformOriginal, bordaOriginal);
        }
    }

    /// <summary>
    /// Monta o conteúdo do DANFE em uma página só, centralizado na página e deslocado pela origem da
    /// área imprimível do driver. Se o documento não couber, reduz mantendo a proporção para que
    /// ele inteiro entre na mesma página.
    /// </summary>
    private Canvas? MontarPaginaUnica(double margem, double mediaW, double mediaH, double originX, double originY, double extentW, double extentH)
    {
        // Fit example: extent 793.7 × 1122.5 with margin 12 gives 769.7 × 1098.5 usable; escala =
        // 769.7 / 800 ≈ 0.962, so the document can be up to 1098.5 / 0.962 ≈ 1141.7 DIPs tall and
        // still print at full width.
        double uteisW = extentW - margem * 2;
        double uteisH = extentH - margem * 2;
        const double larguraDoc = 800.0;            // largura do desenho do DANFE em DIPs
        double escala = uteisW / larguraDoc;
        double alturaCabe = uteisH / escala;        // altura máxima do documento em DIPs para caber nesta página

        // Removing the zoom and border and fixing width 800 with automatic height makes
        // UpdateLayout report the natural content height, whatever the on-screen zoom.
        areaDanfe.LayoutTransform = Transform.Identity;
        areaDanfe.BorderThickness = new Thickness(0);
        areaDanfe.Width = larguraDoc;
        areaDanfe.Height = double.NaN;
        areaDanfe.UpdateLayout();
        double alturaNatural = areaDanfe.ActualHeight;
        if (alturaNatural <= 0) return null;

        // Content that fits, with 1 DIP of tolerance, is stretched to the full page height; taller
        // content keeps its natural height and is scaled down below.
        double alturaFinal = alturaNatural <= alturaCabe + 1 ? alturaCabe : alturaNatural;

        areaDanfe.Height = alturaFinal;
        areaDanfe.UpdateLayout();

        // Rendered at 150 DPI, which is 1.5625 px per DIP, so 800 DIPs become 1250 px wide.
        var bmp = RenderizarAreaDanfe(larguraDoc, alturaFinal, dpi: 150);
        // s is the smaller of the width and height scales, which keeps proportions: a 1500-DIP
        // document on the example page gives s = min(0.962, 1098.5 / 1500 ≈ 0.732) = 0.732, an
        // image of 585.8 × 1098.5 with white on both sides.
        double s = Math.Min(escala, uteisH / alturaFinal);
        double imgW = larguraDoc * s, imgH = alturaFinal * s;

        var img = new Image
        {
            Source = bmp, Width = imgW, Height = imgH,
            Stretch = System.Windows.Media.Stretch.Fill
        };
        var pagina = new Canvas { Width = mediaW, Height = mediaH, Background = System.Windows.Media.Brushes.White };
        // Centering is computed on the full page size, and subtracting the imageable origin shifts
        // the image back by the driver's offset so it stays centered on the sheet.
        Canvas.SetLeft(img, (mediaW - imgW) / 2 - originX);
        Canvas.SetTop(img, (mediaH - imgH) / 2 - originY);
        pagina.Children.Add(img);
        // Measure and Arrange lay out the canvas directly, since it is handed to PrintVisual
        // without ever being placed in a window.
        pagina.Measure(new Size(mediaW, mediaH));
        pagina.Arrange(new Rect(0, 0, mediaW, mediaH));
        pagina.UpdateLayout();
        return pagina;
    }

    private void RestaurarAposImpressao(Transform transformOriginal, Thickness bordaOriginal)
    {
        // Width goes back to a fixed 800 and height to automatic, and the transform and border
        // saved by the caller are reapplied.
        areaDanfe.Width = 800;
        areaDanfe.Height = double.NaN;
        areaDanfe.LayoutTransform = transformOriginal;
        areaDanfe.BorderThickness = bordaOriginal;
    }

    private void SalvarPdf_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Title = "Salvar em PDF",
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = _nomeSugerido + ".pdf"
        };
        // Cancelling the save dialog does nothing.
        if (dlg.ShowDialog() != true) return;
        try
        {
            GerarPdf(dlg.FileName);
            txtStatus.Text = "PDF salvo: " + Path.GetFileName(dlg.FileName);
            // The saved PDF is opened in the shell's default viewer; a failure to launch it is
            // ignored because the file is already written.
            try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); } catch { }
        }
        catch (Exception ex)
        {
            // Any error from rendering or writing is shown in a message box, and the status text
            // keeps its previous message.
            MessageBox.Show("Não foi possível gerar o PDF:\n\n" + ex.Message, "Salvar PDF",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Renderiza a Border do DANFE diretamente via VisualBrush (sem tela/HWND), em qualquer altura.</summary>
    private RenderTargetBitmap RenderizarAreaDanfe(double larguraDoc, double alturaFinal, double dpi)
    {
        // escalaR converts DIPs to pixels: 150 DPI gives 1.5625 and 200 DPI about 2.0833.
        double escalaR = dpi / 96.0;

        var drawing = new DrawingVisual();
        using (var ctx = drawing.RenderOpen())
        {
            // The VisualBrush paints the current areaDanfe into a rectangle of the requested size;
            // callers first size areaDanfe to exactly larguraDoc × alturaFinal, so Fill adds no
            // distortion.
            var brush = new VisualBrush(areaDanfe) { Stretch = System.Windows.Media.Stretch.Fill };
            ctx.DrawRectangle(brush, null, new Rect(0, 0, larguraDoc, alturaFinal));
        }

        // Pixel sizes round up, e.g. 1165.8 DIPs at 200 DPI → 2428.75 → 2429 px, so no partial row
        // is lost.
        var rtb = new RenderTargetBitmap(
            (int)Math.Ceiling(larguraDoc * escalaR),
            (int)Math.Ceiling(alturaFinal * escalaR),
            dpi, dpi, PixelFormats.Pbgra32);
        rtb.Render(drawing);
        return rtb;
    }

    /// <summary>Gera o PDF do DANFE paginado em A4: o documento é renderizado inteiro e fatiado em
    /// quantas páginas forem necessárias, assim nenhum conteúdo é cortado.</summary>
    private void GerarPdf(string caminho)
    {
        var transformOriginal = areaDanfe.LayoutTransform;
        var bordaOriginal = areaDanfe.BorderThickness;
        try
        {
            // A4 in points is 595.28 × 841.89; removing 28 pt on each side leaves the 539.28 ×
            // 785.89 usable area below.
            const double margemPdfPt = 28;                                          // 28pt na página A4
            const double uteisPt = 539.28;                                          // área útil horizontal (A4 retrato)
            const double alturaPaginaUteisPt = 785.89;                              // área útil vertical

            const double larguraDoc = 800.0;                                        // largura do desenho do DANFE em DIPs
            // escala = 539.28 / 800 ≈ 0.6741 pt per DIP, so one page holds 785.89 / 0.6741 ≈
            // 1165.8 DIPs of document height.
            double escala = uteisPt / larguraDoc;                                   // DIP -> ponto
            double alturaPaginaDip = alturaPaginaUteisPt / escala;                  // altura útil de uma página, em DIPs

            // Same reset as for printing: unscaled, borderless, 800 DIPs wide and automatic
            // height, so the natural height can be measured.
            areaDanfe.LayoutTransform = Transform.Identity;
            areaDanfe.BorderThickness = new Thickness(0);
            areaDanfe.Width = larguraDoc;
            areaDanfe.Height = double.NaN;
            areaDanfe.UpdateLayout();
            double alturaNatural = areaDanfe.ActualHeight;
            if (alturaNatural <= 0) return;

            // se o documento inteiro cabe em uma página, usa a altura dela; senão usa a altura natural
            double alturaFinal = alturaNatural <= alturaPaginaDip + 1 ? alturaPaginaDip : alturaNatural;

            // A document that fits is stretched to one full page so it fills the useful area; a
            // longer one keeps its natural height and is cut into page-sized slices.
            areaDanfe.Height = alturaFinal;
            areaDanfe.UpdateLayout();

            const double dpiPdf = 200;
            const double pxPorDip = dpiPdf / 96.0;           // ≈2,0833
            var bmp = RenderizarAreaDanfe(larguraDoc, alturaFinal, dpiPdf);
            // Page count rounds up, so content just past a page boundary still gets its own page.
            int totalPaginas = Math.Max(1, (int)Math.Ceiling(alturaFinal / alturaPaginaDip));

            using var pdf = new PdfSharp.Pdf.PdfDocument();
            // Example: a natural height of 2000 DIPs gives ceil(2000 / 1165.8) = 2 pages; page 2
            // starts at 1165.8 DIPs and holds the remaining 834.2 DIPs.
            for (int pagina = 0; pagina < totalPaginas; pagina++)
            {
                double yPaginaDip = pagina * alturaPaginaDip;
                double alturaPaginaAtualDip = Math.Min(alturaPaginaDip, alturaFinal - yPaginaDip);
                // Stops before emitting a page whose remaining slice is half a DIP or less, which
                // can happen when the height passes a page boundary by a rounding error.
                if (alturaPaginaAtualDip <= 0.5) break;

                // Slice bounds become bitmap rows by rounding; the height is clamped so the last
                // slice never reads past the bitmap's bottom row.
                int yPx = (int)Math.Round(yPaginaDip * pxPorDip);
                int hPx = (int)Math.Round(alturaPaginaAtualDip * pxPorDip);
                if (yPx + hPx > bmp.PixelHeight) hPx = bmp.PixelHeight - yPx;
                if (hPx <= 0) break;

                // Each slice is encoded as PNG into memory, which XImage.FromStream then reads;
                // the stream is rewound first so reading starts at the beginning.
                var fatia = new CroppedBitmap(bmp, new Int32Rect(0, yPx, bmp.PixelWidth, hPx));
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(fatia));
                using var ws = new MemoryStream();
                enc.Save(ws);
                ws.Position = 0;

                var page = pdf.AddPage();
                page.Size = PdfSharp.PageSize.A4;
                using var gfx = XGraphics.FromPdfPage(page);
                using var img = XImage.FromStream(ws);
                // Every slice is drawn at the 28 pt margin across the full useful width, with a
                // height that scales with the slice, so a short last page (834.2 DIPs ≈ 562.3 pt)
                // leaves the bottom blank.
                double imgHPt = alturaPaginaAtualDip * escala;
                gfx.DrawImage(img, margemPdfPt, margemPdfPt, uteisPt, imgHPt);
            }
            pdf.Save(caminho);
        }
        finally
        {
            // Restores the on-screen state in the same way as RestaurarAposImpressao, even when
            // rendering or saving throws.
            areaDanfe.Width = 800;
            areaDanfe.Height = double.NaN;
            areaDanfe.LayoutTransform = transformOriginal;
            areaDanfe.BorderThickness = bordaOriginal;
        }
    }

    // ================= Helpers de formatação =================

    private static string Moeda(decimal v) => v.ToString("N2", PtBr);

    /// <summary>
    /// Values that parse as long get pt-BR thousand groups, e.g. "12345" → "12.345", which also
    /// drops leading zeros ("000123" → "123"); anything else, blank included, comes back unchanged.
    /// </summary>
    private static string FormatarNumero(string numero)
    {
        // agrupa milhar como no DANFE
        return long.TryParse(numero, out var n) ? n.ToString("N0", PtBr) : numero;
    }

    private static string FormatarChave(string chave)
    {
        if (string.IsNullOrEmpty(chave)) return "";
        var sb = new StringBuilder();
        // Splits into space-separated groups of four, where the last group may be shorter:
        // "1234567890" → "1234 5678 90"; Trim then drops the trailing space.
        for (int i = 0; i < chave.Length; i += 4)
            sb.Append(chave.Substring(i, Math.Min(4, chave.Length - i))).Append(' ');
        return sb.ToString().Trim();
    }

    private static string FormatarCnpjCpf(string doc)
    {
        // Punctuation is stripped before the mask is chosen: 14 digits "12345678000195" →
        // "12.345.678/0001-95", 11 digits "12345678909" → "123.456.789-09"; any other length
        // returns the input unchanged, punctuation included.
        var d = new string(doc.Where(char.IsDigit).ToArray());
        if (d.Length == 14)
            return $"{d.Substring(0, 2)}.{d.Substring(2, 3)}.{d.Substring(5, 3)}/{d.Substring(8, 4)}-{d.Substring(12, 2)}";
        if (d.Length == 11)
            return $"{d.Substring(0, 3)}.{d.Substring(3, 3)}.{d.Substring(6, 3)}-{d.Substring(9, 2)}";
        return doc;
    }

    /// <summary>
    /// Maps the freight modality code to its label; codes outside the list, empty ones included,
    /// are shown as given.
    /// </summary>
    private static string DescreverFrete(string mod) => mod switch
    {
        "0" => "0 - Emitente",
        "1" => "1 - Destinatário",
        "2" => "2 - Terceiros",
        "3" => "3 - Próprio (rem.)",
        "4" => "4 - Próprio (dest.)",
        "9" => "9 - Sem frete",
        _ => mod,
    };
}
