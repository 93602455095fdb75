SCRIPT
1
-- Šema poslovne baze (jedna baza po firmi i godini): tabele, pogledi i procedure koje program
-- koristi, a ne kreira sam. DatabaseInstallerService.CreateCompanyAsync izvršava skriptu u novoj bazi
-- (blokovi odvojeni sa GO); drugi red zaglavlja je verzija baze (Podesenja.VERZIJA, Firme.Firma8).

-- ===================== Šifarnici =====================
CREATE TABLE dbo.Komitenti(
 TIP char(1) NOT NULL, SIFRA int NOT NULL,
 NAZ1 nvarchar(100) NULL, NAZ2 nvarchar(100) NULL, NAZ3 nvarchar(100) NULL, NAZ4 nvarchar(100) NULL,
 NAZ5 nvarchar(100) NULL, NAZ6 nvarchar(100) NULL, NAZ7 nvarchar(100) NULL, POSTA nvarchar(50) NULL,
 KONTO varchar(20) NULL, PROTUKONTO varchar(20) NULL, PDVBROJ nvarchar(30) NULL, PDV tinyint NULL DEFAULT(0),
 SIFOPST int NULL DEFAULT(0), IDBR nvarchar(30) NULL, POREZBR nvarchar(30) NULL, RBROJ nvarchar(30) NULL,
 ZIP nvarchar(10) NULL, ZiroRačun nvarchar(100) NULL, TELEFON nvarchar(50) NULL, TELEFAKS nvarchar(50) NULL,
 EMAIL nvarchar(100) NULL, DATKREIRANJA datetime NULL, DATMODIFIKOVANJA datetime NULL, DATZATVARANJA datetime NULL,
 KorisnikKojiJeKreirao nvarchar(50) NULL, KorisnikKojiJeNajnovijeModifikovao nvarchar(50) NULL,
 KorisnikKojiJeZatvorio nvarchar(50) NULL, SYNC tinyint NULL DEFAULT(0),
 CONSTRAINT PK_Komitenti PRIMARY KEY(TIP,SIFRA));
GO
CREATE TABLE dbo.Opstine(SIFRA int NOT NULL PRIMARY KEY, NAZIV nvarchar(100) NULL, LOKACIJA nvarchar(10) NULL, SYNC tinyint NULL DEFAULT(0));
GO
CREATE TABLE dbo.Konta(
 konto varchar(20) NOT NULL PRIMARY KEY, opis nvarchar(200) NULL, TipAnalitike varchar(5) NULL,
 ZaKontiranje tinyint NOT NULL DEFAULT(0), kontoZaNarGod varchar(20) NULL);
GO
CREATE TABLE dbo.Tarife(
 SIFTAR smallint NOT NULL PRIMARY KEY, TAR nvarchar(20) NULL, OPIS nvarchar(100) NULL, PPP float NULL DEFAULT(0), PPU float NULL DEFAULT(0),
 KONTO varchar(20) NULL, KONTOOB varchar(20) NULL, ZIROPPP nvarchar(30) NULL, ZIROPPU nvarchar(30) NULL, FISKID int NULL DEFAULT(0),
 TIPANAL char(1) NULL, ANALITIKA int NULL DEFAULT(0), SYNC tinyint NULL DEFAULT(0));
GO
CREATE TABLE dbo.Asortimani(SIFASORT smallint NOT NULL PRIMARY KEY, NAZIV nvarchar(100) NULL, MINMARZ float NULL DEFAULT(0), BEZKOL tinyint NULL DEFAULT(0), SYNC tinyint NULL DEFAULT(0));
GO
CREATE TABLE dbo.MatAsortimani(SIFASORT smallint NOT NULL PRIMARY KEY, BEZKOL tinyint NOT NULL DEFAULT(0), NAZIV nvarchar(50) NULL);
GO
CREATE TABLE dbo.Robe(
 SIFROB int NOT NULL PRIMARY KEY, BARKOD nvarchar(50) NULL, NAZIV nvarchar(200) NULL, ASORTIMAN smallint NULL DEFAULT(0),
 NC float NULL DEFAULT(0), JMJ nvarchar(10) NULL, MINKOL float NULL DEFAULT(0), NOVSIF int NULL DEFAULT(0), PAK float NULL DEFAULT(1),
 PROIZVOD tinyint NULL DEFAULT(0), TARID smallint NULL, ZAVTR float NULL DEFAULT(0), TIPTROSKA tinyint NULL DEFAULT(0),
 TROSAKID int NULL DEFAULT(0), ZAUSTAVI tinyint NULL DEFAULT(0), ESENC tinyint NULL DEFAULT(0), IDESENC int NULL DEFAULT(0),
 KATID nvarchar(30) NULL, TIPPROIZV char(1) NULL, SIFPROIZV int NULL DEFAULT(0), FIXNAESENC tinyint NULL DEFAULT(0), SYNC tinyint NULL DEFAULT(0));
GO
CREATE TABLE dbo.Materijal(
 TIP char(1) NOT NULL, SIFRA int NOT NULL, NAZIV nvarchar(200) NULL, JMJ nvarchar(10) NULL, CIJENA decimal(19,4) NULL DEFAULT(0),
 FC decimal(19,4) NULL DEFAULT(0), MINKOL decimal(19,4) NULL DEFAULT(0), KOLICINA decimal(19,4) NULL DEFAULT(0),
 ASORTIMAN smallint NULL DEFAULT(0), SIFTAR smallint NULL,
 CONSTRAINT PK_Materijal PRIMARY KEY(TIP,SIFRA));
GO
CREATE TABLE dbo.TipVozila(TIP char(1) NOT NULL PRIMARY KEY, OPIS nvarchar(60) NULL);
GO
CREATE TABLE dbo.KomitentiVozila(TIPKOM char(1) NOT NULL, SIFKOM int NOT NULL, SIFRA int NOT NULL, TIP char(1) NULL, REGOZNAKA nvarchar(30) NULL,
 MARKA nvarchar(80) NULL, OPIS nvarchar(200) NULL, SYNC tinyint NULL DEFAULT(0), CONSTRAINT PK_KomitentiVozila PRIMARY KEY(TIPKOM,SIFKOM,SIFRA));
GO
CREATE TABLE dbo.NacinUplate(UID int NOT NULL PRIMARY KEY, Naziv nvarchar(60) NULL, GOTOVINSKO tinyint NULL DEFAULT(0));
GO
CREATE TABLE dbo.talriNix_FiscalPaymentMap(PaymentId int NOT NULL PRIMARY KEY, FiscalKind nvarchar(30) NOT NULL);
GO
CREATE TABLE dbo.KufKifTipFakture(TIP char(1) NOT NULL, TIPFAK char(1) NOT NULL, OPIS nvarchar(100) NULL, SKR nvarchar(20) NULL,
 CONSTRAINT PK_KufKifTipFakture PRIMARY KEY(TIP,TIPFAK));
GO
CREATE TABLE dbo.KufKifTipUlaznogDokumenta(TIP char(1) NOT NULL, TIPOBJ char(1) NOT NULL, TIPULAZ int NOT NULL, TIPKUFKIF char(1) NOT NULL,
 OPIS nvarchar(100) NULL, CONSTRAINT PK_KufKifTipUlaznogDokumenta PRIMARY KEY(TIP,TIPOBJ,TIPULAZ,TIPKUFKIF));
GO
CREATE TABLE dbo.Podesenja(
 Godina int NULL, Opis nvarchar(100) NULL, FIRMA1 nvarchar(100) NULL, FIRMA2 nvarchar(100) NULL, FIRMA3 nvarchar(100) NULL,
 FIRMA4 nvarchar(100) NULL, FIRMA5 nvarchar(100) NULL, FIRMA6 nvarchar(100) NULL, FIRMA7 nvarchar(100) NULL, FIRMA8 nvarchar(100) NULL,
 FIRMA9 nvarchar(100) NULL, FIRMA10 nvarchar(100) NULL, Adresa nvarchar(200) NULL, PIB nvarchar(30) NULL,
 KONTOKUP varchar(20) NULL, KONTODOB varchar(20) NULL, EUR_VALUTA float NULL DEFAULT(1.95583), VERZIJA nvarchar(30) NULL);
GO
-- Korisnici firme: prava po modulima (donja dva bita = pristup, viši bitovi = posebna prava).
CREATE TABLE dbo.Korisnici(
 KorisnikID int NOT NULL PRIMARY KEY, UserName nvarchar(50) NULL, Aktivan int NOT NULL DEFAULT(1), Hide int NOT NULL DEFAULT(0),
 Materijalno int NOT NULL DEFAULT(0), Veleprodaja int NOT NULL DEFAULT(0), Maloprodaja int NOT NULL DEFAULT(0), Inventar int NOT NULL DEFAULT(0),
 Blagajna int NOT NULL DEFAULT(0), GlavnaKnjiga int NOT NULL DEFAULT(0), Ostalo1 int NOT NULL DEFAULT(0), Ostalo2 int NOT NULL DEFAULT(0),
 Ostalo3 int NOT NULL DEFAULT(0), FiskalnaKasa int NOT NULL DEFAULT(0), KifKuf int NOT NULL DEFAULT(0));
GO
CREATE TABLE dbo.KorisnikObjekti(KorisnikID int NOT NULL, TipObj char(1) NOT NULL, ObjID int NOT NULL,
 CONSTRAINT PK_KorisnikObjekti PRIMARY KEY(KorisnikID,TipObj,ObjID));
GO
-- Tabele koje program i sam kreira (DatabaseUpdateService, AutomatikaRepository), a GlavnaKnjiga ih čita odmah po
-- otvaranju nove firme: ista definicija kao u kodu, pa provjere u kodu ne mijenjaju ništa.
IF OBJECT_ID('dbo.TipKomitenta','U') IS NULL
CREATE TABLE dbo.TipKomitenta(TIP nvarchar(1) NOT NULL PRIMARY KEY,OPIS nvarchar(80) NULL,KOMITENTZAKUF nvarchar(1) NOT NULL CONSTRAINT DF_talriNix_TK_K DEFAULT('N'),OBJEKATZAKUF nvarchar(1) NOT NULL CONSTRAINT DF_talriNix_TK_O DEFAULT('N'),OBJASNJENJE nvarchar(200) NULL);
GO
IF OBJECT_ID('dbo.PodesenjaAutomatskogKnjizenja','U') IS NULL
CREATE TABLE dbo.PodesenjaAutomatskogKnjizenja(
 sifra int NOT NULL PRIMARY KEY,
 konto char(9) NOT NULL CONSTRAINT DF_PAK_Konto DEFAULT('0'),
 opis nvarchar(120) NOT NULL CONSTRAINT DF_PAK_Opis DEFAULT(''));
