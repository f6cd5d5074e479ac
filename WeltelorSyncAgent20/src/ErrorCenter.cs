/*
 * Keeps an in-memory list of diagnostics, newest first and capped at 100. It raises Changed after
 * each report and can write the list as a hand-built JSON file. Sanitize is shared with activation
 * and telemetry to strip line breaks and hide text that mentions credentials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Weltelor.SyncAgent20 {
  internal sealed class DiagnosticItem {
    public DiagnosticItem(string code, string title, string detail, string action, HealthLevel level, bool retryable) { Code=code; Title=title; Detail=detail; Action=action; Level=level; Retryable=retryable; }
    public string Code, Title, Detail, Action;
    public HealthLevel Level;
    public bool Retryable;
  }

  internal static class ErrorCenter {
    private static readonly List<DiagnosticItem> items=new List<DiagnosticItem>();
    public static event Action Changed;
    /// <summary>
    /// A read-only view over the live list, so readers see later reports without calling again.
    /// </summary>
    public static IList<DiagnosticItem> Items { get { return items.AsReadOnly(); } }
    public static void Report(string code,string title,Exception error,string action,HealthLevel level,bool retryable){
      var detail=error==null?"Sin detalle técnico.":Sanitize(error.GetType().Name+": "+error.Message);
      // Inserting at index 0 keeps the newest first; past 100 items the oldest at the end is
      // dropped.
      items.Insert(0,new DiagnosticItem(code,title,detail,action,level,retryable));
      if(items.Count>100)items.RemoveAt(items.Count-1);
      // Raised synchronously on the reporting thread with no arguments; handlers read Items
      // themselves.
      if(Changed!=null)Changed();
    }
    public static string Sanitize(string value){
      if(string.IsNullOrWhiteSpace(value))return "Sin detalle técnico.";
      var clean=value.Replace("\r"," ").Replace("\n"," ");
      // Any match hides the entire text rather than masking the word, for example "Invalid token"
      // becomes the protected message.
      foreach(var secret in new[]{"password","token","private_key","control_password"})
        if(clean.IndexOf(secret,StringComparison.OrdinalIgnoreCase)>=0)return "Detalle protegido por seguridad.";
      // Truncates to 500 characters.
      return clean.Length<=500?clean:clean.Substring(0,500);
    }
    public static string Export(){
      var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WELTELOR","SyncAgent20Mini","diagnostics");
      Directory.CreateDirectory(folder);
      // The timestamp has one-second resolution, so two exports within the same second target the
      // same file.
      var path=Path.Combine(folder,"diagnostic-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".json");
      return ExportTo(path);
    }
    public static string ExportTo(string path){
      var directory=Path.GetDirectoryName(Path.GetFullPath(path));
      if(!string.IsNullOrEmpty(directory))Directory.CreateDirectory(directory);
      var sb=new StringBuilder();
      sb.Append("{\n  \"product\": \"Agente de sincronizacion WELTELOR 2.0\",\n  \"generatedAt\": \"").Append(DateTime.Now.ToString("o")).Append("\",\n");
      sb.Append("  \"containsCredentials\": false,\n  \"pacContacted\": false,\n  \"items\": [\n");
      for(int i=0;i<items.Count;i++){var d=items[i]; if(i>0)sb.Append(",\n");
        sb.Append("    {\"code\":\"").Append(Escape(d.Code)).Append("\",\"level\":\"").Append(d.Level).Append("\",\"title\":\"").Append(Escape(d.Title))
          .Append("\",\"detail\":\"").Append(Escape(d.Detail)).Append("\",\"action\":\"").Append(Escape(d.Action)).Append("\"}");}
      sb.Append("\n  ]\n}\n");
      File.WriteAllText(path,sb.ToString(),new UTF8Encoding(false));
      return path;
    }
    /// <summary>
    /// Escapes only backslashes and double quotes for the JSON string values built above.
    /// </summary>
    private static string Escape(string value){return (value??"").Replace("\\","\\\\").Replace("\"","\\\"");}
  }
}
