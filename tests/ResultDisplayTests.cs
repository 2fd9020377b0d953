/*
 * Checks that Bilingual splits a one-line MIB summary at its field gaps of two or more spaces into
 * one Japanese/English labelled line per field. The lines are joined with Environment.NewLine and
 * end without a trailing newline.
 */
using SDRSharp.LorraNo;
using Xunit;

public class ResultDisplayTests
{
    [Fact]
    public void MibLineBecomesLabelledLines()
    {
        var text = ResultDisplay.Bilingual("MIB  PCI 301   10 MHz   PHICH Extended 1   Cell barred: no\n");
        Assert.Equal(new[]
        {
            "基本情報ブロック / MIB",
            "物理セルID / PCI 301",
            "下り帯域幅 / DL bandwidth: 10 MHz",
            "PHICH設定 / PHICH 拡張 / Extended 1",
            "セルのアクセス規制 / Cell barred: なし / no",
        }, text.Split(new[] { System.Environment.NewLine }, System.StringSplitOptions.None));
    }
}