GO

-- ===================== Glavna knjiga =====================
CREATE TABLE dbo.OpisNaloga(
 BRNAL int NOT NULL PRIMARY KEY, DATUM datetime NULL, OPIS nvarchar(200) NULL, TIPNAL nvarchar(10) NULL,
 ODDOK nvarchar(60) NULL, DODOK nvarchar(60) NULL, ODDAT datetime NULL, DODAT datetime NULL,
 NAPOMENA nvarchar(1000) NULL, SYNC tinyint NULL DEFAULT(0));
GO
CREATE TABLE dbo.GlavnaKnjiga(
 brnal int NOT NULL, rbr int NOT NULL, datnal datetime NULL, konto varchar(20) NOT NULL, TipAnalitike char(1) NULL,
 analitika int NULL DEFAULT(0), duguje decimal(19,2) NOT NULL DEFAULT(0), potrazuje decimal(19,2) NOT NULL DEFAULT(0),
 brojdok nvarchar(60) NULL, opis nvarchar(200) NULL, valuta datetime NULL, kurs varchar(20) NULL,
 Placeno tinyint NULL DEFAULT(0), Placeno_Dio tinyint NULL DEFAULT(0), Placeno_NE tinyint NULL DEFAULT(0),
 Uplaceno decimal(19,2) NULL DEFAULT(0), DATDOK smalldatetime NULL,
 CONSTRAINT PK_GlavnaKnjiga PRIMARY KEY(brnal,rbr));
GO

-- ===================== Robno (maloprodaja/veleprodaja) =====================
CREATE TABLE dbo.RobaDokument(
 TIPOBJ char(1) NOT NULL, SIFOBJ int NOT NULL, TIPDOK int NOT NULL, BRDOK int NOT NULL, DATUM datetime NULL,
 TIPKOM char(1) NULL, KOMITID int NULL DEFAULT(0), VOZILOID int NULL DEFAULT(0), BRDOP nvarchar(60) NULL, BRFAK nvarchar(60) NULL,
 FAKDAT datetime NULL, DOPDAT datetime NULL, BROJNIV int NULL DEFAULT(0), KNJIZENO tinyint NULL DEFAULT(0), OPIS nvarchar(200) NULL,
 PLACENO tinyint NULL DEFAULT(0), ROKPL int NULL DEFAULT(0), NAPOMENA nvarchar(1000) NULL, KNJIZENOPLACANJE tinyint NULL DEFAULT(0),
 BRNALDOK int NULL DEFAULT(0), BRNALPLACANJA int NULL DEFAULT(0), DATUMPLACANJA datetime NULL, PDV tinyint NULL DEFAULT(0),
 PDVProc float NULL DEFAULT(0), KORISNIK nvarchar(50) NULL, KASA int NULL DEFAULT(0), UPLATA int NULL DEFAULT(1),
 FISKAL tinyint NULL DEFAULT(0), FISKRACUN int NULL DEFAULT(0), SIFRABAT int NULL DEFAULT(0), LASTEDIT datetime NULL,
 SYNC tinyint NULL DEFAULT(0),
 CONSTRAINT PK_RobaDokument PRIMARY KEY(TIPOBJ,SIFOBJ,TIPDOK,BRDOK));
GO
CREATE TABLE dbo.RobaKartica(
 TIPOBJ char(1) NOT NULL, SIFOBJ int NOT NULL, TIPDOK int NOT NULL, BRDOK int NOT NULL, RBR int NOT NULL, SIFROB int NOT NULL,
 KOLICINA float NOT NULL DEFAULT(0), FC float NULL DEFAULT(0), NC float NULL DEFAULT(0), CIJENA float NULL DEFAULT(0),
 DUZCIJENA float NULL DEFAULT(0), RABAT float NULL DEFAULT(0), MULT smallint NULL DEFAULT(1), DATUM datetime NULL,
 CONSTRAINT PK_RobaKartica PRIMARY KEY(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR));
GO
CREATE TABLE dbo.RobaKarticaPredracuna(
 TIPOBJ char(1) NOT NULL, SIFOBJ int NOT NULL, TIPDOK int NOT NULL, BRDOK int NOT NULL, RBR int NOT NULL, SIFROB int NOT NULL,
 KOLICINA float NOT NULL DEFAULT(0), FC float NULL DEFAULT(0), NC float NULL DEFAULT(0), CIJENA float NULL DEFAULT(0),
 DUZCIJENA float NULL DEFAULT(0), RABAT float NULL DEFAULT(0), MULT smallint NULL DEFAULT(1),
 CONSTRAINT PK_RobaKarticaPredracuna PRIMARY KEY(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR));
GO
CREATE TABLE dbo.RobaKolicina(
 TIPOBJ char(1) NOT NULL, SIFOBJ int NOT NULL, SIFROB int NOT NULL, KOLICINA float NOT NULL DEFAULT(0), FC float NULL DEFAULT(0),
 NC float NULL DEFAULT(0), CIJENA float NULL DEFAULT(0), MINKOLICINA float NULL DEFAULT(0), UVIJEK tinyint NULL DEFAULT(0),
 SkladIspostava nvarchar(50) NULL, KorIme nvarchar(50) NULL, DatumKreiranja datetime NULL, DatumPromjene datetime NULL,
 CONSTRAINT PK_RobaKolicina PRIMARY KEY(TIPOBJ,SIFOBJ,SIFROB));
GO
CREATE TABLE dbo.RobaNivelacijaDokument(
 TIPOBJ char(1) NOT NULL, SIFOBJ int NOT NULL, TIPDOK int NOT NULL, BRDOK int NOT NULL, DATUM datetime NULL, OPIS nvarchar(200) NULL,
 POZIV nvarchar(60) NULL, DATUMPOZIVA datetime NULL, KNJIZENO tinyint NULL DEFAULT(0), KNJIZENO2 tinyint NULL DEFAULT(0),
 BRNALDOK int NULL DEFAULT(0), BRNALDOK2 int NULL DEFAULT(0), NAPOMENA nvarchar(1000) NULL, SYNC tinyint NULL DEFAULT(0),
 CONSTRAINT PK_RobaNivelacijaDokument PRIMARY KEY(TIPOBJ,SIFOBJ,TIPDOK,BRDOK));
GO
CREATE TABLE dbo.RobaNivelacijaKartica(
 TIPOBJ char(1) NOT NULL, SIFOBJ int NOT NULL, TIPDOK int NOT NULL, BRDOK int NOT NULL, RBR int NOT NULL, SIFROB int NOT NULL,
 KOLICINA float NULL DEFAULT(0), NC float NULL DEFAULT(0), SCIJENA float NULL DEFAULT(0), NCIJENA float NULL DEFAULT(0),
 CONSTRAINT PK_RobaNivelacijaKartica PRIMARY KEY(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR));
GO
CREATE TABLE dbo.KarticaPopisa(
 TIPOBJ char(1) NOT NULL, SIFOBJ int NOT NULL, TIPDOK int NOT NULL, BRDOK int NOT NULL, RBR int NOT NULL, SIFROB int NOT NULL,
 KOLICINA float NULL DEFAULT(0), SKOLICINA float NULL DEFAULT(0), NC float NULL DEFAULT(0), CIJENA float NULL DEFAULT(0),
 CONSTRAINT PK_KarticaPopisa PRIMARY KEY(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR));
GO
CREATE TABLE dbo.TK_Brojevi(
 TIPOBJ char(1) NOT NULL, SIFOBJ int NOT NULL, TIPDOK int NOT NULL, BRDOK int NOT NULL, RedniBrojTK int NULL, DATUM_PAZARA datetime NULL,
 CONSTRAINT PK_TK_Brojevi PRIMARY KEY(TIPOBJ,SIFOBJ,TIPDOK,BRDOK));
GO

-- ===================== Materijalno =====================
CREATE TABLE dbo.DokumentMaterijal(
 TIPMAG char(1) NOT NULL, MAGID int NOT NULL, TIPDOK int NOT NULL, BRDOK int NOT NULL, DATUM datetime NULL,
 TIPKOM char(1) NULL, KOMITID int NULL DEFAULT(0), PARTNERID int NULL DEFAULT(0), OPIS nvarchar(200) NULL, NAPOMENA nvarchar(1000) NULL,
 POZNABR nvarchar(60) NULL, POZDATUM datetime NULL, KNJIZENO tinyint NULL DEFAULT(0), KNJIZENOPLACANJE tinyint NULL DEFAULT(0),
 BRNALDOK int NULL DEFAULT(0), BRNALPLACANJA int NULL DEFAULT(0), DATUMPLACANJA datetime NULL, PLACENO tinyint NULL DEFAULT(0),
 PDV tinyint NULL DEFAULT(0), FISKRACUN int NULL DEFAULT(0), TIPOBJ char(1) NULL, SIFOBJ int NULL DEFAULT(0),
 TIPPROM char(1) NULL, PROMETID int NULL DEFAULT(0), TIPODG char(1) NULL, TIPPOD char(1) NULL, BRODOBR nvarchar(30) NULL,
 KONTO varchar(20) NULL, TIPANALITIKE char(1) NULL, ANALITIKA int NULL DEFAULT(0), MATID int NULL DEFAULT(0), RBR int NULL DEFAULT(0),
 ASORTIMAN smallint NULL DEFAULT(0), VRSTA nvarchar(30) NULL, MPVRSTA nvarchar(30) NULL, NABVRD decimal(19,2) NULL DEFAULT(0),
 KOLDON decimal(19,4) NULL DEFAULT(0), KOLDUG decimal(19,4) NULL DEFAULT(0), KOLPOT decimal(19,4) NULL DEFAULT(0),
 FAKTURISANO tinyint NULL DEFAULT(0), OTPISANO tinyint NULL DEFAULT(0), PREBACENO tinyint NULL DEFAULT(0),
 CONSTRAINT PK_DokumentMaterijal PRIMARY KEY(TIPMAG,MAGID,TIPDOK,BRDOK));
