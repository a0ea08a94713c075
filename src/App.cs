/*
 * Keeps one running launcher per user session and brings it forward on repeat launches. The first
 * process creates and owns a named mutex, while later processes find it taken, signal a shared
 * named event and shut down at once. The owning process runs a background loop that waits on that
 * event and, for each signal, asks the open MainWindow on the UI thread to restore itself. On exit
 * it cancels and wakes the loop, then releases the mutex. Unhandled UI-thread exceptions are shown
 * in a message box instead of ending the app.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace DormeTec;

public partial class App : System.Windows.Application
{
    private const string InstanceMutexName = @"Local\ObvaVexRP.Launcher.Instance";
    private const string ActivationEventName = @"Local\ObvaVexRP.Launcher.Activate";

    private Mutex? instanceMutex;
    private EventWaitHandle? activationEvent;
    private CancellationTokenSource? activationCancellation;
    private bool ownsInstance;

    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        // ownsInstance comes back true only when this call created the mutex, so any later launch
        // sees false.
        instanceMutex = new Mutex(true, InstanceMutexName, out ownsInstance);
        // Auto-reset means each Set wakes a single wait and then resets, so one repeat launch
        // leads to one restore.
        activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationEventName);

        if (!ownsInstance)
        {
            // base.OnStartup is skipped on this path.
            activationEvent.Set();
            Shutdown();
            return;
        }

        base.OnStartup(e);

        activationCancellation = new CancellationTokenSource();
        Task.Run(() => ListenForActivation(activationCancellation.Token));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        activationCancellation?.Cancel();
        // The loop checks cancellation after WaitAny returns, so this wake ends it without
        // dispatching a restore.
        activationEvent?.Set();
        activationCancellation?.Dispose();
        activationEvent?.Dispose();

        if (ownsInstance)
        {
            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex; it is swallowed so exit still completes.
                instanceMutex?.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
        }

        instanceMutex?.Dispose();
        base.OnExit(e);
    }

    private void ListenForActivation(CancellationToken cancellationToken)
    {
        if (activationEvent is null)
        {
            return;
        }

        WaitHandle[] handles = [activationEvent, cancellationToken.WaitHandle];
        // WaitAny returns 0 for the activation event and 1 for cancellation, which ends the loop.
        while (WaitHandle.WaitAny(handles) == 0 && !cancellationToken.IsCancellationRequested)
        {
            // Window access is marshalled to the UI thread; if no MainWindow is open, nothing
            // happens.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                Windows.OfType<MainWindow>()
                    .FirstOrDefault()
                    ?.RestoreFromSecondaryLaunch();
            }));
        }
    }

    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        _ = MessageBox.Show(
            "Произошла непредвиденная ошибка:\n\n" + e.Exception.Message,
            "ObvaVex RP Launcher",
            MessageBoxButton.OK,
            MessageBoxImage.Error);

        // Marking it handled keeps the application running after the message.
        e.Handled = true;
    }
}
