/*
 * Accepts one correction at a time through the key input and checks both the _Korrigiert report
 * and the changed rows in the Wawi tables. The two programs write to different schemas: dbo tables
 * for MireRel and verkauf tables for QuasaTix. The Amazon query reads back each order row's item
 * and shipping promotion discounts after the correction.
 */
using System;
using Xunit;

namespace DraveNex.Tests
{
    [Collection("Wawi")]
    public class KorrekturTests
    {
        /// <summary>
        /// Callers append the key list and ordering, for example "(3, 4, 12) ORDER BY 1".
        /// </summary>
        private const string Amazon = "SELECT kamazonbestellung, fitempromotiondiscount, fshippromotiondiscount FROM dbo.pf_amazon_bestellung WHERE kamazonbestellung IN ";

        [Theory]
        [InlineData(Programmlauf.MireRel)]
        [InlineData(Programmlauf.QuasaTix)]
        public void AmazonBestellungOhneWawiAuftrag(string programm)
        {
            Wawi.Beispieldaten(programm == Programmlauf.QuasaTix);

            var lauf = new Programmlauf(programm, BerichtTests.Tasten("jnn"));

            Assert.Equal(new[] { "C;1;-3.00000000000000;-1.00000000000000", "C2;1;0.00000000000000;-2.50000000000000" },
                BerichtTests.OhneDatum(lauf.Bericht("Keine_Wawi_Bestellung_Korrigiert")));
            // Once corrected, the order no longer appears in a _Betroffen report.
            Assert.DoesNotContain("Keine_Wawi_Bestellung_Betroffen", lauf.Berichte);
            // Nur die erste Zeile je Amazon-Auftrag trägt die Promotion
            Assert.Equal(new[] { "3;-3;-1", "4;0;0", "12;0;-2.5" }, Wawi.Abfrage(Amazon + "(3, 4, 12) ORDER BY 1"));
        }

        /// <summary>
        /// The gross totals expected after the correction differ by program, for example 41 for
        /// order 21 in MireRel against 48.95 in QuasaTix.
        /// </summary>
        [Theory]
        [InlineData(Programmlauf.MireRel, "SELECT tbestellung_kbestellung, ntype, cstring, fvkpreis, fmwst FROM dbo.tbestellpos WHERE cstring = 'Promotion' ORDER BY 1",
            "SELECT kbestellung, fwertbrutto FROM dbo.tbestellungeckdaten ORDER BY 1", "21;41", "27;27")]
        [InlineData(Programmlauf.QuasaTix, "SELECT kauftrag, ntype, cname, fwertbruttogesamtfixiert, fmwst FROM verkauf.tauftragposition WHERE cname = 'Promotion' ORDER BY 1",
            "SELECT kauftrag, fwertbrutto FROM verkauf.tauftrageckdaten ORDER BY 1", "21;48.95", "27;32.7")]
        public void AuftragOhneRechnung(string programm, string positionen, string eckdaten, string eckdaten21, string eckdaten27)
        {
            Wawi.Beispieldaten(programm == Programmlauf.QuasaTix);

            // njn accepts only the second correction, the one for orders without an invoice.
            var lauf = new Programmlauf(programm, BerichtTests.Tasten("njn"));

            Assert.Equal(new[] { "D;1;-4.00000000000000;0.00000000000000;21;AU-21", "D2;1;-3.00000000000000;0.00000000000000;27;AU-27" },
                BerichtTests.OhneDatum(lauf.Bericht("Keine_Wawi_Rechnung_Korrigiert")));
            // Steuersatz der vorhandenen Position vom Typ 2, sonst 0
            Assert.Equal(new[] { "21;2;Promotion;-4;7", "27;2;Promotion;-3;0" }, Wawi.Abfrage(positionen));
            Assert.Equal(new[] { "1;41", "2;60", "3;24", "4;27" }, Wawi.Abfrage("SELECT kzahlung, fbetrag FROM dbo.tzahlung ORDER BY 1"));
            Assert.Equal(new[] { eckdaten21, eckdaten27 }, Wawi.Abfrage(eckdaten));
            // Rows 5 and 13 keep the discounts shown in the report for D and D2, -4 and -3 on the
            // item with no shipping discount.
            Assert.Equal(new[] { "5;-4;0", "13;-3;0" }, Wawi.Abfrage(Amazon + "(5, 13) ORDER BY 1"));
        }