GO
CREATE TABLE dbo.KarticaMaterijala(
 TIPMAG char(1) NOT NULL, MAGID int NOT NULL, TIPDOK int NOT NULL, BRDOK int NOT NULL, RBR int NOT NULL, TIPMAT char(1) NOT NULL,
 MATID int NOT NULL, Naziv nvarchar(200) NULL, KOLICINA decimal(19,4) NOT NULL DEFAULT(0), KolicinaZahtjev decimal(19,4) NULL DEFAULT(0),
 CIJENA decimal(19,4) NULL DEFAULT(0), FC decimal(19,4) NULL DEFAULT(0), NC decimal(19,4) NULL DEFAULT(0), VRIJEDNOST decimal(19,2) NULL DEFAULT(0),
 MULT smallint NULL DEFAULT(1), KONTO varchar(20) NULL, Analitika int NULL DEFAULT(0), BRNALDOK int NULL DEFAULT(0), GK_KNJIZENO bit NULL DEFAULT(0),
 CONSTRAINT PK_KarticaMaterijala PRIMARY KEY(TIPMAG,MAGID,TIPDOK,BRDOK,RBR));
GO
CREATE TABLE dbo.MaterijalKolicina(
 TIPMAG char(1) NOT NULL, MAGID int NOT NULL, TIPMAT char(1) NOT NULL, MATID int NOT NULL, Konto varchar(20) NULL,
 Analitika int NULL DEFAULT(0), KOLICINA decimal(19,4) NOT NULL DEFAULT(0), CIJENA decimal(19,4) NULL DEFAULT(0), NabCijena decimal(19,4) NULL DEFAULT(0),
 CONSTRAINT PK_MaterijalKolicina PRIMARY KEY(TIPMAG,MAGID,TIPMAT,MATID));
GO
CREATE TABLE dbo.MatPopisDok(
 TIPMAG char(1) NOT NULL, MAGID int NOT NULL, TIPDOK int NOT NULL, BRDOK int NOT NULL, DATUM datetime NULL, OPIS nvarchar(200) NULL,
 NAPOMENA nvarchar(1000) NULL, POZNABR nvarchar(60) NULL, POZDATUM datetime NULL, KNJIZENO tinyint NULL DEFAULT(0),
 CONSTRAINT PK_MatPopisDok PRIMARY KEY(TIPMAG,MAGID,TIPDOK,BRDOK));
GO
CREATE TABLE dbo.MatPopisDokKartica(
 TIPMAG char(1) NOT NULL, MAGID int NOT NULL, TIPDOK int NOT NULL, BRDOK int NOT NULL, RBR int NOT NULL, TIPMAT char(1) NOT NULL,
 MATID int NOT NULL, KOLICINA decimal(19,4) NULL DEFAULT(0), CIJENA decimal(19,4) NULL DEFAULT(0),
 CONSTRAINT PK_MatPopisDokKartica PRIMARY KEY(TIPMAG,MAGID,TIPDOK,BRDOK,RBR));
GO
CREATE TABLE dbo.MAT_INVENTAR(TIPMAG char(1) NOT NULL, MAGACIN int NOT NULL, SIF int NOT NULL, KOLICINA decimal(19,4) NULL DEFAULT(0),
 DATUM_DODAVANJA datetime NULL, AZURIRAO nvarchar(50) NULL, CONSTRAINT PK_MAT_INVENTAR PRIMARY KEY(TIPMAG,MAGACIN,SIF));
GO
-- Kalkulacija proizvodnje (KP)
CREATE TABLE dbo.KPDokument(
 TIPMAG char(1) NOT NULL, MAGID int NOT NULL, BRDOK int NOT NULL, TIP char(1) NULL, DATUM datetime NULL, TIPKOM char(1) NULL,
 KOMITID int NULL DEFAULT(0), BRFAK nvarchar(60) NULL, POZNABR nvarchar(60) NULL, POZDATUM datetime NULL, KNJIZENO tinyint NULL DEFAULT(0),
 OPIS nvarchar(200) NULL, NAPOMENA nvarchar(1000) NULL, AUTOGEN tinyint NULL DEFAULT(0), PLACENO tinyint NULL DEFAULT(0),
 DATUMPLACANJA datetime NULL, BRNALDOK int NULL DEFAULT(0), BRNALPLACANJA int NULL DEFAULT(0), KNJIZENOPLACANJE tinyint NULL DEFAULT(0),
 FISKAL tinyint NULL DEFAULT(0), FISKRACUN int NULL DEFAULT(0), PDV tinyint NULL DEFAULT(0),
 CONSTRAINT PK_KPDokument PRIMARY KEY(TIPMAG,MAGID,BRDOK));
GO
CREATE TABLE dbo.KPDokumentKartica(
 TIPMAG char(1) NOT NULL, MAGID int NOT NULL, BRDOK int NOT NULL, RBR int NOT NULL, SIFROB int NOT NULL, KOLICINA float NULL DEFAULT(0),
 CIJENA float NULL DEFAULT(0), NC float NULL DEFAULT(0), STVARNACIJ float NULL DEFAULT(0),
 CONSTRAINT PK_KPDokumentKartica PRIMARY KEY(TIPMAG,MAGID,BRDOK,RBR));
GO

-- ===================== Blagajna =====================
CREATE TABLE dbo.BlagajnaDokument(
 TIPBLAG char(1) NOT NULL, BLAGID int NOT NULL, TIPDOK int NOT NULL, BRDOK int NOT NULL, DATUM datetime NULL, TIPKOM char(1) NULL,
 KOMITID int NULL DEFAULT(0), OPIS nvarchar(200) NULL, NAPOMENA nvarchar(1000) NULL, POZIV nvarchar(60) NULL, DATUMPOZ datetime NULL,
 PLACANJE int NULL DEFAULT(0), PDV tinyint NULL DEFAULT(0), FISKAL tinyint NULL DEFAULT(0), KNJIZENO tinyint NULL DEFAULT(0),
 BRNAL int NULL DEFAULT(0),
 CONSTRAINT PK_BlagajnaDokument PRIMARY KEY(TIPBLAG,BLAGID,TIPDOK,BRDOK));
GO
CREATE TABLE dbo.BlagajnaKartica(
 TIPBLAG char(1) NOT NULL, BLAGID int NOT NULL, TIPDOK int NOT NULL, BRDOK int NOT NULL, RBR int NOT NULL,
 IZNOS decimal(19,2) NOT NULL DEFAULT(0), MULT smallint NOT NULL DEFAULT(1), OPIS nvarchar(200) NULL, RATA int NULL DEFAULT(0),
 VRRATA int NULL DEFAULT(0), ODBIT decimal(19,2) NULL DEFAULT(0), KONTO varchar(20) NULL, KontoNeo varchar(20) NULL,
 neop decimal(19,2) NULL DEFAULT(0), TIPKOM char(1) NULL, SIFKOM int NULL DEFAULT(0),
 CONSTRAINT PK_BlagajnaKartica PRIMARY KEY(TIPBLAG,BLAGID,TIPDOK,BRDOK,RBR));
GO

-- ===================== KUF / KIF =====================
CREATE TABLE dbo.KufKifDokument(TIP char(1) NOT NULL, TIPOBJ char(1) NOT NULL, SIFOBJ int NOT NULL, DIO int NOT NULL, OPIS nvarchar(200) NULL,
 CONSTRAINT PK_KufKifDokument PRIMARY KEY(TIP,TIPOBJ,SIFOBJ,DIO));
GO
CREATE TABLE dbo.KufKifKartica(
 TIP char(1) NOT NULL, TIPOBJ char(1) NOT NULL, SIFOBJ int NOT NULL, DIO int NOT NULL, RBR int NOT NULL, TIPFAK char(1) NULL,
 DATFAK datetime NULL, BRFAK nvarchar(60) NULL, TIPKOM char(1) NULL, SIFKOM int NULL DEFAULT(0), OSNOVICA decimal(19,2) NULL DEFAULT(0),
 PDV decimal(19,2) NULL DEFAULT(0), IZNOSSAPDV decimal(19,2) NULL DEFAULT(0), PDVZAODBITI decimal(19,2) NULL DEFAULT(0),
 PDVNEODBITI decimal(19,2) NULL DEFAULT(0), DATUM datetime NULL,
 CONSTRAINT PK_KufKifKartica PRIMARY KEY(TIP,TIPOBJ,SIFOBJ,DIO,RBR));
GO

-- ===================== Migracija i proizvodnja (starije tabele) =====================
-- Registar robnih dokumenata (SIFVRS/BRDOK/GOD); tipove dokumenata po TIPPROMETA drži baza Settings.
CREATE TABLE dbo.Dokumenta(TIPPROMETA nvarchar(20) NULL, TIPDOKU int NULL, KRATAKOPIS nvarchar(20) NULL, OPIS nvarchar(100) NULL,
 SIFVRS int NULL, BRDOK int NULL, GOD int NULL);
GO
CREATE TABLE dbo.Dokument(TIPOBJEKTA char(1) NOT NULL, IDOBJEKTA int NOT NULL, VRDOK int NOT NULL, BRDOK int NOT NULL, OPIS nvarchar(200) NULL,
 POZNABR nvarchar(60) NULL, KNJIZENO tinyint NULL DEFAULT(0), CONSTRAINT PK_Dokument PRIMARY KEY(TIPOBJEKTA,IDOBJEKTA,VRDOK,BRDOK));
GO
CREATE TABLE dbo.Kartica(TIPOBJEKTA char(1) NOT NULL, IDOBJEKTA int NOT NULL, VRDOK int NOT NULL, BRDOK int NOT NULL, RBR int NOT NULL,
 TIPOBRAC char(1) NULL, KOLICINA float NULL DEFAULT(0), IZNOSBEZPDV decimal(19,2) NULL DEFAULT(0), KNJIZENO tinyint NULL DEFAULT(0),
 CONSTRAINT PK_Kartica PRIMARY KEY(TIPOBJEKTA,IDOBJEKTA,VRDOK,BRDOK,RBR));
