SCRIPT
1
-- Sadržaj baze Settings: tipovi dokumenata koje robno poslovanje nudi (StartupRepository, DlgTipDokumenta).
-- Tip 7 (ULMAT) dodaje TransferDocumentSettings.
INSERT dbo.Dokumenta(TIPPROMETA,TIPDOKU,KRATAKOPIS,OPIS)
SELECT p.TIPPROMETA, d.TIPDOKU, d.KRATAKOPIS, d.OPIS
FROM (VALUES('ROBNOMP'),('ROBNOVP')) p(TIPPROMETA)
CROSS JOIN (VALUES
 (0,'PS',N'Početno stanje'),(1,'KALK',N'Kalkulacija'),(2,'ULAZ',N'Ulaz/prenos'),(3,'POVK',N'Povrat od kupca'),
 (4,'VISAK',N'Višak'),(5,'ULPRO',N'Ulaz iz proizvodnje'),(6,'ULOBJ',N'Ulaz iz objekta'),(21,'PKALK',N'Predkalkulacija'),
 (51,'PREN',N'Prenos'),(52,'OTPIS',N'Otpis'),(53,'POVD',N'Povrat dobavljaču'),(54,'PRENI',N'Prenos isti tip'),
 (55,'RELOK',N'Relokacija'),(56,'POVPRO',N'Povrat u proizvodnju'),(101,'RAC',N'Račun / otpremnica'),(102,'PRED',N'Predračun'),
 (103,'RACO',N'Račun / otpremnica'),(110,'IRAC',N'Interni račun'),(111,'IFAK',N'Interna faktura'),(122,'PON',N'Ponuda'),
 (132,'NAR',N'Narudžba')) d(TIPDOKU,KRATAKOPIS,OPIS);
GO
INSERT dbo.Dokumenta(TIPPROMETA,TIPDOKU,KRATAKOPIS,OPIS) VALUES
 ('NIVELACMP',30,'NIV',N'Nivelacija cijena'),('NIVELACMP',31,'RABAT',N'Odobreni rabat / promjena cijene'),
 ('NIVELACVP',30,'NIV',N'Nivelacija cijena'),('NIVELACVP',31,'RABAT',N'Odobreni rabat / promjena cijene'),
 ('POPISMP',101,'POPIS',N'Popis robe'),('POPISVP',101,'POPIS',N'Popis robe');
GO
