/*
 * Manages licence activation for the connector. A caller without elevation protects the entered
 * credentials with DPAPI into a temp file, relaunches the current executable elevated with
 * --activate-worker, and reads back a JSON result file. The elevated worker decrypts the request
 * and posts it to the cloud provisioning endpoint. It checks the returned role, plan and status,
 * then writes connector-secret.enc, connector.json and license.json under the TelemetryIdentity
 * root. IsActivated and the field readers later look only at those three files, so their presence
 * and contents are the activation state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace Weltelor.SyncAgent20 {
  /// <summary>
  /// Defaults to a failed result with a generic message, so a path that sets only Ok=false still
  /// gives the user readable text.
  /// </summary>
  internal sealed class ActivationResult { public bool Ok; public string Message = "No se pudo validar la licencia."; }

  internal static class ActivationStore {
    /// <summary>
    /// Entropy shared by the request writer and the worker; ProtectedData.Unprotect fails unless
    /// both sides use the same bytes under the same user account.
    /// </summary>
    private static readonly byte[] RequestEntropy = Encoding.UTF8.GetBytes("WELTELOR_MINI_ACTIVATION_REQUEST_V1");
    /// <summary>
    /// Every read calls TelemetryIdentity.Ensure, which resolves the folder, creates it if needed
    /// and may create identity.json, so each path built from Root repeats that work.
    /// </summary>
    private static string Root { get { TelemetryIdentity.Ensure(); return TelemetryIdentity.Root; } }
    private static string LicensePath { get { return Path.Combine(Root,"license.json"); } }

    public static bool IsActivated(){
      try{
        // All three files must exist; a licence marker alone, without the connector identity and
        // its secret, counts as not activated.
        if(!File.Exists(LicensePath)||!File.Exists(Path.Combine(Root,"connector.json"))||!File.Exists(Path.Combine(Root,"connector-secret.enc")))return false;
        var text=File.ReadAllText(LicensePath,Encoding.UTF8);
        // Matches the raw text instead of parsing JSON; each pattern allows whitespace around the
        // colon and ignores case, so "Status" : "ACTIVE" also passes. Any read error yields false.
        return Regex.IsMatch(text,"\\\"status\\\"\\s*:\\s*\\\"active\\\"",RegexOptions.IgnoreCase)
          && Regex.IsMatch(text,"\\\"clientRole\\\"\\s*:\\s*\\\"billing_mini\\\"",RegexOptions.IgnoreCase)
          && Regex.IsMatch(text,"\\\"plan\\\"\\s*:\\s*\\\"(?:mensual|anual)_facturacion_mini\\\"",RegexOptions.IgnoreCase);
      }catch{return false;}
    }

    public static string LicenseField(string name,string fallback){
      // Returns the field through Convert.ToString, so numbers and booleans come back as text; a
      // missing file, unreadable JSON, absent key or null value all give fallback.
      try{var values=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(LicensePath,Encoding.UTF8));
        object value; return values.TryGetValue(name,out value)&&value!=null?Convert.ToString(value):fallback;
      }catch{return fallback;}
    }

    public static string ConnectorField(string name,string fallback){
      try{
        var path=Path.Combine(Root,"connector.json");
        var values=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(path,Encoding.UTF8));
        // Unlike LicenseField, a blank or whitespace-only value also falls back.
        object value; return values.TryGetValue(name,out value)&&value!=null&&!string.IsNullOrWhiteSpace(Convert.ToString(value))?Convert.ToString(value):fallback;
      }catch{return fallback;}
    }

    /// <summary>
    /// Runs as a thread-pool task because it blocks until the elevated worker exits; fresh GUIDs in
    /// both temp names keep concurrent attempts apart.
    /// </summary>
    public static Task<ActivationResult> ActivateElevatedAsync(string controlNumber,string password){
      return Task.Factory.StartNew((Func<ActivationResult>)(()=>{
        var requestPath=Path.Combine(Path.GetTempPath(),"weltelor-mini-activation-"+Guid.NewGuid().ToString("N")+".bin");
        var resultPath=Path.Combine(Path.GetTempPath(),"weltelor-mini-activation-result-"+Guid.NewGuid().ToString("N")+".json");
        try{
          var payload=new JavaScriptSerializer().Serialize(new Dictionary<string,object>{
            {"controlNumber",controlNumber.Trim()},{"password",password}
          });
          // Protection is per current user, so the elevated worker can unprotect it only when it
          // runs under the same account.
          var protectedPayload=ProtectedData.Protect(Encoding.UTF8.GetBytes(payload),RequestEntropy,DataProtectionScope.CurrentUser);
          File.WriteAllBytes(requestPath,protectedPayload);
          // The runas verb needs UseShellExecute=true; both paths are quoted so paths containing
          // spaces reach the worker as single arguments.
          var psi=new ProcessStartInfo{
            FileName=Process.GetCurrentProcess().MainModule.FileName,
            Arguments="--activate-worker \""+requestPath+"\" \""+resultPath+"\"",
            UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden
          };
          // Process.Start throws Win32Exception when the elevation prompt is declined, which maps
          // to its own message below; otherwise this waits for the worker without a timeout.
          using(var worker=Process.Start(psi)) worker.WaitForExit();
          // No result file means the worker never reached its final write, for example because it
          // crashed or could not write the file.
          if(!File.Exists(resultPath))return new ActivationResult{Ok=false,Message="Windows no completó la activación."};
          var result=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(resultPath,Encoding.UTF8));
          // A missing "ok" key counts as failure; a missing "message" key gets a neutral text.
          return new ActivationResult{Ok=result.ContainsKey("ok")&&Convert.ToBoolean(result["ok"]),Message=result.ContainsKey("message")?Convert.ToString(result["message"]):"Validación finalizada."};
        }catch(Win32Exception){return new ActivationResult{Ok=false,Message="La activación requiere autorización de Windows."};}
        catch(Exception ex){return new ActivationResult{Ok=false,Message=ErrorCenter.Sanitize(ex.Message)};}
        finally{
          // Both temp files are removed whatever the outcome; the worker has usually deleted the
          // request file already, so errors here are ignored.
          try{File.Delete(requestPath);}catch{}
          try{File.Delete(resultPath);}catch{}
        }
      }));
    }

    /// <summary>
    /// Entry point of the elevated process. It returns exit code 0 on success and 3 on any failure,
    /// but the caller reads only the result file.
    /// </summary>
    public static int RunActivationWorker(string requestPath,string resultPath){
      ActivationResult result;
      try{
        var protectedPayload=File.ReadAllBytes(requestPath);
        var payload=ProtectedData.Unprotect(protectedPayload,RequestEntropy,DataProtectionScope.CurrentUser);
        var values=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(payload));
        // Clears the decrypted byte buffer once it has been parsed.
        Array.Clear(payload,0,payload.Length);
        result=ActivateCore(Convert.ToString(values["controlNumber"]),Convert.ToString(values["password"]));
      }catch(Exception ex){result=new ActivationResult{Ok=false,Message=ErrorCenter.Sanitize(ex.Message)};}
      finally{try{File.Delete(requestPath);}catch{}}
      // Written outside the try, so an I/O error here escapes the worker; the caller then finds no
      // result file and reports that Windows did not complete activation.
      File.WriteAllText(resultPath,new JavaScriptSerializer().Serialize(new Dictionary<string,object>{
        {"ok",result.Ok},{"message",result.Message}
      }),new UTF8Encoding(false));
      return result.Ok?0:3;
    }

    /// <summary>
    /// Validates input locally, builds a machine-bound request, posts it and validates the answer,
    /// then persists the secret, the connector identity and the licence marker in that order.
    /// </summary>
    private static ActivationResult ActivateCore(string controlNumber,string password){
      // Control number must be at least 8 characters after trimming and the password at least 6 as
      // typed, so "  ABC12345 " passes with a trimmed length of 8.
      if(string.IsNullOrWhiteSpace(controlNumber)||controlNumber.Trim().Length<8||string.IsNullOrWhiteSpace(password)||password.Length<6)
        return new ActivationResult{Ok=false,Message="Ingresa un número de control y contraseña válidos."};
      string machineGuid;
      // The hardware id is based on the Windows MachineGuid from HKLM, falling back to the machine
      // name when the key or value is absent.
      using(var key=Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography")) machineGuid=Convert.ToString(key==null?null:key.GetValue("MachineGuid"));
      if(string.IsNullOrWhiteSpace(machineGuid))machineGuid=Environment.MachineName;
      string hardwareId;
      // SHA-256 of that text as 64 lowercase hex characters: BitConverter gives "AB-CD-…", which
      // becomes "abcd…". The same value is sent as deviceId and hardwareId.
      using(var sha=SHA256.Create()) hardwareId=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(machineGuid))).Replace("-","").ToLowerInvariant();
      var installId=TelemetryIdentity.Ensure();
      var request=new Dictionary<string,object>{
        {"control_number",controlNumber.Trim().ToUpperInvariant()},
        {"control_password",password},
        {"clientRole","billing_mini"},
        {"installId",installId},{"deviceId",hardwareId},{"hardwareId",hardwareId},
        {"machineName",Environment.MachineName},{"appVersion","0.4.6"},{"installerVersion","0.4.6"},
        {"capabilities",new[]{"billing","qr_printing","offline_first","reprint_qr","silent_self_update"}}
      };
      string responseBody=null;
      try{
        var body=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(request));
        var http=(HttpWebRequest)WebRequest.Create("https://cloud.billing-sync.example/api/provisioning/bootstrap-control");
        http.Method="POST";http.ContentType="application/json; charset=utf-8";http.Accept="application/json";
        // The 20-second limits cover both the request and reading the response stream.
        http.UserAgent="WELTELOR-Connector-Mini/0.4.6";http.Timeout=20000;http.ReadWriteTimeout=20000;http.ContentLength=body.Length;
        using(var stream=http.GetRequestStream()) stream.Write(body,0,body.Length);
        using(var httpResponse=(HttpWebResponse)http.GetResponse())
        using(var reader=new StreamReader(httpResponse.GetResponseStream(),Encoding.UTF8)) responseBody=reader.ReadToEnd();
      }catch(WebException ex){
        // Error responses with a non-success status still carry a body; when present, its
        // "message" field, or failing that "error", becomes the user-facing text.
        try{using(var reader=new StreamReader(ex.Response.GetResponseStream(),Encoding.UTF8)) responseBody=reader.ReadToEnd();}catch{}
        var message=string.IsNullOrWhiteSpace(responseBody)?"No fue posible contactar WELTELOR Cloud.":ReadString(new JavaScriptSerializer().DeserializeObject(responseBody) as Dictionary<string,object>,"message","error");
        return new ActivationResult{Ok=false,Message=string.IsNullOrWhiteSpace(message)?"La licencia fue rechazada.":message};
      } finally { password=null; }

      // A non-object body makes response null, which fails below.
      var response=new JavaScriptSerializer().DeserializeObject(responseBody??"") as Dictionary<string,object>;
      // ReadBool uses Convert.ToBoolean, so a string "ok" other than true or false throws;
      // RunActivationWorker's catch turns that into a failed result.
      if(response==null||!ReadBool(response,"ok"))return new ActivationResult{Ok=false,Message="WELTELOR Cloud no confirmó la licencia."};
      var role=ReadString(response,"clientRole");
      var license=ReadObject(response,"license");
      var plan=ReadString(license,"plan");
      var status=ReadString(license,"status");
      // Accepts plans such as "mensual_facturacion" or "ANUAL_FACTURACION_MINI";
      // "anual_facturacion_pro" or a missing plan fails. The role must be exactly "billing_mini",
      // case included.
      if(role!="billing_mini"||!Regex.IsMatch(plan??"","^(mensual|anual)_facturacion(?:_mini)?$",RegexOptions.IgnoreCase)||!string.Equals(status,"active",StringComparison.OrdinalIgnoreCase))
        return new ActivationResult{Ok=false,Message="La licencia no corresponde a WELTELOR Conector Mini o no está activa."};
      var agentId=ReadString(response,"agentId");
      // Tries the keys in order and takes the first non-null value.
      var keyId=ReadString(response,"agentKeyId","connector_key_id");
      var secret=ReadString(response,"agentSecret","connector_secret");
      var branchId=ReadString(response,"branchId");
      var tenantId=ReadString(response,"tenantId");
      var portal=ReadObject(response,"billingPortal");
      var publicUrl=ReadString(portal,"publicUrl");
      // tenantId is optional; the secret is checked separately below.
      if(string.IsNullOrWhiteSpace(agentId)||string.IsNullOrWhiteSpace(keyId)||string.IsNullOrWhiteSpace(branchId)||string.IsNullOrWhiteSpace(publicUrl))
        return new ActivationResult{Ok=false,Message="La activación no devolvió la identidad completa del conector."};

      Directory.CreateDirectory(Root);
      var secretPath=Path.Combine(Root,"connector-secret.enc");
      // A response without a secret keeps an existing connector-secret.enc from an earlier
      // activation; with neither, activation fails before connector.json or license.json is
      // rewritten.
      if(!string.IsNullOrWhiteSpace(secret)){
        var secretPayload=new JavaScriptSerializer().Serialize(new Dictionary<string,object>{{"WELTELOR_AGENT_KEY",secret}});
        // Machine scope with no entropy, so unprotecting the secret does not depend on the user
        // account, unlike the request payload.
        var cipher=ProtectedData.Protect(Encoding.UTF8.GetBytes(secretPayload),null,DataProtectionScope.LocalMachine);
        File.WriteAllText(secretPath,Convert.ToBase64String(cipher),new UTF8Encoding(false));
        Array.Clear(cipher,0,cipher.Length);
      }else if(!File.Exists(secretPath)) return new ActivationResult{Ok=false,Message="Cloud no entregó el secreto de esta instalación."};

      var connector=new Dictionary<string,object>{
        {"cloud_url","https://cloud.billing-sync.example"},
        {"agent_id",agentId},{"agent_key_id",keyId},{"branch_id",branchId},{"tenant_id",tenantId},
        {"client_role",role},{"portal_url",publicUrl}
      };
      File.WriteAllText(Path.Combine(Root,"connector.json"),new JavaScriptSerializer().Serialize(connector),new UTF8Encoding(false));
      // Prefers the cloud's licence control number, else the trimmed upper-case input;
      // passwordPersisted records that the password is not written to disk.
      var marker=new Dictionary<string,object>{
        {"schemaVersion",1},{"controlNumber",ReadString(license,"controlNumber")??controlNumber.Trim().ToUpperInvariant()},
        {"status",status},{"plan",plan},{"clientRole",role},{"activatedAt",DateTime.UtcNow.ToString("o")},{"passwordPersisted",false}
      };
      // Written last, so IsActivated cannot see a new marker unless every earlier step succeeded.
      File.WriteAllText(LicensePath,new JavaScriptSerializer().Serialize(marker),new UTF8Encoding(false));
      TelemetryIdentity.Event("LICENSE_ACTIVATED",plan);
      secret=null;
      return new ActivationResult{Ok=true,Message="Licencia Mini validada correctamente."};
    }

    private static Dictionary<string,object> ReadObject(Dictionary<string,object> source,string key){
      // Yields null when the source is null, the key is missing or the value is not a JSON object.
      object value;return source!=null&&source.TryGetValue(key,out value)?value as Dictionary<string,object>:null;
    }
    /// <summary>
    /// For example, ReadString(r,"agentKeyId","connector_key_id") returns agentKeyId when it is
    /// non-null, else connector_key_id, else null.
    /// </summary>
    private static string ReadString(Dictionary<string,object> source,params string[] keys){
      if(source==null)return null;
      foreach(var key in keys){object value;
        if(source.TryGetValue(key,out value)&&value!=null)return Convert.ToString(value);
      }return null;
    }
    private static bool ReadBool(Dictionary<string,object> source,string key){object value;return source!=null&&source.TryGetValue(key,out value)&&Convert.ToBoolean(value);}
  }
}
