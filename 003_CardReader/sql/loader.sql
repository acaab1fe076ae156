-- The loader database of the card reader library (T-SQL): the tables and columns that its SQL
-- reads and writes, and the stored procedures that it calls.
-- A line GO ends a batch; each CREATE PROCEDURE is a batch of its own.

-- Cards: Nummer2 is the card ID on the card, Saldo the balance in currency units, Status a bit
-- set (1 issued, 2 transaction in progress, 4 payout failed).
CREATE TABLE [vmgKarte] (
    [K_ID] INT IDENTITY(1,1) NOT NULL,
    [KA_ID] INT NOT NULL DEFAULT 1,
    [Nummer] VARBINARY(16) NULL,
    [Nummer2] NVARCHAR(50) NOT NULL,
    [gueltigAb] DATETIME NULL,
    [gueltigBis] DATETIME NULL,
    [gesperrt] INT NOT NULL DEFAULT 0,
    [gesperrtAb] DATETIME NULL,
    [Debit] INT NOT NULL DEFAULT 1,
    [DebitBetrag] DECIMAL(18,2) NULL,
    [ausgestelltAm] DATETIME NULL,
    [Saldo] DECIMAL(18,2) NOT NULL DEFAULT 0,
    [KartenKaution] DECIMAL(18,2) NULL,
    [GastKarte] INT NOT NULL DEFAULT 0,
    [KstKarte] INT NOT NULL DEFAULT 0,
    [Berechtigungsebene] INT NULL,
    [PIN] NVARCHAR(10) NULL,
    [Vorgangszaehler] BIGINT NOT NULL DEFAULT 0,
    [Status] INT NOT NULL DEFAULT 1,
    [AngelegtVon] NVARCHAR(50) NULL,
    [AngelegtAm] DATETIME NULL,
    [BearbeitetVon] NVARCHAR(50) NULL,
    [BearbeitetAm] DATETIME NULL,
    [SyncBearbeitetAm] DATETIME NULL
);

-- Booked card transactions; Status 2 marks an open one, ExportID the export that took it.
CREATE TABLE [vmgKarteTransaktionen2] (
    [KT_ID] BIGINT IDENTITY(1,1) NOT NULL,
    [K_ID] INT NULL,
    [Nummer] BIGINT NULL,
    [Nummer2] NVARCHAR(50) NOT NULL,
    [Datum] DATETIME NOT NULL,
    [Typ] NVARCHAR(20) NOT NULL,
    [User] NVARCHAR(50) NULL,
    [BelegNr] NVARCHAR(50) NULL,
    [Terminal] NVARCHAR(50) NULL,
    [Zaehler] BIGINT NULL,
    [Betrag] DECIMAL(18,2) NOT NULL,
    [alterSaldo] DECIMAL(18,2) NULL,
    [neuerSaldo] DECIMAL(18,2) NULL,
    [InventarNr] NVARCHAR(50) NULL,
    [TransDatum] DATETIME NULL,
    [Info1] NVARCHAR(255) NULL,
    [Info2] NVARCHAR(255) NULL,
    [Info3] NVARCHAR(255) NULL,
    [Info4] NVARCHAR(255) NULL,
    [Info5] NVARCHAR(255) NULL,
    [GUID] NVARCHAR(50) NULL,
    [WVNr] BIGINT NULL,
    [Status] INT NOT NULL DEFAULT 0,
    [StatusDatum] DATETIME NULL,
    [KartenDaten1] INT NULL,
    [KartenDaten2] INT NULL,
    [KartenDaten3] INT NULL,
    [KartenDaten4] NVARCHAR(50) NULL,
    [KartenDaten5] BIGINT NULL,
    [SyncStatus] INT NULL,
    [CashDatum] DATETIME NULL,
    [ExportID] BIGINT NULL
);

-- Server-side card actions: Status 0 open, 3 taken by a loader, 1 done, 99 not workable.
CREATE TABLE [vmgkarteAktionen] (
    [ID] INT IDENTITY(1,1) NOT NULL,
    [Keycard] NVARCHAR(50) NOT NULL,
    [gueltigAb] DATETIME NULL,
    [gesperrt] INT NULL,
    [Sperrgrund] NVARCHAR(50) NULL,
    [gesperrtAb] DATETIME NULL,
    [AktionsArt] INT NOT NULL,
    [Aktionszaehler] INT NULL,
    [Typ] NVARCHAR(20) NULL,
    [Status] INT NOT NULL DEFAULT 0,
    [Daten1] INT NULL,
    [Daten2] INT NULL,
    [Preisliste] INT NULL,
    [Daten3] INT NULL,
    [Betrag1] DECIMAL(18,2) NULL,
    [AktionsNr] BIGINT NULL,
    [inventarnr] NVARCHAR(50) NULL,
    [durchgefuehrtAm] DATETIME NULL,
    [durchgefuehrtVon] NVARCHAR(50) NULL
);

