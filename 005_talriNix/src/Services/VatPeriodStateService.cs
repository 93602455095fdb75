/*
 * Per-period VAT state is kept in one JSON file for each database, year, month and object. The
 * state holds a lock with a content fingerprint, details of the last UIO export and a saved return
 * snapshot. Each mutating call loads the current file, changes only its own fields and writes the
 * whole state back, so the fields set by other calls are kept. A fingerprint stored at lock time
 * is later compared with freshly loaded book rows to detect changes.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using talriNix.Models;

namespace talriNix.Services;
public static class VatPeriodStateService
{
    /// <summary>
    /// The directory is created on every access, so a first save never fails for lack of the
    /// folder.
    /// </summary>
    static string Root{get{var p=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"OBROTIA","talriNix","PDVState");Directory.CreateDirectory(p);return p;}}
    /// <summary>
    /// Any character other than a letter, a digit, '-' or '_' becomes '_', so "A B/1" becomes
    /// "A_B_1". A null input becomes an empty string.
    /// </summary>
    static string Safe(string s)=>string.Concat((s??"").Select(ch=>char.IsLetterOrDigit(ch)||ch=='-'||ch=='_'?ch:'_'));
    /// <summary>
    /// Year and month are zero-padded, so month 3 becomes "03". The database part falls back to
    /// "baza" when no firm is set.
    /// </summary>
    static string PathFor(int year,int month,string tipObj,int sifObj){var db=Safe(AppSession.Firma?.Baza??"baza");return Path.Combine(Root,$"{db}_{year:0000}{month:00}_{Safe(tipObj)}_{sifObj}.json");}
    /// <summary>
    /// A missing file, an unreadable file or a JSON null all yield a fresh state for the requested
    /// period instead of an exception.
    /// </summary>
    public static State Load(int year,int month,string tipObj,int sifObj){var p=PathFor(year,month,tipObj,sifObj);try{return File.Exists(p)?JsonSerializer.Deserialize<State>(File.ReadAllText(p))?? New(year,month,tipObj,sifObj):New(year,month,tipObj,sifObj);}catch{return New(year,month,tipObj,sifObj);}}
    static State New(int year,int month,string tipObj,int sifObj)=>new(){Database=AppSession.Firma?.Baza??"",Year=year,Month=month,TipObj=tipObj,SifObj=sifObj};
    static void Save(State s)=>File.WriteAllText(PathFor(s.Year,s.Month,s.TipObj,s.SifObj),JsonSerializer.Serialize(s,new JsonSerializerOptions{WriteIndented=true}));
    public static string ComputeFingerprint(IEnumerable<VatBookRow> kif,IEnumerable<VatBookRow> kuf){
        // Amounts are formatted with the invariant culture to two decimals and dates as yyyyMMdd.
        // This keeps the fingerprint independent of regional settings.
        string One(VatBookRow x)=>string.Join("|",x.Tip,x.TipObj,x.SifObj,x.Dio,x.Rbr,x.TipKom,x.SifKom,x.TipFak,x.BrFak,x.DatFak.ToString("yyyyMMdd"),x.Datum.ToString("yyyyMMdd"),x.Osnovica.ToString("0.00",CultureInfo.InvariantCulture),x.Pdv.ToString("0.00",CultureInfo.InvariantCulture),x.IznosSaPdv.ToString("0.00",CultureInfo.InvariantCulture),x.PdvZaOdbiti.ToString("0.00",CultureInfo.InvariantCulture),x.PdvNeOdbiti.ToString("0.00",CultureInfo.InvariantCulture));
        // Sorting by Tip, Dio and Rbr makes the hash independent of the order in which the rows
        // arrive. Rows with equal keys keep their input order.
        var seq=kif.Concat(kuf).OrderBy(x=>x.Tip).ThenBy(x=>x.Dio).ThenBy(x=>x.Rbr).Select(One);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n",seq))));
    }
    public static void Lock(int year,int month,string tipObj,int sifObj,IEnumerable<VatBookRow> kif,IEnumerable<VatBookRow> kuf){var s=Load(year,month,tipObj,sifObj);s.Locked=true;s.LockedAt=DateTime.Now;s.LockedBy=AppSession.User?.UserName??"";s.Fingerprint=ComputeFingerprint(kif,kuf);Save(s);}
    public static void Unlock(int year,int month,string tipObj,int sifObj){var s=Load(year,month,tipObj,sifObj);s.Locked=false;s.LockedAt=null;s.LockedBy="";s.Fingerprint="";Save(s);}
    /// <summary>
    /// This is true only when the period is locked, a fingerprint was stored and it differs from
    /// the current rows, with case ignored. After Unlock it is always false.
    /// </summary>
    public static bool IsChangedAfterLock(State s,IEnumerable<VatBookRow> kif,IEnumerable<VatBookRow> kuf)=>s.Locked&&!string.IsNullOrWhiteSpace(s.Fingerprint)&&!string.Equals(s.Fingerprint,ComputeFingerprint(kif,kuf),StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// If the exported file cannot be read, the hash is stored as empty, but the time and file name
    /// are still saved.
    /// </summary>
    public static void RecordUioExport(int year,int month,string tipObj,int sifObj,string path){var s=Load(year,month,tipObj,sifObj);s.LastUioExportAt=DateTime.Now;s.LastUioFile=Path.GetFileName(path);try{s.LastUioSha256=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));}catch{s.LastUioSha256="";}Save(s);}
    public static void SavePdvSnapshot(int year,int month,string tipObj,int sifObj,string returnType,PdvReturnData data){var s=Load(year,month,tipObj,sifObj);s.LastPdvSnapshotAt=DateTime.Now;s.PdvReturnType=returnType;s.PdvSnapshot=data;Save(s);}
    /// <summary>
    /// Serialized as the JSON content of one period file. PdvReturnType defaults to "Redovna", and
    /// PdvSnapshot stays null until a snapshot is saved.
    /// </summary>
    public sealed class State{public string Database{get;set;}="";public int SifObj{get;set;} public int Year{get;set;} public int Month{get;set;} public string TipObj{get;set;}="";public bool Locked{get;set;} public DateTime? LockedAt{get;set;} public string LockedBy{get;set;}="";public string Fingerprint{get;set;}="";public DateTime? LastUioExportAt{get;set;} public string LastUioFile{get;set;}="";public string LastUioSha256{get;set;}="";public DateTime? LastPdvSnapshotAt{get;set;} public string PdvReturnType{get;set;}="Redovna"; public PdvReturnData? PdvSnapshot{get;set;}}
}
