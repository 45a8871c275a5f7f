/*
 * Makes sure something answers on local TCP port 1433, starting stubs/start.sh through bash when
 * nothing does, and stops that process on disposal only if this instance started it. Static
 * helpers open a new Npgsql connection for each call, run SQL against the local eazybusiness
 * database and flatten every result row into one string. Beispieldaten wipes the test tables and
 * reseeds them. Its flag chooses whether invoices and orders go into the rechnung/verkauf schemas
 * or into the dbo tables. xUnit shares one instance among all classes in the "Wawi" collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Npgsql;
using Xunit;

namespace DraveNex.Tests
{
    /// <summary>
    /// Startet den SQL-Server-Stand-in mit stubs/start.sh (falls er noch nicht läuft) und schreibt
    /// die Wawi-Daten der Tests direkt in PostgreSQL (Datenbank eazybusiness, Mandant "Standard").
    /// </summary>
    public class Wawi : IDisposable
    {
        /// <summary>
        /// Password of the sa login, used by the connection string in Abfrage.
        /// </summary>
        public const string Passwort = "WawiSa2026";
        /// <summary>
        /// Stays null when the port already answered at construction, so Dispose never kills a
        /// process this instance did not start.
        /// </summary>
        private readonly Process standIn;

        public Wawi()
        {
            // The script is only launched when no connection to port 1433 succeeds.
            if (!Erreichbar())
            {
                standIn = Process.Start(new ProcessStartInfo("bash", Path.Combine(Programmlauf.Wurzel, "stubs", "start.sh")) { UseShellExecute = false });
                // Polling every 500 ms ends when the port answers, after five minutes, or when the
                // script exits. The constructor does not throw in the last two cases, so a failed
                // start only shows up later as failing queries.
                var ende = DateTime.Now.AddMinutes(5);
                while (!Erreichbar() && DateTime.Now < ende && !standIn.HasExited)
                {
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Opens and at once closes a TCP connection. Only a SocketException counts as unreachable;
        /// any other exception propagates to the caller.
        /// </summary>
        private static bool Erreichbar()
        {
            try
            {
                using (new TcpClient("127.0.0.1", 1433))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Goes through Abfrage, so any rows a statement returns are read and then discarded.
        /// </summary>
        public static void Ausfuehren(string sql)
        {
            Abfrage(sql);
        }

        /// <summary>Die Zeilen einer Abfrage, Werte mit ';' getrennt, Dezimalzahlen ohne Nullen am Ende.</summary>
        public static List<string> Abfrage(string sql)
        {
            var zeilen = new List<string>();
            // No port is given, so Npgsql uses the PostgreSQL default of 5432. The 1433 check in
            // the constructor concerns a different listener.
            using (var verbindung = new NpgsqlConnection($"Host=127.0.0.1;Username=sa;Password={Passwort};Database=eazybusiness"))
            using (var befehl = new NpgsqlCommand(sql, verbindung))
            {
                verbindung.Open();
                using (var leser = befehl.ExecuteReader())
                {
                    while (leser.Read())
                    {
                        // Decimals are formatted with at most ten fractional digits and no
                        // trailing zeros, so 40.5000 becomes "40.5" and 40.00 becomes "40". Other
                        // values use invariant culture, and NULL columns arrive as DBNull, which
                        // converts to an empty field.
                        zeilen.Add(string.Join(";", Enumerable.Range(0, leser.FieldCount).Select(i => leser.GetValue(i) switch
                        {
                            decimal d => d.ToString("0.##########", CultureInfo.InvariantCulture),
                            var w => Convert.ToString(w, CultureInfo.InvariantCulture),
                        })));
                    }
                }
            }
            return zeilen;
        }

        /// <summary>
        /// Amazon-Aufträge für jeden Bericht: A ohne Settlement, B storniert, C/C2 ohne Wawi-Auftrag,
        /// D/D2 ohne Rechnung, E VCS, F/J/K Rechnung ohne Gutschrift (F mit zwei Wawi-Aufträgen, einer ohne Rechnung; J und K auf einer Rechnung),
        /// G mit Gutschrift, H ohne Abweichung, I vor 2021.
        /// </summary>
        public static void Beispieldaten(bool verkaufSchema)
        {
            // The tables of both layouts are truncated together, so switching the flag between
            // calls leaves no rows from the other layout. Positions k=1..14 map one-to-one onto
            // orders 1..14, so a later kamazonbestellungpos of 7 means the order with id 7 ('F').
            // Orders 3 and 4 share the id 'C'. Credit note 80 points at invoice 62, and the
            // payments point at orders 21, 23, 26 and 27.
            Ausfuehren(@"TRUNCATE dbo.tmandant, dbo.pf_amazon_bestellung, dbo.pf_amazon_bestellungpos, dbo.pf_amazon_settlementpos, dbo.pf_user, dbo.tfirma,
  dbo.tbenutzer, dbo.tzahlung, dbo.tgutschrift, dbo.tgutschriftpos, dbo.tpk, dbo.tnummer, dbo.tbestellung, dbo.tbestellpos, dbo.tbestellungeckdaten,
  dbo.trechnung, dbo.trechnungsadresse, verkauf.tauftrag, verkauf.tauftragposition, verkauf.tauftragrechnung, verkauf.tauftrageckdaten,
  rechnung.trechnung, rechnung.trechnungadresse;
INSERT INTO dbo.tmandant VALUES ('Standard', 'eazybusiness');
INSERT INTO dbo.tfirma VALUES (1); INSERT INTO dbo.pf_user VALUES (1, 1); INSERT INTO dbo.tbenutzer VALUES (7);
INSERT INTO dbo.pf_amazon_bestellung VALUES (1, 'A', 1, '2024-03-01', -1, 0), (2, 'B', 1, '2024-03-02', 0, 0), (3, 'C', 1, '2024-03-03', 0, 0),
  (4, 'C', 1, '2024-03-03', 0, 0), (5, 'D', 1, '2024-03-04', 0, 0), (6, 'E', 1, '2024-03-05', 0, 0), (7, 'F', 1, '2024-03-06', 0, 0),
  (8, 'G', 1, '2024-03-07', 0, 0), (9, 'H', 1, '2024-03-08', -2, 0), (10, 'I', 1, '2020-03-08', 0, 0), (11, 'J', 1, '2024-03-09', 0, 0),
  (12, 'C2', 1, '2024-03-10', 0, 0), (13, 'D2', 1, '2024-03-11', 0, 0), (14, 'K', 1, '2024-03-12', 0, 0);
INSERT INTO dbo.pf_amazon_bestellungpos SELECT k, k FROM generate_series(1, 14) k;
INSERT INTO dbo.pf_amazon_settlementpos VALUES ('B', 1, 'Order', 'Promotion', 'Principal', -5), ('C', 1, 'Order', 'Promotion', 'Principal', -3),
  ('C', 1, 'Order', 'Promotion', 'Shipping', -1), ('D', 1, 'Order', 'Promotion', 'Principal', -4), ('D', 1, 'Order', 'ItemPrice', 'Principal', 40),
  ('E', 1, 'Order', 'Promotion', 'Principal', -2), ('F', 1, 'Order', 'Promotion', 'Principal', -6), ('G', 1, 'Order', 'Promotion', 'Shipping', -7),
  ('H', 1, 'Order', 'Promotion', 'Principal', -2), ('I', 1, 'Order', 'Promotion', 'Principal', -9), ('J', 1, 'Order', 'Promotion', 'TaxDiscount', -1.5),
  ('J', 1, 'Refund', 'Promotion', 'Principal', 8), ('C2', 1, 'Order', 'Promotion', 'Shipping', -2.5), ('D2', 1, 'Order', 'Promotion', 'Principal', -3),
  ('K', 1, 'Order', 'Promotion', 'Principal', -2);
INSERT INTO dbo.tgutschrift (kgutschrift, krechnung, cgutschriftnr) VALUES (80, 62, 'GU-80');
INSERT INTO dbo.tzahlung (kzahlung, fbetrag, kbestellung) VALUES (1, 45, 21), (2, 60, 23), (3, 24, 26), (4, 30, 27);");

            // The flag decides which of the two table layouts receives invoices, orders and
            // positions.
            if (verkaufSchema)
            {
                // Invoices are linked through verkauf.tauftragrechnung. Orders 26 and 28 both map
                // to invoice 63. Orders 23 and 24 both carry position 7, but only 23 is invoiced,
                // and 21, 24 and 27 have no invoice.
                Ausfuehren(@"INSERT INTO rechnung.trechnung VALUES (60, 'RE-60', '2024-03-10', 1, 500, 'K500', 'EUR', 1, 1, 1, 51, 'EUR', 1),
  (61, 'RE-61', '2024-03-11', 0, 501, 'K501', 'EUR', 1, 1, 1, 51, 'EUR', 1), (62, 'RE-62', '2024-03-12', 0, 502, 'K502', 'EUR', 1, 1, 1, 51, 'EUR', 1),
  (63, 'RE-63', '2024-03-13', 0, 503, 'K503', 'EUR', 1, 1, 1, 51, 'EUR', 1);
INSERT INTO rechnung.trechnungadresse (krechnung, kkunde, cname, cort) VALUES (61, 501, 'Muster', 'Berlin'), (63, 503, 'Beispiel', 'Hamburg');
INSERT INTO verkauf.tauftrag VALUES (20, 'AU-20', '2024-03-02', 1), (21, 'AU-21', '2024-03-04', 0), (22, 'AU-22', '2024-03-05', 0),
  (23, 'AU-23', '2024-03-06', 0), (24, 'AU-24', '2024-03-09', 0), (25, 'AU-25', '2024-03-07', 0), (26, 'AU-26', '2024-03-09', 0), (27, 'AU-27', '2024-03-11', 0),
  (28, 'AU-28', '2024-03-12', 0);
INSERT INTO verkauf.tauftragrechnung VALUES (22, 60), (23, 61), (25, 62), (26, 63), (28, 63);
INSERT INTO verkauf.tauftragposition (kauftrag, kamazonbestellungpos, ntype, fvknetto, fmwst, fanzahl, ksteuerklasse, ksteuerschluessel, ffaktor) VALUES
  (20, 2, 1, 42, 19, 1, 1, 3, 1), (21, 5, 1, 40, 19, 1, 1, 3, 1), (21, NULL, 2, 5, 7, 1, 2, 4, 1), (22, 6, 1, 30, 19, 1, 1, 3, 1),
  (23, 7, 1, 60, 19, 1, 1, 3, 1), (24, 7, 1, 60, 19, 1, 1, 3, 1), (25, 8, 1, 70, 19, 1, 1, 3, 1), (26, 11, 1, 20, 19, 1, 1, 3, 1), (27, 13, 1, 30, 19, 1, 1, 3, 1), (28, 14, 1, 25, 19, 1, 1, 3, 1);");
            }
            else
            {
                // Each order row is the VALUES tuple plus constants. The invoice key sits directly
                // in tbestellung, and 880 + k derives one column, e.g. 902 for order 22. The dbo
                // positions differ from the verkauf ones: order 20 is priced 50 instead of 42, and
                // order 26 gets an extra type-2 position of 4.
                Ausfuehren(@"INSERT INTO dbo.trechnung VALUES (60, 'RE-60', '2024-03-10', 500), (61, 'RE-61', '2024-03-11', 501), (62, 'RE-62', '2024-03-12', 502),
  (63, 'RE-63', '2024-03-13', 503);
INSERT INTO dbo.tbestellung SELECT v.*, 'EUR', 1, 1, 1, 880 + v.k, 51, 'EUR', 1 FROM (VALUES (20, 'AU-20', '2024-03-02'::timestamp, 1, NULL, 'A'),
  (21, 'AU-21', '2024-03-04', 0, NULL, 'A'), (22, 'AU-22', '2024-03-05', 0, 60, 'V'), (23, 'AU-23', '2024-03-06', 0, 61, 'A'), (24, 'AU-24', '2024-03-09', 0, NULL, 'A'),
  (25, 'AU-25', '2024-03-07', 0, 62, 'A'), (26, 'AU-26', '2024-03-09', 0, 63, 'A'), (27, 'AU-27', '2024-03-11', 0, NULL, 'A'), (28, 'AU-28', '2024-03-12', 0, 63, 'A')) AS v(k);
INSERT INTO dbo.tbestellpos (tbestellung_kbestellung, kamazonbestellungpos, ntype, fvkpreis, fmwst, nanzahl) VALUES (20, 2, 1, 50, 19, 1),
  (21, 5, 1, 40, 19, 1), (21, NULL, 2, 5, 7, 1), (22, 6, 1, 30, 19, 1), (23, 7, 1, 60, 19, 1), (24, 7, 1, 60, 19, 1), (25, 8, 1, 70, 19, 1),
  (26, 11, 1, 20, 19, 1), (26, NULL, 2, 4, 19, 1), (27, 13, 1, 30, 19, 1), (28, 14, 1, 25, 19, 1);");
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, the bash script together with any processes
            // it spawned.
            standIn?.Kill(true);
        }
    }

    /// <summary>
    /// Test classes marked [Collection("Wawi")] share one Wawi. It is created before the first of
    /// those tests and disposed after the last.
    /// </summary>
    [CollectionDefinition("Wawi")]
    public class WawiSammlung : ICollectionFixture<Wawi>
    {
    }
}
