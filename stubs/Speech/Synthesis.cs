/*
 * Stand-in for System.Speech.Synthesis (SAPI speech synthesis of the .NET Framework, absent from
 * Mono). Only the members TinyShell calls, with the real names and types, speaking through the
 * espeak-ng program: the voices are `espeak-ng --voices`, SpeakAsync queues one espeak-ng run per
 * text (-v language, -s words per minute from Rate, -a amplitude from Volume, the text on stdin),
 * SpeakAsyncCancelAll drops the queue and kills the running one. State is Speaking while a text is
 * queued or running.
 * For tests (no sound card): with the environment variable TINYSHELL_SPEECH_WAV set to a file path,
 * espeak-ng writes each spoken text to that WAV file (-w) instead of playing it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace System.Speech.Synthesis;

public enum SynthesizerState { Ready, Speaking, Paused }

public enum VoiceGender { NotSet, Male, Female, Neutral }

public class VoiceInfo
{
    internal VoiceInfo(string name, string language, VoiceGender gender, string description)
    {
        Name = name;
        Id = language;
        Gender = gender;
        Description = description;
        try { Culture = new CultureInfo(language); }
        catch (ArgumentException) { Culture = CultureInfo.InvariantCulture; }
    }

    public string Name { get; }
    /// <summary>The espeak-ng language code, handed to -v.</summary>
    public string Id { get; }
    public CultureInfo Culture { get; }
    public VoiceGender Gender { get; }
    public string Description { get; }
}

public class InstalledVoice
{
    internal InstalledVoice(VoiceInfo info) { VoiceInfo = info; }
    public VoiceInfo VoiceInfo { get; }
    public bool Enabled { get; set; } = true;
}

public class Prompt
{
    public Prompt(string textToSpeak) { Text = textToSpeak; }
    internal string Text { get; }
}

public sealed class SpeechSynthesizer : IDisposable
{
    private const string Program = "espeak-ng";
    private readonly object _gate = new object();
    private List<InstalledVoice> _voices;
    private VoiceInfo _voice;
    private int _rate, _volume = 100, _generation, _pending;
    private Task _tail = Task.CompletedTask;
    private Process _current;

    public ReadOnlyCollection<InstalledVoice> GetInstalledVoices() => Voices().AsReadOnly();

    public VoiceInfo Voice => _voice ??= (Voices().FirstOrDefault(v => v.VoiceInfo.Id == "en-us") ?? Voices().FirstOrDefault())?.VoiceInfo;

    public int Rate
    {
        get => _rate;
        set => _rate = value < -10 || value > 10 ? throw new ArgumentOutOfRangeException(nameof(value)) : value;
    }

    public int Volume
    {
        get => _volume;
        set => _volume = value < 0 || value > 100 ? throw new ArgumentOutOfRangeException(nameof(value)) : value;
    }

    public SynthesizerState State { get { lock (_gate) return _pending > 0 ? SynthesizerState.Speaking : SynthesizerState.Ready; } }

    public void SelectVoice(string name)
    {
        var found = Voices().FirstOrDefault(v => v.Enabled && v.VoiceInfo.Name == name)
            ?? throw new ArgumentException("Cannot set voice. No matching voice is installed or the voice was disabled.", nameof(name));
        _voice = found.VoiceInfo;
    }

    public Prompt SpeakAsync(string textToSpeak)
    {
        var prompt = new Prompt(textToSpeak ?? throw new ArgumentNullException(nameof(textToSpeak)));
        // SAPI's rate -10..10 spans about a third to three times the normal 175 words per minute.
        var args = "-v " + Voice?.Id + " -s " + Math.Max(80, (int)Math.Round(175 * Math.Pow(3, _rate / 10.0))) + " -a " + _volume;
        var wav = Environment.GetEnvironmentVariable("TINYSHELL_SPEECH_WAV");
        if (!string.IsNullOrEmpty(wav)) args += " -w \"" + wav + "\"";
        lock (_gate)
        {
            int generation = _generation;
            _pending++;
            _tail = _tail.ContinueWith(_ =>
            {
                try { Run(args + " --stdin", prompt.Text, generation); }
                catch (Exception) { }
                finally { lock (_gate) _pending--; }
            }, TaskScheduler.Default);
        }
        return prompt;
    }

    public void SpeakAsyncCancelAll()
    {
        lock (_gate)
        {
            _generation++;
            try { if (_current != null && !_current.HasExited) _current.Kill(); }
            catch (InvalidOperationException) { }
        }
    }

    public void Dispose() => SpeakAsyncCancelAll();

    private void Run(string args, string text, int generation)
    {
        Process p;
        lock (_gate)
        {
            if (generation != _generation) return;
            p = Process.Start(new ProcessStartInfo(Program, args)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            });
            _current = p;
        }
        using (p)
        {
            p.OutputDataReceived += (s, e) => { };
            p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            try
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                p.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                p.StandardInput.Close();
            }
            catch (Exception) { }
            p.WaitForExit();
            lock (_gate) _current = null;
        }
    }

    private List<InstalledVoice> Voices()
    {
        if (_voices != null) return _voices;
        // Lines read "Pty Language Age/Gender VoiceName File Other-languages", the name with '_' for spaces.
        string output;
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Program, "--voices")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            });
            output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
        }
        catch (System.ComponentModel.Win32Exception ex) { throw new InvalidOperationException("espeak-ng is not installed: " + ex.Message); }
        var list = new List<InstalledVoice>();
        foreach (var line in output.Split('\n').Skip(1))
        {
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 5) continue;
            var gender = parts[2].EndsWith("F") ? VoiceGender.Female : parts[2].EndsWith("M") ? VoiceGender.Male : VoiceGender.NotSet;
            list.Add(new InstalledVoice(new VoiceInfo(parts[3].Replace('_', ' '), parts[1], gender, "eSpeak NG " + parts[4])));
        }
        return _voices = list;
    }
}