-- Main and subgroups: keycardeinzug -1 marks a guest group, CashAllowed -1 a group that may book.
CREATE TABLE [vmgHGUG] (
    [ID] INT IDENTITY(1,1) NOT NULL,
    [HG_Nr] INT NOT NULL,
    [UG_Nr] INT NOT NULL,
    [Bezeichnung] NVARCHAR(50) NULL,
    [keycardeinzug] INT NULL,
    [CashAllowed] INT NULL
);

CREATE TABLE [vmgExport] (
    [ID] INT IDENTITY(1,1) NOT NULL,
    [Typ] NVARCHAR(100) NULL,
    [Datum] DATETIME NULL,
    [Von] NVARCHAR(100) NULL,
    [Pfad] NVARCHAR(260) NULL
);

CREATE TABLE [Global] (
    [Name] NVARCHAR(50) NOT NULL,
    [Wert] NVARCHAR(255) NULL
);

-- Loaders and their devices.
CREATE TABLE [gerinvmoeb] (
    [gimnr] INT IDENTITY(1,1) NOT NULL,
    [InventarNr] NVARCHAR(50) NOT NULL,
    [name] NVARCHAR(100) NULL,
    [GeraeteKategorie] INT NULL,
    [Geraetetyp] NVARCHAR(50) NULL,
    [ComPort] NVARCHAR(20) NULL,
    [ComBaudrate] INT NULL,
    [ComDatabits] INT NULL,
    [ComReadTimeout] INT NULL,
    [ComWriteTimeout] INT NULL,
    [ComParity] INT NULL,
    [ComStopbits] INT NULL,
    [SQLServer] NVARCHAR(100) NULL,
    [SQLServerZentrale] NVARCHAR(100) NULL,
    [SQLDBZentrale] NVARCHAR(100) NULL,
    [SQLUserZentrale] NVARCHAR(100) NULL,
    [SQLPWDZentrale] NVARCHAR(100) NULL
);

CREATE TABLE [zusatzgerate] (
    [id] INT NOT NULL,
    [gimnr] INT NOT NULL
);

-- cardsKartenFremdsystem 1: a card booked by an action is made in vmgKarte when it is not there.
INSERT INTO [Global] ([Name], [Wert]) VALUES ('Version', '1');
INSERT INTO [Global] ([Name], [Wert]) VALUES ('cardsKartenFremdsystem', '0');
GO

-- A card with its balance and ErrorCode: 0 valid, -1 not in the database, -2 locked or out of
-- its validity. @CardSaldo is the balance read from the card (cents); the database keeps its own.
CREATE PROCEDURE [dbo].[spCardsGetCardInfo]
    @KartenUID NVARCHAR(50),
    @CardSaldo DECIMAL(18,2) = NULL
AS
SELECT k.K_ID, @KartenUID AS Nummer2, k.Saldo, k.DebitBetrag AS DebitLimit, k.KartenKaution,
    k.GastKarte, k.KstKarte, k.Berechtigungsebene, k.PIN, k.Vorgangszaehler, k.gueltigAb,
    k.gueltigBis, k.gesperrt, k.Status,
    CASE WHEN k.K_ID IS NULL THEN -1
        WHEN k.gesperrt <> 0 AND isnull(k.gesperrtAb, getdate()) <= getdate() THEN -2
        WHEN k.gueltigBis < getdate() OR k.gueltigAb > getdate() THEN -2
        ELSE 0 END AS ErrorCode
FROM (SELECT 1 AS one) AS d LEFT OUTER JOIN vmgKarte AS k ON k.Nummer2 = @KartenUID;
GO

-- Stores one transaction row of a card and moves its balance to @Saldo_neu (a stock count, type
-- INV..., carries no balance); ErrorCode 0, or -1 when the card is not in vmgKarte. With
-- @CreateCard 1 a missing card is made first.
CREATE PROCEDURE [dbo].[spCardsStoreTransaction3]
    @KartenUID NVARCHAR(50), @BelegNr NVARCHAR(50), @InventarNr NVARCHAR(50), @Terminal NVARCHAR(50),
    @User NVARCHAR(50), @TransDateTime DATETIME, @Vorgangszaehler BIGINT, @Info1 NVARCHAR(255),
    @Info2 NVARCHAR(255), @Info3 NVARCHAR(255), @Info4 NVARCHAR(255), @Info5 NVARCHAR(255),
    @GUID NVARCHAR(50), @Status INT, @WVNr NVARCHAR(50), @KartenDaten1 INT, @KartenDaten2 INT,
    @KartenDaten3 INT, @KartenDaten4 NVARCHAR(50), @KartenDaten5 BIGINT, @Type NVARCHAR(20),
    @Saldo_alt DECIMAL(18,2), @Saldo_neu DECIMAL(18,2), @Betrag DECIMAL(18,2),
    @CashDatum DATETIME = NULL, @CreateCard INT = 0