GO
CREATE TABLE dbo.Obracun(TIPOBJEKTA char(1) NOT NULL, IDOBJEKTA int NOT NULL, TIPOBRAC char(1) NOT NULL, KOLICINA float NULL DEFAULT(0));
GO
CREATE TABLE dbo.TipLokacija(LOKACIJA int NOT NULL PRIMARY KEY, NAZIV nvarchar(100) NULL);
GO
CREATE TABLE dbo.Lokacije(ID int IDENTITY(1,1) NOT NULL PRIMARY KEY, Naziv nvarchar(100) NULL);
GO
CREATE TABLE dbo.AnalitickaEvidencija(BRNAL int NOT NULL, RBR int NOT NULL, KONTO varchar(20) NULL, TIPANALITIKE char(1) NULL, ANALITIKA int NULL,
 DUGUJE decimal(19,2) NULL DEFAULT(0), POTRAZUJE decimal(19,2) NULL DEFAULT(0), CONSTRAINT PK_AnalitickaEvidencija PRIMARY KEY(BRNAL,RBR));
GO
CREATE TABLE dbo.DokumentVozila(BRODOBR nvarchar(30) NOT NULL, PodBR nvarchar(30) NULL);
GO
CREATE TABLE dbo.talriNix_FakturaRobno(
 ID int IDENTITY(1,1) NOT NULL PRIMARY KEY, FakturaRobno nvarchar(60) NULL, Sifra int NULL, TipKom char(1) NULL, NazivFirme nvarchar(200) NULL,
 Skladiste int NULL, BrojRacuna nvarchar(60) NULL, BrojValutnogRacuna nvarchar(60) NULL, DatumRacuna datetime NULL, DatumValuta datetime NULL,
 DatumOtpreme datetime NULL, VrijemeOtpreme nvarchar(20) NULL, DatumStorno datetime NULL, KratakOpis nvarchar(200) NULL,
 MjestoStampe nvarchar(100) NULL, NacinPlacanja nvarchar(60) NULL, NacinPrevoza nvarchar(60) NULL, NacinSaobracaja nvarchar(60) NULL,
 PrethodniZFN nvarchar(60) NULL, StanjeRacuna nvarchar(30) NULL, Uplaceno decimal(19,2) NULL DEFAULT(0), ValutaUplate nvarchar(10) NULL,
 ValutaValuta nvarchar(10) NULL, VrstaIzdavanja nvarchar(30) NULL);
GO
CREATE TABLE dbo.talriNix_FakturaRobnoStavke(
 EdStavkaID int IDENTITY(1,1) NOT NULL PRIMARY KEY, FakturaID int NOT NULL, Artikal int NULL, NazivArtikla nvarchar(200) NULL,
 KolicinaF decimal(19,4) NULL, ProdajnaCijena decimal(19,4) NULL, CijCijena decimal(19,4) NULL, CijenaProdKolicine decimal(19,4) NULL,
 PopCijena decimal(19,4) NULL, Popust decimal(19,4) NULL, PopustTip nvarchar(10) NULL, Razlika decimal(19,4) NULL, FNC decimal(19,4) NULL,
 NcKol decimal(19,4) NULL, NcNc decimal(19,4) NULL, PartijaBroj nvarchar(60) NULL, PrometVrsta nvarchar(30) NULL,
 NormativnaKalkulacijaKljuc nvarchar(60) NULL, NormativnaKalkulacijaNaziv nvarchar(200) NULL, NormativnaKalkulacijaSifra nvarchar(60) NULL,
 KorIme nvarchar(50) NULL, DatPromjene datetime NULL);
GO
CREATE TABLE dbo.ProizvodjacProizvodnihJedinica(JedinicaID int NOT NULL PRIMARY KEY, Naziv nvarchar(100) NULL, Konto varchar(20) NULL);
GO
CREATE TABLE dbo.ProizvodnjaIntegrationConfig(JedinicaID int NOT NULL, ProizvodnjaID int NOT NULL);
GO
CREATE TABLE dbo.ProizvodnjaKnjizenjaLog(
 ID int IDENTITY(1,1) NOT NULL PRIMARY KEY, ProizvodnjaID int NULL, GpSifra int NULL, BrDokGP int NULL, BrDokMatOut int NULL,
 Kolicina decimal(19,4) NULL, Delta decimal(19,4) NULL, KolMatPre decimal(19,4) NULL, KolMatPosle decimal(19,4) NULL, VrijMAT decimal(19,4) NULL,
 DatumLog datetime NULL, HttpUspjesno bit NULL, ManufacturingHttpMessageId nvarchar(100) NULL, PorukaGreske nvarchar(max) NULL);
GO
CREATE TABLE dbo.ProductionInventory(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY, SifraProizvoda nvarchar(60) NULL, NazivProizvoda nvarchar(200) NULL,
 JedinicaMere nvarchar(20) NULL, BarkodBroj nvarchar(60) NULL);
GO
CREATE TABLE dbo.ProductionDocuments(OrderId int NOT NULL, ProductionInventoryId int NULL, TargetTip char(1) NULL, TargetSifObj int NULL,
 ProducedQty decimal(19,4) NULL, Koeficijent decimal(19,6) NULL);
GO
CREATE TABLE dbo.ProductionGpPackages(OrderId int NOT NULL, PackageNo int NOT NULL, BarcodeData nvarchar(200) NULL, Status nvarchar(30) NULL,
 DestinationTip char(1) NULL, DestinationSifObj int NULL, AkcijaZatvaranja nvarchar(60) NULL);
GO
CREATE TABLE dbo.ProductionGpLines(OrderId int NOT NULL, PackageNo int NULL, ProductionInventoryId int NULL, BarcodeData nvarchar(200) NULL,
 Qty decimal(19,4) NULL, DecreaseQty decimal(19,4) NULL, ProductionMode nvarchar(30) NULL, ExplanationText nvarchar(400) NULL);
GO
CREATE TABLE dbo.ProductionOrderApplications(OrderId int NOT NULL, ApplyDate datetime NULL);
GO
CREATE TABLE dbo.ROBA(SIFRA int NOT NULL PRIMARY KEY, NAZIVROB nvarchar(200) NULL);
GO
CREATE TABLE dbo.Materijali(SIFRA int NOT NULL PRIMARY KEY, NAZ1 nvarchar(200) NULL);
GO
CREATE TABLE dbo.Artikl(SifApi nvarchar(60) NULL, SifApiKut nvarchar(60) NULL);
GO
CREATE TABLE dbo.talriNix_ProductionFinishedStockLocal(NalogID int NOT NULL, Rbr int NOT NULL, KolicinaPoravnata decimal(19,4) NULL DEFAULT(0),
 CONSTRAINT PK_talriNix_ProductionFinishedStockLocal PRIMARY KEY(NalogID,Rbr));
GO
CREATE TABLE dbo.RobaGPProg(SifRob int NOT NULL PRIMARY KEY, Naziv nvarchar(200) NULL);
GO
CREATE TABLE dbo.IzdateProizvodneTerminske_Progresivna(NalogId int NOT NULL, IzdataVrijednost decimal(19,2) NULL DEFAULT(0));
GO
CREATE TABLE dbo.OtpisaniMaterijalAvansa(HeaderId int NOT NULL, Quantity decimal(19,4) NULL DEFAULT(0));
GO
CREATE TABLE dbo.GP_STAVKA(TipDok int NULL, BrDok int NULL, RBz int NULL, RbrAkc int NULL, RobaID int NULL, Naziv nvarchar(200) NULL,
 Kolicina decimal(19,4) NULL, SifraObjekta int NULL, Veza nvarchar(60) NULL);
GO
CREATE TABLE dbo.PROD_PORUDZBINE(POR_ID int NOT NULL PRIMARY KEY, BRNAL int NULL);
GO
CREATE TABLE dbo.POR_STAVKA(POR_ID int NOT NULL, REDNI int NOT NULL, SIFROB int NULL, NAZIV nvarchar(200) NULL, KOLICINA decimal(19,4) NULL,
 CONSTRAINT PK_POR_STAVKA PRIMARY KEY(POR_ID,REDNI));
GO
CREATE TABLE dbo.DokumentMaterijalPRO(PRO_ID int NOT NULL, TIPMAG char(1) NULL, MAGID int NULL, TIPDOK int NULL, BRDOKPRO int NULL,
 DATUM datetime NULL, OPIS nvarchar(200) NULL, SIFRART int NULL, NAZART nvarchar(200) NULL, KOLIC decimal(19,4) NULL, BRNALDOK int NULL);
GO
CREATE TABLE dbo.batch_record(PRO_ID int NOT NULL, KOLIC_BRUTO decimal(19,4) NULL, KOLIC_NETO decimal(19,4) NULL, BRNALDOK int NULL);
GO
CREATE TABLE dbo.Kalk4(ID int NOT NULL, F3 nvarchar(60) NULL, F4 nvarchar(60) NULL, F5 nvarchar(60) NULL, KpSifRob int NULL,
 KpDatOtp datetime NULL, KpIznosPrc decimal(19,4) NULL, KpKolOst decimal(19,4) NULL);
GO
CREATE TABLE dbo.KpRobe(SifRob int NOT NULL, F3 nvarchar(60) NULL);
GO

-- ===================== Pogledi =====================
CREATE VIEW dbo.vwRobeTarife AS
SELECT R.SIFROB, R.TARID AS SIFTAR, ISNULL(T.PPP,0) AS PPP
FROM dbo.Robe R LEFT JOIN dbo.Tarife T ON T.SIFTAR=R.TARID;
GO
-- Trgovačka knjiga veleprodaje: vrijednost ulaza i izlaza po robnom dokumentu (MULT 1 ulaz, -1 izlaz).
CREATE VIEW dbo.TKV AS
SELECT D.TIPOBJ, D.SIFOBJ, D.TIPDOK, D.BRDOK, D.DATUM,
 SUM(CASE WHEN ISNULL(K.MULT,1)>0 THEN ROUND(K.KOLICINA*K.CIJENA,2) ELSE 0 END) AS ULAZ,
 SUM(CASE WHEN ISNULL(K.MULT,1)<0 THEN ROUND(K.KOLICINA*K.CIJENA,2) ELSE 0 END) AS IZLAZ
