/*
 * Runs the built installer and the game as separate Mono processes in a Sandbox, answers their
 * message boxes, and checks the files and Mono registry files they leave behind. One test instead
 * calls the installation code by reflection in this process. Install leaves the game running, and
 * the game prints its first address, which tests wait for through WaitPrinted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

public class InstalledTests
{
    /// <summary>
    /// Entry is the uninstall key and Command is the link handler's open command. Both are read
    /// from the Mono registry files under the sandbox HOME.
    /// </summary>
    private const string Entry = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TorroZa.PetPetWalk";
    private const string Command = @"Software\Classes\petpetwalk\shell\open\command";
    private static readonly string Ticket = new string('c', 64);
    /// <summary>
    /// The address the game prints when it is started with a well-formed ticket.
    /// </summary>
    private static readonly string Launched = RunningGame.Root + "index.html?pc=1&launcher=windows&native-auth=1&native-drive=1&handoff=1#desktop-ticket=" + Ticket;

    [Fact]
    public void InstallerAsksThenCopiesRegistersAndStartsTheGame()
    {
        using (var sandbox = new Sandbox())
        {
            var declined = sandbox.Run(Sandbox.Installer);
            // Tab moves focus to the other button before Return, which declines the install.
            sandbox.Answer("펫펫워크 설치", "Tab Return");
            Assert.True(declined.WaitForExit(10000));
            // A declined install leaves the sandbox HOME completely empty, registry files
            // included.
            Assert.Empty(Directory.GetFileSystemEntries(sandbox.Home));

            Install(sandbox);
            foreach (var file in Sandbox.Payload)
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(Sandbox.Output, file)), File.ReadAllBytes(Path.Combine(sandbox.App, file)));
            }
            var game = Path.Combine(sandbox.App, "PetPetWalk.exe");
            // URL Protocol holds an empty string, which marks the petpetwalk key as a link scheme.
            Assert.Equal("", sandbox.RegistryValue(@"Software\Classes\petpetwalk", "URL Protocol"));
            Assert.Equal("\"" + game + "\" \"%1\"", sandbox.RegistryValue(Command, ""));
            Assert.Equal("5", sandbox.RegistryValue(Entry, "DisplayVersion"));
            Assert.Equal("\"" + game + "\" --uninstall", sandbox.RegistryValue(Entry, "UninstallString"));
        }
    }

    [Fact]
    public void UninstallRemovesTheInstallButKeepsUserFiles()
    {
        using (var sandbox = new Sandbox())
        {
            Install(sandbox);
            // Ends the game the install started, which runs from the app folder.
            Process.Start("pkill", "-f " + sandbox.App).WaitForExit();
            var updates = Directory.CreateDirectory(Path.Combine(sandbox.App, "updates")).FullName;
            File.WriteAllText(Path.Combine(updates, "PetPetWalk-" + new string('d', 32) + ".exe"), "");
            File.WriteAllText(Path.Combine(sandbox.App, "PetPetWalk.exe.previous"), "");
            File.WriteAllText(Path.Combine(sandbox.App, "save.dat"), "");

            sandbox.Run(Path.Combine(sandbox.App, "PetPetWalk.exe"), "--uninstall").WaitForExit(10000);
            sandbox.Answer("펫펫워크 제거", "Return");
            sandbox.Answer("펫펫워크 제거", "Return");
            // Only save.dat survives. The game, its libraries, the updates folder and the
            // .previous copy are all removed.
            Assert.Equal(new[] { "save.dat" }, Array.ConvertAll(Directory.GetFileSystemEntries(sandbox.App), Path.GetFileName));
            Assert.Null(sandbox.RegistryValue(Command, ""));
            Assert.Null(sandbox.RegistryValue(Entry, "DisplayVersion"));
        }
    }

    [Fact]
    public void RemovalRunsOnlyFromTheInstalledCopyAndKeepsAnotherLinkHandler()
    {
        RunningGame.AssertSandboxed();
        var installation = RunningGame.Game.GetType("WindowsInstallation");
        // Run from this test's build output rather than from an installed copy, HandleRemoval is
        // expected to return false.
        Assert.False((bool)installation.GetMethod("HandleRemoval", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--uninstall" } }));
        var removeProtocol = installation.GetMethod("RemoveProtocol", BindingFlags.NonPublic | BindingFlags.Static);
        var game = (string)installation.GetProperty("GamePath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        foreach (var handler in new[] { "\"/opt/other/browser\" \"%1\"", "\"" + game + "\" \"%1\"" })
        {
            using (var command = Registry.CurrentUser.CreateSubKey(Command))
            {
                command.SetValue("", handler);
            }
            removeProtocol.Invoke(null, null);
            using (var command = Registry.CurrentUser.OpenSubKey(Command))
            {
                // A handler naming another program keeps its key. A handler naming GamePath has
                // its key removed, so command is null.
                Assert.Equal(handler.Contains(game), command == null);
            }
        }
    }

    [Fact]
    public void StagedUpdateSwapsItselfInAndRelaunches()
    {
        using (var sandbox = new Sandbox())
        {
            sandbox.PlaceGame();
            var target = Path.Combine(sandbox.App, "PetPetWalk.exe");
            var original = File.ReadAllBytes(target);
            var updates = Directory.CreateDirectory(Path.Combine(sandbox.App, "updates")).FullName;
            // The staged copy is the original plus one zero byte, so a swap shows up in the file's
            // content.
            var staged = new byte[original.Length + 1];
            original.CopyTo(staged, 0);
            var parent = Process.GetCurrentProcess().Id.ToString();

            File.WriteAllBytes(Path.Combine(updates, "PetPetWalk-update.exe"), staged);
            // A file named PetPetWalk-update.exe is expected to be refused, so the target keeps
            // its original bytes.
            sandbox.Run(Path.Combine(updates, "PetPetWalk-update.exe"), "--apply-petpetwalk-update", parent, "edge", Ticket).WaitForExit(10000);
            Assert.Equal(original, File.ReadAllBytes(target));

            File.WriteAllBytes(Path.Combine(updates, "PetPetWalk-" + new string('e', 32) + ".exe"), staged);
            // A file named PetPetWalk- plus 32 characters is swapped in. The old bytes are kept as
            // .previous, and the game relaunches with the browser and ticket.
            sandbox.Run(Path.Combine(updates, "PetPetWalk-" + new string('e', 32) + ".exe"), "--apply-petpetwalk-update", parent, "edge", Ticket);
            sandbox.WaitPrinted(Launched);
            Assert.Equal(staged, File.ReadAllBytes(target));
            Assert.Equal(original, File.ReadAllBytes(target + ".previous"));
        }
    }

    [Fact]
    public void InstalledGameOpensWhenNoUpdateCanBeHadAndRewritesItsEntry()
    {
        using (var sandbox = new Sandbox())
        {
            sandbox.PlaceGame();
            sandbox.Run(Path.Combine(sandbox.App, "PetPetWalk.exe"), "petpetwalk://play?browser=edge&ticket=" + Ticket);
            sandbox.WaitPrinted(Launched);
            Assert.False(Directory.Exists(Path.Combine(sandbox.App, "updates")));
            // PlaceGame writes no registry values, so this DisplayVersion comes from the game
            // rewriting its own uninstall entry.
            Assert.Equal("5", sandbox.RegistryValue(Entry, "DisplayVersion"));
        }
    }

    /// <summary>
    /// Runs the installer, says yes, acknowledges the shortcut it cannot make here and waits for the
    /// game it starts.
    /// </summary>
    private static void Install(Sandbox sandbox)
    {
        sandbox.Run(Sandbox.Installer);
        sandbox.Answer("펫펫워크 설치", "Return");
        sandbox.Answer("펫펫워크 설치", "Return");
        // The game the installer starts prints the plain launcher address when its first load
        // begins.
        sandbox.WaitPrinted(RunningGame.Launcher);
    }
}
