/*
 * Turns a multi-line English result text into a bilingual one, keeping the English and adding
 * Japanese labels. Bilingual splits each line into segments on runs of three spaces and rewrites a
 * few known values in place. It then prefixes each segment with the first matching Japanese label
 * from the ordered table and joins every segment as its own output line.
 */
namespace SDRSharp.LorraNo;

/// <summary>Adds Japanese labels while keeping the formal LTE names (日本語 / English).</summary>
internal static class ResultDisplay
{
    internal static string Bilingual(string raw)
    {
        var output = new System.Collections.Generic.List<string>();
        // TrimEnd drops trailing blank lines so no empty final segment is emitted. Normalising
        // line endings lets CRLF and LF input split the same way.
        foreach (var sourceLine in raw.TrimEnd().ReplaceLineEndings("\n").Split('\n'))
        {
            var line = sourceLine;
            // This line gets a separate heading line. Cutting the first five characters ("MIB  ")
            // leaves text starting with "PCI ", which then matches that label.
            if (line.StartsWith("MIB  PCI ", System.StringComparison.Ordinal))
            {
                output.Add("基本情報ブロック / MIB");
                line = line[5..];
            }
            foreach (var segment in line.Split("   "))
            {
                // The value replacements work on the copy, while label matching below still tests
                // the untouched segment.
                var translated = segment
                    .Replace("into snapshot (mod 10 ms)", "（取得開始から、10 ms周期） / into snapshot (mod 10 ms)");
                if (segment.StartsWith("PHICH"))
                {
                    translated = translated.Replace("Normal", "通常 / Normal").Replace("Extended", "拡張 / Extended");
                }
                if (segment.StartsWith("Cell barred:"))
                {
                    translated = translated.Replace("yes", "あり / yes").Replace("no", "なし / no");
                }
                // A bare value such as "10 MHz" gets the bandwidth label directly and skips the
                // table lookup.
                if (segment.EndsWith(" MHz") && char.IsDigit(segment[0]))
                {
                    output.Add($"下り帯域幅 / DL bandwidth: {segment}");
                    continue;
                }
                // Only the first matching prefix is applied, so table order decides which label
                // wins.
                foreach (var label in labels)
                {
                    if (segment.StartsWith(label.En, System.StringComparison.Ordinal))
                    {
                        translated = $"{label.Ja} / {translated}";
                        break;
                    }
                }
                output.Add(translated);
            }
        }
        return string.Join(System.Environment.NewLine, output);
    }

    /// <summary>
    /// The pairs are English prefixes matched ordinally against each segment's start, each with the
    /// Japanese label to prepend.
    /// </summary>
    private static readonly (string En, string Ja)[] labels =
    [
        ("PCI ", "物理セルID"),
        ("Matching 10 ms frames:", "一致した10 msフレーム"),
        ("Frequency offset:", "周波数偏差"),
        ("Frame boundary:", "フレーム先頭"),
        ("MIB confirmed (2 CRCs)", "MIB確認済み（CRC 2回一致）"),
        ("DL bandwidth:", "下り帯域幅"),
        ("SFN at first frame boundary:", "最初のフレーム番号"),
        ("TX antenna ports:", "送信アンテナポート数"),
        ("PHICH", "PHICH設定"),
        ("Additional PCIs:", "追加のPCI"),
        ("Additional cell on this frequency", "同一周波数の別セル"),
        ("MIB unconfirmed in this snapshot.", "今回の受信ではMIB未確認"),
        ("No repeatable LTE FDD synchronization in this snapshot.", "今回の受信ではLTE FDD同期を確認できません"),
        ("No CRC-valid LTE FDD MIB in snapshot.", "今回の受信ではMIBのCRC一致なし"),
        ("SIB1: no validated block in snapshot", "今回の受信ではSIB1未確認"),
        ("SIB1 / paging require wider receiver bandwidth.", "SIB1・ページングには広い受信帯域が必要です"),
        ("SIB1  PLMN ", "事業者コード"),
        ("TAC ", "トラッキングエリアコード"),
        ("Cell identity ", "セルID"),
        ("Cell barred:", "セルのアクセス規制"),
        ("Paging messages ", "ページングメッセージ数"),
        ("Paging records ", "ページングレコード数"),
        ("Random-access responses ", "ランダムアクセス応答数"),
        ("TX ports ", "送信アンテナポート数"),
        ("Offset ", "周波数偏差"),
        ("SFN ", "システムフレーム番号"),
    ];
}
