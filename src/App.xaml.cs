using System;
using System.Windows;
using VisualizadorDanfe.Services;

namespace VisualizadorDanfe
{
    public partial class App : Application
    {
        /// <summary>Estado da licença — inicializado no startup (fora do construtor,
        /// pois declarado como campo de auto-propriedade).</summary>
        public static LicencaManager Licenca { get; private set; } = null!;

        /// <summary>
        /// async void: WPF regains control at the first await, so the app runs with no window until
        /// one is shown here. The explicit shutdown mode keeps it alive meanwhile.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Não encerra o app ao fechar a janela de ativação (antes da principal existir)
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            Licenca = new LicencaManager();

            // Revalida em segundo plano se já estiver ativado (detecta cancelamento/chargeback),
            // ou revogado (o servidor pode liberar de novo).
            // Rede indisponível = mantém liberado; só revoga com confirmação explícita do servidor.
            if (Licenca.Estado is EstadoLicenca.Ativado or EstadoLicenca.Revogado)
            {
                try
                {
                    // Passes an eight-second limit, and an empty string when no e-mail is stored.
                    var v = await AtivacaoOnline.VerificarAsync(Licenca.CodigoInstalacao,
                        Licenca.Email ?? "", TimeSpan.FromSeconds(8));
                    Licenca.AplicarRevalidacao(v.Conectou, v.Revogado);
                }
                catch { /* fail-open */ }
            }

            // Sem acesso: mostra tela de ativação (exibida só aqui para não aparecer por baixo da principal)
            if (!Licenca.PodeUsar)
            {
                var ativ = new AtivacaoWindow(Licenca, permitirContinuar: false);
                var resultado = ativ.ShowDialog();
                // Closing the dialog without a true result, or with one that still grants no
                // access, ends the app.
                if (resultado != true || !Licenca.PodeUsar)
                {
                    Shutdown();
                    return;
                }
            }

            // Only the first command-line argument is used, as the XML to open. It is null when
            // there is none.
            var xml = (e.Args.Length > 0) ? e.Args[0] : null;
            var w = new MainWindow(xml);
            MainWindow = w;
            // Switched only after MainWindow is assigned, so closing the main window now ends the
            // app.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            w.Show();
        }
    }
}