FROM dbo.RobaDokument D
JOIN dbo.RobaKartica K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
GROUP BY D.TIPOBJ, D.SIFOBJ, D.TIPDOK, D.BRDOK, D.DATUM;
GO

-- ===================== Procedure =====================
-- Saldo komitenta iz glavne knjige (analitika = tip i šifra komitenta).
CREATE PROCEDURE dbo.DajBilansKomitenta @tipKom char(1), @komit int, @dug float OUTPUT, @pot float OUTPUT
AS
BEGIN
 SET NOCOUNT ON;
 SELECT @dug=ISNULL(SUM(duguje),0), @pot=ISNULL(SUM(potrazuje),0)
 FROM dbo.GlavnaKnjiga WHERE TipAnalitike=@tipKom AND analitika=@komit;
END
GO
-- Promet blagajničkih komitenata jedne blagajne (@tipPregleda 1 = svi komitenti tipa, 2 = samo sa prometom
-- u blagajni, 3 = sa prometom u bilo kojoj blagajni). Naplata = MULT 1, isplata = MULT -1.
CREATE PROCEDURE dbo.DajBilansBlagajnickihKomitenta @tipBlag char(1), @blagID int, @tipKom char(1), @tipPregleda int
AS
BEGIN
 SET NOCOUNT ON;
 SELECT KOM.SIFRA, KOM.NAZ1 AS NAZIV,
  ISNULL(SUM(CASE WHEN K.MULT=1 THEN K.IZNOS ELSE 0 END),0) AS NAPLATA,
  ISNULL(SUM(CASE WHEN K.MULT=-1 THEN K.IZNOS ELSE 0 END),0) AS ISPLATA,
  ISNULL(SUM(K.IZNOS*K.MULT),0) AS SALDO
 FROM dbo.Komitenti KOM
 LEFT JOIN dbo.BlagajnaKartica K ON K.TIPKOM=KOM.TIP AND K.SIFKOM=KOM.SIFRA
  AND (@tipPregleda=3 OR (K.TIPBLAG=@tipBlag AND K.BLAGID=@blagID))
 WHERE KOM.TIP=@tipKom
 GROUP BY KOM.SIFRA, KOM.NAZ1
 HAVING @tipPregleda=1 OR COUNT(K.RBR)>0
 ORDER BY KOM.SIFRA;
END
GO
CREATE PROCEDURE dbo.DajBilansBlagajnickihRata @tipBlag char(1), @blagID int, @tipKom char(1), @tipPregleda int
AS
BEGIN
 SET NOCOUNT ON;
 SELECT KOM.SIFRA, KOM.NAZ1 AS NAZIV, ISNULL(K.RATA,0) AS RATA,
  ISNULL(SUM(CASE WHEN K.MULT=1 THEN K.IZNOS ELSE 0 END),0) AS NAPLATA,
  ISNULL(SUM(CASE WHEN K.MULT=-1 THEN K.IZNOS ELSE 0 END),0) AS ISPLATA,
  ISNULL(SUM(K.IZNOS*K.MULT),0) AS SALDO
 FROM dbo.Komitenti KOM
 LEFT JOIN dbo.BlagajnaKartica K ON K.TIPKOM=KOM.TIP AND K.SIFKOM=KOM.SIFRA
  AND (@tipPregleda=3 OR (K.TIPBLAG=@tipBlag AND K.BLAGID=@blagID))
 WHERE KOM.TIP=@tipKom
 GROUP BY KOM.SIFRA, KOM.NAZ1, ISNULL(K.RATA,0)
 HAVING @tipPregleda=1 OR COUNT(K.RBR)>0
 ORDER BY KOM.SIFRA, RATA;
END
GO
-- Dnevnik blagajne: dokumenti u periodu i stanje do početka perioda (naplata, isplata, odbitak).
CREATE PROCEDURE dbo.DajDnevnikBlagajne @tip char(1), @BlagID int, @tipKomit char(1), @komitID int, @sviKomit int,
 @odDatuma datetime, @doDatuma datetime, @naplataDoDatuma float OUTPUT, @isplataDoDatuma float OUTPUT, @odbitDoDatuma float OUTPUT
AS
BEGIN
 SET NOCOUNT ON;
 SELECT @naplataDoDatuma=ISNULL(SUM(CASE WHEN K.MULT=1 THEN K.IZNOS ELSE 0 END),0),
        @isplataDoDatuma=ISNULL(SUM(CASE WHEN K.MULT=-1 THEN K.IZNOS ELSE 0 END),0),
        @odbitDoDatuma=ISNULL(SUM(K.ODBIT),0)
 FROM dbo.BlagajnaDokument D
 JOIN dbo.BlagajnaKartica K ON K.TIPBLAG=D.TIPBLAG AND K.BLAGID=D.BLAGID AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
 WHERE D.TIPBLAG=@tip AND D.BLAGID=@BlagID AND D.DATUM<@odDatuma
  AND (@sviKomit<>0 OR (D.TIPKOM=@tipKomit AND D.KOMITID=@komitID));
 SELECT D.KOMITID, D.TIPDOK, D.BRDOK, D.TIPKOM, ISNULL(KOM.NAZ1,'') NAZ1, ISNULL(KOM.NAZ2,'') NAZ2, ISNULL(KOM.NAZ3,'') NAZ3,
  D.DATUM, D.OPIS, ISNULL(SUM(ROUND(K.IZNOS*K.MULT,2)),0) IZNOS, ISNULL(SUM(K.ODBIT),0) ODBIT
 FROM dbo.BlagajnaDokument D
 LEFT JOIN dbo.BlagajnaKartica K ON K.TIPBLAG=D.TIPBLAG AND K.BLAGID=D.BLAGID AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
 LEFT JOIN dbo.Komitenti KOM ON KOM.TIP=D.TIPKOM AND KOM.SIFRA=D.KOMITID
 WHERE D.TIPBLAG=@tip AND D.BLAGID=@BlagID AND D.DATUM>=@odDatuma AND D.DATUM<=@doDatuma
  AND (@sviKomit<>0 OR (D.TIPKOM=@tipKomit AND D.KOMITID=@komitID))
 GROUP BY D.KOMITID, D.TIPDOK, D.BRDOK, D.TIPKOM, KOM.NAZ1, KOM.NAZ2, KOM.NAZ3, D.DATUM, D.OPIS
 ORDER BY D.DATUM, D.BRDOK;
END
GO
-- KUF/KIF: zaglavlje knjige (dio = mjesec/knjiga). @kreirajNovi=1 otvara novi dio; @noviBroj vraća dio.
CREATE PROCEDURE dbo.UpdateKifKufDokument @tipFak char(1), @tipObj char(1), @sifObj int, @dio int, @opis nvarchar(200)=NULL,
 @kreirajNovi int=0, @noviBroj int=NULL OUTPUT
AS
BEGIN
 SET NOCOUNT ON;
 IF @kreirajNovi=1
  SELECT @dio=ISNULL(MAX(DIO),0)+1 FROM dbo.KufKifDokument WITH(UPDLOCK,HOLDLOCK) WHERE TIP=@tipFak AND TIPOBJ=@tipObj AND SIFOBJ=@sifObj;
 IF EXISTS(SELECT 1 FROM dbo.KufKifDokument WHERE TIP=@tipFak AND TIPOBJ=@tipObj AND SIFOBJ=@sifObj AND DIO=@dio)
  UPDATE dbo.KufKifDokument SET OPIS=ISNULL(@opis,OPIS) WHERE TIP=@tipFak AND TIPOBJ=@tipObj AND SIFOBJ=@sifObj AND DIO=@dio;
 ELSE
  INSERT dbo.KufKifDokument(TIP,TIPOBJ,SIFOBJ,DIO,OPIS) VALUES(@tipFak,@tipObj,@sifObj,@dio,@opis);
 SET @noviBroj=@dio;
END
GO
CREATE PROCEDURE dbo.InsertKufRow @tipObj char(1), @sifObj int, @dio int, @rbr int, @tipFak char(1), @brFak nvarchar(60),
 @tipKom char(1), @sifKom int, @datFak datetime, @osnovica decimal(19,2), @pdv decimal(19,2), @iznosSaPDV decimal(19,2),
 @zaOdbiti decimal(19,2)=NULL, @zaNeodbiti decimal(19,2)=NULL, @datum datetime=NULL
AS
BEGIN
 SET NOCOUNT ON;
 INSERT dbo.KufKifKartica(TIP,TIPOBJ,SIFOBJ,DIO,RBR,TIPFAK,DATFAK,BRFAK,TIPKOM,SIFKOM,OSNOVICA,PDV,IZNOSSAPDV,PDVZAODBITI,PDVNEODBITI,DATUM)
 VALUES('U',@tipObj,@sifObj,@dio,@rbr,@tipFak,@datFak,@brFak,@tipKom,@sifKom,@osnovica,@pdv,@iznosSaPDV,
  ISNULL(@zaOdbiti,@pdv),ISNULL(@zaNeodbiti,0),ISNULL(@datum,@datFak));
END
GO
CREATE PROCEDURE dbo.InsertKifRow @tipObj char(1), @sifObj int, @dio int, @rbr int, @tipFak char(1), @brFak nvarchar(60),
 @tipKom char(1), @sifKom int, @datFak datetime, @osnovica decimal(19,2), @pdv decimal(19,2), @iznosSaPDV decimal(19,2),
 @rabat decimal(19,2)=0
AS
BEGIN
 SET NOCOUNT ON;
 INSERT dbo.KufKifKartica(TIP,TIPOBJ,SIFOBJ,DIO,RBR,TIPFAK,DATFAK,BRFAK,TIPKOM,SIFKOM,OSNOVICA,PDV,IZNOSSAPDV,PDVZAODBITI,PDVNEODBITI,DATUM)
 VALUES('I',@tipObj,@sifObj,@dio,@rbr,@tipFak,@datFak,@brFak,@tipKom,@sifKom,@osnovica,@pdv,@iznosSaPDV,0,0,@datFak);
