-- Stand-in für die Objekte der CYLATRO-Wawi-Datenbank (Tabellen, Sicht, Tabellentyp, Prozeduren),
-- im Dialekt von PostgreSQL, nur mit den Spalten und Parametern, die beide Programme nutzen.
-- Wird von stubs/start.sh in jede Wawi-Datenbank eingespielt.
CREATE SCHEMA dbo;
CREATE SCHEMA verkauf;
CREATE SCHEMA rechnung;
CREATE SCHEMA gutschrift;

-- OBJECT_ID('dbo.x') und OBJECT_ID(N'tempdb..#x')
CREATE FUNCTION public.object_id(cname text) RETURNS oid LANGUAGE sql AS $$
    SELECT to_regclass(CASE WHEN lower(cname) LIKE 'tempdb..%' THEN 'pg_temp."' || lower(substr(cname, 9)) || '"' ELSE lower(cname) END)::oid
$$;

CREATE TABLE dbo.tmandant (cname varchar(255) NOT NULL, cdb varchar(255) NOT NULL);

CREATE TABLE dbo.pf_amazon_bestellung (kamazonbestellung int PRIMARY KEY, coriginalorderid varchar(50) NOT NULL, kuser int NOT NULL,
    derstellt timestamp NOT NULL, fitempromotiondiscount numeric(25,13) NOT NULL DEFAULT 0, fshippromotiondiscount numeric(25,13) NOT NULL DEFAULT 0);
CREATE TABLE dbo.pf_amazon_bestellungpos (kamazonbestellungpos int PRIMARY KEY, kamazonbestellung int NOT NULL);
CREATE TABLE dbo.pf_amazon_settlementpos (orderid varchar(50), kuser int, transactiontype varchar(50), amounttype varchar(50),
    amountdescription varchar(100), amount numeric(25,13));
CREATE TABLE dbo.pf_user (kuser int PRIMARY KEY, kfirma int);
CREATE TABLE dbo.tfirma (kfirma int PRIMARY KEY);
CREATE TABLE dbo.tbenutzer (kbenutzer int PRIMARY KEY);

CREATE TABLE dbo.tzahlung (kzahlung int PRIMARY KEY, cname varchar(255), ddatum timestamp, fbetrag numeric(25,13) NOT NULL, kbestellung int,
    kbenutzer int, nanzahlung smallint, chinweis varchar(2000), kzahlungsart int, nkeinexport smallint, cskrmanuell varchar(255),
    cexternaltransactionid varchar(255), kzahlungsabgleichumsatz int, nzuweisungstyp smallint, nzahlungstyp smallint,
    czuweisungsinfo varchar(1000), nzuweisungswertung int, kgutschrift int, keingangsrechnung int, krechnung int);
CREATE TABLE dbo.tgutschrift (kgutschrift int PRIMARY KEY, krechnung int, kkunde int, cgutschriftnr varchar(50), fpreis numeric(25,13),
    fmwst numeric(25,13), derstellt timestamp, cwaehrung varchar(10), ffaktor numeric(25,13), kfirma int, ksprache int, kbenutzer int,
    krechnungsadresse int, kplattform int, cversandlandwaehrung varchar(10), fversandlandwaehrungfaktor numeric(25,13), ctext varchar(4000));
CREATE TABLE dbo.tgutschriftpos (kgutschriftpos serial PRIMARY KEY, tgutschrift_kgutschrift int NOT NULL, kartikel int, cstring varchar(255),
    cartnr varchar(255), fvkpreis numeric(25,13), fvknetto numeric(25,13), fmwst numeric(25,13), nanzahl numeric(25,13), frabatt numeric(25,13));

-- Schema von MireRel
CREATE TABLE dbo.tbestellung (kbestellung int PRIMARY KEY, cbestellnr varchar(60), derstellt timestamp, nstorno smallint NOT NULL DEFAULT 0,
    trechnung_krechnung int, ctype varchar(1), cwaehrung varchar(10), ffaktor numeric(25,13), kfirma int, ksprache int, krechnungsadresse int,
    nplatform int, cversandlandwaehrung varchar(10), fversandlandwaehrungfaktor numeric(25,13));
CREATE TABLE dbo.tbestellpos (kbestellpos serial PRIMARY KEY, tbestellung_kbestellung int NOT NULL, kamazonbestellungpos int, ntype smallint,
    kartikel int, cstring varchar(255), cartnr varchar(255), chinweis varchar(2000), fvkpreis numeric(25,13), fvknetto numeric(25,13),
    fmwst numeric(25,13), nanzahl numeric(25,13), frabatt numeric(25,13));
