/*
 * Persists UI filter state and a recent-documents list as indented JSON in a per-user file keyed
 * to the current server and database. Load falls back to defaults when the file is missing,
 * deserializes to null or fails. Save ignores all errors. RememberDocument records the last
 * document, moves it to the front of the recent list, trims the list and saves immediately.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace FinansWpf.Services;
public sealed class UiStateSettings
{
    public string TipObj{get;set;}="V";public int SifObj{get;set;}public int TipDok{get;set;}=-1;public int Status{get;set;}
    public DateTime OdDatuma{get;set;}=DateTime.Today.AddMonths(-1);public DateTime DoDatuma{get;set;}=DateTime.Today;public Dictionary<string,int> SkladistaPoTipu{get;set;}=[];
    public string LastTipObj{get;set;}="";public int LastSifObj{get;set;}public int LastTipDok{get;set;}public int LastBrDok{get;set;}
    public List<RecentDocumentState> Recent{get;set;}=[];
    /// <summary>
    /// Server and database are trimmed and upper-cased before SHA-256 hashing, so variants in case
    /// or whitespace share one file, and the hex digest gives a valid file name. Every access
    /// reloads RegistrySettings.
    /// </summary>
    private static string FileName{get{var r=RegistrySettings.Load();var id=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(r.Server.Trim().ToUpperInvariant()+"|"+r.Database.Trim().ToUpperInvariant())));return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"OBROTIA","FinansWpf","ui-state-"+id+".json");}}
    public static UiStateSettings Load(){try{return File.Exists(FileName)?JsonSerializer.Deserialize<UiStateSettings>(File.ReadAllText(FileName),new JsonSerializerOptions{PropertyNameCaseInsensitive=true}) ?? new():new();}catch{return new();}}
    public void Save(){try{Directory.CreateDirectory(Path.GetDirectoryName(FileName)!);File.WriteAllText(FileName,JsonSerializer.Serialize(this,new JsonSerializerOptions{WriteIndented=true}));}catch{}}
    public void RememberDocument(string tipObj,int sifObj,int tipDok,int brDok,string naziv,string komitent){LastTipObj=tipObj;LastSifObj=sifObj;LastTipDok=tipDok;LastBrDok=brDok;
        // Any earlier entry with the same four keys is removed first, so a document appears once,
        // newest first, and at most 10 entries are kept.
        Recent.RemoveAll(x=>x.TipObj==tipObj&&x.SifObj==sifObj&&x.TipDok==tipDok&&x.BrDok==brDok);Recent.Insert(0,new RecentDocumentState{TipObj=tipObj,SifObj=sifObj,TipDok=tipDok,BrDok=brDok,Naziv=naziv??"",Komitent=komitent??""});if(Recent.Count>10)Recent.RemoveRange(10,Recent.Count-10);Save();}
}
/// <summary>
/// Example: V, 3, 1, 25 renders as "V3 / 1-25  Naziv". The dash and Komitent are added only when
/// Komitent is not blank.
/// </summary>
public sealed class RecentDocumentState{public string TipObj{get;set;}="V";public int SifObj{get;set;}public int TipDok{get;set;}public int BrDok{get;set;}public string Naziv{get;set;}="";public string Komitent{get;set;}="";public string Display=>$"{TipObj}{SifObj} / {TipDok}-{BrDok}  {Naziv}"+(string.IsNullOrWhiteSpace(Komitent)?"":" — "+Komitent);}
