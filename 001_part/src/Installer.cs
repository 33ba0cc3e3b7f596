/*
 * Runs a per-user setup that holds a named setup mutex, so a second copy exits at once, and asks
 * the user to confirm. While holding the game mutex it copies each embedded payload resource into
 * the app folder, registers a URL protocol handler and the uninstall entry, and tries to create a
 * desktop shortcut. It releases the game mutex before starting the installed game, then opens a
 * completion page in the default browser. Any failure before that point is reported in one error
 * dialog.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Installer
{
    private const string CompletionPage = "https://games.example/pet-app/home.html?windows-install=complete";

    [STAThread]
    private static void Main()
    {
        bool createdSetup;
        // If another process already owns the setup mutex, createdSetup is false and this process
        // exits without any message.
        using (Mutex setup = new Mutex(true, WindowsInstallation.SetupMutex, out createdSetup))
        {
            if (!createdSetup) return;

            DialogResult answer = MessageBox.Show("펫펫워크를 설치하고 게임을 시작할까요?", "펫펫워크 설치", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;

            try
            {
                bool createdGame;
                // Creating this mutex shows that the game is not running, so its files can be
                // overwritten, and it keeps the game from starting during the copy.
                using (Mutex gameMutex = new Mutex(true, WindowsInstallation.GameMutex, out createdGame))
                {
                    if (!createdGame)
                        throw new InvalidOperationException("실행 중인 펫펫워크를 닫고 다시 설치해 주세요.");

                    string app = WindowsInstallation.AppFolder;
                    Directory.CreateDirectory(app);
                    foreach (string file in WindowsInstallation.Payload)
                    {
                        using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(file))
                        using (FileStream target = File.Create(Path.Combine(app, file)))
                            source.CopyTo(target);
                    }

                    string game = WindowsInstallation.GamePath;
                    using (RegistryKey protocol = Registry.CurrentUser.CreateSubKey("Software\\Classes\\petpetwalk"))
                    {
                        protocol.SetValue("", "URL:펫펫워크");
                        protocol.SetValue("URL Protocol", "");
                        using (RegistryKey command = protocol.CreateSubKey("shell\\open\\command"))
                            command.SetValue("", "\"" + game + "\" \"%1\"");
                    }

                    WindowsInstallation.Register();
                    // A failed shortcut does not stop the install: the user only sees a notice
                    // with the game path.
                    try
                    {
                        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                        dynamic shortcut = shell.CreateShortcut(WindowsInstallation.Shortcut);
                        shortcut.TargetPath = game;
                        shortcut.WorkingDirectory = app;
                        shortcut.Save();
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("바탕화면 바로가기를 만들지 못했어요. 설치된 게임은 지금 열립니다.\r\n" + game, "펫펫워크 설치");
                    }
                    // The mutex is released before launch so that the new game process can create
                    // and own it.
                    gameMutex.ReleaseMutex();

                    ProcessStartInfo run = new ProcessStartInfo(game);
                    run.WorkingDirectory = app;
                    run.UseShellExecute = true;
                    Process.Start(run);
                    // By this point the game has started, so a failure to open the browser page is
                    // ignored.
                    try
                    {
                        ProcessStartInfo page = new ProcessStartInfo(CompletionPage);
                        page.UseShellExecute = true;
                        Process.Start(page);
                    }
                    catch (Win32Exception)
                    {
                    }
                }
            }
            catch (Exception failure)
            {
                MessageBox.Show(failure.Message, "펫펫워크 설치", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
