/*
 * Stand-in for the launcher update helper, valvoVex_LauncherUpdate.exe, which the launcher downloads
 * and starts when the release's launcher descriptor differs from its own files. The real helper
 * would replace Launcher.exe and launcher.cfg; this one only records that it ran, as a line in
 * launcher-update.log beside it, and exits.
 */
File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "launcher-update.log"),
    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} launcher update helper ran in {Environment.CurrentDirectory}{Environment.NewLine}");