AS
INSERT INTO vmgKarte (KA_ID, Nummer2, gueltigAb, gesperrt, Debit, ausgestelltAm, Saldo, Vorgangszaehler, Status, AngelegtVon, AngelegtAm)
SELECT 1, @KartenUID, getdate(), 0, 1, getdate(), @Saldo_alt, @Vorgangszaehler, 1, @InventarNr, getdate()
WHERE @CreateCard = 1 AND NOT EXISTS (SELECT 1 FROM vmgKarte WHERE Nummer2 = @KartenUID);
INSERT INTO vmgKarteTransaktionen2 (K_ID, Nummer2, Datum, Typ, [User], BelegNr, Terminal, Zaehler, Betrag, alterSaldo, neuerSaldo, InventarNr, TransDatum, Info1, Info2, Info3, Info4, Info5, GUID, WVNr, Status, StatusDatum, KartenDaten1, KartenDaten2, KartenDaten3, KartenDaten4, KartenDaten5, SyncStatus, CashDatum, ExportID)
SELECT K_ID, @KartenUID, getdate(), @Type, @User, @BelegNr, @Terminal, @Vorgangszaehler, @Betrag, @Saldo_alt, @Saldo_neu, @InventarNr, @TransDateTime, @Info1, @Info2, @Info3, @Info4, @Info5, @GUID, nullif(@WVNr, ''), @Status, getdate(), @KartenDaten1, @KartenDaten2, @KartenDaten3, @KartenDaten4, @KartenDaten5, 0, isnull(@CashDatum, @TransDateTime), 0
FROM vmgKarte WHERE Nummer2 = @KartenUID;
UPDATE vmgKarte SET Saldo = @Saldo_neu, Vorgangszaehler = @Vorgangszaehler, BearbeitetVon = @InventarNr, BearbeitetAm = getdate()
WHERE Nummer2 = @KartenUID AND @Type NOT LIKE 'INV%';
SELECT CASE WHEN EXISTS (SELECT 1 FROM vmgKarte WHERE Nummer2 = @KartenUID) THEN 0 ELSE -1 END AS ErrorCode;
GO

-- The same without the card data and the cash date, for databases that have only this one.
CREATE PROCEDURE [dbo].[spCardsStoreTransaction]
    @KartenUID NVARCHAR(50), @BelegNr NVARCHAR(50), @InventarNr NVARCHAR(50), @Terminal NVARCHAR(50),
    @User NVARCHAR(50), @TransDateTime DATETIME, @Vorgangszaehler BIGINT, @Info1 NVARCHAR(255),
    @Info2 NVARCHAR(255), @Info3 NVARCHAR(255), @Info4 NVARCHAR(255), @Info5 NVARCHAR(255),
    @GUID NVARCHAR(50), @Status INT, @WVNr NVARCHAR(50), @Type NVARCHAR(20),
    @Saldo_alt DECIMAL(18,2), @Saldo_neu DECIMAL(18,2), @Betrag DECIMAL(18,2)
AS
INSERT INTO vmgKarteTransaktionen2 (K_ID, Nummer2, Datum, Typ, [User], BelegNr, Terminal, Zaehler, Betrag, alterSaldo, neuerSaldo, InventarNr, TransDatum, Info1, Info2, Info3, Info4, Info5, GUID, WVNr, Status, StatusDatum, SyncStatus, CashDatum, ExportID)
SELECT K_ID, @KartenUID, getdate(), @Type, @User, @BelegNr, @Terminal, @Vorgangszaehler, @Betrag, @Saldo_alt, @Saldo_neu, @InventarNr, @TransDateTime, @Info1, @Info2, @Info3, @Info4, @Info5, @GUID, nullif(@WVNr, ''), @Status, getdate(), 0, @TransDateTime, 0
FROM vmgKarte WHERE Nummer2 = @KartenUID;
UPDATE vmgKarte SET Saldo = @Saldo_neu, Vorgangszaehler = @Vorgangszaehler, BearbeitetVon = @InventarNr, BearbeitetAm = getdate()
WHERE Nummer2 = @KartenUID AND @Type NOT LIKE 'INV%';
SELECT CASE WHEN EXISTS (SELECT 1 FROM vmgKarte WHERE Nummer2 = @KartenUID) THEN 0 ELSE -1 END AS ErrorCode;
GO

-- The booked (not open) transactions of a card, newest first.
CREATE PROCEDURE [dbo].[spCardsGetCardTransactions]
    @KartenUID NVARCHAR(50)
AS
SELECT KT_ID, TransDatum, Betrag, Nummer2, Typ, InventarNr, Zaehler, alterSaldo, neuerSaldo, Status
FROM vmgKarteTransaktionen2 WHERE Nummer2 = @KartenUID AND Status <> 2 ORDER BY TransDatum DESC, KT_ID DESC;
GO
