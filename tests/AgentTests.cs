/*
 * Unit tests for the agent's shared services, called in-process: ErrorCenter's report list,
 * sanitizing and JSON export; RawPrinter's ticket and QR bytes; ActivationStore's worker; and
 * TelemetryIdentity's id file and event log. Several tests read or write real files under the temp
 * folder or the identity root, and each removes or restores what it touched in a finally block.
 * Two helpers build DPAPI-protected activation requests and run the worker from a request file to
 * a result file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Weltelor.SyncAgent20;
using Xunit;

// ErrorCenter and TelemetryIdentity keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeltelorTests {
  public class AgentTests {
    static string TempFile(string extension) { return Path.Combine(Path.GetTempPath(), "weltelor-test-" + Guid.NewGuid().ToString("N") + extension); }

    [Fact]
    public void DiagnosticExportWritesReportedItemsNewestFirst() {
      // The message holds a CRLF and quotes, so the exported detail below shows line folding and
      // JSON escaping both surviving the round trip.
      ErrorCenter.Report("ARK-T-1", "Primero", new IOException("línea uno\r\nlínea \"dos\""), "Nada.", HealthLevel.Warning, true);
      ErrorCenter.Report("ARK-QA-000", "Prueba del manejador", new InvalidOperationException("Fallo simulado sin secretos"), "Ninguna acción; evidencia QA.", HealthLevel.Information, false);
      // TempFile appends this to a new name, so the folder part ends in "sub" and does not exist
      // yet. ExportTo must create it, and finally deletes that folder.
      var path = TempFile(Path.Combine("sub", "diag.json"));
      try {
        Assert.Equal(path, ErrorCenter.ExportTo(path));
        var json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
        var items = ((ArrayList)json["items"]).Cast<Dictionary<string, object>>().ToList();
        // Items come out newest first, and detail is the exception type name, a colon and the
        // sanitized message.
        Assert.Equal(new object[] { "ARK-QA-000", "Information", "InvalidOperationException: Fallo simulado sin secretos" }, new[] { items[0]["code"], items[0]["level"], items[0]["detail"] });
        Assert.Equal(new object[] { "ARK-T-1", "Warning", "IOException: línea uno  línea \"dos\"" }, new[] { items[1]["code"], items[1]["level"], items[1]["detail"] });
        Assert.Equal(false, json["containsCredentials"]);
      } finally { Directory.Delete(Path.GetDirectoryName(path), true); }
    }

    [Fact]
    public void SanitizeProtectsSecretsFoldsLinesAndCuts() {
      // Secret words are caught in "Token", in "PASSWORD" on a later line, and in lowercase
      // "token" in the event test below.
      Assert.Equal("Detalle protegido por seguridad.", ErrorCenter.Sanitize("Token expired"));
      Assert.Equal("Detalle protegido por seguridad.", ErrorCenter.Sanitize("bad\nPASSWORD=x"));
      // Each CR and each LF becomes one space, so CRLF turns into two spaces: "a\r\nb\nc" gives "a
      // b c".
      Assert.Equal("a  b c", ErrorCenter.Sanitize("a\r\nb\nc"));
      // 501 characters are cut to 500.
      Assert.Equal(new string('x', 500), ErrorCenter.Sanitize(new string('x', 501)));
      Assert.Equal("Sin detalle técnico.", ErrorCenter.Sanitize(" \r\n"));
      // A null exception gives the no-detail text, and the new report becomes Items[0].
      ErrorCenter.Report("ARK-T-2", "Sin excepción", null, "Nada.", HealthLevel.Error, false);
      Assert.Equal("Sin detalle técnico.", ErrorCenter.Items[0].Detail);
    }

    [Fact]
    public void ReportKeepsTheNewestHundredItems() {
      // 105 reports against a cap of 100 drop the five oldest, ARK-CAP-0 to ARK-CAP-4, leaving 104
      // first and 5 last.
      for (int i = 0; i < 105; i++) ErrorCenter.Report("ARK-CAP-" + i, "Lleno", null, "Nada.", HealthLevel.Warning, true);
      Assert.Equal(100, ErrorCenter.Items.Count);
      Assert.Equal("ARK-CAP-104", ErrorCenter.Items[0].Code);
      Assert.Equal("ARK-CAP-5", ErrorCenter.Items[99].Code);
    }

    [Fact]
    public void TicketTestCutsTheIdAndEncodesCodePage437() {
      // The ID is 24 characters, and the ticket keeps its first 18, "mini_0123456789abc".
      var bytes = RawPrinter.TicketTest("mini_0123456789abcdefXYZ");
      Assert.Equal(new byte[] { 27, 64, 27, 97, 1 }, bytes.Take(5));
      Assert.Equal(new byte[] { 27, 100, 4, 29, 86, 65, 0 }, bytes.Skip(bytes.Length - 7));
      // Skips the 5 leading and 7 trailing bytes checked above (5 + 7 = 12) and decodes only the
      // text between them.
      var text = Encoding.GetEncoding(437).GetString(bytes, 5, bytes.Length - 12);
      Assert.Equal("WELTELOR CONNECTOR MINI\r\nPRUEBA DE IMPRESION 58 MM\r\n-------------------------------\r\nID: mini_0123456789abc\r\nSIN TIMBRADO / SIN PAC\r\n\r\n", text);
    }

    [Fact]
    public void QrTestStoresTheLengthLowThenHighBeforeTheData() {
      // A 300-character ID pushes the stored length past 255, so both length bytes are nonzero and
      // their order is really tested.
      var id = new string('q', 300);
      var bytes = RawPrinter.QrTest(id);
      var data = Encoding.ASCII.GetBytes("WELTELOR-MINI-QR-TEST|" + id);
      // 322 data bytes + 3 = 325 = 0x0145.
      var store = new byte[] { 29, 40, 107, 0x45, 0x01, 49, 80, 48 }.Concat(data).ToArray();
      var at = IndexOf(bytes, store);
      Assert.True(at > 0);
      // Everything after the stored data must be exactly this tail, so nothing else may follow it.
      Assert.Equal(new byte[] { 29, 40, 107, 3, 0, 49, 81, 48, 10, 10, 10, 29, 86, 65, 0 }, bytes.Skip(at + store.Length));
    }

    /// <summary>
    /// Returns the first offset where needle occurs, or -1. The caller's at &gt; 0 check also
    /// requires some bytes before the store command.
    /// </summary>
    static int IndexOf(byte[] haystack, byte[] needle) {
      for (int i = 0; i + needle.Length <= haystack.Length; i++) if (haystack.Skip(i).Take(needle.Length).SequenceEqual(needle)) return i;
      return -1;
    }

    static byte[] ProtectedRequest(string controlNumber, string password) {
      var payload = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "controlNumber", controlNumber }, { "password", password } });
      // Protected for the current user with this entropy. The worker must unprotect with the same
      // pair, and the three raw bytes in a later test fail that step.
      return ProtectedData.Protect(Encoding.UTF8.GetBytes(payload), Encoding.UTF8.GetBytes("WELTELOR_MINI_ACTIVATION_REQUEST_V1"), DataProtectionScope.CurrentUser);
    }

    /// <summary>
    /// The request path is handed back so callers can check that the worker deleted it. The result
    /// file is read and then deleted here.
    /// </summary>
    static Dictionary<string, object> RunWorker(byte[] requestBytes, out int code, out string request) {
      request = TempFile(".bin");
      var result = TempFile(".json");
      File.WriteAllBytes(request, requestBytes);
      code = ActivationStore.RunActivationWorker(request, result);
      try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(result, Encoding.UTF8)); } finally { File.Delete(result); }
    }

    [Fact]
    public void ActivationWorkerRefusesAShortControlNumber() {
      int code; string request;
      // After trimming, the value is 7 characters, short enough to be refused. Code 3 and the
      // request's deletion match the other failure cases.
      var result = RunWorker(ProtectedRequest(" ABC1234 ", "secreto1"), out code, out request);
      Assert.Equal(3, code);
      Assert.Equal(false, result["ok"]);
      Assert.Equal("Ingresa un número de control y contraseña válidos.", result["message"]);
      Assert.False(File.Exists(request));
    }

    [Fact]
    public void ActivationWorkerReportsAnUnreachableCloudAndStaysInactive() {
      int code; string request;
      var result = RunWorker(ProtectedRequest("wlt-12345678", "secreto1"), out code, out request);
      Assert.Equal(3, code);
      Assert.Equal(false, result["ok"]);
      Assert.Equal("No fue posible contactar WELTELOR Cloud.", result["message"]);
      Assert.False(File.Exists(request));
      Assert.False(ActivationStore.IsActivated());
    }

    [Fact]
    public void ActivationWorkerTurnsAnUnreadableRequestIntoAResult() {
      int code; string request;
      // Three raw bytes are not protected data, so unprotecting fails. The worker still writes a
      // result with ok false and a non-empty message instead of throwing.
      var values = RunWorker(new byte[] { 1, 2, 3 }, out code, out request);
      Assert.Equal(3, code);
      Assert.Equal(false, values["ok"]);
      Assert.False(string.IsNullOrWhiteSpace((string)values["message"]));
      Assert.False(File.Exists(request));
    }

    [Fact]
    public void EnsureReusesTheIdFoundInIdentityJson() {
      TelemetryIdentity.Ensure();
      var path = Path.Combine(TelemetryIdentity.Root, "identity.json");
      var original = File.ReadAllBytes(path);
      // The real identity file is saved as bytes and restored in finally. Ensure then runs again
      // so the static state matches the restored file.
      try {
        File.WriteAllText(path, "{ \"connectorMiniId\" : \"mini_reused\" }");
        Assert.Equal("mini_reused", TelemetryIdentity.Ensure());
        // An object without the key makes Ensure create a new id and write it back, with a space
        // after the colon, as the Contains below checks.
        File.WriteAllText(path, "{}");
        var fresh = TelemetryIdentity.Ensure();
        Assert.Matches("^mini_[0-9a-f]{32}$", fresh);
        Assert.Contains("\"connectorMiniId\": \"" + fresh + "\"", File.ReadAllText(path));
      } finally { File.WriteAllBytes(path, original); TelemetryIdentity.Ensure(); }
    }

    [Fact]
    public void EventAppendsOneJsonLineWithASanitizedDetail() {
      TelemetryIdentity.Ensure();
      var log = Path.Combine(TelemetryIdentity.Root, "telemetry", "events.jsonl");
      // The log may already hold lines from earlier runs, so only its growth by two is checked.
      var before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
      TelemetryIdentity.Event("TEST_EVENT", "C:\\spool\r\n\"uno\"");
      TelemetryIdentity.Event("TEST_SECRET", "token=abc");
      var lines = File.ReadAllLines(log);
      Assert.Equal(before + 2, lines.Length);
      // The second-to-last line is the first event, since each event adds exactly one line.
      var first = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(lines[lines.Length - 2]);
      // The backslash and the quotes survive, while CRLF becomes two spaces. Each line carries the
      // current ConnectorId.
      Assert.Equal(new object[] { "TEST_EVENT", "C:\\spool  \"uno\"", TelemetryIdentity.ConnectorId }, new[] { first["type"], first["detail"], first["connectorMiniId"] });
      Assert.Contains("\"detail\":\"Detalle protegido por seguridad.\"", lines[lines.Length - 1]);
    }
  }
}
