/*
 * Checks the reports both programs write before anything is corrected. Without deviating orders,
 * the client must be reported as not affected. With the full sample data, each report kind must
 * hold exactly the expected rows. Tasten and OhneDatum are shared with KorrekturTests to build the
 * key input and to compare rows without their changing columns.
 */
using System.Linq;
using Xunit;

namespace DraveNex.Tests
{
    [Collection("Wawi")]
    public class BerichtTests
    {
        /// <summary>
        /// Answers j, types the password, answers j again and then the per-correction answers, each
        /// followed by Enter. For example, "nnn" declines all three corrections and "jnn" accepts
        /// only the first.
        /// </summary>
        public static string Tasten(string antworten) => $"j{Wawi.Passwort}\rj{antworten}\r";

        /// <summary>Eine Berichtszeile ohne Datum und ohne die feste Erklärung am Ende.</summary>
        public static string[] OhneDatum(string[] bericht)
        {
            // Keeps fields 0 and 1, drops field 2 and the last two fields. For example, a
            // seven-field row a;b;date;c;d;x;y gives a;b;c;d.
            return bericht.Select(z => z.Split(';')).Select(f => string.Join(";", f.Take(2).Concat(f.Skip(3).Take(f.Length - 5)))).ToArray();
        }

        [Theory]
        [InlineData(Programmlauf.MireRel, false)]
        [InlineData(Programmlauf.QuasaTix, false)]
        // Berichte eines früheren Laufs im Ordner machen den Mandanten nicht betroffen
        [InlineData(Programmlauf.MireRel, true)]
        [InlineData(Programmlauf.QuasaTix, true)]
        public void MandantOhneAbweichungIstNichtBetroffen(string programm, bool fruehererLauf)
        {
            Wawi.Beispieldaten(programm == Programmlauf.QuasaTix);
            // Only order H remains, and the test expects it to show no deviation.
            Wawi.Ausfuehren("DELETE FROM dbo.pf_amazon_bestellung WHERE coriginalorderid <> 'H'");

            // The planted file has the same name shape as the program's own reports, so it is read
            // back under the kind Keine_Settlementdaten and must be the only report.
            var lauf = new Programmlauf(programm, Tasten(""), fruehererLauf ? "Keine_Settlementdaten_eazybusiness_1.3.2024 8-0-0.csv" : null);

            Assert.Matches("(Dieser|Der) Mandant ist nicht von (dem|diesem) Problem betroffen", lauf.Ausgabe);
            Assert.Equal(fruehererLauf ? new[] { "Keine_Settlementdaten" } : new string[0], lauf.Berichte);
            // to_regclass yields NULL when the table does not exist, so this expects that no fix
            // table was created.
            Assert.Equal(new[] { "" }, Wawi.Abfrage("SELECT to_regclass('dbo.amazonpromotion_fix')::text"));
        }

        [Theory]
        [InlineData(Programmlauf.MireRel)]
        [InlineData(Programmlauf.QuasaTix)]
        public void BerichteOhneKorrektur(string programm)
        {
            Wawi.Beispieldaten(programm == Programmlauf.QuasaTix);

            var lauf = new Programmlauf(programm, Tasten("nnn"));

            // The kinds are sorted by name, as Berichte returns them, and none ends in _Korrigiert
            // because every correction was declined.
            Assert.Equal(new[] { "Gutschrift_vorhanden_manuell_pruefen", "Keine_Settlementdaten", "Keine_Wawi_Bestellung_Betroffen", "Keine_Wawi_Rechnung_Betroffen",
                "Rechnung_vorhanden_ohne_Gutschrift_Betroffen", "Stornierte_Bestellung_manuell_pruefen", "VcsRechnung_manuell_pruefen" }, lauf.Berichte);
            Assert.Equal(new[] { "A;1" }, OhneDatum(lauf.Bericht("Keine_Settlementdaten")));
            Assert.Equal(new[] { "B;1;-5.00000000000000;0.00000000000000" }, OhneDatum(lauf.Bericht("Stornierte_Bestellung_manuell_pruefen")));
            Assert.Equal(new[] { "C;1;-3.00000000000000;-1.00000000000000", "C2;1;0.00000000000000;-2.50000000000000" },
                OhneDatum(lauf.Bericht("Keine_Wawi_Bestellung_Betroffen")));
            Assert.Equal(new[] { "D;1;-4.00000000000000;0.00000000000000;21;AU-21", "D2;1;-3.00000000000000;0.00000000000000;27;AU-27" },
                OhneDatum(lauf.Bericht("Keine_Wawi_Rechnung_Betroffen")));
            Assert.Equal(new[] { "E;1;-2.00000000000000;0.00000000000000;22;AU-22;60;RE-60" }, OhneDatum(lauf.Bericht("VcsRechnung_manuell_pruefen")));
            // F hat zwei Wawi-Aufträge: der mit Rechnung gewinnt, da NULL in T-SQL als kleinster Wert sortiert
            Assert.Equal(new[] { "F;1;-6.00000000000000;0.00000000000000;23;AU-23;61;RE-61", "J;1;0.00000000000000;-1.50000000000000;26;AU-26;63;RE-63",
                "K;1;-2.00000000000000;0.00000000000000;28;AU-28;63;RE-63" }, OhneDatum(lauf.Bericht("Rechnung_vorhanden_ohne_Gutschrift_Betroffen")));
            Assert.Equal(new[] { "G;1;0.00000000000000;-7.00000000000000;25;AU-25;62;RE-62;80" }, OhneDatum(lauf.Bericht("Gutschrift_vorhanden_manuell_pruefen")));
            Assert.Equal(new[] { "" }, Wawi.Abfrage("SELECT to_regclass('dbo.amazonpromotion_fix')::text"));
        }
    }
}
