using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the game through its own OnlineGame.Main on an STA thread of this process, finds its
/// window, view and loading label, and closes it again.
/// </summary>
internal sealed class RunningGame : IDisposable
{
    internal static readonly Assembly Game = Assembly.Load("PetPetWalk");
    internal const string Root = "https://games.example/games/dongnesanchek/pet-app/";
    internal const string Launcher = Root + "index.html?pc=1&launcher=windows&native-auth=1&native-drive=1";

    private readonly Thread thread;

    internal Form Window { get; private set; }
    internal WebView2 View { get; private set; }
    internal Label Loading { get; private set; }

    /// <summary>
    /// The game and the tests in this process write the folders and registry of its user, which
    /// test.sh points at a temporary HOME.
    /// </summary>
    internal static void AssertSandboxed()
    {
        Assert.StartsWith(Path.GetTempPath(), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }

    internal static void RunMain(string link)
    {
        AssertSandboxed();
        Game.GetType("OnlineGame").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { new[] { link } });
    }

    internal RunningGame(string link, bool loaded = true)
    {
        thread = new Thread(() => RunMain(link));
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Wait(() => (Window = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "펫펫워크 PC" && form.IsHandleCreated)) != null);
        View = Ui(() => Window.Controls.OfType<WebView2>().Single());
        Loading = Ui(() => Window.Controls.OfType<Label>().Single());
        if (loaded)
        {
            Wait(() => Ui(() => View.Visible));
        }
    }

    internal bool Ended { get { return !thread.IsAlive; } }

    internal T Ui<T>(Func<T> action)
    {
        return (T)Window.Invoke(action);
    }

    internal void Ui(Action action)
    {
        Window.Invoke(action);
    }

    internal static void Wait(Func<bool> done)
    {
        for (var tries = 0; !done(); tries++)
        {
            Assert.True(tries < 200, "timed out");
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        if (!Window.IsDisposed)
        {
            Window.BeginInvoke((Action)Window.Close);
        }
        Assert.True(thread.Join(10000));
    }
}
