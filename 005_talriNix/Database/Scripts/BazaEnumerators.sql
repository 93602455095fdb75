SCRIPT
1
-- Šifarnici koje program čita kao stalne liste, sa vrijednostima na koje se kod poziva.
INSERT dbo.TipKomitenta(TIP,OPIS,KOMITENTZAKUF,OBJEKATZAKUF) VALUES
('-',N'Nepoznat/Gotovinska prodaja','N','N'),('A',N'Analitika ostala (za finansije)','N','N'),('B',N'Blagajna','N','N'),
('C',N'Centrala','N','Y'),('D',N'Proizvođači','N','N'),('E',N'Analitika automatskog knjiženja','N','N'),
('F',N'Analitika za interne Fakture','Y','N'),('G',N'Skladište gotovih proizvoda','N','Y'),('H',N'Privatna lica (akcija, rabat)','N','N'),
('J',N'Tehnički pregled','N','N'),('K',N'Kupci/Dobavljači','Y','N'),('M',N'Maloprodajni objekat','N','Y'),
('N',N'Blagajnički komitent','N','N'),('O',N'Osnovno sredstvo','N','N'),('P',N'Proizvodnja','N','N'),
('R',N'Radna jedinica','N','N'),('S',N'Skladište materijala','N','Y'),('T',N'Skladište inventara','N','Y'),
('U',N'Uposlenik','Y','N'),('V',N'Veleprodajni objekat','N','Y');
GO
-- Vrste faktura: U = KUF, I = KIF.
INSERT dbo.KufKifTipFakture(TIP,TIPFAK,OPIS,SKR) VALUES
('U','O',N'Ulazna faktura','URA'),('U','A',N'Avansna ulazna faktura','AVU'),('U','U',N'Uvoz (JCI)','JCI'),
('U','P',N'Paušalna naknada poljoprivredniku','PN'),
('U','R',N'Nabavka od registrovanog PDV obveznika','R'),('U','N',N'Nabavka od neregistrovanog lica','N'),('U','E',N'Uvoz usluga','E'),
('I','R',N'Isporuka registrovanom PDV obvezniku','IRA'),('I','N',N'Isporuka neregistrovanom licu','NR'),
('I','G',N'Gotovinska prodaja (maloprodaja)','MP'),('I','A',N'Primljeni avans','AVI'),
('I','V',N'Interna faktura - vanposlovna svrha','IFV'),('I','P',N'Interna faktura - poslovna svrha','IFP'),
('I','I',N'Izvoz','IZV'),('I','O',N'Oslobođeni promet','OSL');
GO
-- Vrsta fakture u KUF/KIF po tipu dokumenta (TIPULAZ) i objektu.
INSERT dbo.KufKifTipUlaznogDokumenta(TIP,TIPOBJ,TIPULAZ,TIPKUFKIF,OPIS) VALUES
('U','M',1,'O',N'Kalkulacija maloprodaje'),('U','V',1,'O',N'Kalkulacija veleprodaje'),
('I','M',101,'G',N'Maloprodajni račun'),('I','M',103,'R',N'Račun / otpremnica maloprodaje'),
('I','V',101,'R',N'Račun veleprodaje'),('I','V',103,'R',N'Račun / otpremnica veleprodaje'),
('U','C',21,'A',N'Avansna ulazna faktura'),('U','C',41,'O',N'Ulazna faktura'),('U','C',49,'O',N'Zavisni troškovi'),
('I','C',71,'A',N'Primljeni avans'),('I','C',104,'R',N'Izlazna faktura');
GO
INSERT dbo.NacinUplate(UID,Naziv,GOTOVINSKO) VALUES(1,N'Gotovina',1),(2,N'Kartica',0),(3,N'Virman',0),(4,N'Ček',0);
GO
-- Poreske tarife: 1 je prva tarifa (ZavisniTroskovi), 3 tarifa bez PDV-a.
INSERT dbo.Tarife(SIFTAR,TAR,OPIS,PPP,PPU,KONTO,KONTOOB,FISKID,TIPANAL,ANALITIKA,SYNC) VALUES
(1,'E',N'PDV 17%',17,0,'4700','4700',1,'',0,0),(3,'K',N'Bez PDV-a',0,0,'','',3,'',0,0);
GO
