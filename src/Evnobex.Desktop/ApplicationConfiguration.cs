namespace Evnobex.Desktop;

// What .NET 6+ generates for a Windows Forms app; net48 has no generator for it.
static class ApplicationConfiguration {
    public static void Initialize() {
        Application.EnableVisualStyles();
        // Must run before the first window is created, or Windows Forms throws. Main calls this
        // only after the single-instance check and before DesktopWindow exists.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

static class Net48Members {
    // .NET Framework on Windows rejects CurrentUserOnly's value; its default pipe security already refuses other users write access.
    extension(System.IO.Pipes.PipeOptions) {
        public static System.IO.Pipes.PipeOptions CurrentUserOnly => System.IO.Pipes.PipeOptions.None;
    }
    // net48's folder dialog always shows the description inside the dialog.
    extension(FolderBrowserDialog dialog) {
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}
