/*
 * Resolves the agent's data folder and a persistent connector id, and appends telemetry events as
 * JSON lines. Ensure must run before Root or ConnectorId are used; Event calls it when no id is
 * loaded yet.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Weltelor.SyncAgent20 {
  internal static class TelemetryIdentity {
    public static string Root { get; private set; }
    public static string ConnectorId { get; private set; }

    public static string Ensure(){
      Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"WELTELOR","SyncAgent20Mini");
      // If the shared data folder cannot be created, the per-user local folder is used instead.
      try{Directory.CreateDirectory(Root);}
      catch{
        Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WELTELOR","SyncAgent20Mini");
        Directory.CreateDirectory(Root);
      }
      var identityPath=Path.Combine(Root,"identity.json");
      if(File.Exists(identityPath)){
        // An existing id is reused; if the file lacks a matching field, a new id is generated and
        // overwrites it.
        var match=Regex.Match(File.ReadAllText(identityPath),"\"connectorMiniId\"\\s*:\\s*\"([^\"]+)\"");
        if(match.Success){ConnectorId=match.Groups[1].Value;return ConnectorId;}
      }
      ConnectorId="mini_"+Guid.NewGuid().ToString("N");
      var json="{\n  \"schemaVersion\": 1,\n  \"product\": \"weltelor_connector_mini\",\n  \"connectorMiniId\": \""+ConnectorId+"\",\n  \"createdAt\": \""+DateTime.UtcNow.ToString("o")+"\",\n  \"containsCredentials\": false\n}\n";
      File.WriteAllText(identityPath,json,new UTF8Encoding(false));
      return ConnectorId;
    }

    public static void Event(string type,string detail){
      try{
        if(string.IsNullOrEmpty(ConnectorId))Ensure();
        var folder=Path.Combine(Root,"telemetry");
        Directory.CreateDirectory(folder);
        // Detail is sanitized and escaped for JSON, but type is inserted as given; any failure
        // drops the event silently.
        var safeDetail=ErrorCenter.Sanitize(detail).Replace("\\","\\\\").Replace("\"","\\\"");
        var line="{\"schemaVersion\":1,\"eventId\":\""+Guid.NewGuid().ToString("N")+"\",\"connectorMiniId\":\""+ConnectorId+"\",\"type\":\""+type+"\",\"recordedAt\":\""+DateTime.UtcNow.ToString("o")+"\",\"detail\":\""+safeDetail+"\"}\r\n";
        File.AppendAllText(Path.Combine(folder,"events.jsonl"),line,new UTF8Encoding(false));
      }catch{}
    }
  }
}
