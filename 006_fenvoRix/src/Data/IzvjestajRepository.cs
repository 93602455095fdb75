/*
 * Builds and runs one of several fixed SQL Server reports over goods stock and goods movement
 * tables, and returns the rows as a DataTable. The caller picks a report by a kind string, and a
 * switch maps it to a query text. The same eight parameters are then bound whichever query was
 * chosen, and each query uses only the ones it names. Snapshot reports read current quantities
 * from RobaKolicina. Movement reports read RobaKartica lines joined to their RobaDokument header,
 * where MULT>0 marks an inbound line and MULT<0 an outbound one. Each call opens and disposes its
 * own connection, so an instance keeps nothing but the connection string.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Threading.Tasks;

namespace FinansWpf.Data
{
    /// <summary>
    /// abcxyz counts only posted outbound lines. It ranks items by turnover, highest first, with
    /// the code breaking ties. An item is A while the turnover of the items ranked above it is
    /// under 80% of the total, B while under 95%, and otherwise C; a zero total makes every item C.
    /// Example: turnovers 70, 20 and 10 give shares before each item of 0, 0.7 and 0.9, so the
    /// classes are A, A and B. marzadobavljac takes each item's supplier from its newest inbound
    /// document with a positive KOMITID, with no date or item-range filter, and then sums sales per
    /// that supplier.
    /// </summary>
    public sealed class IzvjestajRepository
    {
        /// <summary>
        /// Connection string handed to a new SqlConnection on every call; it is not checked here.
        /// </summary>
        private readonly string _cs;
        /// <summary>
        /// Only stores the string, so a null or malformed value shows up only once
        /// DajIzvjestajAsync uses it.
        /// </summary>
        public IzvjestajRepository(string cs) { _cs = cs; }

        public async Task<DataTable> DajIzvjestajAsync(string vrsta, DateTime od, DateTime doDatuma, bool cijelaFirma,
            string tipObj, int sifObj, bool sveSifre, int sifraOd, int sifraDo)
        {
            // Object filter spliced only into the $@ queries; the verbatim queries repeat the same
            // predicate with their own alias. It names alias rk, so it fits only queries where
            // RobaKartica is aliased rk. With @firma=1 every row passes and @tipObj and @sifObj
            // have no effect.
            string objF = "(@firma=1 OR (rk.TIPOBJ=@tipObj AND rk.SIFOBJ=@sifObj))";
            // Item code range, inclusive at both ends: @sod=100 and @sdo=200 keep codes 100 and
            // 200. A range whose @sod is greater than @sdo matches nothing unless @sve=1.
            string robF = "(@sve=1 OR rk.SIFROB BETWEEN @sod AND @sdo)";
            // Half-open day range: @do arrives as midnight of the end day, DATEADD moves it to the
            // next midnight, and '<' keeps any time on the end day while excluding the next day.
            // The queries built from this fragment add no KNJIZENO condition, unlike kartica,
            // stanjenadan, abcxyz and kontrolazalihe, so they take joined documents whatever
            // KNJIZENO holds.
            string datF = "rd.DATUM >= @od AND rd.DATUM < DATEADD(day,1,@do)";

            // An unknown kind throws ArgumentOutOfRangeException here, before any connection is
            // opened. In kartica, P sums each item's posted balance before @od. M lists posted
            // lines inside the range with a running balance that starts from P and adds
            // MULT*KOLICINA in date order, then document-key order. A unions the items from both,
            // so an item with only an opening balance still appears. Q puts one opening row per
            // item (RED 0, dated @od) ahead of its movement rows (RED 1) and splits each line into
            // Ulaz or Izlaz by the sign of MULT. Example: an opening of 5, then +3, then −2 gives
            // Stanje 5, 8, 6.
            string sql = vrsta switch
            {
                "presjek" => @"
SELECT k.SIFROB AS [Šifra], r.NAZIV AS [Naziv artikla], r.JMJ AS [JMJ],
       SUM(k.KOLICINA) AS [Zaliha],
       CASE WHEN SUM(k.KOLICINA)=0 THEN 0 ELSE SUM(k.KOLICINA*k.NC)/NULLIF(SUM(k.KOLICINA),0) END AS [Prosj. NC],
       SUM(k.KOLICINA*k.NC) AS [Nabavna vrijednost],
       SUM(k.KOLICINA*k.CIJENA) AS [Prodajna vrijednost]
FROM RobaKolicina k INNER JOIN Robe r ON r.SIFROB=k.SIFROB
WHERE (@firma=1 OR (k.TIPOBJ=@tipObj AND k.SIFOBJ=@sifObj))
  AND (@sve=1 OR k.SIFROB BETWEEN @sod AND @sdo)
GROUP BY k.SIFROB,r.NAZIV,r.JMJ ORDER BY k.SIFROB;",

                "lager" => @"
SELECT k.SIFROB AS [Šifra], MAX(r.BARKOD) AS [Barkod], MAX(r.NAZIV) AS [Naziv artikla], MAX(r.JMJ) AS [JMJ],
       SUM(k.KOLICINA) AS [Stanje],
       CASE WHEN SUM(k.KOLICINA)=0 THEN 0 ELSE SUM(k.KOLICINA*k.NC)/NULLIF(SUM(k.KOLICINA),0) END AS [NC],
       CASE WHEN SUM(k.KOLICINA)=0 THEN 0 ELSE SUM(k.KOLICINA*k.CIJENA)/NULLIF(SUM(k.KOLICINA),0) END AS [Prodajna cijena],
       SUM(k.KOLICINA*k.NC) AS [Vrijednost NC],
       SUM(k.KOLICINA*k.CIJENA) AS [Prodajna vrijednost],
       MAX(r.MINKOL) AS [Min. zaliha]
FROM RobaKolicina k INNER JOIN Robe r ON r.SIFROB=k.SIFROB
WHERE (@firma=1 OR (k.TIPOBJ=@tipObj AND k.SIFOBJ=@sifObj))
  AND (@sve=1 OR k.SIFROB BETWEEN @sod AND @sdo)
GROUP BY k.SIFROB
ORDER BY MAX(r.NAZIV);",

                "stanjenadan" => @"
SELECT rk.SIFROB AS [Šifra], MAX(r.BARKOD) AS [Barkod], MAX(r.NAZIV) AS [Naziv artikla], MAX(r.JMJ) AS [JMJ],
       SUM(rk.MULT*rk.KOLICINA) AS [Stanje na dan],
       SUM(rk.MULT*ROUND(rk.KOLICINA*rk.NC,2)) AS [Vrijednost NC],
       SUM(rk.MULT*ROUND(rk.KOLICINA*rk.CIJENA,2)) AS [Prodajna vrijednost]
FROM RobaKartica rk
INNER JOIN RobaDokument rd ON rd.TIPOBJ=rk.TIPOBJ AND rd.SIFOBJ=rk.SIFOBJ AND rd.TIPDOK=rk.TIPDOK AND rd.BRDOK=rk.BRDOK
INNER JOIN Robe r ON r.SIFROB=rk.SIFROB
WHERE ISNULL(rd.KNJIZENO,0)<>0 AND rd.DATUM < DATEADD(day,1,@do)
  AND (@firma=1 OR (rk.TIPOBJ=@tipObj AND rk.SIFOBJ=@sifObj))
  AND (@sve=1 OR rk.SIFROB BETWEEN @sod AND @sdo)
GROUP BY rk.SIFROB
HAVING ABS(SUM(rk.MULT*rk.KOLICINA)) > 0.0000001
ORDER BY MAX(r.NAZIV);",

                "kartica" => @"
WITH P AS (
 SELECT rk.SIFROB,SUM(rk.MULT*rk.KOLICINA) POC
 FROM RobaKartica rk
 JOIN RobaDokument rd ON rd.TIPOBJ=rk.TIPOBJ AND rd.SIFOBJ=rk.SIFOBJ AND rd.TIPDOK=rk.TIPDOK AND rd.BRDOK=rk.BRDOK
 WHERE ISNULL(rd.KNJIZENO,0)<>0 AND rd.DATUM<@od
 AND (@firma=1 OR (rk.TIPOBJ=@tipObj AND rk.SIFOBJ=@sifObj))
 AND (@sve=1 OR rk.SIFROB BETWEEN @sod AND @sdo)
 GROUP BY rk.SIFROB
), M AS (
 SELECT rd.DATUM,rk.TIPOBJ,rk.SIFOBJ,rk.TIPDOK,rk.BRDOK,rk.RBR,rk.SIFROB,r.NAZIV,r.JMJ,
 rk.MULT,rk.KOLICINA,rk.NC,rk.CIJENA,rk.RABAT,ISNULL(k.NAZ1,'') KOMITENT,
 ISNULL(p.POC,0)+SUM(rk.MULT*rk.KOLICINA) OVER(PARTITION BY rk.SIFROB ORDER BY rd.DATUM,rk.TIPOBJ,rk.SIFOBJ,rk.TIPDOK,rk.BRDOK,rk.RBR ROWS UNBOUNDED PRECEDING) STANJE
 FROM RobaKartica rk
 JOIN RobaDokument rd ON rd.TIPOBJ=rk.TIPOBJ AND rd.SIFOBJ=rk.SIFOBJ AND rd.TIPDOK=rk.TIPDOK AND rd.BRDOK=rk.BRDOK
 JOIN Robe r ON r.SIFROB=rk.SIFROB
 LEFT JOIN P p ON p.SIFROB=rk.SIFROB
 LEFT JOIN Komitenti k ON k.TIP=rd.TIPKOM AND k.SIFRA=rd.KOMITID
 WHERE ISNULL(rd.KNJIZENO,0)<>0 AND rd.DATUM>=@od AND rd.DATUM<DATEADD(day,1,@do)
 AND (@firma=1 OR (rk.TIPOBJ=@tipObj AND rk.SIFOBJ=@sifObj))
 AND (@sve=1 OR rk.SIFROB BETWEEN @sod AND @sdo)
), A AS (SELECT SIFROB FROM P UNION SELECT SIFROB FROM M), Q AS (
 SELECT a.SIFROB, r.NAZIV,r.JMJ,@od DATUM,0 RED,N'DONOS SALDA PRIJE DATUMA OD' DOKUMENT,N'' KOMITENT,
 CAST(NULL AS float) ULAZ,CAST(NULL AS float) IZLAZ,CAST(NULL AS float) NC,CAST(NULL AS float) CIJENA,CAST(NULL AS float) RABAT,ISNULL(p.POC,0) STANJE,
 CAST('' AS char(1)) TIPOBJ,0 SIFOBJ,0 TIPDOK,0 BRDOK,0 RBR
 FROM A a JOIN Robe r ON r.SIFROB=a.SIFROB LEFT JOIN P p ON p.SIFROB=a.SIFROB
 UNION ALL
 SELECT SIFROB,NAZIV,JMJ,DATUM,1,CONCAT(TIPOBJ,SIFOBJ,' / ',TIPDOK,'-',BRDOK),KOMITENT,
 CASE WHEN MULT>0 THEN KOLICINA ELSE NULL END,CASE WHEN MULT<0 THEN KOLICINA ELSE NULL END,
 NC,CIJENA,RABAT,STANJE,TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR FROM M
)
SELECT SIFROB [Šifra],NAZIV [Naziv artikla],JMJ,DATUM [Datum],DOKUMENT [Dokument],KOMITENT [Komitent],
 ULAZ [Ulaz],IZLAZ [Izlaz],NC,CIJENA [Cijena],RABAT [Rabat %],STANJE [Stanje]
FROM Q ORDER BY SIFROB,DATUM,RED,TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR;",

                "abcxyz" => @"
DECLARE @n int = DATEDIFF(month,DATEFROMPARTS(YEAR(@od),MONTH(@od),1),DATEFROMPARTS(YEAR(@do),MONTH(@do),1))+1;
WITH M AS (
    SELECT rk.SIFROB, DATEFROMPARTS(YEAR(rd.DATUM),MONTH(rd.DATUM),1) AS MJESEC,
           SUM(rk.KOLICINA) AS KOL, SUM(ROUND(rk.KOLICINA*rk.CIJENA,2)) AS PROMET
    FROM RobaKartica rk
    INNER JOIN RobaDokument rd ON rd.TIPOBJ=rk.TIPOBJ AND rd.SIFOBJ=rk.SIFOBJ AND rd.TIPDOK=rk.TIPDOK AND rd.BRDOK=rk.BRDOK
    WHERE ISNULL(rd.KNJIZENO,0)<>0 AND rk.MULT<0 AND rd.DATUM>=@od AND rd.DATUM<DATEADD(day,1,@do)
      AND (@firma=1 OR (rk.TIPOBJ=@tipObj AND rk.SIFOBJ=@sifObj))
      AND (@sve=1 OR rk.SIFROB BETWEEN @sod AND @sdo)
    GROUP BY rk.SIFROB,DATEFROMPARTS(YEAR(rd.DATUM),MONTH(rd.DATUM),1)
), A AS (
    SELECT SIFROB,SUM(KOL) KOL,SUM(PROMET) PROMET,SUM(KOL*KOL) SUMKV
    FROM M GROUP BY SIFROB
), R AS (
    SELECT A.*,
           SUM(PROMET) OVER() UKPROMET,
           SUM(PROMET) OVER(ORDER BY PROMET DESC,SIFROB ROWS UNBOUNDED PRECEDING) KUM,
           CASE WHEN @n<=1 OR KOL=0 THEN 0 ELSE
                SQRT(CASE WHEN (SUMKV-(KOL*KOL)/@n)/(@n-1)<0 THEN 0 ELSE (SUMKV-(KOL*KOL)/@n)/(@n-1) END)/(KOL/@n) END AS CV
    FROM A
), C AS (
    SELECT R.*,
       CASE WHEN UKPROMET=0 THEN 'C' WHEN (KUM-PROMET)/UKPROMET < 0.80 THEN 'A' WHEN (KUM-PROMET)/UKPROMET < 0.95 THEN 'B' ELSE 'C' END ABC,
       CASE WHEN CV<=0.50 THEN 'X' WHEN CV<=1.00 THEN 'Y' ELSE 'Z' END XYZ
    FROM R
)
SELECT C.SIFROB AS [Šifra], r.NAZIV AS [Naziv artikla], r.JMJ AS [JMJ],
       C.KOL AS [Izlaz količina], C.PROMET AS [Promet],
       CASE WHEN C.UKPROMET=0 THEN 0 ELSE C.PROMET/C.UKPROMET*100 END AS [Udio %],
       C.ABC AS [ABC], C.XYZ AS [XYZ], C.ABC+C.XYZ AS [Klasa],
       C.CV AS [Koef. varijacije]
FROM C INNER JOIN Robe r ON r.SIFROB=C.SIFROB
ORDER BY C.ABC,C.XYZ,C.PROMET DESC;",

                // ----- KARTICNE ANALITIKE -----
                "sumarni" => $@"
SELECT COUNT(DISTINCT CONCAT(rk.TIPOBJ,'/',rk.SIFOBJ,'/',rk.TIPDOK,'/',rk.BRDOK)) AS [Broj dokumenata],
       SUM(CASE WHEN rk.MULT>0 THEN rk.KOLICINA ELSE 0 END) AS [Ulaz količina],
       SUM(CASE WHEN rk.MULT<0 THEN rk.KOLICINA ELSE 0 END) AS [Izlaz količina],
       SUM(CASE WHEN rk.MULT>0 THEN ROUND(rk.KOLICINA*rk.CIJENA,2) ELSE 0 END) AS [Ulaz vrijednost],
       SUM(CASE WHEN rk.MULT<0 THEN ROUND(rk.KOLICINA*rk.CIJENA,2) ELSE 0 END) AS [Izlaz vrijednost],
       SUM(rk.MULT*ROUND(rk.KOLICINA*rk.CIJENA,2)) AS [Saldo vrijednost]
FROM RobaKartica rk INNER JOIN RobaDokument rd ON rd.TIPOBJ=rk.TIPOBJ AND rd.SIFOBJ=rk.SIFOBJ AND rd.TIPDOK=rk.TIPDOK AND rd.BRDOK=rk.BRDOK
WHERE {datF} AND {objF} AND {robF};",

                "prometartikli" => $@"
SELECT rk.SIFROB AS [Šifra], MAX(r.NAZIV) AS [Naziv artikla], MAX(r.JMJ) AS [JMJ],
       SUM(CASE WHEN rk.MULT>0 THEN rk.KOLICINA ELSE 0 END) AS [Ulaz kol.],
       SUM(CASE WHEN rk.MULT<0 THEN rk.KOLICINA ELSE 0 END) AS [Izlaz kol.],
       SUM(rk.MULT*rk.KOLICINA) AS [Saldo kol.],
       SUM(CASE WHEN rk.MULT>0 THEN ROUND(rk.KOLICINA*rk.CIJENA,2) ELSE 0 END) AS [Ulaz vrijednost],
       SUM(CASE WHEN rk.MULT<0 THEN ROUND(rk.KOLICINA*rk.CIJENA,2) ELSE 0 END) AS [Izlaz vrijednost]
FROM RobaKartica rk INNER JOIN RobaDokument rd ON rd.TIPOBJ=rk.TIPOBJ AND rd.SIFOBJ=rk.SIFOBJ AND rd.TIPDOK=rk.TIPDOK AND rd.BRDOK=rk.BRDOK
INNER JOIN Robe r ON r.SIFROB=rk.SIFROB
WHERE {datF} AND {objF} AND {robF}
GROUP BY rk.SIFROB ORDER BY rk.SIFROB;",

                "grupe" => $@"
SELECT r.ASORTIMAN AS [Šifra grupe], ISNULL(MAX(a.NAZIV),'(bez grupe)') AS [Asortiman],
       SUM(CASE WHEN rk.MULT<0 THEN rk.KOLICINA ELSE 0 END) AS [Prodana količina],
       SUM(CASE WHEN rk.MULT<0 THEN ROUND(rk.KOLICINA*rk.CIJENA,2) ELSE 0 END) AS [Prodajna vrijednost],
       SUM(CASE WHEN rk.MULT<0 THEN ROUND(rk.KOLICINA*rk.NC,2) ELSE 0 END) AS [Nabavna vrijednost],
       SUM(CASE WHEN rk.MULT<0 THEN ROUND(rk.KOLICINA*(rk.CIJENA-rk.NC),2) ELSE 0 END) AS [Marža]
FROM RobaKartica rk INNER JOIN RobaDokument rd ON rd.TIPOBJ=rk.TIPOBJ AND rd.SIFOBJ=rk.SIFOBJ AND rd.TIPDOK=rk.TIPDOK AND rd.BRDOK=rk.BRDOK
INNER JOIN Robe r ON r.SIFROB=rk.SIFROB LEFT JOIN Asortimani a ON a.SIFASORT=r.ASORTIMAN
WHERE {datF} AND {objF} AND {robF}
GROUP BY r.ASORTIMAN ORDER BY r.ASORTIMAN;",

                "prodajadetaljno" => $@"
SELECT rk.SIFROB AS [Šifra], MAX(r.NAZIV) AS [Naziv artikla], MAX(r.JMJ) AS [JMJ],
       SUM(CASE WHEN rk.MULT<0 THEN rk.KOLICINA ELSE 0 END) AS [Količina],
       SUM(CASE WHEN rk.MULT<0 THEN ROUND(rk.KOLICINA*rk.CIJENA,2) ELSE 0 END) AS [Iznos],
       CASE WHEN SUM(CASE WHEN rk.MULT<0 THEN rk.KOLICINA ELSE 0 END)=0 THEN 0 ELSE
       SUM(CASE WHEN rk.MULT<0 THEN ROUND(rk.KOLICINA*rk.CIJENA,2) ELSE 0 END)/NULLIF(SUM(CASE WHEN rk.MULT<0 THEN rk.KOLICINA ELSE 0 END),0) END AS [Prosj. cijena]
FROM RobaKartica rk INNER JOIN RobaDokument rd ON rd.TIPOBJ=rk.TIPOBJ AND rd.SIFOBJ=rk.SIFOBJ AND rd.TIPDOK=rk.TIPDOK AND rd.BRDOK=rk.BRDOK
INNER JOIN Robe r ON r.SIFROB=rk.SIFROB
WHERE {datF} AND {objF} AND {robF} AND rk.MULT<0
GROUP BY rk.SIFROB ORDER BY [Iznos] DESC;",

                "top100" => $@"
SELECT TOP 100 rk.SIFROB AS [Šifra], MAX(r.NAZIV) AS [Naziv artikla], MAX(r.JMJ) AS [JMJ],
       SUM(rk.KOLICINA) AS [Količina], SUM(ROUND(rk.KOLICINA*rk.CIJENA,2)) AS [Iznos]
FROM RobaKartica rk INNER JOIN RobaDokument rd ON rd.TIPOBJ=rk.TIPOBJ AND rd.SIFOBJ=rk.SIFOBJ AND rd.TIPDOK=rk.TIPDOK AND rd.BRDOK=rk.BRDOK
INNER JOIN Robe r ON r.SIFROB=rk.SIFROB
WHERE {datF} AND {objF} AND {robF} AND rk.MULT<0
GROUP BY rk.SIFROB ORDER BY [Iznos] DESC;",

                "neprodaju" => @"
SELECT r.SIFROB AS [Šifra],r.NAZIV AS [Naziv artikla],r.JMJ AS [JMJ],
       ISNULL(SUM(k.KOLICINA),0) AS [Trenutna zaliha]
FROM Robe r LEFT JOIN RobaKolicina k ON k.SIFROB=r.SIFROB AND (@firma=1 OR (k.TIPOBJ=@tipObj AND k.SIFOBJ=@sifObj))
WHERE (@sve=1 OR r.SIFROB BETWEEN @sod AND @sdo)
AND NOT EXISTS(SELECT 1 FROM RobaKartica rk INNER JOIN RobaDokument rd ON rd.TIPOBJ=rk.TIPOBJ AND rd.SIFOBJ=rk.SIFOBJ AND rd.TIPDOK=rk.TIPDOK AND rd.BRDOK=rk.BRDOK
               WHERE rk.SIFROB=r.SIFROB AND rk.MULT<0 AND rd.DATUM>=@od AND rd.DATUM<DATEADD(day,1,@do)
                 AND (@firma=1 OR (rk.TIPOBJ=@tipObj AND rk.SIFOBJ=@sifObj)))
GROUP BY r.SIFROB,r.NAZIV,r.JMJ ORDER BY r.NAZIV;",

                "negativne" => @"
SELECT k.SIFROB AS [Šifra],MAX(r.NAZIV) AS [Naziv artikla],MAX(r.JMJ) AS [JMJ],SUM(k.KOLICINA) AS [Zaliha]
FROM RobaKolicina k INNER JOIN Robe r ON r.SIFROB=k.SIFROB
WHERE (@firma=1 OR (k.TIPOBJ=@tipObj AND k.SIFOBJ=@sifObj)) AND (@sve=1 OR k.SIFROB BETWEEN @sod AND @sdo)
GROUP BY k.SIFROB HAVING SUM(k.KOLICINA)<0 ORDER BY [Zaliha];",

                "minimum" => @"
SELECT k.SIFROB AS [Šifra],MAX(r.NAZIV) AS [Naziv artikla],MAX(r.JMJ) AS [JMJ],SUM(k.KOLICINA) AS [Zaliha],MAX(r.MINKOL) AS [Min. zaliha],
       SUM(k.KOLICINA)-MAX(r.MINKOL) AS [Razlika]
FROM RobaKolicina k INNER JOIN Robe r ON r.SIFROB=k.SIFROB
WHERE (@firma=1 OR (k.TIPOBJ=@tipObj AND k.SIFOBJ=@sifObj)) AND (@sve=1 OR k.SIFROB BETWEEN @sod AND @sdo) AND r.MINKOL>0
GROUP BY k.SIFROB HAVING SUM(k.KOLICINA)<MAX(r.MINKOL) ORDER BY [Razlika];",

                "marzadobavljac" => $@"
WITH zadnji AS (
 SELECT rk.SIFROB,rd.KOMITID,ROW_NUMBER() OVER(PARTITION BY rk.SIFROB ORDER BY rd.DATUM DESC,rd.BRDOK DESC) rn
 FROM RobaKartica rk INNER JOIN RobaDokument rd ON rd.TIPOBJ=rk.TIPOBJ AND rd.SIFOBJ=rk.SIFOBJ AND rd.TIPDOK=rk.TIPDOK AND rd.BRDOK=rk.BRDOK
 WHERE rk.MULT>0 AND rd.KOMITID>0 AND {objF}
), prod AS (
 SELECT rk.SIFROB,SUM(rk.KOLICINA) kol,SUM(ROUND(rk.KOLICINA*rk.CIJENA,2)) prod,SUM(ROUND(rk.KOLICINA*rk.NC,2)) nab
 FROM RobaKartica rk INNER JOIN RobaDokument rd ON rd.TIPOBJ=rk.TIPOBJ AND rd.SIFOBJ=rk.SIFOBJ AND rd.TIPDOK=rk.TIPDOK AND rd.BRDOK=rk.BRDOK
 WHERE rk.MULT<0 AND {datF} AND {objF} AND {robF} GROUP BY rk.SIFROB)
SELECT ISNULL(k.NAZ1,'(nepoznat dobavljač)') AS [Dobavljač],SUM(p.kol) AS [Količina],SUM(p.prod) AS [Prodajna vrijednost],SUM(p.nab) AS [Nabavna vrijednost],SUM(p.prod-p.nab) AS [Marža]
FROM prod p LEFT JOIN zadnji z ON z.SIFROB=p.SIFROB AND z.rn=1 LEFT JOIN Komitenti k ON k.SIFRA=z.KOMITID AND k.TIP='K'
GROUP BY k.NAZ1 ORDER BY [Prodajna vrijednost] DESC;",

                "nabavkadobavljac" => $@"
SELECT ISNULL(k.NAZ1,'(bez dobavljača)') AS [Dobavljač],COUNT(DISTINCT CONCAT(rk.TIPOBJ,'/',rk.SIFOBJ,'/',rk.TIPDOK,'/',rk.BRDOK)) AS [Broj dokumenata],
       SUM(ROUND(rk.KOLICINA*rk.FC,2)) AS [Fakturno],SUM(ROUND(rk.KOLICINA*rk.CIJENA,2)) AS [Prodajna vrijednost]
FROM RobaKartica rk INNER JOIN RobaDokument rd ON rd.TIPOBJ=rk.TIPOBJ AND rd.SIFOBJ=rk.SIFOBJ AND rd.TIPDOK=rk.TIPDOK AND rd.BRDOK=rk.BRDOK
LEFT JOIN Komitenti k ON k.TIP=rd.TIPKOM AND k.SIFRA=rd.KOMITID
WHERE rk.MULT>0 AND {datF} AND {objF} AND {robF}
GROUP BY k.NAZ1 ORDER BY [Fakturno] DESC;",

                // ----- DIJAGNOSTIKA LAGER/KARTICA -----
                "kontrolazalihe" => @"
WITH L AS (
 SELECT TIPOBJ,SIFOBJ,SIFROB,SUM(KOLICINA) KOL FROM dbo.RobaKolicina
 WHERE TIPOBJ IN ('M','V') AND (@firma=1 OR (TIPOBJ=@tipObj AND SIFOBJ=@sifObj))
 AND (@sve=1 OR SIFROB BETWEEN @sod AND @sdo)
 GROUP BY TIPOBJ,SIFOBJ,SIFROB
), K AS (
 SELECT k.TIPOBJ,k.SIFOBJ,k.SIFROB,SUM(k.MULT*k.KOLICINA) KOL
 FROM dbo.RobaKartica k JOIN dbo.RobaDokument d ON d.TIPOBJ=k.TIPOBJ AND d.SIFOBJ=k.SIFOBJ AND d.TIPDOK=k.TIPDOK AND d.BRDOK=k.BRDOK
 WHERE ISNULL(d.KNJIZENO,0)<>0 AND k.TIPOBJ IN ('M','V')
 AND (@firma=1 OR (k.TIPOBJ=@tipObj AND k.SIFOBJ=@sifObj)) AND (@sve=1 OR k.SIFROB BETWEEN @sod AND @sdo)
 GROUP BY k.TIPOBJ,k.SIFOBJ,k.SIFROB
)
SELECT COALESCE(l.TIPOBJ,k.TIPOBJ) [Tip objekta],COALESCE(l.SIFOBJ,k.SIFOBJ) [Objekat],
 COALESCE(l.SIFROB,k.SIFROB) [Šifra],ISNULL(r.NAZIV,'') [Naziv artikla],
 ISNULL(l.KOL,0) [Lager količina],ISNULL(k.KOL,0) [Kartica količina],ISNULL(l.KOL,0)-ISNULL(k.KOL,0) [Razlika količina],
 CASE WHEN l.SIFROB IS NULL THEN N'NEMA REDA LAGERA' WHEN ABS(ISNULL(l.KOL,0)-ISNULL(k.KOL,0))>0.0005 THEN N'ODSTUPANJE' ELSE N'SLAŽE SE' END [Kontrola]
FROM L l FULL OUTER JOIN K k ON l.TIPOBJ=k.TIPOBJ AND l.SIFOBJ=k.SIFOBJ AND l.SIFROB=k.SIFROB
LEFT JOIN dbo.Robe r ON r.SIFROB=COALESCE(l.SIFROB,k.SIFROB)
ORDER BY ABS(ISNULL(l.KOL,0)-ISNULL(k.KOL,0)) DESC,COALESCE(l.TIPOBJ,k.TIPOBJ),COALESCE(l.SIFOBJ,k.SIFOBJ),COALESCE(l.SIFROB,k.SIFROB);",

                "rabati" => $@"
SELECT rd.DATUM AS [Datum],rk.TIPOBJ AS [Obj.],rk.SIFOBJ AS [Objekat],rk.TIPDOK AS [Tip dok.],rk.BRDOK AS [Broj dok.],
       rk.SIFROB AS [Šifra],MAX(r.NAZIV) AS [Naziv],MAX(rk.RABAT) AS [Rabat %],SUM(ROUND(rk.KOLICINA*rk.CIJENA,2)) AS [Vrijednost]
FROM RobaKartica rk INNER JOIN RobaDokument rd ON rd.TIPOBJ=rk.TIPOBJ AND rd.SIFOBJ=rk.SIFOBJ AND rd.TIPDOK=rk.TIPDOK AND rd.BRDOK=rk.BRDOK
INNER JOIN Robe r ON r.SIFROB=rk.SIFROB
WHERE ABS(ISNULL(rk.RABAT,0))>0.00001 AND {datF} AND {objF} AND {robF}
GROUP BY rd.DATUM,rk.TIPOBJ,rk.SIFOBJ,rk.TIPDOK,rk.BRDOK,rk.SIFROB ORDER BY rd.DATUM,rk.BRDOK;",

                _ => throw new ArgumentOutOfRangeException(nameof(vrsta), vrsta, "Nepoznata vrsta izvještaja")
            };

            // Filled by Load below; its columns take their names from the bracketed aliases of the
            // chosen query.
            var dt = new DataTable();
            // A fresh connection per call, disposed asynchronously when the method leaves scope,
            // including when the query throws.
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            // All eight parameters are bound below for every kind, even when the chosen query
            // references only some of them.
            await using var cmd = new SqlCommand(sql, cn);
            // .Date drops the time, so the '< next day' comparison covers whole days at both ends
            // of the range.
            cmd.Parameters.AddWithValue("@od", od.Date);
            cmd.Parameters.AddWithValue("@do", doDatuma.Date);
            // Flags are sent as 0 or 1 because the queries test @firma=1 and @sve=1.
            cmd.Parameters.AddWithValue("@firma", cijelaFirma ? 1 : 0);
            // A null object type is replaced with an empty string so the parameter always carries
            // a value; with @firma=1 it is not consulted.
            cmd.Parameters.AddWithValue("@tipObj", tipObj ?? "");
            cmd.Parameters.AddWithValue("@sifObj", sifObj);
            cmd.Parameters.AddWithValue("@sve", sveSifre ? 1 : 0);
            // Both code bounds are sent even when @sve=1 makes them irrelevant.
            cmd.Parameters.AddWithValue("@sod", sifraOd);
            cmd.Parameters.AddWithValue("@sdo", sifraDo);
            // The reader is disposed after Load has consumed it.
            await using var r = await cmd.ExecuteReaderAsync();
            // Load copies every row of the result into dt and builds its columns from the reader's
            // schema, so an empty result gives a table with columns but no rows.
            dt.Load(r);
            return dt;
        }
    }
}