        [Theory]
        [InlineData(Programmlauf.MireRel, 'z', "903", "906")]
        [InlineData(Programmlauf.MireRel, 'r', "903", "906")]
        [InlineData(Programmlauf.MireRel, 'n', "", "")]
        [InlineData(Programmlauf.QuasaTix, 'z', "1", "2")]
        [InlineData(Programmlauf.QuasaTix, 'r', "1", "2")]
        [InlineData(Programmlauf.QuasaTix, 'n', "", "")]
        public void RechnungOhneGutschrift(string programm, char zeitpunkt, string adresse61, string adresse63)
        {
            Wawi.Beispieldaten(programm == Programmlauf.QuasaTix);

            // nnj accepts only the third correction. The last key then chooses the credit note
            // date: z for today, r for a date taken from the sample data, n to cancel.
            var lauf = new Programmlauf(programm, BerichtTests.Tasten("nnj" + zeitpunkt));

            // Der Abbruch mit N korrigiert nichts, nennt die Rechnungen aber im Bericht _Betroffen
            Assert.Equal(new[] { "F;1;-6.00000000000000;0.00000000000000;23;AU-23;61;RE-61", "J;1;0.00000000000000;-1.50000000000000;26;AU-26;63;RE-63",
                "K;1;-2.00000000000000;0.00000000000000;28;AU-28;63;RE-63" },
                BerichtTests.OhneDatum(lauf.Bericht(zeitpunkt == 'n' ? "Rechnung_vorhanden_ohne_Gutschrift_Betroffen" : "Rechnung_vorhanden_ohne_Gutschrift_Korrigiert")));
            // Credit note 80 is left out because it already belongs to G in the sample data, as
            // the last field of G's report row shows.
            var gutschriften = Wawi.Abfrage("SELECT kgutschrift, krechnung, cgutschriftnr, to_char(derstellt, 'YYYY-MM-DD'), krechnungsadresse FROM dbo.tgutschrift WHERE kgutschrift > 80 ORDER BY 1");
            if (zeitpunkt == 'n')
            {
                Assert.DoesNotContain("Rechnung_vorhanden_ohne_Gutschrift_Korrigiert", lauf.Berichte);
                Assert.Empty(gutschriften);
                return;
            }

            var heute = DateTime.Now.ToString("yyyy-MM-dd");
            // GU1 and GU2 follow invoice order. The billing address is 903 and 906 for MireRel,
            // but 1 and 2 for QuasaTix, whose new address rows are checked at the end.
            Assert.Equal(new[] { $"81;61;GU1;{(zeitpunkt == 'z' ? heute : "2024-03-11")};{adresse61}", $"82;63;GU2;{(zeitpunkt == 'z' ? heute : "2024-03-13")};{adresse63}" }, gutschriften);
            // Rechnung 63 trägt J und K: eine Gutschrift und eine Zahlung über beide Promotions
            Assert.Equal(new[] { "81;Promotion;6", "82;Promotion;3.5" }, Wawi.Abfrage("SELECT tgutschrift_kgutschrift, cstring, fvkpreis FROM dbo.tgutschriftpos ORDER BY 1"));
            // Payment 6 covers J and K together: -1.5 plus -2 makes -3.5, booked on K's order 28.
            Assert.Equal(new[] { "5;-6;23;81", "6;-3.5;28;82" }, Wawi.Abfrage("SELECT kzahlung, fbetrag, kbestellung, kgutschrift FROM dbo.tzahlung WHERE kzahlung > 4 ORDER BY 1"));
            // Rows 7, 11 and 14 carry the same values that F, J and K show in the report.
            Assert.Equal(new[] { "7;-6;0", "11;0;-1.5", "14;-2;0" }, Wawi.Abfrage(Amazon + "(7, 11, 14) ORDER BY 1"));
            if (programm == Programmlauf.QuasaTix)
            {
                Assert.Equal(new[] { "1;501;Muster;K501", "2;503;Beispiel;K503" }, Wawi.Abfrage("SELECT krechnungsadresse, kkunde, cname, ckundennr FROM dbo.trechnungsadresse ORDER BY 1"));
            }
        }
    }
}
