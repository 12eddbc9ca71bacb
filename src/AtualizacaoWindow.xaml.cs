/*
 * Offers an update described by AtualizacaoOnline.Info by showing the new and current versions and
 * the release notes. On confirmation it downloads the installer with progress, starts it and shuts
 * the application down. Mandatory updates hide the Depois button. The _baixando flag and the
 * disabled buttons block overlapping downloads, and a failure restores the window so the user can
 * retry.
 */
using System;
using System.Diagnostics;
using System.Windows;
using VisualizadorDanfe.Services;

namespace VisualizadorDanfe
{
    public partial class AtualizacaoWindow : Window
    {
        private readonly AtualizacaoOnline.Info _info;
        private bool _baixando;

        public AtualizacaoWindow(AtualizacaoOnline.Info info)
        {
            InitializeComponent();
            _info = info;
            // Build is -1 when the version has only two parts, so Math.Max prints 0: version 2.3
            // appears as "2.3.0".
            txtVersoes.Text = $"Versão {_info.Versao}  (você tem a {AtualizacaoOnline.VersaoAtual.Major}.{AtualizacaoOnline.VersaoAtual.Minor}.{Math.Max(AtualizacaoOnline.VersaoAtual.Build, 0)})";
            txtNotas.Text = string.IsNullOrWhiteSpace(_info.Notas) ? "Melhorias e correções." : _info.Notas;
            if (_info.Obrigatoria) btnDepois.Visibility = Visibility.Collapsed;
        }

        private async void Atualizar_Click(object sender, RoutedEventArgs e)
        {
            if (_baixando) return;
            _baixando = true;
            btnAtualizar.IsEnabled = false;
            btnDepois.IsEnabled = false;
            painelProgresso.Visibility = Visibility.Visible;
            txtProgresso.Text = "Baixando atualização…";

            try
            {
                // Progress<T> captures the UI synchronization context when it is created, so this
                // callback can touch barra safely. A value of 42.7 shows as "43%".
                var progresso = new Progress<double>(p => {
                    barra.Value = p;
                    txtProgresso.Text = $"Baixando atualização… {p:0}%";
                });
                string destino = await AtualizacaoOnline.BaixarInstaladorAsync(_info.Url, progresso);
                txtProgresso.Text = "Iniciando o instalador…";
                Process.Start(new ProcessStartInfo(destino) { UseShellExecute = true });
                // Encerra para o instalador substituir os arquivos sem bloqueio
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Every control is restored on failure so Atualizar can be clicked again.
                _baixando = false;
                btnAtualizar.IsEnabled = true;
                btnDepois.IsEnabled = true;
                painelProgresso.Visibility = Visibility.Collapsed;
                MessageBox.Show(this, "Não foi possível baixar a atualização. Verifique sua internet e tente novamente.\n\n" + ex.Message,
                    "Atualização", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Depois_Click(object sender, RoutedEventArgs e) => Close();
    }
}