END
GO
-- Kartica KIF-a za period: jedan objekat ili (@sveukupna=1) svi objekti.
CREATE PROCEDURE dbo.DajKifKarticu @sveukupna int, @tipObj char(1), @sifObj int, @odDatuma datetime, @doDatuma datetime
AS
BEGIN
 SET NOCOUNT ON;
 SELECT K.TIPOBJ, K.SIFOBJ, K.DIO, K.RBR, K.TIPKOM AS TIP, K.SIFKOM, K.TIPFAK, K.BRFAK, K.DATFAK,
  K.OSNOVICA, K.PDV, K.IZNOSSAPDV, ISNULL(KOM.NAZ1,'') NAZ1, ISNULL(KOM.NAZ3,'') POREZID, ISNULL(KOM.PDVBROJ,'') PDVBROJ,
  ISNULL(KOM.PDV,0) REGISTROVAN, LTRIM(RTRIM(ISNULL(KOM.NAZ4,'')+' '+ISNULL(KOM.NAZ5,''))) Sjediste
 FROM dbo.KufKifKartica K
 LEFT JOIN dbo.Komitenti KOM ON KOM.TIP=K.TIPKOM AND KOM.SIFRA=K.SIFKOM
 WHERE K.TIP='I' AND (@sveukupna=1 OR (K.TIPOBJ=@tipObj AND K.SIFOBJ=@sifObj))
  AND K.DATFAK>=@odDatuma AND K.DATFAK<=@doDatuma
 ORDER BY K.DATFAK, K.DIO, K.RBR;
END
GO
CREATE PROCEDURE dbo.DajKufKifTipoveFaktura @tip char(1)
AS
BEGIN
 SET NOCOUNT ON;
 SELECT TIPFAK, OPIS, ISNULL(SKR,'') SKR FROM dbo.KufKifTipFakture WHERE TIP=@tip ORDER BY TIPFAK;
END
GO
-- Novi komitent (@novi=1) ili izmjena postojećeg.
CREATE PROCEDURE dbo.UpdateKomitent @tipK char(1), @sifK int, @n1 nvarchar(100), @n2 nvarchar(100), @n3 nvarchar(100),
 @n4 nvarchar(100), @n5 nvarchar(100), @n6 nvarchar(100), @n7 nvarchar(100), @posta nvarchar(50), @pdvBroj nvarchar(30),
 @konto varchar(20)=NULL, @kontoPot varchar(20)=NULL, @opst int=0, @novi int=0, @pdv int=0
AS
BEGIN
 SET NOCOUNT ON;
 IF @novi=1 AND NOT EXISTS(SELECT 1 FROM dbo.Komitenti WHERE TIP=@tipK AND SIFRA=@sifK)
  INSERT dbo.Komitenti(TIP,SIFRA,NAZ1,NAZ2,NAZ3,NAZ4,NAZ5,NAZ6,NAZ7,POSTA,PDVBROJ,KONTO,PROTUKONTO,SIFOPST,PDV,DATKREIRANJA,SYNC)
  VALUES(@tipK,@sifK,@n1,@n2,@n3,@n4,@n5,@n6,@n7,@posta,@pdvBroj,@konto,@kontoPot,@opst,@pdv,GETDATE(),0);
 ELSE
  UPDATE dbo.Komitenti SET NAZ1=@n1,NAZ2=@n2,NAZ3=@n3,NAZ4=@n4,NAZ5=@n5,NAZ6=@n6,NAZ7=@n7,POSTA=@posta,PDVBROJ=@pdvBroj,
   KONTO=@konto,PROTUKONTO=@kontoPot,SIFOPST=@opst,PDV=@pdv,DATMODIFIKOVANJA=GETDATE()
  WHERE TIP=@tipK AND SIFRA=@sifK;
END
GO
-- Trgovačka knjiga objekta: ulaz/izlaz po dokumentu; maloprodajni računi (101, 103) sabrani po danu kao pazar (BRDOK 0).
CREATE PROCEDURE dbo.dajTK @tipObj char(1), @sifObj int
AS
BEGIN
 SET NOCOUNT ON;
 SELECT ROW_NUMBER() OVER(ORDER BY T.DATUM, T.TIPDOK, T.BRDOK) AS BrojTK, T.DATUM, T.TIPDOK, T.BRDOK, T.OpisD, T.NAZ1,
  T.ULAZ, T.IZLAZ, T.rabatkm
 FROM (
  SELECT CONVERT(datetime,CONVERT(date,D.DATUM)) AS DATUM, D.TIPDOK, 0 AS BRDOK, N'PAZAR' AS OpisD, N'Fizička lica' AS NAZ1,
   CONVERT(decimal(19,2),0) AS ULAZ, CONVERT(decimal(19,2),SUM(ROUND(K.KOLICINA*K.CIJENA,2))) AS IZLAZ,
   CONVERT(decimal(19,2),SUM(ROUND(K.KOLICINA*K.CIJENA*ISNULL(K.RABAT,0)/100,2))) AS rabatkm
  FROM dbo.RobaDokument D
  JOIN dbo.RobaKartica K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
  WHERE D.TIPOBJ=@tipObj AND D.SIFOBJ=@sifObj AND D.TIPDOK IN (101,103)
  GROUP BY CONVERT(date,D.DATUM), D.TIPDOK
  UNION ALL
  SELECT D.DATUM, D.TIPDOK, D.BRDOK, ISNULL(D.OPIS,''), ISNULL(KOM.NAZ1,''),
   CONVERT(decimal(19,2),SUM(CASE WHEN ISNULL(K.MULT,1)>0 THEN ROUND(K.KOLICINA*K.CIJENA,2) ELSE 0 END)),
   CONVERT(decimal(19,2),SUM(CASE WHEN ISNULL(K.MULT,1)<0 THEN ROUND(K.KOLICINA*K.CIJENA,2) ELSE 0 END)),
   CONVERT(decimal(19,2),SUM(ROUND(K.KOLICINA*K.CIJENA*ISNULL(K.RABAT,0)/100,2)))
  FROM dbo.RobaDokument D
  JOIN dbo.RobaKartica K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
  LEFT JOIN dbo.Komitenti KOM ON KOM.TIP=D.TIPKOM AND KOM.SIFRA=D.KOMITID
  WHERE D.TIPOBJ=@tipObj AND D.SIFOBJ=@sifObj AND D.TIPDOK NOT IN (101,103)
  GROUP BY D.DATUM, D.TIPDOK, D.BRDOK, D.OPIS, KOM.NAZ1
  UNION ALL
  SELECT N.DATUM, N.TIPDOK, N.BRDOK, ISNULL(N.OPIS,''), N'',
   CONVERT(decimal(19,2),SUM(ROUND(S.KOLICINA*(S.NCIJENA-S.SCIJENA),2))), CONVERT(decimal(19,2),0), CONVERT(decimal(19,2),0)
  FROM dbo.RobaNivelacijaDokument N
  JOIN dbo.RobaNivelacijaKartica S ON S.TIPOBJ=N.TIPOBJ AND S.SIFOBJ=N.SIFOBJ AND S.TIPDOK=N.TIPDOK AND S.BRDOK=N.BRDOK
  WHERE N.TIPOBJ=@tipObj AND N.SIFOBJ=@sifObj
  GROUP BY N.DATUM, N.TIPDOK, N.BRDOK, N.OPIS
 ) T
 ORDER BY T.DATUM, T.TIPDOK, T.BRDOK;
END
GO
-- Šifre robe sa stanjem u objektu (@proizvod -1 / @asortiman 0 = sve).
CREATE PROCEDURE dbo.DajSifreRoba @tipObj char(1), @objekatID int, @proizvod int=-1, @asortiman int=0
AS
BEGIN
 SET NOCOUNT ON;
 SELECT R.SIFROB, ISNULL(R.BARKOD,'') BARKOD, ISNULL(R.NAZIV,'') NAZIV, ISNULL(R.JMJ,'') JMJ, ISNULL(T.TAR,'') TAR, ISNULL(T.PPP,0) PPP,
  ISNULL(K.KOLICINA,0) KOLICINA, ISNULL(K.FC,0) FC, ISNULL(K.NC,R.NC) NC, ISNULL(K.CIJENA,0) CIJENA
 FROM dbo.Robe R
 LEFT JOIN dbo.Tarife T ON T.SIFTAR=R.TARID
 LEFT JOIN dbo.RobaKolicina K ON K.TIPOBJ=@tipObj AND K.SIFOBJ=@objekatID AND K.SIFROB=R.SIFROB
 WHERE (@proizvod IS NULL OR @proizvod<0 OR ISNULL(R.PROIZVOD,0)=@proizvod)
  AND (@asortiman IS NULL OR @asortiman<=0 OR R.ASORTIMAN=@asortiman)
 ORDER BY R.SIFROB;
END
GO
-- Objekti/komitenti tipa @tip: administratoru (@admin=1) svi, ostalima oni iz KorisnikObjekti.
CREATE PROCEDURE dbo.DajKomitenteZaKorisnika @tip char(1), @admin int, @userID int
AS
BEGIN
 SET NOCOUNT ON;
 SELECT K.SIFRA, ISNULL(K.NAZ1,'') NAZ1, ISNULL(K.NAZ7,'') NAZ7
 FROM dbo.Komitenti K
 WHERE K.TIP=@tip AND (@admin=1 OR EXISTS(SELECT 1 FROM dbo.KorisnikObjekti O WHERE O.KorisnikID=@userID AND O.TipObj=K.TIP AND O.ObjID=K.SIFRA))
 ORDER BY K.SIFRA;
