/*
 * Dispatches on command-line arguments before any window exists. Client activation, retained-state
 * restore, model catalog checking and image updater repair run without a window and report through
 * the exit code. Every other run forces software rendering and checks elevation arguments. It then
 * either runs the configurator update worker under a named mutex or opens the main window. The
 * main-window path waits out or defers to an active update, then holds a named single-instance
 * guard and an auto-reset named event so a second --launch call signals the running window instead
 * of opening another.
 */
using System.Text.Json;
using RenteVik.Configurator.Updates;
using RenteVik.Next.Adapters.Windows;
using RenteVik.Next.Application;

namespace RenteVik.Configurator;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Only the exact three-argument form with a numeric port counts as activation, and
        // anything else falls through to the later modes.
        if (args is ["--activate-client", var userSid, var pacPortText] &&
            int.TryParse(pacPortText, out int pacPort))
        {
            try
            {
                // The broker's result becomes the exit code, and any exception, including one from
                // the awaited task, becomes 1.
                Environment.ExitCode = ClientActivationBroker
                    .Run(userSid, pacPort).GetAwaiter().GetResult();
            }
            catch
            {
                Environment.ExitCode = 1;
            }
            return;
        }
        // The restore gets a 30-second token, and a cancellation or any other failure yields exit
        // code 1.
        if (args is ["--restore-retained"])
        {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(30));
            try
            {
                new ConfiguratorService().RestoreRetained(cts.Token).GetAwaiter().GetResult();
            }
            catch
            {
                Environment.ExitCode = 1;
            }
            return;
        }
        // Extra arguments are allowed: args[1] is the catalog file and, for verification, a third
        // argument names the previous catalog; a fourth argument is ignored.
        if (args.Length >= 2 && args[0] is "--validate-model-catalog" or "--verify-model-catalog")
        {
            try
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                byte[] catalog = File.ReadAllBytes(args[1]);
                if (args[0] == "--validate-model-catalog")
                {
                    // Unlike the verify branch, this call is given no public key.
                    ModelCatalogRelease release = ModelCatalogTrust.Validate(
                        catalog, UpdateTrust.CurrentVersion, now, true);
                    Console.WriteLine(JsonSerializer.Serialize(
                        new { revision = release.Revision, models = release.Models.Length }));
                }
                else
                {
                    VerifiedModelCatalog verified = ModelCatalogTrust.Verify(
                        catalog, UpdateTrust.PublicKey, UpdateTrust.CurrentVersion, now, true);
                    if (args.Length == 3)
                    {
                        // The previous catalog is verified with false as the final argument
                        // instead of true, then RequireSuccessor compares it with the new one.
                        VerifiedModelCatalog previous = ModelCatalogTrust.Verify(
                            File.ReadAllBytes(args[2]), UpdateTrust.PublicKey,
                            UpdateTrust.CurrentVersion, now, false);
                        ModelCatalogTrust.RequireSuccessor(previous, verified);
                    }
                    Console.WriteLine(JsonSerializer.Serialize(
                        new { revision = verified.Release.Revision, models = verified.Release.Models.Length }));
                }
            }
            catch (Exception)
            {
                // Every failure prints the same fixed code to standard error, so the specific
                // exception is not shown.
                Console.Error.WriteLine("MODEL_CATALOG_VALIDATION_FAILED");
                Environment.ExitCode = 1;
            }
            return;
        }
        if (args is ["--repair-image-updater"])
        {
            // The skill folder is resolved from the executable's own directory and matches the
            // components/payload/Skills path used by ProductRuntimeLayout.
            string skill = Path.Combine(AppContext.BaseDirectory, "components/payload/Skills");
            Environment.ExitCode = ImageUpdaterRepair.Run(skill, CancellationToken.None)
                .GetAwaiter().GetResult() ? 0 : 1;
            return;
        }
        // Runs before any WPF window is created, and the headless modes above return before
        // reaching it.
        System.Windows.Media.RenderOptions.ProcessRenderMode =
            System.Windows.Interop.RenderMode.SoftwareOnly;
        try
        {
            // Every remaining mode passes through this check, and anything it throws is shown by
            // the outer catch.
            InstallerElevation.CheckArguments(args);
            if (args is [var updaterAction, var updaterPath] &&
                (updaterAction is "--perform-configurator-update" or
                "--recover-configurator-update" or "--rollback-configurator-update"))
            {
                using Mutex updateMutex = new(false, "Local\\RenteVikConfiguratorUpdate", out bool updaterStarted);
                // The mutex is created without initial ownership, so updaterStarted is true only
                // when this call created the name; a second worker shows a message and returns.
                if (!updaterStarted)
                {
                    System.Windows.MessageBox.Show("配置器更新已经在进行，请等待完成。", "星桥云");
                    return;
                }
                new System.Windows.Application().Run(
                    new UpdateWorkerWindow(updaterPath, updaterAction is "--recover-configurator-update",
                        updaterAction is "--rollback-configurator-update"));
                return;
            }
            // Demo and visual-check runs skip the update checks and create no named launch event
            // or named instance.
            bool demo = args.Contains("--demo") || args.Contains("--visual-check");
            if (!demo)
            {
                if (args is ["--after-configurator-update"])
                {
                    // After a self-update the new process polls up to 150 times at 100 ms
                    // intervals, about 15 seconds, for the worker to finish.
                    for (int i = 0; i < 150 && UpdateWorker.IsActive; i++)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                }
                if (UpdateWorker.IsActive)
                {
                    System.Windows.MessageBox.Show("配置器正在更新，请等待更新窗口完成。", "星桥云");
                    return;
                }
                // A true result ends startup here instead of opening the main window.
                if (UpdateWorker.OfferInterruptedRecovery())
                {
                    return;
                }
            }
            bool launchOnly = args is ["--launch"];
            using EventWaitHandle? launchRequest = demo ? null : new EventWaitHandle(
                false, EventResetMode.AutoReset, "Local\\RenteVikConfiguratorLaunch");
            using ConfiguratorInstance instance = new(demo ? null : "Local\\RenteVikConfigurator",
                args.Contains("--expected-user-sid"));
            // When another instance holds the name, a --launch call sets the auto-reset event so
            // that instance's wait callback opens from the shortcut, and any other call shows a
            // notice.
            if (!instance.Acquired)
            {
                if (launchOnly)
                {
                    launchRequest?.Set();
                    return;
                }
                System.Windows.MessageBox.Show(
                    "配置器已经打开，请回到现有窗口继续操作。",
                    "星桥云",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }
            System.Windows.Application app = new();
            IConfiguratorService service = demo
                ? new DemoService(
                    args.Contains("--existing") ? "existing" :
                    args.Contains("--configured") ? "configured" : "fresh")
                : new ConfiguratorService();
            MainWindow window = new(service);
            // With an infinite timeout and executeOnlyOnce false, the wait fires on every signal
            // and marshals each to the window's dispatcher; the finally block unregisters it after
            // the app exits.
            System.Threading.RegisteredWaitHandle? launchWait =
                launchRequest is null ? null : System.Threading.ThreadPool.RegisterWaitForSingleObject(
                    launchRequest, (_, _) => window.Dispatcher.BeginInvoke(
                        new Action(async () => await window.OpenFromShortcut())), null, -1, false);
            // The three visual-check forms differ in argument count or trailing flag, so at most
            // one Loaded handler is attached.
            if (args is ["--visual-check", var output])
            {
                window.Loaded += async (_, _) => await VisualCheck.Run(window, output);
            }
            if (args is ["--visual-check", var feedbackOutput, "--feedback-only"])
            {
                window.Loaded += async (_, _) => await VisualCheck.Run(window, feedbackOutput, true);
            }
            if (args is ["--visual-check", var advancedOutput, "--advanced-only"])
            {
                window.Loaded += async (_, _) => await VisualCheck.RunAdvanced(window, advancedOutput);
            }
            if (launchOnly)
            {
                window.LaunchOnLoad = true;
            }
            try
            {
                app.Run(window);
            }
            finally
            {
                launchWait?.Unregister(null);
            }
        }
        catch (Exception error)
        {
            // Any failure in the windowed path is shown as a message box and sets exit code 1.
            System.Windows.MessageBox.Show(
                MainWindow.ErrorText(error), "星桥云",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            Environment.ExitCode = 1;
        }
    }
}
