// The host's part of AutoCAD / Civil 3D here, and no more: the stand-in's application with one new
// drawing, the add-in's Initialize on the main thread, then the Windows Forms message loop until
// Ctrl+C. With --serve, the first drawing's command line runs IXTAVEXSERVE, the headless serve mode.
using Autodesk.AutoCAD.ApplicationServices;
using Ixtavex.Civil3d;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        var drawing = Application.DocumentManager.Add(null);
        var addIn = new PluginEntry();
        addIn.Initialize();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            addIn.Terminate();
            System.Windows.Forms.Application.Exit();
        };
        if (args.Contains("--serve"))
            System.Windows.Forms.Application.Idle += Serve;
        System.Windows.Forms.Application.Run();

        void Serve(object sender, EventArgs e)
        {
            System.Windows.Forms.Application.Idle -= Serve;
            drawing.SendStringToExecute("IXTAVEXSERVE\n", true, false, false);
        }
    }
}
