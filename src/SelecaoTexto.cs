using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VisualizadorDanfe;

/// <summary>
/// Torna um TextBlock selecionável e copiável sem clique-e-arrasta.
///
/// Clique único em qualquer ponto do TextBlock seleciona o texto
/// todo (Ctrl+A do próprio WPF). Para de funcionar (silencioso) se a infra de texto
/// selecionável não estiver disponível no Windows/.NET em uso.
/// </summary>
internal static class SelecaoTexto
{
    /// <summary>
    /// Everything below reaches into internal types of the assembly that defines TextBlock by name;
    /// any lookup that returns null turns the feature off through Disponivel.
    /// </summary>
    private static readonly Assembly PresentationFramework = typeof(TextBlock).Assembly;

    private static readonly Type? TextEditorType      = PresentationFramework.GetType("System.Windows.Documents.TextEditor");
    private static readonly Type? TextContainerType  = PresentationFramework.GetType("System.Windows.Documents.ITextContainer");
    private static readonly PropertyInfo? IsReadOnlyProp = TextEditorType?.GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly PropertyInfo? TextViewProp   = TextEditorType?.GetProperty("TextView",   BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly MethodInfo?   RegisterMethod = TextEditorType?.GetMethod("RegisterCommandHandlers", BindingFlags.NonPublic | BindingFlags.Static, null,
                                                                                      [typeof(Type), typeof(bool), typeof(bool), typeof(bool)], null);
    private static readonly PropertyInfo? ContainerTextViewProp = TextContainerType?.GetProperty("TextView");
    private static readonly PropertyInfo? TextContainerProp = typeof(TextBlock).GetProperty("TextContainer", BindingFlags.NonPublic | BindingFlags.Instance);

    private static readonly bool Disponivel =
        TextEditorType != null && TextContainerType != null && IsReadOnlyProp != null &&
        TextViewProp != null && RegisterMethod != null && ContainerTextViewProp != null && TextContainerProp != null;

    /// <summary>
    /// The command handlers are registered for the TextBlock type as a whole, so this must run once
    /// per process, not once per control.
    /// </summary>
    private static bool _handlersRegistrados;
    /// <summary>
    /// Shared across every enabled TextBlock; this holds because only one mouse press is in
    /// progress at a time.
    /// </summary>
    private static Point _pontoPressionado;

    /// <summary>Habilita o comportamento nos TextBlocks (leitura, foco, clique = selecionar tudo).</summary>
    public static void Habilitar(TextBlock tb)
    {
        if (!Disponivel || tb == null) return;
        try
        {
            if (!_handlersRegistrados)
            {
                RegisterMethod!.Invoke(null, [typeof(TextBlock), true, true, true]);
                _handlersRegistrados = true;
            }

            tb.Focusable = true;
            var container = TextContainerProp?.GetValue(tb);
            // Focusable is already set before this return, so a block without a container stays
            // focusable but never gets an editor.
            if (container == null) return;

            var editor = Activator.CreateInstance(TextEditorType!, BindingFlags.CreateInstance | BindingFlags.Instance | BindingFlags.NonPublic,
                                                  null, [container, tb, false], null);
            // Read-only so the attached editor allows selecting and copying but no typing into the
            // label.
            IsReadOnlyProp?.SetValue(editor, true);
            TextViewProp?.SetValue(editor, ContainerTextViewProp?.GetValue(container));

            tb.GotKeyboardFocus += (s, _) =>
            {
                // Only focus coming from the keyboard (e.g. Tab) selects everything; a mouse focus
                // is handled by the button-up handler.
                if (s is TextBlock label && InputManager.Current.MostRecentInputDevice is KeyboardDevice)
                    SelecionarTudo(label);
            };

            tb.PreviewMouseLeftButtonDown += (_, e) => _pontoPressionado = e.GetPosition(tb);
            tb.PreviewMouseLeftButtonUp += (s, e) =>
            {
                if (s is not TextBlock label) return;
                var arrasto = e.GetPosition(label) - _pontoPressionado;
                // A movement of more than 4 px in either axis counts as a drag selection and is
                // kept; anything smaller is a click and selects all.
                if (Math.Abs(arrasto.X) > 4 || Math.Abs(arrasto.Y) > 4) return;
                SelecionarTudo(label);
            };
        }
        catch { /* falha silenciosa — o texto só fica não-selecionável */ }
    }

    /// <summary>Seleciona todo o TextBlock (mesmo efeito do Ctrl+A). Adiado para depois do clique,
    /// que por padrão zera a seleção.</summary>
    private static void SelecionarTudo(TextBlock alvo) =>
        alvo.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // Background priority lets the click's own selection reset finish first, otherwise
            // SelectAll would be cleared right away.
            if (ApplicationCommands.SelectAll.CanExecute(null, alvo))
                ApplicationCommands.SelectAll.Execute(null, alvo);
        });
}
