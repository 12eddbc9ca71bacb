/*
 * Shows the About window with the program version and licence status from the LicencaManager
 * passed in. AtualizarLicenca turns the licence state into text, and shows the installation code
 * and the Activate and Buy buttons only when the licence is not activated. It runs once in the
 * constructor and again after the activation dialog closes, so the window shows any change that
 * dialog made. The other handlers open the purchase page or links in the default app, or check
 * online for a newer version.
 */
using System.Diagnostics;
using System.Windows;
using VisualizadorDanfe.Services;

namespace VisualizadorDanfe;

/// <summary>Tela “Sobre” com status da licença.</summary>
public partial class SobreWindow : Window
{
    private readonly LicencaManager _licenca;

    public SobreWindow(LicencaManager licenca)
    {
        InitializeComponent();
        _licenca = licenca;
        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // Only major.minor.build is shown; if Version is null, each part prints as empty text.
        txtVersao.Text = $"Versão {v?.Major}.{v?.Minor}.{v?.Build}";
        AtualizarLicenca();
    }

    private void AtualizarLicenca()
    {
        // Any state not listed here leaves the status text empty.
        txtLicenca.Text = _licenca.Estado switch
        {
            EstadoLicenca.Ativado   => "✔ Licença ativada",
            EstadoLicenca.Trial     => $"Versão de avaliação — faltam {_licenca.DiasRestantes} dia(s)",
            EstadoLicenca.Expirado  => "Avaliação encerrada — ative para continuar",
            EstadoLicenca.Adulterado=> "Avaliação inválida (data do sistema alterada)",
            _                       => ""
        };
        txtCodigo.Text = _licenca.Estado == EstadoLicenca.Ativado
            ? "" : $"Código de instalação: {_licenca.CodigoInstalacao}";
        var mostrarAtivar = _licenca.Estado != EstadoLicenca.Ativado;
        btnAtivar.Visibility  = mostrarAtivar ? Visibility.Visible : Visibility.Collapsed;
        btnComprar.Visibility = mostrarAtivar ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Comprar_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(AtivacaoOnline.UrlComprar) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show("Não foi possível abrir a página de compra:\n\n" + ex.Message, "Comprar", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Ativar_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the dialog closes, so the refresh below sees whatever activation
        // it did.
        var w = new AtivacaoWindow(_licenca, _licenca.PodeUsar) { Owner = this };
        w.ShowDialog();
        AtualizarLicenca();
    }

    private async void Atualizar_Click(object sender, RoutedEventArgs e)
    {
        btnAtualizar.IsEnabled = false;
        // Keeps the original caption so the finally block can restore it; the button stays
        // disabled until then, so a second check cannot start while this one awaits.
        var texto = btnAtualizar.Content;
        btnAtualizar.Content = "🔄  Verificando…";
        try
        {
            // A null result is treated as already having the latest version.
            var nova = await AtualizacaoOnline.VerificarAsync();
            if (nova != null)
            {
                new AtualizacaoWindow(nova) { Owner = this }.ShowDialog();
            }
            else
            {
                MessageBox.Show(this, "Você já está com a versão mais recente.", "Atualização",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        finally
        {
            btnAtualizar.Content = texto;
            btnAtualizar.IsEnabled = true;
        }
    }

    private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Abre um link externo (mailto:/https:) no app padrão.</summary>
    private void Link_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        // Marking the event handled stops the Hyperlink from also navigating on its own.
        e.Handled = true;
    }
}
