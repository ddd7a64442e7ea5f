namespace Lanverex.Reporting;

/// <summary>
/// Código de barras Code 128: el texto en anchos de módulo alternados, barra primero (inicio,
/// datos, dígito de control y parada). Solo dígitos en cantidad par van en el juego C (dos por
/// símbolo); lo demás en el juego B (ASCII 32 a 126; otro carácter sale como «?»).
/// </summary>
public static class Code128
{
    private static readonly string[] Patterns =
    [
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
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    ];

    private const int StartB = 104, StartC = 105, Stop = 106;

    public static IReadOnlyList<int> Encode(string text)
    {
        var codes = new List<int>();
        if (text.Length >= 2 && text.Length % 2 == 0 && text.All(char.IsAsciiDigit))
        {
            codes.Add(StartC);
            for (var i = 0; i < text.Length; i += 2) codes.Add((text[i] - '0') * 10 + text[i + 1] - '0');
        }
        else
        {
            codes.Add(StartB);
            foreach (var c in text) codes.Add((c is >= ' ' and <= '~' ? c : '?') - ' ');
        }
        // The check symbol: the start value plus each symbol times its position, modulo 103.
        var sum = codes[0];
        for (var i = 1; i < codes.Count; i++) sum += codes[i] * i;
        codes.Add(sum % 103);
        codes.Add(Stop);
        return codes.SelectMany(c => Patterns[c].Select(d => d - '0')).ToList();
    }
}
