using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace CalraTro.Tests
{
    /// <summary>
    /// The built program started as the parent app starts it: JSON lines on stdin, answers read
    /// from stdout, with the reader stand-in's card file, NVM file and local application data in a
    /// folder of the test's own.
    /// </summary>
    internal sealed class Bridge : IDisposable
    {
        private readonly Process _process;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        private readonly StringBuilder _log = new StringBuilder();

        public string Folder { get; }
        public string CardFile => Path.Combine(Folder, "card.txt");
        public JsonElement Ready { get; }

        public Bridge(string args = "", Dictionary<string, string> env = null, string folder = null)
        {
            Folder = folder ?? Directory.CreateTempSubdirectory("calratro-").FullName;
            string root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "CalraTro"))) root = Path.GetDirectoryName(root);
            string config = AppContext.BaseDirectory.Contains("Release") ? "Release" : "Debug";
            string dll = Path.Combine(root, "CalraTro", "bin", config, "net10.0", "ralrivik-cli.dll");
            var psi = new ProcessStartInfo("dotnet", $"\"{dll}\" {args}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            psi.Environment["WINSCARD_CARD"] = CardFile;
            psi.Environment["WINSCARD_NVM"] = Path.Combine(Folder, "nvm.bin");
            psi.Environment["XDG_DATA_HOME"] = Path.Combine(Folder, "data");
            psi.Environment["HOME"] = Folder;
            foreach (var kv in env ?? new Dictionary<string, string>()) psi.Environment[kv.Key] = kv.Value;
            _process = Process.Start(psi);
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_log) _log.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            Ready = Next(20000);
        }

        public int Pid => _process.Id;

        public string Log { get { lock (_log) return _log.ToString(); } }

        public void Send(string json) => _process.StandardInput.WriteLine(json);

        /// <summary>The next stdout line as JSON; fails when none comes within timeoutMs.</summary>
        public JsonElement Next(int timeoutMs = 15000)
        {
            if (!_lines.TryTake(out string line, timeoutMs))
                throw new TimeoutException("no answer within " + timeoutMs + " ms; stderr:\n" + Log);
            return JsonDocument.Parse(line).RootElement.Clone();
        }

        public JsonElement Ask(string json, int timeoutMs = 15000)
        {
            Send(json);
            return Next(timeoutMs);
        }

        /// <summary>Puts a card or phone on the reader: the card file's lines.</summary>
        public void PutCard(params string[] lines) => File.WriteAllLines(CardFile, lines);

        public void LiftCard() => File.Delete(CardFile);

        public bool WaitForExit(int timeoutMs) => _process.WaitForExit(timeoutMs);

        public int ExitCode => _process.ExitCode;

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                {
                    _process.StandardInput.Close();
                    if (!_process.WaitForExit(5000)) _process.Kill(true);
                }
            }
            catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }

    internal static class Json
    {
        public static string Str(this JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}
