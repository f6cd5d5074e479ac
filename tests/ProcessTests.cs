/*
 * Runs the built SQL probe executable and the installer's PowerShell script as child processes,
 * then checks exit codes, both output streams and the files left behind. Start launches a file
 * with redirected streams and fixed SQL credentials. Finish drains both streams and returns the
 * exit code, and RunScript builds the pwsh command line with the installer's parameters. NewFolder
 * only makes a path, so nothing exists there until a test creates it, and each test deletes what
 * it made.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace WeltelorTests {
  /// <summary>
  /// The SQL component and the installer's script, run as processes the way the agent and the
  /// installer start them.
  /// </summary>
  public class ProcessTests {
    /// <summary>
    /// Built executables and the reference copy of the agent are looked up beside the test
    /// assembly.
    /// </summary>
    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

    static Process Start(string file, string arguments) {
      // Under Mono a .NET executable is started through mono, as on Windows it starts itself.
      bool viaMono = file.EndsWith(".exe") && Type.GetType("Mono.Runtime") != null;
      var start = new ProcessStartInfo(viaMono ? "mono" : file, viaMono ? "\"" + file + "\" " + arguments : arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
      // A non-empty user makes the probe use a SQL login rather than Windows authentication, so
      // results do not depend on the account running the tests.
      start.EnvironmentVariables["WELTELOR_SQL_USERNAME"] = "sa";
      start.EnvironmentVariables["WELTELOR_SQL_PASSWORD"] = "x";
      return Process.Start(start);
    }

    static int Finish(Process process, out string output, out string errors) {
      // Standard output is read in the background while standard error is read here. Reading one
      // stream to the end first could block if the child fills the other pipe.
      var stdout = process.StandardOutput.ReadToEndAsync();
      errors = process.StandardError.ReadToEnd();
      output = stdout.Result;
      process.WaitForExit();
      return process.ExitCode;
    }

    static readonly string Probe = Path.Combine(Here, "WeltelorBillingMiniSqlProbe.exe");

    [Fact]
    public void ProbeRejectsWrongArgumentsWithUsage() {
      string output, errors;
      // One argument for --probe and two for --init-store both miss the required count. Each gives
      // exit code 2 and the usage text on standard error.
      Assert.Equal(2, Finish(Start(Probe, "--probe"), out output, out errors));
      Assert.Contains("Uso:", errors);
      Assert.Equal(2, Finish(Start(Probe, "--init-store \"NATIONALSOFT\""), out output, out errors));
      Assert.Contains("--init-store", errors);
    }

    [Fact]
    public void ProbeAndInitStoreFailWithinTheirTimeoutOnAMissingInstance() {
      var clock = Stopwatch.StartNew();
      // Both processes start at once and one stopwatch covers them. Each bound is therefore the
      // connect timeout from ConnectionString (8 for probe, 15 for init) plus 5 seconds of slack.
      var probe = Start(Probe, "--probe \"WELTELOR_SIN_INSTANCIA\"");
      var init = Start(Probe, "--init-store \"WELTELOR_SIN_INSTANCIA\" \"softrestaurant11\"");
      string output, errors;
      Assert.NotEqual(0, Finish(probe, out output, out errors));
      Assert.False(string.IsNullOrWhiteSpace(errors));
      // The output markers must be absent, so a failed connection printed nothing before its
      // error.
      Assert.DoesNotContain("DATABASE\t", output);
      Assert.InRange(clock.Elapsed.TotalSeconds, 0, 8 + 5);
      Assert.NotEqual(0, Finish(init, out output, out errors));
      Assert.False(string.IsNullOrWhiteSpace(errors));
      Assert.DoesNotContain("\tREADY\t", output);
      Assert.InRange(clock.Elapsed.TotalSeconds, 0, 15 + 5);
    }

    static string NewFolder() { return Path.Combine(Path.GetTempPath(), "weltelor-test-" + Guid.NewGuid().ToString("N")); }

    [Fact]
    public void ExtractPayloadWritesTheAgentAndRefusesToOverwrite() {
      var folder = NewFolder();
      try {
        SelteNia.Program.ExtractPayload(folder);
        var names = Directory.GetFiles(folder).Select(Path.GetFileName).ToList();
        foreach (var name in new[] { "install-mini.ps1", "WeltelorSyncAgent20.exe", "WeltelorSyncAgent20.exe.config", "WeltelorBillingMiniSqlProbe.exe", "weltelor-mini.ico", "weltelor-icon.png" }) Assert.Contains(name, names);
        Assert.DoesNotContain(names, name => name.EndsWith(".pdb"));
        // The extracted agent must match, byte for byte, the copy beside the tests.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Here, "WeltelorSyncAgent20.exe")), File.ReadAllBytes(Path.Combine(folder, "WeltelorSyncAgent20.exe")));
        // Every file is overwritten with a marker, so the next extraction can be shown to throw
        // and leave them all untouched.
        foreach (var file in Directory.GetFiles(folder)) File.WriteAllText(file, "sin cambios");
        Assert.Throws<IOException>(() => SelteNia.Program.ExtractPayload(folder));
        Assert.All(Directory.GetFiles(folder), file => Assert.Equal("sin cambios", File.ReadAllText(file)));
      } finally { Directory.Delete(folder, true); }
    }

    static int RunScript(string script, string source, string install, string progress, out string errors) {
      string output;
      return Finish(Start("pwsh", "-NoLogo -NoProfile -NonInteractive -File \"" + script + "\" -SourceRoot \"" + source + "\" -InstallPath \"" + install + "\" -ProgressPath \"" + progress + "\""), out output, out errors);
    }

    [Fact]
    public void InstallScriptCopiesThePayloadAndReportsProgress() {
      var source = NewFolder(); var target = Path.Combine(NewFolder(), "WELTELOR", "SyncAgent20Mini"); var progress = NewFolder() + ".progress";
      try {
        SelteNia.Program.ExtractPayload(source);
        string errors;
        Assert.True(RunScript(Path.Combine(source, "install-mini.ps1"), source, target, progress, out errors) == 0, errors);
        // The target must hold exactly the source files minus the script itself, compared as
        // sorted name lists.
        Assert.Equal(Directory.GetFiles(source).Select(Path.GetFileName).Where(name => name != "install-mini.ps1").OrderBy(name => name), Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(name => name));
        Assert.StartsWith("100|", File.ReadAllText(progress).Trim());
      } finally { Directory.Delete(source, true); Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(target)), true); File.Delete(progress); }
    }

    [Fact]
    public void InstallScriptFailsWithTheErrorInTheProgressFile() {
      // The source path is never created, so the script has nothing to copy.
      var payload = NewFolder(); var source = NewFolder(); var target = NewFolder(); var progress = NewFolder() + ".progress";
      try {
        SelteNia.Program.ExtractPayload(payload);
        string errors;
        Assert.NotEqual(0, RunScript(Path.Combine(payload, "install-mini.ps1"), source, target, progress, out errors));
        var text = File.ReadAllText(progress).Trim();
        // A failed run writes "ERROR|" with a message naming the absent source folder, and the
        // target folder must not have been created.
        Assert.StartsWith("ERROR|", text);
        Assert.Contains(source, text);
        Assert.False(Directory.Exists(target));
      } finally { Directory.Delete(payload, true); File.Delete(progress); }
    }
  }
}
