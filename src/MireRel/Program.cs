/*
 * Interactive console tool that compares the Amazon promotion discounts stored on orders in
 * pf_amazon_bestellung with the promotion amounts in settlement positions, then corrects or
 * reports the differences for each tenant database. Main walks the profiles from
 * WawiProfile.ReadAll and the tenants listed in tMandant, asking J/N at each level, and for each
 * confirmed tenant builds the helper table dbo.AmazonPromotion_Fix once. The category methods then
 * read that table in a fixed order. Some of them only export CSV files. Others ask first and then
 * change orders, credit notes and payments in SQL scripts before exporting. All commands share one
 * SqlConnection and switch database with USE, and the helper table is dropped as the last step for
 * each tenant.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DraveNex
{
    /// <summary>
    /// All members are static. The methods share no fields: they pass along the open SqlConnection,
    /// the tenant and the output folder, and they share the AmazonPromotion_Fix table inside the
    /// tenant database.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Removes or replaces every character the platform forbids in file names, so that a tenant
        /// name can be used as a folder name. For example, "A/B" with the default empty replacement
        /// becomes "AB".
        /// </summary>
        public static string StripInvalidFileNameChars(string filename, string replacement = "")
        {
            return StripCharacters(filename, Path.GetInvalidFileNameChars(), replacement);
        }
        /// <summary>
        /// Builds one regex character class from the given characters. Regex.Escape makes
        /// characters such as ']' or '\\' count literally inside the brackets. Each matching
        /// character is replaced by the replacement string.
        /// </summary>
        private static string StripCharacters(string input, char[] characters, string replacement)
        {
            return Regex.Replace(input, "[" + Regex.Escape(new string(characters)) + "]", Regex.Escape(replacement));
        }

        /// <summary>
        /// Directory.CreateDirectory also creates missing parent folders, so one call creates both
        /// the desktop base folder and the tenant subfolder.
        /// </summary>
        private static void CreatePathIfNotExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Prepares a database name for use inside square brackets in a USE statement by doubling
        /// each closing bracket. For example, "a]b" becomes "a]]b", and the statement reads USE
        /// [a]]b]. A null name is returned as null.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return name?.Replace("]", "]]");
        }

        /// <summary>
        /// Drives the whole run. For each profile it asks whether to process it, reads a password,
        /// lists the tenants over one connection and runs the category steps for each confirmed
        /// tenant. Only the J key confirms a prompt; any other key skips.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("Tool zum Korrigieren der Amazon-Rabattaktionen (Amazon-Promotions) in der CYLATRO-Wawi Datenbank.");
            Console.WriteLine("Durch unterschiedlliche Umstände (fehlerhafte Einstellungen im Amazon-Seller Central, Probleme bei der Datenübertragung) ist es möglich,");
            Console.WriteLine("dass Rabatt/Werbeaktionen bei Amazon-Aufträgen nicht korrekt in der CYLATRO-Wawi berücksichtigt wurden.");
            Console.WriteLine("Dieses Tool kann diese Fehler in der Datenbank korrigieren. Sie können dieses Tool vor jedem Arbeitsschritt.");
            Console.WriteLine("abbrechen. Wenn Sie bei einer Auswahl unsicher sind, besprechen Sie das Vorgehen bitte mit Ihrem Steuerberater.");
            Console.WriteLine("Version: 1.4");
            Console.WriteLine();

            // Each profile supplies the server, the user and the display name used below. A
            // profile that is not confirmed is skipped without opening a connection.
            foreach (var profile in WawiProfile.ReadAll())
            {
                Console.WriteLine($"Wawi-Profil: {profile.Name}");
                Console.Write($"Sollen in diesem Profil die Amazon-Rabattaktionen (Amazon-Promotions) korrigiert werden? (J/N)");
                // ReadKey echoes the pressed key and returns at once without a line break, so
                // WriteLine calls follow before further output.
                var keyInfo = Console.ReadKey();

                if (keyInfo.Key == ConsoleKey.J)
                {
                    Console.WriteLine();
                    Console.Write($"Bitte das Passwort für den Datenbanknutzer {profile.User} für den SQL-Server {profile.Server} eingeben: ");
                    // The password is read from the console in plain text and is used only in the
                    // connection string builder.
                    var password = Console.ReadLine();

                    List<Mandant> mandanten = new List<Mandant>();

                    // The connection starts in master. Every later command selects the tenant
                    // database itself with USE, and the tenant list query names its database with
                    // a three-part name, so this catalog has no effect on which data is read.
                    var sqlConnectionBuilder = new SqlConnectionStringBuilder
                    {
                        DataSource = profile.Server,
                        UserID = profile.User,
                        Password = password,
                        InitialCatalog = "master",
                    };

                    // This outer try covers opening the connection and reading the tenant list. A
                    // failure there, such as a wrong password, prints the message and moves on to
                    // the next profile.
                    try
                    {
                        using (var sqlConnection = new SqlConnection(sqlConnectionBuilder.ToString()))
                        {
                            sqlConnection.Open();
                            using (var sqlCommand = sqlConnection.CreateCommand())
                            {
                                // Reads the name and database of each tenant. GetString throws if
                                // either column holds NULL.
                                sqlCommand.CommandText = "SELECT cName, cDB FROM eazybusiness.dbo.tMandant";
                                using (var reader = sqlCommand.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        mandanten.Add(new Mandant { Name = reader.GetString(0), Database = reader.GetString(1) });
                                    }
                                }
                            }

                            // Output goes to a fixed folder on the desktop, with one subfolder per
                            // tenant.
                            string basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Amazon Promotion");

                            foreach (var mandant in mandanten)
                            {
                                Console.Write($"{Environment.NewLine}Sollen im Mandant {mandant.Name} Amazon-Rabattaktionen (Amazon-Promotions) korrigiert werden? (J/N)");
                                var keyInfoMandant = Console.ReadKey();

                                if (keyInfoMandant.Key != ConsoleKey.J)
                                {
                                    Console.WriteLine();
                                    Console.WriteLine("Mandant übersprungen");
                                    continue;
                                }

                                Console.WriteLine();

                                // The tenant name loses its invalid file name characters before it
                                // becomes the folder name.
                                string path = Path.Combine(basePath, StripInvalidFileNameChars(mandant.Name, ""));
                                // The folder is created before the snapshot below, so GetFiles
                                // always has a folder to read.
                                CreatePathIfNotExists(path);
                                // Snapshot of the files already in the folder. After all steps it
                                // is compared with the folder's content to tell whether this run
                                // wrote anything for the tenant.
                                var vorhandeneDateien = Directory.GetFiles(path);

                                // An error inside one tenant is caught below, printed, and the
                                // loop continues with the next tenant. DropFixTable is then not
                                // reached, and the helper table stays until the next run drops and
                                // recreates it.
                                try
                                {
                                    // ===================
                                    // Temporäre Tabelle erzeugen (Fix-Tabelle) 
                                    // ===================
                                    Console.WriteLine($"{Environment.NewLine}Problematische Amazon-Rabattaktionen (Amazon-Promotions) werden ermittelt. Dies kann einige Augenblicke in Anspruch nehmen.");
                                    using (var sqlCommandCollectData = sqlConnection.CreateCommand())
                                    {
                                        // Drops any existing dbo.AmazonPromotion_Fix and refills
                                        // it with one row per Amazon order whose promotion sums
                                        // disagree with settlement. Orders sums the item and ship
                                        // promotions over all pf_amazon_bestellung rows of each
                                        // (kUser, cOriginalOrderId) that has at least one row
                                        // since a fixed cutoff, keeping the latest dErstellt.
                                        // OUTER APPLY links one Wawi order, preferring the highest
                                        // nStorno, then a credit note, then the latest invoice and
                                        // order dates. cType 'V' or 'W' sets nIstVcs. All Wawi
                                        // columns stay NULL when no order is linked.
                                        sqlCommandCollectData.CommandText = $@"USE [{EscapeIdentifier(mandant.Database)}];

IF(OBJECT_ID('dbo.AmazonPromotion_Fix')) IS NOT NULL
BEGIN
	DROP TABLE dbo.AmazonPromotion_Fix;
END

CREATE TABLE dbo.AmazonPromotion_Fix (cOrderId NVARCHAR(30) NOT NULL, kUser INT NOT NULL, dErstellt DATETIME NOT NULL, fOrderItemPromotionDiscount DECIMAL (28,14) NOT NULL, fOrderShipPromotionDiscount DECIMAL (28,14) NOT NULL, fSettlementItemPromotionDiscount DECIMAL (28,14), fSettlementShipPromotionDiscount DECIMAL (28,14), fFixupItemPromotionDiscount DECIMAL (28,14), fFixupShipPromotionDiscount DECIMAL (28,14), kBestellung INT NULL, cBestellNr NVARCHAR(60) NULL, dBestellungErstellt DATETIME, kRechnung INT NULL, cRechnungsNr NVARCHAR(60) NULL, dRechnungErstellt DATETIME NULL, nBestellungStorno INT NULL, kGutschrift INT NULL, nIstVcs BIT NULL);

;WITH Orders AS
(
SELECT
	cOrderId,
	kUser, 
	fItemPromotionDiscount,
	fShipPromotionDiscount,
	dErstellt,
	WawiDaten.kBestellung,
	WawiDaten.cBestellNr,
	WawiDaten.dBestellungErstellt,
	WawiDaten.kRechnung,
	WawiDaten.cRechnungsNr,
	WawiDaten.dRechnungErstellt,
	WawiDaten.nBestellungStorno,
	WawiDaten.kGutschrift,
	WawiDaten.nIstVcs
FROM (
	SELECT 
		pf_amazon_bestellung.cOriginalOrderId AS cOrderId, 
		pf_amazon_bestellung.kUser, 
		SUM(fItemPromotionDiscount) AS fItemPromotionDiscount, 
		SUM(fShipPromotionDiscount) AS fShipPromotionDiscount,
		MAX(dErstellt) AS dErstellt
	FROM 
	(
		SELECT 
			cOriginalOrderId, 
			kUser
		FROM dbo.pf_amazon_bestellung 
		WHERE pf_amazon_bestellung.dErstellt >= '2021-01-01' 
		GROUP BY kUser, cOriginalOrderId
	) AS Sub
	JOIN pf_amazon_bestellung ON pf_amazon_bestellung.kUser = Sub.kUser
		AND pf_amazon_bestellung.cOriginalOrderId = Sub.cOriginalOrderId
	GROUP BY pf_amazon_bestellung.kUser, pf_amazon_bestellung.cOriginalOrderId
) AS AmazonOrders
OUTER APPLY (
	SELECT TOP(1) tbestellung.kBestellung, tbestellung.cBestellNr, tbestellung.dErstellt, tbestellung.nStorno, trechnung.kRechnung, trechnung.cRechnungsNr, trechnung.dErstellt, tgutschrift.kGutschrift,
		CASE WHEN tBestellung.cType IN ('V', 'W') THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END AS nIstVcs
	FROM dbo.pf_amazon_bestellung AS ab
	JOIN dbo.pf_amazon_bestellungpos ON pf_amazon_bestellungpos.kAmazonBestellung = ab.kAmazonBestellung
	JOIN dbo.tbestellpos ON tbestellpos.kAmazonBestellungPos = pf_amazon_bestellungpos.kAmazonBestellungPos
	JOIN dbo.tbestellung ON tbestellung.kBestellung = tbestellpos.tBestellung_kBestellung
	LEFT JOIN dbo.trechnung ON trechnung.kRechnung = tbestellung.tRechnung_kRechnung
	LEFT JOIN dbo.tgutschrift ON tgutschrift.kRechnung = tbestellung.tRechnung_kRechnung
	WHERE ab.cOriginalOrderId = AmazonOrders.cOrderId		
	ORDER BY tbestellung.nStorno DESC, tgutschrift.kGutschrift DESC, trechnung.dErstellt DESC, tbestellung.dErstellt DESC) AS WawiDaten(kBestellung, cBestellNr, dBestellungErstellt, nBestellungStorno, kRechnung, cRechnungsNr, dRechnungErstellt, kGutschrift, nIstVcs)
), Settlements AS 
(
SELECT 
	OrderID AS cOrderId, 
	kUser,  
	SUM(CASE WHEN pf_amazon_settlementpos.AmountType = 'Promotion' AND AmountDescription NOT IN ('Shipping', 'TaxDiscount') THEN Amount ELSE 0.0 END) AS fItemPromotionDiscount,  
	SUM(CASE WHEN pf_amazon_settlementpos.AmountType = 'Promotion' AND AmountDescription IN ('Shipping', 'TaxDiscount') THEN Amount ELSE 0.0 END) AS fShipPromotionDiscount 
FROM dbo.pf_amazon_settlementpos 
WHERE pf_amazon_settlementpos.TransactionType = 'Order' 
GROUP BY kUser, OrderID
)
INSERT INTO dbo.AmazonPromotion_Fix (cOrderId, kUser, dErstellt, fOrderItemPromotionDiscount, fOrderShipPromotionDiscount, fSettlementItemPromotionDiscount, fSettlementShipPromotionDiscount, fFixUpItemPromotionDiscount, fFixUpShipPromotionDiscount, kBestellung, cBestellNr, dBestellungErstellt, kRechnung, cRechnungsNr, dRechnungErstellt, nBestellungStorno, kGutschrift, nIstVcs)
SELECT 
	Orders.cOrderId,
	Orders.kUser,
	Orders.dErstellt,
	Orders.fItemPromotionDiscount AS fOrderItemPromotionDiscount,
	Orders.fShipPromotionDiscount AS fOrderShipPromotionDiscount,
	Settlements.fItemPromotionDiscount AS fSettlementItemPromotionDiscount,
	Settlements.fShipPromotionDiscount AS fSettlementShipPromotionDiscount,
	Settlements.fItemPromotionDiscount - Orders.fItemPromotionDiscount AS fFixUpItemPromotionDiscount,
	Settlements.fShipPromotionDiscount - Orders.fShipPromotionDiscount AS fFixUpShipPromotionDiscount,
	Orders.kBestellung,
	Orders.cBestellNr,
	Orders.dBestellungErstellt,
	Orders.kRechnung,
	Orders.cRechnungsNr,
	Orders.dRechnungErstellt,
	Orders.nBestellungStorno,
	Orders.kGutschrift,
	Orders.nIstVcs
FROM Orders
LEFT JOIN Settlements ON Settlements.cOrderId = Orders.cOrderId AND Settlements.kUser = Orders.kUser
WHERE ISNULL(Orders.fItemPromotionDiscount, 0.0) <> ISNULL(Settlements.fItemPromotionDiscount, 0.0) OR ISNULL(Orders.fShipPromotionDiscount, 0.0) <> ISNULL(Settlements.fShipPromotionDiscount, 0.0)
ORDER BY Orders.dErstellt, Orders.cOrderId, Settlements.cOrderID;";
                                        // Settlements sums the 'Promotion' amounts of 'Order'
                                        // transactions: 'Shipping' and 'TaxDiscount' descriptions
                                        // go to the ship bucket, all others to the item bucket.
                                        // Each fixup is settlement minus order; an order item
                                        // promotion of 0 with a settlement of -5 gives a fixup of
                                        // -5. The LEFT JOIN leaves the settlement columns and
                                        // fixups NULL where no settlement exists, and ISNULL in
                                        // the filter then keeps such an order only if its own
                                        // promotions are non-zero. CommandTimeout 0 removes the
                                        // client timeout for this long scan.
                                        sqlCommandCollectData.CommandTimeout = 0;
                                        sqlCommandCollectData.ExecuteNonQuery();
                                    }

                                    // =====================
                                    // Keine Settlement-Daten vorhanden
                                    // =====================
                                    KeineSettlementDaten(sqlConnection, mandant, path);

                                    // =====================
                                    // Storno => manuelle Prüfung
                                    // =====================
                                    StornierManuellePruefung(sqlConnection, mandant, path);

                                    // =====================
                                    // Betroffen aber keine Bestellung vorhanden => Bestellung korrigieren
                                    // =====================
                                    BetroffenAberKeineBestellungVorhanden(sqlConnection, mandant, path);

                                    // =====================
                                    // Betroffen aber keine Rechnung erstellt => Bestellung korrigieren
                                    // =====================
                                    BetroffenAberKeineRechnungErstellt(sqlConnection, mandant, path);

                                    // =====================
                                    // Betroffen VCS Rechnung => manuelle Prüfung
                                    // =====================
                                    BetroffenVcsRechnung(sqlConnection, mandant, path);

                                    // =====================
                                    // Rechnung ohne Gutschrift vorhanden => Gutschrift/Rechnungskorrektur erstellen
                                    // =====================
                                    BetroffenRechnungOhneGutschrift(sqlConnection, mandant, path);

                                    // =====================
                                    // Betroffen aber Gutschrift vorhanden => manuelle Prüfung
                                    // =====================
                                    BetroffenAberGutschriftVorhanden(sqlConnection, mandant, path);
                                    
                                    // ==================
                                    // Hilfstabelle löschen
                                    // ==================
                                    DropFixTable(sqlConnection, mandant);

                                    // Each step writes a file only when its query returns rows, so
                                    // no new file means that no category matched. Files from
                                    // earlier runs are excluded through the snapshot. In that
                                    // case, continue skips the success messages.
                                    if (!Directory.Exists(path) || !Directory.GetFiles(path).Except(vorhandeneDateien).Any())
                                    {
                                        Console.WriteLine("Dieser Mandant ist nicht von dem Problem betroffen.");
                                        continue;
                                    }

                                    Console.WriteLine($"Amazon-Rabattaktionen (Amazon-Promotions) Korrektur beendet");
                                    Console.WriteLine($"Ergebnisse unter '{path}' gespeichert.");
                                    Console.WriteLine("Bitte prüfen Sie die Ergebnisse.");
                                }
                                catch (Exception exMandant)
                                {
                                    // The tenant name is printed with the message so the error can
                                    // be traced to a tenant. The loop then goes on with the next
                                    // tenant.
                                    Console.WriteLine($"FEHLER beim Korrigieren der Amazon-Rabattaktionen (Amazon-Promotions) in Mandant {mandant.Name}:");
                                    Console.WriteLine(exMandant.Message);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reached for connection or tenant list failures of this profile. The
                        // remaining profiles are still offered afterwards.
                        Console.WriteLine("FEHLER:");
                        Console.WriteLine(ex.Message);
                    }
                }
                else
                {
                    Console.WriteLine();
                    Console.WriteLine("Profil übersprungen");
                }
            }

            // The final ReadKey keeps the console window open until a key is pressed.
            Console.WriteLine("Programm beendet!");
            Console.WriteLine("Bitte eine Taste drücken");
            Console.ReadKey();
        }

        /// <summary>
        /// Creates a CSV file, replacing any file of the same name, named from the category, the
        /// tenant database and the local time down to seconds, as name_db_D.M.YYYY H-M-S.csv
        /// without zero padding. Callers write to the returned stream and dispose it.
        /// </summary>
        private static FileStream GetFile(string path, string name, string database)
        {
            return File.Create(Path.Combine(path, $"{name}_{database}_{DateTime.Now.Day}.{DateTime.Now.Month}.{DateTime.Now.Year} {DateTime.Now.Hour}-{DateTime.Now.Minute}-{DateTime.Now.Second}.csv"));
        }

        /// <summary>
        /// Exports the orders whose settlement item sum is NULL, meaning the LEFT JOIN found no
        /// settlement for them. The fixed explanation text asks the user to run the tool again
        /// later. Nothing in the database is changed.
        /// </summary>
        private static void KeineSettlementDaten(SqlConnection sqlConnection, Mandant mandant, string path)
        {
            // ========================
            // Prüfung auf betroffene Bestellungen ohne Settlementdaten
            // ========================
            using (var sqlCommandCheckSettlementData = sqlConnection.CreateCommand())
            {
                // Only fSettlementItemPromotionDiscount is tested, because both settlement columns
                // come from the same joined row and are NULL together.
                sqlCommandCheckSettlementData.CommandText = $@"USE [{EscapeIdentifier(mandant.Database)}];

SELECT cOrderId, kUser, dErstellt, 'Möglicherweise betroffen, noch keine Settlementdaten => bitte Tool in 7 Tagen erneut ausführen' AS cErklaerung 
FROM dbo.AmazonPromotion_Fix 
WHERE fSettlementItemPromotionDiscount IS NULL 
ORDER BY dErstellt, cOrderId;";
                using (var sqlDataReader = sqlCommandCheckSettlementData.ExecuteReader())
                {
                    // HasRows is checked before the file is created, so a category without matches
                    // leaves no file. Main's new-file check relies on this, and every export
                    // method follows the same pattern.
                    if (sqlDataReader.HasRows)
                    {
                        using (var file = GetFile(path, "Keine_Settlementdaten", mandant.Database))
                        {
                            string txtFirstLine = $"cOrderId;kUser;dErstellt;cErklaerung{Environment.NewLine}";
                            // Text is encoded with Encoding.Default, so the bytes written for
                            // umlauts in the explanation texts depend on that encoding.
                            byte[] txtFirstLineByte = Encoding.Default.GetBytes(txtFirstLine);
                            file.Write(txtFirstLineByte, 0, txtFirstLineByte.Length);

                            while (sqlDataReader.Read())
                            {
                                // Values are written in their default string form, so dates and
                                // decimals follow the current culture. Fields are joined with ';'
                                // without quoting.
                                var line = $"{sqlDataReader.GetValue(0)};{sqlDataReader.GetValue(1)};{sqlDataReader.GetValue(2)};{sqlDataReader.GetValue(3)};{Environment.NewLine}";
                                byte[] txtLineByte = Encoding.Default.GetBytes(line);
                                file.Write(txtLineByte, 0, txtLineByte.Length);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports orders that need a correction (a negative fixup) but whose linked Wawi order is
        /// cancelled. These rows are only exported for manual checking and are never changed.
        /// </summary>
        private static void StornierManuellePruefung(SqlConnection sqlConnection, Mandant mandant, string path)
        {
            // ===============================
            // Betroffene Bestellungen aber Bestellung storniert => manuelle Prüfung
            // ===============================
            using (var sqlCommandAffected = sqlConnection.CreateCommand())
            {
                // Settlement must exist and a Wawi order must be linked. Because the OUTER APPLY
                // sorts by nStorno descending, nBestellungStorno = 1 means that the linked order
                // with the highest nStorno has the value 1.
                sqlCommandAffected.CommandText = $@"USE [{EscapeIdentifier(mandant.Database)}];

SELECT cOrderId, kUser, dErstellt, fFixUpItemPromotionDiscount, fFixUpShipPromotionDiscount, 
	'Betroffen aber Bestellung storniert => manuelle Prüfung' AS cErklaerung 
FROM dbo.AmazonPromotion_Fix 
WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0) 
	AND fSettlementItemPromotionDiscount IS NOT NULL 
	AND kBestellung IS NOT NULL 
	AND nBestellungStorno = 1
ORDER BY dErstellt, cOrderId;";
                using (var sqlDataReader = sqlCommandAffected.ExecuteReader())
                {
                    if (sqlDataReader.HasRows)
                    {
                        using (var file = GetFile(path, "Stornierte_Bestellung_manuell_pruefen", mandant.Database))
                        {
                            string txtFirstLine = $"cOrderId;kUser;dErstellt;fFixUpItemPromotionDiscount;fFixUpShipPromotionDiscount;cErklaerung{Environment.NewLine}";
                            byte[] txtFirstLineByte = Encoding.Default.GetBytes(txtFirstLine);
                            file.Write(txtFirstLineByte, 0, txtFirstLineByte.Length);

                            while (sqlDataReader.Read())
                            {
                                var line = $"{sqlDataReader.GetValue(0)};{sqlDataReader.GetValue(1)};{sqlDataReader.GetValue(2)};{sqlDataReader.GetValue(3)};{sqlDataReader.GetValue(4)};{sqlDataReader.GetValue(5)};{Environment.NewLine}";
                                byte[] txtLineByte = Encoding.Default.GetBytes(line);
                                file.Write(txtLineByte, 0, txtLineByte.Length);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles orders with settlement data and a negative fixup that have no linked Wawi order.
        /// It counts them, asks, and on J adds the fixups to the Amazon order rows, so the Wawi
        /// order created from them later carries the settled promotion. The affected rows are
        /// exported either way, and the file name shows whether they were corrected.
        /// </summary>
        private static void BetroffenAberKeineBestellungVorhanden(SqlConnection sqlConnection, Mandant mandant, string path)
        {
            var nBetroffen = 0;
            using (var sqlCommandOrderDoesntExists = sqlConnection.CreateCommand())
            {
                // Uses the same filter as the update and the export below. The three must stay in
                // step so that the count, the change and the file cover the same orders.
                sqlCommandOrderDoesntExists.CommandText = $@"USE [{EscapeIdentifier(mandant.Database)}];

SELECT COUNT(*) AS nAnzahl
FROM dbo.AmazonPromotion_Fix 
WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0) 
	AND fSettlementItemPromotionDiscount IS NOT NULL 
	AND kBestellung IS NULL";
                // COUNT(*) returns an int, so the direct cast holds.
                nBetroffen = (int)sqlCommandOrderDoesntExists.ExecuteScalar();
            }

            // With zero matches, the method asks nothing and writes no file.
            if (nBetroffen > 0)
            {
                Console.Write($"{Environment.NewLine}Sollen im Mandant {mandant.Name} {nBetroffen} Amazon-Rabattaktionen (Amazon-Promotions) in Amazon-Bestellungen korrigiert werden? (J/N)" + 
                    $"{Environment.NewLine}Die CYLATRO-Wawi Aufträge wurden noch nicht erstellt. Dadurch werden bei den Amazon-Bestellungen die Promotions angelegt und die CYLATRO-Wawi-Aufträge werden mit den Promotions im normalen CYLATRO-Wawi-Proozess angelegt.");
                var keyInfo = Console.ReadKey();

                if (keyInfo.Key == ConsoleKey.J)
                {

                    Console.Write($"{Environment.NewLine}Dies kann einige Augenblicke in Anspruch nehmen. {Environment.NewLine}SCHLIESSEN SIE DIESES FENSTER UNTER KEINEN UMSTÄNDEN!{Environment.NewLine}");

                    using (var sqlCommandFix = sqlConnection.CreateCommand())
                    {
                        // Adds each fixup to the stored promotion: a stored item discount of 0
                        // plus a fixup of -5 gives -5, the settlement value. ROW_NUMBER over
                        // cOriginalOrderId, ordered by kAmazonBestellung, keeps only the lowest
                        // row per order. An order spread over several pf_amazon_bestellung rows
                        // therefore gets the whole correction once, which matches the fixup having
                        // been computed from their sum.
                        sqlCommandFix.CommandText = $@"USE [{EscapeIdentifier(mandant.Database)}];

UPDATE dbo.pf_amazon_bestellung
SET pf_amazon_bestellung.fItemPromotionDiscount = pf_amazon_bestellung.fItemPromotionDiscount + Promotions.fFixupItemPromotionDiscount,
	pf_amazon_bestellung.fShipPromotionDiscount = pf_amazon_bestellung.fShipPromotionDiscount + Promotions.fFixupShipPromotionDiscount
FROM dbo.pf_amazon_bestellung
JOIN
(
	SELECT
		pf_amazon_bestellung.kAmazonBestellung,
		pf_amazon_bestellung.kUser,
		fFixupItemPromotionDiscount,
		fFixupShipPromotionDiscount,
	ROW_NUMBER() OVER (PARTITION BY pf_amazon_bestellung.cOriginalOrderId ORDER BY pf_amazon_bestellung.kAmazonBestellung ASC) AS RowNum
	FROM dbo.AmazonPromotion_Fix
	JOIN dbo.pf_amazon_bestellung ON pf_amazon_bestellung.cOriginalOrderId = dbo.AmazonPromotion_Fix.cOrderId
		AND pf_amazon_bestellung.kUser = dbo.AmazonPromotion_Fix.kUser
	WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0)
		AND fSettlementItemPromotionDiscount IS NOT NULL
		AND kBestellung IS NULL
) AS Promotions ON Promotions.kAmazonBestellung = pf_amazon_bestellung.kAmazonBestellung
	AND Promotions.RowNum = 1;";
                        // A single UPDATE statement with no client timeout.
                        sqlCommandFix.CommandTimeout = 0;
                        sqlCommandFix.ExecuteNonQuery();
                    }

                    // The export reads the helper table, which this update does not touch, so it
                    // lists the same rows the count found.
                    ExportKeineWawiBestellung(sqlConnection, mandant, path, "Keine_Wawi_Bestellung_Korrigiert");
                }
                else
                {
                    // Declining still exports the affected orders, under a name that marks them as
                    // not corrected.
                    ExportKeineWawiBestellung(sqlConnection, mandant, path, "Keine_Wawi_Bestellung_Betroffen");
                }
            }
        }

        /// <summary>
        /// Writes the orders with settlement data, a negative fixup and no linked Wawi order to a
        /// CSV named by the caller. The name is the only difference between the corrected and the
        /// not-corrected output.
        /// </summary>
        private static void ExportKeineWawiBestellung(SqlConnection sqlConnection, Mandant mandant, string path, string name)
        {
            using (var sqlCommandOrderDoesntExists = sqlConnection.CreateCommand())
            {
                sqlCommandOrderDoesntExists.CommandText = $@"USE [{EscapeIdentifier(mandant.Database)}];

SELECT cOrderId, kUser, dErstellt, fFixUpItemPromotionDiscount, fFixUpShipPromotionDiscount, 
	'Betroffen, noch keine Wawi-Bestellung erzeugt' AS cErklaerung 
FROM dbo.AmazonPromotion_Fix 
WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0) 
	AND fSettlementItemPromotionDiscount IS NOT NULL 
	AND kBestellung IS NULL 
ORDER BY dErstellt, cOrderId;";
                using (var sqlDataReader = sqlCommandOrderDoesntExists.ExecuteReader())
                {
                    if (sqlDataReader.HasRows)
                    {
                        using (var file = GetFile(path, name, mandant.Database))
                        {
                            string txtFirstLine = $"cOrderId;kUser;dErstellt;fFixUpItemPromotionDiscount;fFixUpShipPromotionDiscount;cErklaerung{Environment.NewLine}";
                            byte[] txtFirstLineByte = Encoding.Default.GetBytes(txtFirstLine);
                            file.Write(txtFirstLineByte, 0, txtFirstLineByte.Length);

                            while (sqlDataReader.Read())
                            {
                                var line = $"{sqlDataReader.GetValue(0)};{sqlDataReader.GetValue(1)};{sqlDataReader.GetValue(2)};{sqlDataReader.GetValue(3)};{sqlDataReader.GetValue(4)};{sqlDataReader.GetValue(5)};{Environment.NewLine}";
                                byte[] txtLineByte = Encoding.Default.GetBytes(line);
                                file.Write(txtLineByte, 0, txtLineByte.Length);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles non-cancelled Wawi orders with settlement data and a negative fixup that have no
        /// invoice yet. After confirmation it adds a promotion position to each order, raises one
        /// payment of the order by the same amount and updates the Amazon order rows, all in one
        /// transaction. It then exports the rows.
        /// </summary>
        private static void BetroffenAberKeineRechnungErstellt(SqlConnection sqlConnection, Mandant mandant, string path)
        {
            var nBetroffen = 0;
            using (var sqlCommandAffected = sqlConnection.CreateCommand())
            {
                // ISNULL(nBestellungStorno, 0) = 0 keeps orders that are not cancelled. kRechnung
                // IS NULL limits the set to orders without an invoice, which keeps this group
                // apart from the invoice-based groups that follow.
                sqlCommandAffected.CommandText = $@"USE [{EscapeIdentifier(mandant.Database)}];

SELECT COUNT(*) AS nAnzahl
FROM dbo.AmazonPromotion_Fix
WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0)
      AND fSettlementItemPromotionDiscount IS NOT NULL
      AND ISNULL(nBestellungStorno, 0) = 0
	  AND kBestellung IS NOT NULL
      AND kRechnung IS NULL";
                nBetroffen = (int)sqlCommandAffected.ExecuteScalar();
            }

            if (nBetroffen > 0)
            {
                Console.Write($"{Environment.NewLine}Sollen im Mandant {mandant.Name} {nBetroffen} Amazon-Rabattaktionen (Amazon-Promotions) in Aufträgen korrigiert werden? (J/N) {Environment.NewLine}Es wurde noch keine Rechnung erstellt, die Aufträge werden korrigiert.");
                var keyInfo = Console.ReadKey();

                if (keyInfo.Key == ConsoleKey.J)
                {
                    Console.Write($"{Environment.NewLine}Dies kann einige Augenblicke in Anspruch nehmen. {Environment.NewLine}SCHLIESSEN SIE DIESES FENSTER UNTER KEINEN UMSTÄNDEN!{Environment.NewLine}");

                    using (var sqlCommandFix = sqlConnection.CreateCommand())
                    {
                        // With XACT_ABORT ON, a runtime error aborts and rolls back the whole
                        // transaction, so positions, payments and Amazon rows change together or
                        // not at all. The temp table holds each affected order with its fixups and
                        // the VAT rate of one existing position of nType 2, or 0 when the order
                        // has none. A temp table of that name is dropped first, because temp
                        // tables live for the whole session on this shared connection.
                        sqlCommandFix.CommandText = $@"USE [{EscapeIdentifier(mandant.Database)}];

SET XACT_ABORT ON;
BEGIN TRANSACTION;

IF(OBJECT_ID(N'tempdb..#BestellungenOhneRechnung')) IS NOT NULL
BEGIN
	DROP TABLE #BestellungenOhneRechnung;
END

CREATE TABLE #BestellungenOhneRechnung
(
	kBestellung INT NOT NULL,
	fFixupItemPromotionDiscount DECIMAL(25,13),
	fFixupShipPromotionDiscount DECIMAL(25,13),
	fMwSt DECIMAL(25,13)
)

INSERT INTO #BestellungenOhneRechnung (kBestellung, fFixupItemPromotionDiscount, fFixupShipPromotionDiscount, fMwSt)
	SELECT
		kBestellung,
		fFixupItemPromotionDiscount,
		fFixupShipPromotionDiscount,
		ISNULL(PosMwst.fMwSt, 0)
	FROM dbo.AmazonPromotion_Fix
	OUTER APPLY 
	(
		SELECT TOP(1) tbestellpos.fMwSt
		FROM dbo.tbestellpos
		WHERE tbestellpos.tBestellung_kBestellung = dbo.AmazonPromotion_Fix.kBestellung
			AND tbestellpos.nType = 2
	) AS PosMwst
	WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0)
		AND fSettlementItemPromotionDiscount IS NOT NULL
		AND ISNULL(nBestellungStorno, 0) = 0
		AND kBestellung IS NOT NULL
		AND kRechnung IS NULL
	ORDER BY dErstellt, cOrderId;


DECLARE curs CURSOR LOCAL FAST_FORWARD FOR 
	SELECT
		#BestellungenOhneRechnung.kBestellung,
		#BestellungenOhneRechnung.fFixupItemPromotionDiscount,
		#BestellungenOhneRechnung.fFixupShipPromotionDiscount,
		#BestellungenOhneRechnung.fMwSt
	FROM #BestellungenOhneRechnung;

DECLARE @kBestellung INT;
DECLARE @fItemPromotion DECIMAL(25,13);
DECLARE @fShipPromotion DECIMAL(25,13);
DECLARE @fMwst DECIMAL(25,13);

OPEN curs;
FETCH NEXT FROM curs INTO @kBestellung, @fItemPromotion, @fShipPromotion, @fMwst

WHILE (@@FETCH_STATUS = 0)
BEGIN
	DECLARE @Sum DECIMAL(25,13) = @fItemPromotion + @fShipPromotion;
	DECLARE @kBestellpos INT;
	DECLARE @netto DECIMAL(25,13) = @Sum / (1 + (@fMwst / 100));

	SET CONTEXT_INFO 0x77B000AEAFA7A9D6B0EAA0CBF25333C66A993B92;
	EXEC dbo.spBestellposAnlegen @kArtikel = 0,                     
								 @kBestellung = @kBestellung,       
								 @fVKPreis = @Sum,                  
								 @fMwSt = @fMwst,                     
								 @nAnzahl = 1,						
								 @fRabatt = 0,                   
								 @cString = 'Promotion',                     
								 @fVKNetto = @netto,                  
								 @cArtNr = '',                      
								 @nType = 2,                        
								 @cHinweis = 'Autokorrektur',                    
								 @nHatUpload = 0,                   
								 @cUnique = '',                     
								 @kKonfigitem = 0,                  
								 @nDropshipping = 0,                
								 @fEkNetto = 0,                  
								 @cOrderItemId = '',                
								 @cItemId = '',                     
								 @cTransactionID = '',              
								 @kAmazonBestellungPos = 0,         
								 @nSort = 0,                        
								 @kBestellStueckliste = 0,          
								 @cEinheit = '',                    
								 @nEckDatenNichtAktualisieren = 0,  
								 @kBestellpos = @kBestellpos OUTPUT;

	;WITH Zahlung AS
	(
		SELECT TOP(1) *
		FROM dbo.tZahlung 
		WHERE tZahlung.kBestellung = @kBestellung
	)
	UPDATE Zahlung
	SET Zahlung.fBetrag = Zahlung.fBetrag + @Sum;
		
	EXEC dbo.spBestellungEckdatenAktualisieren @kBestellung = @kBestellung;

	FETCH NEXT FROM curs INTO @kBestellung, @fItemPromotion, @fShipPromotion, @fMwst
END 

CLOSE curs;
DEALLOCATE curs;                    

UPDATE dbo.pf_amazon_bestellung
SET pf_amazon_bestellung.fItemPromotionDiscount = pf_amazon_bestellung.fItemPromotionDiscount + Promotions.fFixupItemPromotionDiscount,
	pf_amazon_bestellung.fShipPromotionDiscount = pf_amazon_bestellung.fShipPromotionDiscount + Promotions.fFixupShipPromotionDiscount
FROM dbo.pf_amazon_bestellung
JOIN 
(
	SELECT
		pf_amazon_bestellung.kAmazonBestellung,
		#BestellungenOhneRechnung.fFixupItemPromotionDiscount,
		#BestellungenOhneRechnung.fFixupShipPromotionDiscount,
		ROW_NUMBER() OVER (PARTITION BY pf_amazon_bestellung.cOriginalOrderId ORDER BY pf_amazon_bestellung.kAmazonBestellung ASC) AS RowNum
	FROM #BestellungenOhneRechnung
	JOIN dbo.tbestellpos ON tbestellpos.tBestellung_kBestellung = #BestellungenOhneRechnung.kBestellung
	JOIN dbo.pf_amazon_bestellungpos ON pf_amazon_bestellungpos.kAmazonBestellungPos = tbestellpos.kAmazonBestellungPos
	JOIN dbo.pf_amazon_bestellung ON pf_amazon_bestellung.kAmazonBestellung = pf_amazon_bestellungpos.kAmazonBestellung
) AS Promotions ON Promotions.kAmazonBestellung = pf_amazon_bestellung.kAmazonBestellung
	AND Promotions.RowNum = 1;

COMMIT TRANSACTION;";
                        // The cursor adds one position of nType 2 per order, with quantity 1 and
                        // gross price Sum, the item fixup plus the ship fixup. The net price is
                        // Sum / (1 + VAT/100), so -11.90 at 19 % gives -10.00. One tZahlung row of
                        // the order, taken by TOP(1) without ordering, is raised by Sum; no
                        // payment changes when the order has none.
                        // spBestellungEckdatenAktualisieren then runs for the order. A fixed
                        // CONTEXT_INFO value is set before each position is created.
                        sqlCommandFix.CommandTimeout = 0;
                        // The closing UPDATE reaches the Amazon rows through the order positions,
                        // which yields one row per position. RowNum = 1 keeps a single row per
                        // Amazon order, so each fixup is added only once, to its lowest
                        // kAmazonBestellung.
                        sqlCommandFix.ExecuteNonQuery();
                    }

                    // Exported after the change. The helper table still holds the same rows, which
                    // are now written under the corrected name.
                    ExportKeineRechnungErstellt(sqlConnection, mandant, path, "Keine_Wawi_Rechnung_Korrigiert");
                }
                else
                {
                    ExportKeineRechnungErstellt(sqlConnection, mandant, path, "Keine_Wawi_Rechnung_Betroffen");
                }
            }
        }

        /// <summary>
        /// Uses the same filter as the count and the fix in BetroffenAberKeineRechnungErstellt, and
        /// adds kBestellung and cBestellNr so the changed orders can be found in the Wawi.
        /// </summary>
        private static void ExportKeineRechnungErstellt(SqlConnection sqlConnection, Mandant mandant, string path, string name)
        {

            using (var sqlCommandAffected = sqlConnection.CreateCommand())
            {
                sqlCommandAffected.CommandText = $@"USE [{EscapeIdentifier(mandant.Database)}];

SELECT cOrderId, kUser, dErstellt, fFixupItemPromotionDiscount, fFixupShipPromotionDiscount, kBestellung, cBestellNr,
       'Betroffen, noch keine Wawi-Rechnung erzeugt' AS cErklaerung
FROM dbo.AmazonPromotion_Fix
WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0)
      AND fSettlementItemPromotionDiscount IS NOT NULL
      AND ISNULL(nBestellungStorno, 0) = 0
	  AND kBestellung IS NOT NULL
      AND kRechnung IS NULL
ORDER BY dErstellt, cOrderId;";
                using (var sqlDataReader = sqlCommandAffected.ExecuteReader())
                {
                    if (sqlDataReader.HasRows)
                    {
                        using (var file = GetFile(path, name, mandant.Database))
                        {
                            string txtFirstLine = $"cOrderId;kUser;dErstellt;fFixupItemPromotionDiscount;fFixupShipPromotionDiscount;kBestellung;cBestellNr;cErklaerung{Environment.NewLine}";
                            byte[] txtFirstLineByte = Encoding.Default.GetBytes(txtFirstLine);
                            file.Write(txtFirstLineByte, 0, txtFirstLineByte.Length);

                            while (sqlDataReader.Read())
                            {
                                var line = $"{sqlDataReader.GetValue(0)};{sqlDataReader.GetValue(1)};{sqlDataReader.GetValue(2)};{sqlDataReader.GetValue(3)};{sqlDataReader.GetValue(4)};{sqlDataReader.GetValue(5)};{sqlDataReader.GetValue(6)};{sqlDataReader.GetValue(7)};{Environment.NewLine}";
                                byte[] txtLineByte = Encoding.Default.GetBytes(line);
                                file.Write(txtLineByte, 0, txtLineByte.Length);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Exports non-cancelled, invoiced orders without a credit note whose linked order has
        /// cType 'V' or 'W' (nIstVcs = 1). These are left for manual checking. The same rows with
        /// nIstVcs 0 are handled by BetroffenRechnungOhneGutschrift instead.
        /// </summary>
        private static void BetroffenVcsRechnung(SqlConnection sqlConnection, Mandant mandant, string path)
        {
            // ========================
            // Betroffene Bestellungen
            // ========================
            using (var sqlCommandAffected = sqlConnection.CreateCommand())
            {
                // ISNULL(nIstVcs, 0) = 1 treats a missing flag as 0. Orders without a linked Wawi
                // order are also excluded by kBestellung IS NOT NULL.
                sqlCommandAffected.CommandText = $@"USE [{EscapeIdentifier(mandant.Database)}];

SELECT cOrderId, kUser, dErstellt, fFixupItemPromotionDiscount, fFixupShipPromotionDiscount, kBestellung, cBestellNr, kRechnung, cRechnungsNr,
	'Betroffen, jedoch VCS Rechnung => Manuell prüfen' AS cErklaerung
FROM dbo.AmazonPromotion_Fix
WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0)
      AND fSettlementItemPromotionDiscount IS NOT NULL
      AND ISNULL(nBestellungStorno, 0) = 0
      AND kRechnung IS NOT NULL
	  AND kBestellung IS NOT NULL
      AND kGutschrift IS NULL
	  AND ISNULL(AmazonPromotion_Fix.nIstVcs, 0) = 1
ORDER BY dErstellt, cOrderId;";
                using (var sqlDataReader = sqlCommandAffected.ExecuteReader())
                {
                    if (sqlDataReader.HasRows)
                    {
                        using (var file = GetFile(path, "VcsRechnung_manuell_pruefen", mandant.Database))
                        {
                            string txtFirstLine = $"cOrderId;kUser;dErstellt;fFixupItemPromotionDiscount;fFixupShipPromotionDiscount;kBestellung;cBestellNr;kRechnung;cRechnungsNr;cErklaerung{Environment.NewLine}";
                            byte[] txtFirstLineByte = Encoding.Default.GetBytes(txtFirstLine);
                            file.Write(txtFirstLineByte, 0, txtFirstLineByte.Length);

                            while (sqlDataReader.Read())
                            {
                                var line = $"{sqlDataReader.GetValue(0)};{sqlDataReader.GetValue(1)};{sqlDataReader.GetValue(2)};{sqlDataReader.GetValue(3)};{sqlDataReader.GetValue(4)};{sqlDataReader.GetValue(5)};{sqlDataReader.GetValue(6)};{sqlDataReader.GetValue(7)};{sqlDataReader.GetValue(8)};{sqlDataReader.GetValue(9)};{Environment.NewLine}";
                                byte[] txtLineByte = Encoding.Default.GetBytes(line);
                                file.Write(txtLineByte, 0, txtLineByte.Length);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles non-cancelled, non-VCS invoiced orders that have no credit note. After two
        /// prompts it creates one invoice correction (tgutschrift) per invoice with a single
        /// promotion position, books a matching payment and adds the fixups to the Amazon order
        /// rows, all in one transaction. It then exports the rows.
        /// </summary>
        private static void BetroffenRechnungOhneGutschrift(SqlConnection sqlConnection, Mandant mandant, string path)
        {
            var nBetroffen = 0;
            using (var sqlCommandAffected = sqlConnection.CreateCommand())
            {
                // This filter matches BetroffenVcsRechnung except for nIstVcs = 0. Since the flag
                // is a BIT and NULL counts as 0, each invoiced order without a credit note falls
                // into exactly one of the two groups.
                sqlCommandAffected.CommandText = $@"USE [{EscapeIdentifier(mandant.Database)}];

SELECT COUNT(*) AS nAnzahl
FROM dbo.AmazonPromotion_Fix
WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0)
      AND fSettlementItemPromotionDiscount IS NOT NULL
      AND ISNULL(nBestellungStorno, 0) = 0
      AND kRechnung IS NOT NULL
      AND kGutschrift IS NULL
	  AND kBestellung IS NOT NULL
	  AND ISNULL(AmazonPromotion_Fix.nIstVcs, 0) = 0";
                nBetroffen = (int)sqlCommandAffected.ExecuteScalar();
            }

            if (nBetroffen > 0)
            {
                Console.Write($"{Environment.NewLine}Sollen im Mandant {mandant.Name} {nBetroffen} Amazon-Rabattaktionen (Amazon-Promotions) mit Rechnungskorrekturen korrigiert werden? (J/N) {Environment.NewLine}Es sind bereits Rechnungen vorhanden, um die Amazon-Rabattaktionen (Amazon-Promotions) zu korrigieren werden Rechnungskorrekturen erstellt.{Environment.NewLine}");
                var keyInfo = Console.ReadKey();

                if (keyInfo.Key == ConsoleKey.J)
                {
                    // 1 gives the credit notes and payments the current time; 0 gives them the
                    // creation time of their invoice. The value is written into the SQL text as a
                    // literal.
                    var nJetzigerZeitpunkt = 1;
                    Console.Write($"{Environment.NewLine}Soll die Rechnungskorrektur zum jetzigen Zeitpunkt erstellt werden? (Z){Environment.NewLine}Oder zum Zeitpunkt der Rechnungserstellung (R){Environment.NewLine}Ein Abbruch erfolgt mit (N)");
                    // N cancels and only exports the affected rows. R selects the invoice date. Z
                    // and every other key keep the current time.
                    var keyInfoSelection = Console.ReadKey().Key;
                    if (keyInfoSelection == ConsoleKey.N)
                    {
                        ExportRechnungOhneGutschrift(sqlConnection, mandant, path, "Rechnung_vorhanden_ohne_Gutschrift_Betroffen");
                        // Returning here skips the change, while the export still writes the file
                        // marked as not corrected.
                        return;
                    }
                    if (keyInfoSelection == ConsoleKey.R)
                    {
                        nJetzigerZeitpunkt = 0;
                    }


                    Console.Write($"{Environment.NewLine}Dies kann einige Augenblicke in Anspruch nehmen. {Environment.NewLine}SCHLIESSEN SIE DIESES FENSTER UNTER KEINEN UMSTÄNDEN!{Environment.NewLine}");

                    using (var sqlCommandFix = sqlConnection.CreateCommand())
                    {
                        // Collects one row per affected order with its invoice, the company found
                        // through pf_user and tfirma, the combined fixup as fPromotion, the VAT
                        // rate of one nType 2 position (0 if none) and the chosen date. The inner
                        // joins drop orders whose user, company or invoice is not found.
                        // @kBenutzer takes the first tbenutzer row returned, with no ordering. The
                        // same XACT_ABORT transaction as in the no-invoice fix covers the whole
                        // script.
                        sqlCommandFix.CommandText = $@"USE [{EscapeIdentifier(mandant.Database)}];
SET XACT_ABORT ON;
BEGIN TRANSACTION;
IF(OBJECT_ID(N'tempdb..#BestellungenOhneGutschriften')) IS NOT NULL
BEGIN
	DROP TABLE #BestellungenOhneGutschriften;
END

CREATE TABLE #BestellungenOhneGutschriften
(
	kBestellung INT NOT NULL,
	kRechnung INT NOT NULL,
	kUser INT NOT NULL,
	kFirma INT NOT NULL,
	fPromotion DECIMAL(25,13) NOT NULL,
	fMwSt DECIMAL(25,13) NOT NULL,
	dErstellt DATETIME NOT NULL,
);


INSERT INTO #BestellungenOhneGutschriften (kBestellung, kRechnung, kUser, kFirma, fPromotion, fMwSt, dErstellt)
	SELECT 
		AmaPromotion.kBestellung,
		AmaPromotion.kRechnung,
		AmaPromotion.kUser,
		tfirma.kFirma,
		AmaPromotion.fFixupItemPromotionDiscount + AmaPromotion.fFixupShipPromotionDiscount AS fPromotion,
		ISNULL(PosMwst.fMwSt, 0),
		CASE WHEN 1 = {nJetzigerZeitpunkt} THEN GETDATE() ELSE trechnung.dErstellt END AS dErstellt
	FROM dbo.AmazonPromotion_Fix AS AmaPromotion
	JOIN dbo.pf_user ON pf_user.kUser = AmaPromotion.kUser
	JOIN dbo.tfirma ON tfirma.kFirma = pf_user.kFirma
	JOIN dbo.trechnung ON trechnung.kRechnung = AmaPromotion.kRechnung
	OUTER APPLY 
	(
		SELECT TOP(1) tbestellpos.fMwSt
		FROM dbo.tbestellpos
		WHERE tbestellpos.tBestellung_kBestellung = AmaPromotion.kBestellung
			AND tbestellpos.nType = 2
	) AS PosMwst
	WHERE (AmaPromotion.fFixupItemPromotionDiscount < 0 OR AmaPromotion.fFixupShipPromotionDiscount < 0)
		AND AmaPromotion.fSettlementItemPromotionDiscount IS NOT NULL
		AND ISNULL(AmaPromotion.nBestellungStorno, 0) = 0
		AND AmaPromotion.kRechnung IS NOT NULL
		AND AmaPromotion.kGutschrift IS NULL
		AND AmaPromotion.kBestellung IS NOT NULL
		AND ISNULL(AmaPromotion.nIstVcs, 0) = 0;

DECLARE @kBenutzer INT = 0;

SELECT TOP(1)
	@kBenutzer = tbenutzer.kBenutzer
FROM dbo.tbenutzer;

DECLARE cRechnung CURSOR LOCAL FOR
SELECT DISTINCT #BestellungenOhneGutschriften.kRechnung
FROM #BestellungenOhneGutschriften
WHERE #BestellungenOhneGutschriften.kRechnung > 0;

DECLARE @kRechnung INT;

OPEN cRechnung;
FETCH NEXT FROM cRechnung INTO @kRechnung;

WHILE @@FETCH_STATUS = 0  
BEGIN
	DECLARE @kGutschrift INT = 0;
	DECLARE @cGutschriftNr VARCHAR(50) = '';
	DECLARE @kFirma INT = 0;
	DECLARE @kBestellung INT = 0;
	DECLARE @dErstellt DATETIME = GETDATE();
	DECLARE @fVKPreis DECIMAL(25,13) = 0;
	DECLARE @fVKNetto DECIMAL(25,13) = 0;
	DECLARE @fMwSt DECIMAL(25,13) = 0;
	DECLARE @fVKPreisGutschrift DECIMAL(25,13) = 0;
	DECLARE @fVKNettoGutschrift DECIMAL(25,13) = 0;

	SELECT 
		@kBestellung = MAX(#BestellungenOhneGutschriften.kBestellung),
		@kFirma = MAX(#BestellungenOhneGutschriften.kFirma),
		@dErstellt = MAX(#BestellungenOhneGutschriften.dErstellt),
		@fVKPreis = SUM(#BestellungenOhneGutschriften.fPromotion),
		@fVKNetto = SUM(#BestellungenOhneGutschriften.fPromotion / (1 + (#BestellungenOhneGutschriften.fMwSt / 100))),
		@fMwSt = MAX(#BestellungenOhneGutschriften.fMwSt),
		@fVKPreisGutschrift = SUM(#BestellungenOhneGutschriften.fPromotion) * -1,
		@fVKNettoGutschrift = SUM(#BestellungenOhneGutschriften.fPromotion / (1 + (#BestellungenOhneGutschriften.fMwSt / 100))) * -1
	FROM #BestellungenOhneGutschriften 
	WHERE #BestellungenOhneGutschriften.kRechnung = @kRechnung;		

	EXEC dbo.spGetAndUpdatePK 'tGutschrift', @kGutschrift OUTPUT;
	EXEC dbo.spGetNextNummer 'Gutschrift', @kFirma, 0, @cGutschriftNr OUTPUT;    

	--
	-- Rechnungskorrektur anlegen
	--
	INSERT INTO dbo.tgutschrift(kGutschrift, kRechnung, kKunde, cGutschriftNr, fPreis, fMwSt, dErstellt, cWaehrung, fFaktor, kFirma, kSprache, kBenutzer, kRechnungsAdresse, kPlattform, cVersandlandWaehrung, fVersandlandWaehrungFaktor, cText)
	SELECT TOP(1) @kGutschrift, trechnung.kRechnung, trechnung.tKunde_kKunde, @cGutschriftNr, 0, 0, @dErstellt, tBestellung.cWaehrung, tBestellung.fFaktor, tBestellung.kFirma, tBestellung.kSprache, @kBenutzer, tBestellung.kRechnungsAdresse, tBestellung.nPlatform, tBestellung.cVersandlandWaehrung, tBestellung.fVersandlandWaehrungFaktor,
		'Rechnungskorrektur erstellt aufgrund von fehlender Promotion'
	FROM dbo.trechnung
	JOIN dbo.tBestellung ON trechnung.kRechnung = tBestellung.tRechnung_kRechnung
	WHERE trechnung.kRechnung = @kRechnung;

	--
	-- Positionen anlegen
	--
	DECLARE @kGutschriftpos INT;
	EXEC Gutschrift.spGutschriftposAnlegen @kArtikel = 0,                        
	                                       @kGutschrift = @kGutschrift,          
	                                       @fVKPreis = @fVKPreisGutschrift,                
	                                       @fMwSt = @fMwSt,                      
	                                       @nAnzahl = 1,                         
	                                       @fRabatt = 0,                         
	                                       @cString = 'Promotion',                  
	                                       @fVKNetto = @fVKNettoGutschrift,                   
	                                       @cArtNr = '',                            
	                                       @nLager = 0,                             
	                                       @kBestellpos = 0,                        
	                                       @kGutschriftStueckliste = 0,             
	                                       @kGutschriftpos = @kGutschriftpos OUTPUT; 

	

	UPDATE dbo.tgutschrift
		SET fPreis = Positionen.fPreis,
			fMwSt = Positionen.fMwSt
	FROM dbo.tgutschrift
	JOIN
	(
		SELECT tGutschriftPos.tGutschrift_kGutschrift AS kGutschrift, MAX(tGutschriftPos.fMwSt) AS fMwSt, SUM(tGutschriftPos.fVKPreis) AS fPreis
		FROM dbo.tGutschriftPos
		GROUP BY tGutschriftPos.tGutschrift_kGutschrift
	) AS Positionen ON tgutschrift.kGutschrift = Positionen.kGutschrift
	WHERE tgutschrift.kRechnung = @kRechnung;

	DECLARE @kZahlung INT;
	EXEC dbo.spGetAndUpdatePK 'tZahlung', @kZahlung OUTPUT;

	INSERT INTO dbo.tZahlung (kZahlung, cName, dDatum, fBetrag, kBestellung, kBenutzer, nAnzahlung, cHinweis, kZahlungsart,
						  nKeinExport, cSKRManuell, cExternalTransactionId, kZahlungsabgleichUmsatz, nZuweisungstyp, nZahlungstyp,
						  cZuweisungsinfo, nZuweisungswertung, kGutschrift, kEingangsrechnung)
	SELECT
		@kZahlung AS kZahlung,
		'Amazon' AS cName,
		@dErstellt,
		SUM(#BestellungenOhneGutschriften.fPromotion),
		MAX(#BestellungenOhneGutschriften.kBestellung),
		@kBenutzer AS kBenutzer,
		0 AS nAnzahlung,
		'Promotion-Autokorrektur' AS cHinweis,
		0 AS kZahlungsart,
		0 AS nKeinExport,
		'' AS cSKRManuell,
		'' AS cExternalTransactionId,
		0 AS kZahlungsabgleichUmsatz,
		0 AS nZuweisungstyp,
		0 AS nZahlungstyp,
		'' AS cZuweisungsinfo,
		0 AS nZuweisungswertung,
		@kGutschrift AS kGutschrift,
		0 AS kEingangsrechnung
	FROM #BestellungenOhneGutschriften
	WHERE #BestellungenOhneGutschriften.kRechnung = @kRechnung;	

	EXEC dbo.spBestellungEckdatenAktualisieren NULL, @kBestellung;

	FETCH NEXT FROM cRechnung INTO @kRechnung;
END;

CLOSE cRechnung;
DEALLOCATE cRechnung;

UPDATE dbo.pf_amazon_bestellung
SET pf_amazon_bestellung.fItemPromotionDiscount = pf_amazon_bestellung.fItemPromotionDiscount + Promotions.fFixupItemPromotionDiscount,
	pf_amazon_bestellung.fShipPromotionDiscount = pf_amazon_bestellung.fShipPromotionDiscount + Promotions.fFixupShipPromotionDiscount
FROM dbo.pf_amazon_bestellung
JOIN 
(
	SELECT
		pf_amazon_bestellung.kAmazonBestellung,
		AmazonPromotions.fFixupItemPromotionDiscount,
		AmazonPromotions.fFixupShipPromotionDiscount,
		ROW_NUMBER() OVER (PARTITION BY pf_amazon_bestellung.cOriginalOrderId ORDER BY pf_amazon_bestellung.kAmazonBestellung ASC) AS RowNum
	FROM 
	(
		SELECT 
			dbo.AmazonPromotion_Fix.kBestellung,
			dbo.AmazonPromotion_Fix.fFixupItemPromotionDiscount,
			dbo.AmazonPromotion_Fix.fFixupShipPromotionDiscount
		FROM dbo.AmazonPromotion_Fix
		WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0)
			AND fSettlementItemPromotionDiscount IS NOT NULL
			AND ISNULL(nBestellungStorno, 0) = 0
			AND kRechnung IS NOT NULL
			AND kGutschrift IS NULL
			AND kBestellung IS NOT NULL
			AND ISNULL(nIstVcs, 0) = 0
	) AS AmazonPromotions
	JOIN dbo.tbestellpos ON tbestellpos.tBestellung_kBestellung = AmazonPromotions.kBestellung
	JOIN dbo.pf_amazon_bestellungpos ON pf_amazon_bestellungpos.kAmazonBestellungPos = tbestellpos.kAmazonBestellungPos
	JOIN dbo.pf_amazon_bestellung ON pf_amazon_bestellung.kAmazonBestellung = pf_amazon_bestellungpos.kAmazonBestellung
) AS Promotions ON Promotions.kAmazonBestellung = pf_amazon_bestellung.kAmazonBestellung
	AND Promotions.RowNum = 1;

COMMIT TRANSACTION;";
                        // The cursor runs once per distinct invoice, so several orders on one
                        // invoice are merged: amounts are summed, and the largest kBestellung,
                        // company, date and VAT rate are taken. The credit position is the negated
                        // sum, so a fPromotion of -11.90 at 19 % gives +11.90 gross and +10.00
                        // net. spGetAndUpdatePK and spGetNextNummer supply the key and number
                        // before the header is inserted with zero totals. Once the position
                        // exists, fPreis and fMwSt of that invoice's credit notes are recomputed
                        // from their positions.
                        sqlCommandFix.CommandTimeout = 0;
                        // The payment row carries the summed fPromotion, which is negative, and is
                        // linked to the new credit note and the order.
                        // spBestellungEckdatenAktualisieren then runs for the order. The closing
                        // UPDATE applies the fixups to the lowest Amazon row of each order, using
                        // the same filter as the temp table.
                        sqlCommandFix.ExecuteNonQuery();
                    }

                    // Same export as on cancellation, but written under the corrected name.
                    ExportRechnungOhneGutschrift(sqlConnection, mandant, path, "Rechnung_vorhanden_ohne_Gutschrift_Korrigiert");
                }
                else
                {
                    ExportRechnungOhneGutschrift(sqlConnection, mandant, path, "Rechnung_vorhanden_ohne_Gutschrift_Betroffen");
                }
            }
        }
        
        /// <summary>
        /// Lists the rows matched by the count and the fix in BetroffenRechnungOhneGutschrift, with
        /// order and invoice numbers. The explanation text is 'Betroffen' whichever name is passed.
        /// </summary>
        private static void ExportRechnungOhneGutschrift(SqlConnection sqlConnection, Mandant mandant, string path, string name)
        {
            using (var sqlCommandAffected = sqlConnection.CreateCommand())
            {
                sqlCommandAffected.CommandText = $@"USE [{EscapeIdentifier(mandant.Database)}];

SELECT cOrderId, kUser, dErstellt, fFixupItemPromotionDiscount, fFixupShipPromotionDiscount, kBestellung, cBestellNr, kRechnung, cRechnungsNr,
	'Betroffen' AS cErklaerung
FROM dbo.AmazonPromotion_Fix
WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0)
      AND fSettlementItemPromotionDiscount IS NOT NULL
      AND ISNULL(nBestellungStorno, 0) = 0
      AND kRechnung IS NOT NULL
      AND kGutschrift IS NULL
	  AND kBestellung IS NOT NULL
	  AND ISNULL(AmazonPromotion_Fix.nIstVcs, 0) = 0
ORDER BY dErstellt, cOrderId;";
                using (var sqlDataReader = sqlCommandAffected.ExecuteReader())
                {
                    if (sqlDataReader.HasRows)
                    {
                        using (var file = GetFile(path, name, mandant.Database))
                        {
                            string txtFirstLine = $"cOrderId;kUser;dErstellt;fFixupItemPromotionDiscount;fFixupShipPromotionDiscount;kBestellung;cBestellNr;kRechnung;cRechnungsNr;cErklaerung{Environment.NewLine}";
                            byte[] txtFirstLineByte = Encoding.Default.GetBytes(txtFirstLine);
                            file.Write(txtFirstLineByte, 0, txtFirstLineByte.Length);

                            while (sqlDataReader.Read())
                            {
                                var line = $"{sqlDataReader.GetValue(0)};{sqlDataReader.GetValue(1)};{sqlDataReader.GetValue(2)};{sqlDataReader.GetValue(3)};{sqlDataReader.GetValue(4)};{sqlDataReader.GetValue(5)};{sqlDataReader.GetValue(6)};{sqlDataReader.GetValue(7)};{sqlDataReader.GetValue(8)};{sqlDataReader.GetValue(9)};{Environment.NewLine}";
                                byte[] txtLineByte = Encoding.Default.GetBytes(line);
                                file.Write(txtLineByte, 0, txtLineByte.Length);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Exports non-cancelled, invoiced orders that already have a credit note, for manual
        /// checking. No automatic correction is offered, and nIstVcs is not checked, so VCS and
        /// other orders both appear here.
        /// </summary>
        private static void BetroffenAberGutschriftVorhanden(SqlConnection sqlConnection, Mandant mandant, string path)
        {
            // ========================
            // Betroffene Bestellungen
            // ========================
            using (var sqlCommandAffected = sqlConnection.CreateCommand())
            {
                // kGutschrift comes from the one order chosen by the OUTER APPLY, so a credit note
                // on another linked order does not put a row here.
                sqlCommandAffected.CommandText = $@"USE [{EscapeIdentifier(mandant.Database)}];

SELECT cOrderId, kUser, dErstellt, fFixupItemPromotionDiscount, fFixupShipPromotionDiscount, kBestellung, cBestellNr, kRechnung, cRechnungsNr, kGutschrift,
       'Betroffen, aber Gutschrift vorhanden => manuelle Prüfung' AS cErklaerung
FROM dbo.AmazonPromotion_Fix
WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0)
      AND fSettlementItemPromotionDiscount IS NOT NULL
      AND ISNULL(nBestellungStorno, 0) = 0
      AND kRechnung IS NOT NULL
      AND kGutschrift IS NOT NULL
	  AND kBestellung IS NOT NULL
ORDER BY dErstellt, cOrderId;";
                using (var sqlDataReader = sqlCommandAffected.ExecuteReader())
                {
                    if (sqlDataReader.HasRows)
                    {
                        using (var file = GetFile(path, "Gutschrift_vorhanden_manuell_pruefen", mandant.Database))
                        {
                            string txtFirstLine = $"cOrderId;kUser;dErstellt;fFixupItemPromotionDiscount;fFixupShipPromotionDiscount;kBestellung;cBestellNr;kRechnung;cRechnungsNr;kGutschrift;cErklaerung{Environment.NewLine}";
                            byte[] txtFirstLineByte = Encoding.Default.GetBytes(txtFirstLine);
                            file.Write(txtFirstLineByte, 0, txtFirstLineByte.Length);

                            while (sqlDataReader.Read())
                            {
                                var line = $"{sqlDataReader.GetValue(0)};{sqlDataReader.GetValue(1)};{sqlDataReader.GetValue(2)};{sqlDataReader.GetValue(3)};{sqlDataReader.GetValue(4)};{sqlDataReader.GetValue(5)};{sqlDataReader.GetValue(6)};{sqlDataReader.GetValue(7)};{sqlDataReader.GetValue(8)};{sqlDataReader.GetValue(9)};{sqlDataReader.GetValue(10)};{Environment.NewLine}";
                                byte[] txtLineByte = Encoding.Default.GetBytes(line);
                                file.Write(txtLineByte, 0, txtLineByte.Length);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the helper table after all categories have read it. The existence check makes
        /// the call do nothing when the table is already gone. Every category method reads this
        /// table, so dropping it must remain the last step for a tenant.
        /// </summary>
        private static void DropFixTable(SqlConnection sqlConnection, Mandant mandant)
        {
            using (var sqlCommandFix = sqlConnection.CreateCommand())
            {
                sqlCommandFix.CommandText = $@"USE [{EscapeIdentifier(mandant.Database)}];

IF(OBJECT_ID('dbo.AmazonPromotion_Fix')) IS NOT NULL
BEGIN
	DROP TABLE dbo.AmazonPromotion_Fix;
END";
                sqlCommandFix.CommandTimeout = 0;
                sqlCommandFix.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// One tenant as read from tMandant. Name is used for prompts and the folder; Database is
        /// used for USE statements and file names.
        /// </summary>
        private class Mandant
        {
            public string Database;
            public string Name;
        }
    }
}
