using System.Collections.Generic;
using System.Linq;

namespace Lanverex.Contracts
{
    /// <summary>
    /// Command is read according to CommandKind: text for Text, byte notation such as "05 / 11" for
    /// Hex, and empty for None.
    /// </summary>
    public sealed record ScaleProfile(
        string Key,
        string Name,
        int BaudRate,
        ScaleParity Parity,
        int DataBits,
        int StopBits,
        ScaleCommandKind CommandKind,
        string Command,
        ScaleLineEnding LineEnding,
        int Decimals);

    /// <summary>
    /// Report of one read attempt: what was understood plus the raw bytes on the wire,
    /// so a user can tell "no port" from "port fine but the scale isn't talking".
    /// </summary>
    public sealed record ScaleProbe(
        ScaleReading Reading,
        string Sent,
        string Received,
        string ReceivedHex,
        int ElapsedMs);

    public static class ScaleProfiles
    {
        /// <summary>
        /// Key for user-entered settings. It is deliberately absent from All, so Find never
        /// resolves it.
        /// </summary>
        public const string Custom = "custom";
        /// <summary>
        /// Value is in milliseconds.
        /// </summary>
        public const int DefaultTimeoutMs = 700;

        // Comando W = Toledo's "send weight now"; the 0x05 / 0x11 exchange is the CAS family.
        public static readonly IReadOnlyList<ScaleProfile> All =
        [
            new ScaleProfile("toledo", "Comando W · 9600-E-7-1 (tipo Toledo)", 9600, ScaleParity.Even, 7, 1,
                ScaleCommandKind.Text, "W", ScaleLineEnding.None, 3),
            new ScaleProfile("rochi", "Rochi", 9600, ScaleParity.None, 8, 1,
                ScaleCommandKind.Text, "W", ScaleLineEnding.Cr, 3),
            new ScaleProfile("moretex-r30n", "Motex R30N", 9600, ScaleParity.None, 8, 1,
                ScaleCommandKind.Hex, "05 / 11", ScaleLineEnding.None, 3),
            new ScaleProfile("cas-ad", "CAS AD / AD-1", 9600, ScaleParity.None, 8, 1,
                ScaleCommandKind.Hex, "05 / 11", ScaleLineEnding.None, 3),
            new ScaleProfile("continuous", "Envía el peso sola (sin comando)", 9600, ScaleParity.None, 8, 1,
                ScaleCommandKind.None, "", ScaleLineEnding.None, 3),
        ];

        /// <summary>
        /// Comparison is exact and case-sensitive. Returns null for unknown keys, including Custom,
        /// since no preset carries that key. With duplicate keys, the earlier entry in All wins.
        /// </summary>
        public static ScaleProfile? Find(string key) =>
            All.FirstOrDefault(p => p.Key == key);
    }

    /// <summary>A small code/name pair.</summary>
    public sealed record CodeNameDto(string Code, string Name);

    /// <summary>One entry of the currency table (code, name, symbol and fraction digits).</summary>
    public sealed record CurrencyInfoDto(string Code, string Name, string Symbol, int Decimals);
}
