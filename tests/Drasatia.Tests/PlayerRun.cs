using System.Diagnostics;
using System.Text;

namespace Drasatia.Tests;

/// <summary>Der Player-Stand-in als Kindprozess (`dotnet Player.dll`), mit Eingabezeilen gefüttert,
/// DRASATIA_DATA auf einen frischen Ordner gestellt. Run: Zeilen geben, Ende abwarten (höchstens
/// <c>seconds</c>, dann beendet). Start: läuft im Hintergrund (Server), Send/WaitFor/Kill.</summary>
sealed class PlayerRun : IDisposable
{
    public static readonly string Dll = Find();
    static readonly List<string> Made = new();

    static PlayerRun() => AppDomain.CurrentDomain.ProcessExit += (_, _) =>
    {
        lock (Made) foreach (var d in Made) try { Directory.Delete(d, true); } catch (IOException) { }
    };

    /// <summary>Ein frischer Datenordner; er wird am Ende des Testlaufs gelöscht.</summary>
    public static string NewDataDir()
    {
        var d = Directory.CreateTempSubdirectory("drasatia-").FullName;
        lock (Made) Made.Add(d);
        return d;
    }

    readonly Process _p;
    readonly StringBuilder _out = new(), _err = new();

    public string DataDir { get; }
    public string Output { get { lock (_out) return _out.ToString(); } }
    public string Error { get { lock (_err) return _err.ToString(); } }
    /// <summary>Der Exit-Code; -1 solange er läuft oder wenn er nach der Zeit beendet wurde.</summary>
    public int ExitCode { get; private set; } = -1;

    PlayerRun(string[] args, string? dataDir)
    {
        DataDir = dataDir ?? NewDataDir();
        var si = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        si.ArgumentList.Add(Dll);
        foreach (var a in args) si.ArgumentList.Add(a);
        si.Environment["DRASATIA_DATA"] = DataDir;
        _p = new Process { StartInfo = si };
        _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
        _p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_err) _err.AppendLine(e.Data); };
        _p.Start();
        _p.BeginOutputReadLine();
        _p.BeginErrorReadLine();
    }

    /// <summary>Spielt die Zeilen in einem frischen Datenordner und wartet auf das Ende.</summary>
    public static PlayerRun Run(string[] args, params string[] lines) => RunIn(null, args, lines);

    /// <summary>Wie Run, im gegebenen Datenordner (null: frisch), z. B. um einen gespeicherten Helden fortzusetzen.</summary>
    public static PlayerRun RunIn(string? dataDir, string[] args, params string[] lines)
    {
        var r = new PlayerRun(args, dataDir);
        r.Send(lines);
        return r.Finish();
    }

    /// <summary>Startet im Hintergrund; die Eingabe bleibt offen für Send.</summary>
    public static PlayerRun Start(string[] args, string? dataDir = null) => new(args, dataDir);

    public void Send(params string[] lines)
    {
        foreach (var l in lines) _p.StandardInput.WriteLine(l);
        _p.StandardInput.Flush();
    }

    /// <summary>Wartet, bis die Ausgabe den Text enthält (true) oder die Zeit um ist bzw. der Prozess endet (false).</summary>
    public bool WaitFor(string text, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if (Output.Contains(text)) return true;
            if (_p.HasExited) { _p.WaitForExit(); return Output.Contains(text); }
            Thread.Sleep(50);
        }
        return false;
    }

    /// <summary>Schließt die Eingabe und wartet auf das Ende; nach <c>seconds</c> wird er beendet.</summary>
    public PlayerRun Finish(int seconds = 120)
    {
        try { _p.StandardInput.Close(); } catch (IOException) { }
        if (_p.WaitForExit(seconds * 1000)) { _p.WaitForExit(); ExitCode = _p.ExitCode; }
        else Kill();
        return this;
    }

    public void Kill()
    {
        try { if (!_p.HasExited) _p.Kill(true); } catch (InvalidOperationException) { }
        _p.WaitForExit(5000);
    }

    public void Dispose() { Kill(); _p.Dispose(); }

    static string Find()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        string config = d.Parent!.Name; // …/bin/<Configuration>/net10.0/
        while (!File.Exists(Path.Combine(d!.FullName, "Drasatia.sln"))) d = d.Parent;
        return Path.Combine(d.FullName, "stubs", "Player", "bin", config, "net10.0", "Player.dll");
    }
}