END
GO
-- Normativna cijena proizvoda: normativ (KPSadrzaj) x cijena materijala u skladištu (ili cijena iz šifarnika).
CREATE PROCEDURE dbo.DajCijenuNormativa @tip char(1), @magid int, @sifra int, @cijena float OUTPUT
AS
BEGIN
 SET NOCOUNT ON;
 SELECT @cijena=SUM(S.KOLICINA*ISNULL((SELECT TOP 1 Q.CIJENA FROM dbo.MaterijalKolicina Q WHERE Q.TIPMAG=@tip AND Q.MAGID=@magid AND Q.TIPMAT=S.TIPMAT AND Q.MATID=S.MATID),ISNULL(M.CIJENA,0)))
 FROM dbo.KPSadrzaj S
 LEFT JOIN dbo.Materijal M ON M.TIP=S.TIPMAT AND M.SIFRA=S.MATID
 WHERE S.SIFROB=@sifra;
END
GO
-- Robni dokumenti proizvodnog objekta (tip 5) upućeni komitentu/objektu, za prenos.
CREATE PROCEDURE dbo.DajRobneDokumenteZaPrenosPRO @tipIzvor char(1), @objIzvor int, @tipKomit char(1), @komit int
AS
BEGIN
 SET NOCOUNT ON;
 SELECT D.BRDOK, ISNULL(D.OPIS,'') NAZIV, D.TIPOBJ AS TIPMAG, D.SIFOBJ AS MAGID, ISNULL(D.KOMITID,0) KOMITID, D.DATUM, ISNULL(D.KNJIZENO,0) KNJIZENO
 FROM dbo.RobaDokument D
 WHERE D.TIPOBJ=@tipIzvor AND D.SIFOBJ=@objIzvor AND D.TIPDOK=5 AND D.TIPKOM=@tipKomit AND D.KOMITID=@komit
 ORDER BY D.DATUM, D.BRDOK;
END
GO
CREATE PROCEDURE dbo.DajKarticuRobnogDokumentaPRO @tipObj char(1), @sifObj int, @tipDok int, @brdok int
AS
BEGIN
 SET NOCOUNT ON;
 SELECT K.RBR, K.SIFROB, ISNULL(R.BARKOD,'') BARKOD, ISNULL(R.NAZIV,'') NAZIVROBE, ISNULL(R.JMJ,'') JMJ, K.KOLICINA, K.FC, K.NC,
  K.CIJENA AS CIJENA1, K.DUZCIJENA, ISNULL(T.PPP,0) PPP,
  CASE WHEN ISNULL(T.PPP,0)=-100 THEN 0 ELSE ROUND(K.KOLICINA*(K.CIJENA*100/(100+ISNULL(T.PPP,0))-K.NC),2) END AS RUC
 FROM dbo.RobaKartica K
 LEFT JOIN dbo.Robe R ON R.SIFROB=K.SIFROB
 LEFT JOIN dbo.Tarife T ON T.SIFTAR=R.TARID
 WHERE K.TIPOBJ=@tipObj AND K.SIFOBJ=@sifObj AND K.TIPDOK=@tipDok AND K.BRDOK=@brdok
 ORDER BY K.RBR;
END
GO
-- Početni popis objekta: stanje robe (@samoKoristene=1 samo robe sa karticom u objektu).
CREATE PROCEDURE dbo.DajInicijalniPopis @tipObj char(1), @sifObj int, @samoKoristene int
AS
BEGIN
 SET NOCOUNT ON;
 SELECT R.SIFROB, ISNULL(R.BARKOD,'') BARKOD, ISNULL(R.NAZIV,'') NAZIVROBE, ISNULL(R.JMJ,'') JMJ,
  ISNULL(K.KOLICINA,0) KOLICINA, ISNULL(K.KOLICINA,0) SKOLICINA, ISNULL(K.NC,ISNULL(R.NC,0)) NC, ISNULL(K.CIJENA,0) CIJENA
 FROM dbo.Robe R
 LEFT JOIN dbo.RobaKolicina K ON K.TIPOBJ=@tipObj AND K.SIFOBJ=@sifObj AND K.SIFROB=R.SIFROB
 WHERE @samoKoristene=0 OR K.SIFROB IS NOT NULL
 ORDER BY R.SIFROB;
END
GO
-- Stavke naloga glavne knjige za robne dokumente objekta (M maloprodaja: cijene sa PDV-om, V veleprodaja: bez PDV-a),
-- brojevi @od..@do. @vrsta: U ulaz (kalkulacija), I izlaz (prodaja), N nivelacija, P prenos (izlaz u drugi objekat).
-- Konta su iz PodesenjaAutomatskogKnjizenja (šifre kao u AutoPostingSettingsService).
CREATE PROCEDURE dbo.DajGKStavkeRobnogDokumenta @vrsta char(1), @tipObj char(1), @sifObj int, @tipDok int, @od int, @do int
AS
BEGIN
 SET NOCOUNT ON;
 DECLARE @s TABLE(RB int IDENTITY(1,1), BRDOK int, DATUM datetime, BROJDOK nvarchar(60), konto varchar(20), TIPANAL char(1), analitika int, duguje decimal(19,2), potrazuje decimal(19,2));
 DECLARE @d TABLE(BRDOK int, DATUM datetime, BROJDOK nvarchar(60), TIPKOM char(1), KOMITID int, FV decimal(19,2), NV decimal(19,2), PV decimal(19,2), PDV decimal(19,2));
 IF @vrsta='N'
  INSERT @d SELECT N.BRDOK, N.DATUM, ISNULL(N.POZIV,CONVERT(nvarchar(20),N.BRDOK)), '', 0, 0, 0,
   ISNULL(SUM(ROUND(S.KOLICINA*(S.NCIJENA-S.SCIJENA),2)),0),
   ISNULL(SUM(ROUND(S.KOLICINA*(S.NCIJENA-S.SCIJENA)*ISNULL(T.PPP,0)/(100+ISNULL(T.PPP,0)),2)),0)
  FROM dbo.RobaNivelacijaDokument N
  LEFT JOIN dbo.RobaNivelacijaKartica S ON S.TIPOBJ=N.TIPOBJ AND S.SIFOBJ=N.SIFOBJ AND S.TIPDOK=N.TIPDOK AND S.BRDOK=N.BRDOK
  LEFT JOIN dbo.Robe R ON R.SIFROB=S.SIFROB LEFT JOIN dbo.Tarife T ON T.SIFTAR=R.TARID
  WHERE N.TIPOBJ=@tipObj AND N.SIFOBJ=@sifObj AND N.TIPDOK=@tipDok AND N.BRDOK BETWEEN @od AND @do
  GROUP BY N.BRDOK, N.DATUM, N.POZIV;
 ELSE
  INSERT @d SELECT D.BRDOK, D.DATUM, ISNULL(NULLIF(D.BRFAK,''),CONVERT(nvarchar(20),D.BRDOK)), D.TIPKOM, ISNULL(D.KOMITID,0),
   ISNULL(SUM(ROUND(K.KOLICINA*K.FC,2)),0), ISNULL(SUM(ROUND(K.KOLICINA*K.NC,2)),0), ISNULL(SUM(ROUND(K.KOLICINA*K.CIJENA,2)),0),
   ISNULL(SUM(ROUND(K.KOLICINA*K.CIJENA*ISNULL(T.PPP,0)/(CASE WHEN @tipObj='M' THEN 100+ISNULL(T.PPP,0) ELSE 100 END),2)),0)
  FROM dbo.RobaDokument D
  LEFT JOIN dbo.RobaKartica K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
  LEFT JOIN dbo.Robe R ON R.SIFROB=K.SIFROB LEFT JOIN dbo.Tarife T ON T.SIFTAR=R.TARID
  WHERE D.TIPOBJ=@tipObj AND D.SIFOBJ=@sifObj AND D.TIPDOK=@tipDok AND D.BRDOK BETWEEN @od AND @do
  GROUP BY D.BRDOK, D.DATUM, D.BRFAK, D.TIPKOM, D.KOMITID;

 -- Pravila: vrsta knjiženja, objekat (M samo maloprodaja, V samo veleprodaja, * oba), šifra postavke konta,
 -- analitika (O objekat, K komitent sa zaglavlja), strana (D/P) i iznos: PV prodajna vrijednost, NV nabavna, FV fakturna,
 -- ZT zavisni troškovi, RUC razlika u cijeni, PDV, BEZ prodajna bez PDV-a, SA prodajna sa PDV-om.
 DECLARE @r TABLE(vrsta char(1), obj char(1), sifra int, an char(1), strana char(1), iznos varchar(3));
 INSERT @r VALUES
 ('U','M',1,'O','D','PV'),('U','V',16,'O','D','NV'),('U','*',4,'K','P','FV'),('U','*',7,'O','P','ZT'),
 ('U','M',5,'O','P','RUC'),('U','M',6,'O','P','PDV'),
 ('I','M',15,'K','D','PV'),('I','V',15,'K','D','SA'),('I','M',9,'O','P','BEZ'),('I','V',10,'O','P','PV'),
 ('I','M',11,'O','P','PDV'),('I','V',12,'O','P','PDV'),('I','*',13,'O','D','NV'),
 ('I','M',5,'O','D','RUC'),('I','M',6,'O','D','PDV'),('I','M',1,'O','P','PV'),('I','V',16,'O','P','NV'),
 ('P','*',14,'O','D','NV'),('P','M',5,'O','D','RUC'),('P','M',6,'O','D','PDV'),('P','M',1,'O','P','PV'),('P','V',16,'O','P','NV'),
 ('N','*',1,'O','D','PV'),('N','*',5,'O','P','BEZ'),('N','*',6,'O','P','PDV');
 INSERT @s(BRDOK,DATUM,BROJDOK,konto,TIPANAL,analitika,duguje,potrazuje)
 SELECT BRDOK, DATUM, BROJDOK, konto, TIPANAL, analitika, CASE WHEN strana='D' THEN iznos ELSE 0 END, CASE WHEN strana='P' THEN iznos ELSE 0 END
 FROM (
  SELECT d.BRDOK, d.DATUM, d.BROJDOK, RTRIM(p.konto) konto, r.strana,
   CASE WHEN r.an='K' THEN d.TIPKOM ELSE @tipObj END TIPANAL, CASE WHEN r.an='K' THEN d.KOMITID ELSE @sifObj END analitika,
   CASE r.iznos WHEN 'PV' THEN d.PV WHEN 'NV' THEN d.NV WHEN 'FV' THEN d.FV WHEN 'ZT' THEN d.NV-d.FV WHEN 'RUC' THEN d.PV-d.PDV-d.NV
    WHEN 'PDV' THEN d.PDV WHEN 'BEZ' THEN d.PV-d.PDV ELSE d.PV+d.PDV END iznos
  FROM @d d
  CROSS JOIN @r r
  JOIN dbo.PodesenjaAutomatskogKnjizenja p ON p.sifra=r.sifra
  WHERE r.vrsta=@vrsta AND (r.obj='*' OR r.obj=CASE WHEN @tipObj='M' THEN 'M' ELSE 'V' END)
 ) x
 WHERE iznos<>0;

 SELECT s.konto, ISNULL(KT.opis,'') opis, s.TIPANAL, s.analitika, ISNULL(KOM.NAZ1,'') naziv, s.duguje, s.potrazuje,
  s.BROJDOK brojdok, CONVERT(nvarchar(60),@tipDok)+'-'+CONVERT(nvarchar(20),s.BRDOK) OPISSTAVKE, s.DATUM datum
 FROM @s s
 LEFT JOIN dbo.Konta KT ON KT.konto=s.konto
 LEFT JOIN dbo.Komitenti KOM ON KOM.TIP=s.TIPANAL AND KOM.SIFRA=s.analitika
 ORDER BY s.BRDOK, s.RB;
