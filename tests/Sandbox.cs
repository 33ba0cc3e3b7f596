using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

/// <summary>
/// Runs the built programs under Mono as a user would, each with this sandbox as its HOME and temp
/// folder, answers their message boxes through xdotool, and reads what they left behind.
/// </summary>
internal sealed class Sandbox : IDisposable
{
    internal static readonly string Output = Path.GetDirectoryName(typeof(Sandbox).Assembly.Location);
    internal static readonly string Installer = Path.GetFullPath(Path.Combine(Output, "..", "..", "..", "..", "001_part", "bin",
        Path.GetFileName(Path.GetDirectoryName(Output)), "net48", "Installer.exe"));

    internal static readonly string[] Payload = new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "PetPetWalk.exe" };

    private readonly StringBuilder output = new StringBuilder();

    internal readonly string Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    internal string App { get { return Path.Combine(Home, ".local", "share", "TorroZa", "PetPetWalk", "App"); } }

    internal string Printed { get { lock (output) return output.ToString(); } }

    internal Process Run(string program, params string[] arguments)
    {
        var start = new ProcessStartInfo("mono", "\"" + program + "\"" + string.Concat(arguments.Select(argument => " \"" + argument + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        start.EnvironmentVariables["HOME"] = Home;
        start.EnvironmentVariables["TMPDIR"] = Home;
        var process = Process.Start(start);
        process.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
        process.BeginOutputReadLine();
        return process;
    }

    /// <summary>
    /// Copies the game's build output into the app folder, as an installed copy.
    /// </summary>
    internal void PlaceGame()
    {
        Directory.CreateDirectory(App);
        foreach (var file in Payload)
        {
            File.Copy(Path.Combine(Output, file), Path.Combine(App, file));
        }
    }

    /// <summary>
    /// Waits for a window with the caption, presses the keys and waits for it to go.
    /// </summary>
    internal void Answer(string caption, string keys)
    {
        string window = null;
        RunningGame.Wait(() => (window = Xdotool("search --onlyvisible --name .").Split('\n').FirstOrDefault(id => id != "" && Xdotool("getwindowname " + id) == caption)) != null);
        // Without a window manager the keys go to the focused window, so the box is focused first.
        RunningGame.Wait(() => Xdotool("windowfocus " + window) == "" && Xdotool("getwindowfocus") == window);
        Xdotool("key " + keys);
        RunningGame.Wait(() => Xdotool("getwindowname " + window) == "");
    }

    internal void WaitPrinted(string line)
    {
        RunningGame.Wait(() => Printed.Contains(line + Environment.NewLine));
    }

    internal string RegistryValue(string key, string name)
    {
        var values = Path.Combine(Home, ".mono", "registry", "CurrentUser", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        return File.Exists(values)
            ? XDocument.Load(values).Root.Elements("value").Where(value => (string)value.Attribute("name") == name).Select(value => value.Value).FirstOrDefault()
            : null;
    }

    private static string Xdotool(string arguments)
    {
        var start = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var process = Process.Start(start))
        {
            var printed = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return printed;
        }
    }

    public void Dispose()
    {
        // Ends whatever still runs from here, such as a game the installer started.
        Process.Start("pkill", "-f " + Home).WaitForExit();
        Directory.Delete(Home, true);
    }
}
