namespace Evnobex.Desktop.Tests;

// One UI thread for every test, as Mono's Windows Forms wants: it runs bridge calls as the window does, and answers each
// dialog they open in turn, as its user would.
static class Screen
{
    static Control ui = null!; // made on the UI thread: Mono binds its synchronization context to the first thread that makes a control
    /// <summary>
    /// Not readonly because Answer replaces it for each call. It is only used on the UI thread.
    /// </summary>
    static Queue<Action<Form>> waiting = new();
    static readonly HashSet<Form> answered = new();
    static readonly ManualResetEventSlim ready = new();

    static Screen()
    {
        var thread = new Thread(() =>
        {
            ui = new Control();
            _ = ui.Handle;
            // Every 300 ms the timer answers at most one new dialog.
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += (_, _) =>
            {
                // The newest visible form other than the main window. The answered set keeps a
                // dialog that is still closing from taking a second answer.
                var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Visible && form is not DesktopWindow && !answered.Contains(form));
                // A dialog with no queued answer stays open until one is queued.
                if (dialog is null || waiting.Count == 0) return;
                answered.Add(dialog);
                waiting.Dequeue()(dialog);
            };
            timer.Start();
            ready.Set();
            // The message loop must run for Invoke and the dialogs to work.
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Waits until the UI thread has made its control, since Invoke needs its handle.
    /// </summary>
    public static T On<T>(Func<T> action) { ready.Wait(); return (T)ui.Invoke(action); }

    public static Task<JsonNode?> Answer(Func<Task<JsonNode?>> call, params Action<Form>[] answers) =>
        On(() => { waiting = new Queue<Action<Form>>(answers); return call(); });

    static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    public static void Ok(Form dialog) => All(dialog).OfType<Button>().First(b => b.DialogResult == DialogResult.OK || b.Text == "OK").PerformClick();

    // The folder dialog: walks Mono's tree from My Computer down to the folder, selects it, then OK.
    public static void Pick(Form dialog, string folder)
    {
        var tree = All(dialog).OfType<TreeView>().Single();
        var node = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "My Computer");
        node.Expand();
        // The node tagged "/" is the file system root. Splitting on '/' means the folder must be
        // an absolute Unix-style path.
        node = node.Nodes.Cast<TreeNode>().First(n => (string)n.Tag == "/");
        foreach (string name in folder.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            node.Expand();
            node = node.Nodes.Cast<TreeNode>().Single(n => n.Text == name);
        }
        tree.SelectedNode = node;
        Ok(dialog);
    }

    public static Action<Form> Check(bool write) => dialog => { All(dialog).OfType<CheckBox>().Single().Checked = write; Ok(dialog); };
}