CREATE TABLE dbo.tbestellungeckdaten (kbestellung int PRIMARY KEY, fwertbrutto numeric(25,13));
CREATE TABLE dbo.trechnung (krechnung int PRIMARY KEY, crechnungsnr varchar(60), derstellt timestamp, tkunde_kkunde int);

-- Schema von QuasaTix
CREATE TABLE verkauf.tauftrag (kauftrag int PRIMARY KEY, cauftragsnr varchar(60), derstellt timestamp, nstorno smallint NOT NULL DEFAULT 0);
CREATE TABLE verkauf.tauftragposition (kauftragposition serial PRIMARY KEY, kauftrag int NOT NULL, kartikel int, cartnr varchar(255),
    nreserviert smallint, cname varchar(255), chinweis varchar(2000), fanzahl numeric(25,13), feknetto numeric(25,13), fvknetto numeric(25,13),
    frabatt numeric(25,13), fmwst numeric(25,13), nsort int, cnamestandard varchar(255), ksteuerklasse int, ntype smallint, ceinheit varchar(255),
    nhatupload smallint, kkonfigvater int, kkonfigitem int, kamazonbestellungpos int, kauftragstueckliste int, kebaytransaction int,
    ffaktor numeric(25,13), ksteuerschluessel int, fwertnettogesamtfixiert numeric(25,13), fwertbruttogesamtfixiert numeric(25,13), cfnsku varchar(255));
CREATE TABLE verkauf.tauftragrechnung (kauftrag int NOT NULL, krechnung int NOT NULL);
CREATE TABLE verkauf.tauftrageckdaten (kauftrag int PRIMARY KEY, fwertbrutto numeric(25,13));
CREATE TYPE verkauf.type_spauftrageckdatenberechnen AS (kauftrag int);
CREATE TABLE rechnung.trechnung (krechnung int PRIMARY KEY, crechnungsnr varchar(60), derstellt timestamp, nistexternerechnung smallint NOT NULL DEFAULT 0,
    kkunde int, ckundennr varchar(60), cwaehrung varchar(10), fwaehrungsfaktor numeric(25,13), kfirmahistory int, ksprache int, kplattform int,
    cversandlandwaehrung varchar(10), fversandlandwaehrungsfaktor numeric(25,13));
CREATE TABLE rechnung.trechnungadresse (krechnung int PRIMARY KEY, kkunde int, cfirma varchar(255), canrede varchar(255), ctitel varchar(255),
    cvorname varchar(255), cname varchar(255), cstrasse varchar(255), cplz varchar(24), cort varchar(255), cland varchar(255), ctel varchar(255),
    czusatz varchar(255), cadresszusatz varchar(255), cpostid varchar(255), cmobil varchar(255), cmail varchar(255), cfax varchar(255),
    cbundesland varchar(255), ciso varchar(5));
CREATE VIEW rechnung.vrechnungrechnungsadresse AS SELECT * FROM rechnung.trechnungadresse;
CREATE TABLE dbo.trechnungsadresse (LIKE rechnung.trechnungadresse);
ALTER TABLE dbo.trechnungsadresse RENAME krechnung TO krechnungsadresse;
ALTER TABLE dbo.trechnungsadresse ADD PRIMARY KEY (krechnungsadresse), ADD ckundennr varchar(60);

-- Zähler der Prozeduren
CREATE TABLE dbo.tpk (ctabelle varchar(255) PRIMARY KEY, nwert int NOT NULL);
CREATE TABLE dbo.tnummer (cname varchar(255), kfirma int, nwert int NOT NULL, PRIMARY KEY (cname, kfirma));

-- Nächster Schlüssel einer Tabelle (kX von tX), nie zweimal derselbe, auch bevor eine Zeile geschrieben ist
CREATE PROCEDURE dbo.spgetandupdatepk(ctabelle varchar, INOUT kschluessel int DEFAULT NULL) LANGUAGE plpgsql AS $$
DECLARE
    nhoechster int;
BEGIN
    EXECUTE format('SELECT coalesce(max(%I), 0) FROM dbo.%I', 'k' || substr(lower(ctabelle), 2), lower(ctabelle)) INTO nhoechster;
    INSERT INTO dbo.tpk AS pk VALUES (lower(ctabelle), nhoechster + 1)
    ON CONFLICT ON CONSTRAINT tpk_pkey DO UPDATE SET nwert = greatest(pk.nwert, nhoechster) + 1
    RETURNING pk.nwert INTO kschluessel;