END
GO
CREATE PROCEDURE dbo.DajGKStavkeUlaz_MO @tipObj char(1), @sifObj int, @tipDok int, @brDok int
AS EXEC dbo.DajGKStavkeRobnogDokumenta 'U', @tipObj, @sifObj, @tipDok, @brDok, @brDok;
GO
CREATE PROCEDURE dbo.DajGKStavkeIzlaz_MO @tipObj char(1), @sifObj int, @tipDok int, @brDok int
AS EXEC dbo.DajGKStavkeRobnogDokumenta 'I', @tipObj, @sifObj, @tipDok, @brDok, @brDok;
GO
CREATE PROCEDURE dbo.DajGKStavkeNivelacija_MO @tipObj char(1), @sifObj int, @tipDok int, @brDok int
AS EXEC dbo.DajGKStavkeRobnogDokumenta 'N', @tipObj, @sifObj, @tipDok, @brDok, @brDok;
GO
CREATE PROCEDURE dbo.DajGKStavkePrenos_MO @tipObj char(1), @sifObj int, @tipDok int, @brDok int
AS EXEC dbo.DajGKStavkeRobnogDokumenta 'P', @tipObj, @sifObj, @tipDok, @brDok, @brDok;
GO
-- Stavke za knjiženje robnih dokumenata @od..@do (tip 1 ulaz, 30/31/51 nivelacija, ostali izlaz).
CREATE PROCEDURE dbo.DajProizvodeSumarnoSaDetaljima @tipObj char(1), @sifObj int, @tipDok int, @od int, @do int, @kasaID int=0, @tipPregleda int=0
AS
BEGIN
 DECLARE @vrsta char(1)=CASE WHEN @tipDok=1 THEN 'U' WHEN @tipDok IN (30,31,51) THEN 'N' ELSE 'I' END;
 EXEC dbo.DajGKStavkeRobnogDokumenta @vrsta, @tipObj, @sifObj, @tipDok, @od, @do;
END
GO
-- Stavke za knjiženje materijalnih dokumenata skladišta @od..@do: ulaz (MULT 1) materijal / dobavljač,
-- izlaz (MULT -1) materijal u proizvodnji / materijal.
CREATE PROCEDURE dbo.DajMaterijalneDokumenteZaKnjizenje @tipObj char(1), @sifObj int, @tipDok int, @od int, @do int
AS
BEGIN
 SET NOCOUNT ON;
 DECLARE @mat varchar(20)=(SELECT RTRIM(konto) FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=20),
  @dob varchar(20)=(SELECT RTRIM(konto) FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=4),
  @pro varchar(20)=(SELECT RTRIM(konto) FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=22);
 WITH v AS (
  SELECT D.BRDOK, D.DATUM, D.TIPMAG, D.MAGID, D.TIPKOM, D.KOMITID, ISNULL(NULLIF(D.POZNABR,''),CONVERT(nvarchar(20),D.BRDOK)) BROJDOK,
   CONVERT(nvarchar(20),D.TIPDOK)+'-'+CONVERT(nvarchar(20),D.BRDOK) OPISSTAVKE, SIGN(ISNULL(K.MULT,1)) MULT, MAX(K.KONTO) KONTO,
   SUM(ROUND(ISNULL(K.VRIJEDNOST,K.KOLICINA*K.CIJENA),2)) IZNOS
  FROM dbo.DokumentMaterijal D JOIN dbo.KarticaMaterijala K ON K.TIPMAG=D.TIPMAG AND K.MAGID=D.MAGID AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
  WHERE D.TIPMAG=@tipObj AND D.MAGID=@sifObj AND D.TIPDOK=@tipDok AND D.BRDOK BETWEEN @od AND @do
  GROUP BY D.BRDOK, D.DATUM, D.TIPMAG, D.MAGID, D.TIPKOM, D.KOMITID, D.POZNABR, D.TIPDOK, SIGN(ISNULL(K.MULT,1))
 )
 SELECT x.KONTO, ISNULL(KT.opis,'') OPIS, x.TIPANAL, x.ANALITIKA, ISNULL(KOM.NAZ1,'') NAZIV, x.DUGUJE, x.POTRAZUJE,
  x.BROJDOK, x.OPISSTAVKE, x.DATUM
 FROM (
  SELECT CASE WHEN v.MULT>0 THEN ISNULL(NULLIF(v.KONTO,''),@mat) ELSE @pro END KONTO, v.TIPMAG TIPANAL, v.MAGID ANALITIKA,
   CASE WHEN v.MULT>0 THEN v.IZNOS ELSE 0 END DUGUJE, CASE WHEN v.MULT>0 THEN 0 ELSE -v.IZNOS END POTRAZUJE, v.BROJDOK, v.OPISSTAVKE, v.DATUM, v.BRDOK, 1 RB
  FROM v
  UNION ALL
  SELECT CASE WHEN v.MULT>0 THEN @dob ELSE ISNULL(NULLIF(v.KONTO,''),@mat) END, CASE WHEN v.MULT>0 THEN v.TIPKOM ELSE v.TIPMAG END,
   CASE WHEN v.MULT>0 THEN v.KOMITID ELSE v.MAGID END,
   CASE WHEN v.MULT>0 THEN 0 ELSE -v.IZNOS END, CASE WHEN v.MULT>0 THEN v.IZNOS ELSE 0 END, v.BROJDOK, v.OPISSTAVKE, v.DATUM, v.BRDOK, 2
  FROM v
 ) x
 LEFT JOIN dbo.Konta KT ON KT.konto=x.KONTO
 LEFT JOIN dbo.Komitenti KOM ON KOM.TIP=x.TIPANAL AND KOM.SIFRA=x.ANALITIKA
 WHERE x.DUGUJE<>0 OR x.POTRAZUJE<>0
 ORDER BY x.BRDOK, x.RB;
END
GO
-- Stavke za knjiženje blagajničkih dokumenata @od..@do: naplata (MULT 1) blagajna duguje / konto stavke potražuje,
-- isplata (MULT -1) obrnuto. Konto blagajne je postavka 8.
CREATE PROCEDURE dbo.DajKnjizenjaBlagajne @tipObj char(1), @sifObj int, @tipDok int, @od int, @do int, @kasaID int=0, @tipPregleda int=0
AS
BEGIN
 SET NOCOUNT ON;
 DECLARE @bl varchar(20)=(SELECT RTRIM(konto) FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=8);
 SELECT x.KONTO, ISNULL(KT.opis,'') OPIS, x.TIPANAL, x.ANALITIKA, ISNULL(KOM.NAZ1,'') NAZIV, x.DUGUJE, x.POTRAZUJE,
  x.BROJDOK, x.OPISSTAVKE, x.DATUM
 FROM (
  SELECT @bl KONTO, D.TIPBLAG TIPANAL, D.BLAGID ANALITIKA, CASE WHEN K.MULT>0 THEN K.IZNOS ELSE 0 END DUGUJE,
   CASE WHEN K.MULT>0 THEN 0 ELSE K.IZNOS END POTRAZUJE, CONVERT(nvarchar(20),D.BRDOK) BROJDOK, ISNULL(K.OPIS,'') OPISSTAVKE, D.DATUM, D.BRDOK, K.RBR, 1 RB
  FROM dbo.BlagajnaDokument D JOIN dbo.BlagajnaKartica K ON K.TIPBLAG=D.TIPBLAG AND K.BLAGID=D.BLAGID AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
  WHERE D.TIPBLAG=@tipObj AND D.BLAGID=@sifObj AND D.TIPDOK=@tipDok AND D.BRDOK BETWEEN @od AND @do
  UNION ALL
  SELECT RTRIM(K.KONTO), ISNULL(K.TIPKOM,D.TIPKOM), ISNULL(NULLIF(K.SIFKOM,0),D.KOMITID), CASE WHEN K.MULT>0 THEN 0 ELSE K.IZNOS END,
   CASE WHEN K.MULT>0 THEN K.IZNOS ELSE 0 END, CONVERT(nvarchar(20),D.BRDOK), ISNULL(K.OPIS,''), D.DATUM, D.BRDOK, K.RBR, 2
  FROM dbo.BlagajnaDokument D JOIN dbo.BlagajnaKartica K ON K.TIPBLAG=D.TIPBLAG AND K.BLAGID=D.BLAGID AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
  WHERE D.TIPBLAG=@tipObj AND D.BLAGID=@sifObj AND D.TIPDOK=@tipDok AND D.BRDOK BETWEEN @od AND @do
 ) x
 LEFT JOIN dbo.Konta KT ON KT.konto=x.KONTO
 LEFT JOIN dbo.Komitenti KOM ON KOM.TIP=x.TIPANAL AND KOM.SIFRA=x.ANALITIKA
 WHERE x.DUGUJE<>0 OR x.POTRAZUJE<>0
 ORDER BY x.BRDOK, x.RBR, x.RB;
END
GO
