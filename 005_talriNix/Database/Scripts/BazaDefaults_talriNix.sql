SCRIPT
1
-- Podrazumijevane postavke nove firme. Godinu, opis i verziju upisuje DatabaseInstallerService.
INSERT dbo.Podesenja(KONTOKUP,KONTODOB,EUR_VALUTA) VALUES('2110','4320',1.95583);
GO
-- Konta automatskog knjiženja (iste šifre i konta kao AutoPostingSettingsService).
INSERT dbo.PodesenjaAutomatskogKnjizenja(sifra,konto,opis) VALUES
(1,'1330',N'Roba u prodavnici'),(2,'2700',N'Pretporez po ulaznom računu (UL-DUG1)'),
(3,'5',N'Protukonto za pretporez po ulaznom računu (UL-POT1)'),(4,'4320',N'Obaveze prema dobavljaču (opciono)'),
(5,'1371',N'Razlika u cijeni (RUC) u prodavnici'),(6,'1380',N'Ukalkulisani PDV'),(7,'4928',N'Zavisni troškovi po ulaznoj fakturi'),
(8,'2051',N'Prelazna blagajna'),(9,'6010',N'Prihodi od prodaje na malo'),(10,'6012',N'Prihodi od prodaje na veliko'),
(11,'4700',N'Obaveze za PDV po prodaji na malo'),(12,'4700',N'Obaveze za PDV po prodaji na veliko'),
(13,'5010',N'Nabavna vrijednost prodate robe'),(14,'1309',N'Nabavna vrijednost robe u prodavnici (za prenose)'),
(15,'2110',N'Obaveze kupaca- kupci (opciono)'),(16,'1340',N'Roba u veleprodaji'),(17,'4700',N'Realizovani PDV'),
(18,'5',N'Troškovi'),(19,'5',N'Troškovi (PDV INT FAK)'),(20,'1010',N'Troškovi za nabavku materijala'),
(21,'2700',N'Pretporez za nabavku materijala'),(22,'5110',N'Materijal u proizvodnji'),(23,'6110',N'Prihodi od prodaje usluga/proizvoda'),
(24,'4700',N'Obaveze za PDV po prodaji proizvoda/usluga'),(25,'110',N'Proizvodnja u toku'),(26,'120',N'Gotovi proizvodi'),
(27,'121',N'Proizvodi u prodaji (prodavnici)'),(28,'122',N'RUC od proizvoda'),(29,'5961',N'Troškovi proizvodnje'),
(30,'2',N'Primljenim avansima od kupca'),(31,'5',N'PDV po primljenim avansima'),(32,'5011',N'Trošak robe'),
(33,'6120',N'Prihodi od usluga'),(34,'110',N'Nedovršena proizvodnja'),(35,'5950',N'Proizvodnja u toku'),
(36,'5960',N'Smanj. proizvodnja u toku'),(37,'5950',N'Povećanje zalihe GP'),(38,'341000',N'Dobit tekuće godine'),
(39,'511300',N'Troškovi otpisa materijala'),(40,'2710',N'Uvozni pretporez / PDV po JCI'),
(41,'4822',N'Obaveza za carinu i carinske dažbine'),(42,'4840',N'Obaveza za PDV koji se plaća pri uvozu');
GO
