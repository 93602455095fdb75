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
CREATE TABLE dbo.Troskovi(SIFTR int NOT NULL PRIMARY KEY, OPIS nvarchar(100) NULL, KONTO varchar(20) NULL);
GO
CREATE TABLE dbo.TipVozila(TIP char(1) NOT NULL PRIMARY KEY, OPIS nvarchar(60) NULL);
GO
CREATE TABLE dbo.NacinUplate(UID int NOT NULL PRIMARY KEY, Naziv nvarchar(60) NULL, GOTOVINSKO tinyint NULL DEFAULT(0));
GO
CREATE TABLE dbo.talriNix_FiscalPaymentMap(PaymentId int NOT NULL PRIMARY KEY, FiscalKind nvarchar(30) NOT NULL);
GO
CREATE TABLE dbo.KufKifTipFakture(TIP char(1) NOT NULL, TIPFAK char(2) NOT NULL, OPIS nvarchar(100) NULL, SKR nvarchar(20) NULL,
 CONSTRAINT PK_KufKifTipFakture PRIMARY KEY(TIP,TIPFAK));
GO
CREATE TABLE dbo.KufKifTipUlaznogDokumenta(TIP char(1) NOT NULL, TIPOBJ char(1) NOT NULL, TIPULAZ int NOT NULL, TIPKUFKIF char(2) NOT NULL,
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
 Uplaceno decimal(19,2) NULL DEFAULT(0),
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
 TIPMAG char(1) NOT NULL, MAGID int NOT NULL, TIPMAT char(1) NOT NULL, MATID int NOT NULL, Konto varchar(20) NOT NULL DEFAULT(''),
 Analitika int NOT NULL DEFAULT(0), KOLICINA decimal(19,4) NOT NULL DEFAULT(0), CIJENA decimal(19,4) NULL DEFAULT(0), NabCijena decimal(19,4) NULL DEFAULT(0),
 CONSTRAINT PK_MaterijalKolicina PRIMARY KEY(TIPMAG,MAGID,TIPMAT,MATID,Konto,Analitika));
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
 TIP char(1) NOT NULL, TIPOBJ char(1) NOT NULL, SIFOBJ int NOT NULL, DIO int NOT NULL, RBR int NOT NULL, TIPFAK char(2) NULL,
 DATFAK datetime NULL, BRFAK nvarchar(60) NULL, TIPKOM char(1) NULL, SIFKOM int NULL DEFAULT(0), OSNOVICA decimal(19,2) NULL DEFAULT(0),
 PDV decimal(19,2) NULL DEFAULT(0), IZNOSSAPDV decimal(19,2) NULL DEFAULT(0), PDVZAODBITI decimal(19,2) NULL DEFAULT(0),
 PDVNEODBITI decimal(19,2) NULL DEFAULT(0), DATUM datetime NULL,
 CONSTRAINT PK_KufKifKartica PRIMARY KEY(TIP,TIPOBJ,SIFOBJ,DIO,RBR));
GO

-- ===================== Dokumenta, migracija i proizvodnja (starije tabele) =====================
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
