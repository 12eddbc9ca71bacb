using System.Windows;
using System.Windows.Media;

namespace VisualizadorDanfe.Services;

/// <summary>
/// Código de barras Code 128 (chave de acesso do DANFE e do DACTE), desenhado em vetor para
/// ficar nítido na tela esticada, na impressão e no PDF.
/// </summary>
public static class Code128
{
    /// <summary>Quiet zone on each side, in modules.</summary>
    private const int ZonaSilencio = 10;

    /// <summary>
    /// Widths of bar, space, bar... in modules for each symbol value 0-106: 103-105 are the
    /// starts of code sets A, B and C, and 106 is the stop pattern.
    /// </summary>
    private static readonly string[] Padroes =
    {
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112"
    };

    /// <summary>
    /// Gera a imagem do código de barras de <paramref name="dados"/>, com <paramref name="altura"/>
    /// unidades de altura (um módulo = uma unidade). Texto vazio devolve null.
    /// </summary>
    public static ImageSource? Gerar(string dados, int altura)
    {
        if (string.IsNullOrEmpty(dados)) return null;

        // Code set C packs two digits a symbol, as for the 44-digit access key; other text uses
        // code set B, one character a symbol.
        var valores = new List<int>();
        if (dados.Length % 2 == 0 && dados.All(char.IsAsciiDigit))
        {
            valores.Add(105);
            for (int i = 0; i < dados.Length; i += 2)
                valores.Add((dados[i] - '0') * 10 + (dados[i + 1] - '0'));
        }
        else
        {
            valores.Add(104);
            valores.AddRange(dados.Select(c => c - 32));
        }

        // Check symbol: start value plus each symbol's value times its position, mod 103.
        int soma = valores[0];
        for (int i = 1; i < valores.Count; i++) soma += valores[i] * i;
        valores.Add(soma % 103);
        valores.Add(106);

        var barras = new GeometryGroup();
        double x = ZonaSilencio;
        foreach (var padrao in valores.Select(v => Padroes[v]))
        {
            for (int i = 0; i < padrao.Length; i++)
            {
                int largura = padrao[i] - '0';
                // Even positions are bars, odd positions are spaces.
                if (i % 2 == 0) barras.Children.Add(new RectangleGeometry(new Rect(x, 0, largura, altura)));
                x += largura;
            }
        }

        var desenho = new DrawingGroup();
        desenho.Children.Add(new GeometryDrawing(Brushes.White, null,
            new RectangleGeometry(new Rect(0, 0, x + ZonaSilencio, altura))));
        desenho.Children.Add(new GeometryDrawing(Brushes.Black, null, barras));
        var imagem = new DrawingImage(desenho);
        imagem.Freeze();
        return imagem;
    }
}