END $$;

-- Nächste Nummer eines Belegs (Gutschrift: GU1, GU2, …) je Firma
CREATE PROCEDURE dbo.spgetnextnummer(cname varchar, kfirma int, nart int, INOUT cnummer varchar DEFAULT NULL) LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO dbo.tnummer AS nr VALUES (cname, kfirma, 1)
    ON CONFLICT ON CONSTRAINT tnummer_pkey DO UPDATE SET nwert = nr.nwert + 1
    RETURNING 'GU' || nr.nwert INTO cnummer;
END $$;

CREATE PROCEDURE gutschrift.spgutschriftposanlegen(kartikel int, kgutschrift int, fvkpreis numeric, fmwst numeric, nanzahl numeric, frabatt numeric,
    cstring varchar, fvknetto numeric, cartnr varchar, nlager int, kbestellpos int, kgutschriftstueckliste int, krechnungposition int DEFAULT 0,
    neckdatenberechnen int DEFAULT 0, nauftragsmengereduzieren int DEFAULT 0, nliefermengereduzieren int DEFAULT 0, INOUT kgutschriftpos int DEFAULT NULL)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO dbo.tgutschriftpos (tgutschrift_kgutschrift, kartikel, cstring, cartnr, fvkpreis, fvknetto, fmwst, nanzahl, frabatt)
    VALUES (kgutschrift, kartikel, cstring, cartnr, fvkpreis, fvknetto, fmwst, nanzahl, frabatt)
    RETURNING tgutschriftpos.kgutschriftpos INTO kgutschriftpos;
END $$;

CREATE PROCEDURE dbo.spbestellposanlegen(kartikel int, kbestellung int, fvkpreis numeric, fmwst numeric, nanzahl numeric, frabatt numeric,
    cstring varchar, fvknetto numeric, cartnr varchar, ntype int, chinweis varchar, nhatupload int, cunique varchar, kkonfigitem int,
    ndropshipping int, feknetto numeric, corderitemid varchar, citemid varchar, ctransactionid varchar, kamazonbestellungpos int, nsort int,
    kbestellstueckliste int, ceinheit varchar, neckdatennichtaktualisieren int, INOUT kbestellpos int DEFAULT NULL) LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO dbo.tbestellpos (tbestellung_kbestellung, kamazonbestellungpos, ntype, kartikel, cstring, cartnr, chinweis, fvkpreis, fvknetto, fmwst, nanzahl, frabatt)
    VALUES (kbestellung, kamazonbestellungpos, ntype, kartikel, cstring, cartnr, chinweis, fvkpreis, fvknetto, fmwst, nanzahl, frabatt)
    RETURNING tbestellpos.kbestellpos INTO kbestellpos;
END $$;

-- Eckdaten: der Stand-in hält nur den Bruttowert des Auftrags aus seinen Positionen
CREATE PROCEDURE dbo.spbestellungeckdatenaktualisieren(bestellungen int DEFAULT NULL, kbestellung int DEFAULT NULL) LANGUAGE sql AS $$
    INSERT INTO dbo.tbestellungeckdaten AS e (kbestellung, fwertbrutto)
    SELECT spbestellungeckdatenaktualisieren.kbestellung, coalesce(sum(p.fvkpreis * p.nanzahl), 0)
    FROM dbo.tbestellpos AS p WHERE p.tbestellung_kbestellung = spbestellungeckdatenaktualisieren.kbestellung
    ON CONFLICT ON CONSTRAINT tbestellungeckdaten_pkey DO UPDATE SET fwertbrutto = excluded.fwertbrutto;
$$;

CREATE PROCEDURE verkauf.spauftrageckdatenberechnen(auftrag verkauf.type_spauftrageckdatenberechnen[]) LANGUAGE sql AS $$
    INSERT INTO verkauf.tauftrageckdaten AS e (kauftrag, fwertbrutto)
    SELECT a.kauftrag, coalesce(sum(p.fvknetto * p.fanzahl * (1 - coalesce(p.frabatt, 0) / 100) * (1 + p.fmwst / 100)), 0)
    FROM unnest(auftrag) AS a LEFT JOIN verkauf.tauftragposition AS p ON p.kauftrag = a.kauftrag
    GROUP BY a.kauftrag
    ON CONFLICT ON CONSTRAINT tauftrageckdaten_pkey DO UPDATE SET fwertbrutto = excluded.fwertbrutto;
$$;
