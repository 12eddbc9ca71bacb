/*
 * Shows the installation code and license state, and unlocks the product in one of two ways:
 * online, where the purchase e-mail is exchanged for a serial through AtivacaoOnline, or by typing
 * a key by hand. Both ways end in LicencaManager.Ativar. DialogResult is set to true after a
 * successful activation or Continuar, and to false on Sair. The caller checks that result together
 * with PodeUsar after ShowDialog. The txtErro block is shared by error and confirmation messages,
 * so each writer sets its own colour.
 */
using System.Diagnostics;
using System.Windows;
using VisualizadorDanfe.Services;

namespace VisualizadorDanfe
{
    public partial class AtivacaoWindow : Window
    {
        private readonly LicencaManager _licenca;

        /// <summary>
        /// permitirContinuar shows the Continuar button, which closes the dialog as accepted
        /// without activating anything.
        /// </summary>
        public AtivacaoWindow(LicencaManager licenca, bool permitirContinuar)
        {
            InitializeComponent();
            _licenca = licenca;
            txtCodigo.Text = licenca.CodigoInstalacao;
            // Each known EstadoLicenca gets its own status text, and any other value falls back to
            // the generic evaluation label.
            txtStatus.Text = licenca.Estado switch
            {
                EstadoLicenca.Trial       => $"Avaliação — faltam {licenca.DiasRestantes} dia(s)",
                EstadoLicenca.Expirado    => "Período de avaliação encerrado",
                EstadoLicenca.Adulterado  => "Não foi possível validar a avaliação (data do sistema alterada)",
                EstadoLicenca.Ativado     => "Produto já ativado",
                EstadoLicenca.Revogado    => "Licença cancelada. Regularize a compra e ative novamente.",
                _                         => "Versão de avaliação"
            };
            btnContinuar.Visibility = permitirContinuar ? Visibility.Visible : Visibility.Collapsed;
        }

        // ── Ativar online (e-mail + validação na loja) ─────────────────────────
        private async void AtivarOnline_Click(object sender, RoutedEventArgs e)
        {
            string email = txtEmail.Text.Trim();
            // The check is minimal: the text must be non-blank and contain '@', so "a@b" is
            // accepted.
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            {
                MostrarErro("Digite o e-mail usado na compra.");
                return;
            }
            // The button stays disabled during the request so repeated clicks cannot send
            // duplicate activations, and its original content is kept so it can be restored
            // afterwards.
            btnAtivarOnline.IsEnabled = false;
            var textoOrig = btnAtivarOnline.Content;
            btnAtivarOnline.Content = "Ativando...";
            txtErro.Visibility = Visibility.Collapsed;

            var res = await AtivacaoOnline.AtivarAsync(_licenca.CodigoInstalacao, email);

            btnAtivarOnline.IsEnabled = true;
            btnAtivarOnline.Content = textoOrig;

            // Activation needs three things: the server reports Ok, it returns a non-empty serial,
            // and the local manager accepts that serial for this installation code. If any fails,
            // the server's message is shown, or a generic hint when the message is blank.
            if (res.Ok && !string.IsNullOrEmpty(res.Serial) && _licenca.Ativar(res.Serial!, email))
            {
                MessageBox.Show("Produto ativado com sucesso! Obrigado.", "Ativação",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true; Close();
            }
            else
                MostrarErro(string.IsNullOrWhiteSpace(res.Mensagem)
                    ? "Não foi possível ativar. Confira se o pagamento foi aprovado e o e-mail está correto."
                    : res.Mensagem);
        }

        // ── Comprar e desbloquear (abre a landing page de vendas) ───────────────
        private void Comprar_Click(object sender, RoutedEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo("https://cyrotec.example/visualizador/") { UseShellExecute = true }); }
            catch { }
        }

        private void MostrarErro(string msg)
        {
            // The colour is reset to Firebrick because Copiar_Click writes green text into the
            // same block.
            txtErro.Foreground = System.Windows.Media.Brushes.Firebrick;
            txtErro.Text = msg;
            txtErro.Visibility = Visibility.Visible;
        }

        // ── Ativar por chave (fallback manual) ──────────────────────────────────
        private void Ativar_Click(object sender, RoutedEventArgs e)
        {
            // E-mail opcional aqui: a chave manual não é vinculada a e-mail específico
            if (_licenca.Ativar(txtSerial.Text, email: null))
            {
                MessageBox.Show("Produto ativado com sucesso! Obrigado.", "Ativação",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true; Close();
            }
            else
            {
                MostrarErro("Chave de ativação inválida para este código de instalação. Confira e tente novamente.");
            }
        }

        private void Continuar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true; Close();
        }

        private void Sair_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false; Close();
        }

        // Copia o código de instalação para a área de transferência
        private void Copiar_Click(object sender, RoutedEventArgs e)
        {
            // Any clipboard failure is ignored, so no message appears in that case.
            try { Clipboard.SetText(_licenca.CodigoInstalacao); txtErro.Foreground = System.Windows.Media.Brushes.Green; txtErro.Text = "Código copiado!"; txtErro.Visibility = Visibility.Visible; }
            catch { }
        }

        private void Link_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // The link target opens in the system's default handler, and marking the event handled
            // stops WPF from also trying to navigate.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
