/*
 * The launcher's entry point. A named mutex lets only one launcher run at a time: a second start
 * finds it held and exits at once. Once the game is confirmed running and the window hides, the
 * window releases the mutex so that another launcher may start while the game runs.
 */
namespace elreLix.Launcher;

internal static class Program
{
    /// <summary>
    /// Held from start until ReleaseSingleInstance; null once released.
    /// </summary>
    private static Mutex? _instance;

    [STAThread]
    private static void Main()
    {
        _instance = new Mutex(true, "valvoVex_Launcher_SingleInstance", out var created);
        if (!created)
        {
            _instance.Dispose();
            return;
        }
        try
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
        }
        finally { ReleaseSingleInstance(); }
    }

    /// <summary>
    /// Must run on the thread that started the launcher, which owns the mutex: the UI thread.
    /// </summary>
    public static void ReleaseSingleInstance()
    {
        _instance?.ReleaseMutex();
        _instance?.Dispose();
        _instance = null;
    }
}
