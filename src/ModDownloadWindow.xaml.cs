/*
 * Downloads a mod through a WebView2 browser shown in this window and returns the local path of
 * the saved file. DownloadAsync shows the window, navigates to the link and then awaits a
 * TaskCompletionSource that the download event handlers complete. DownloadStarting sends the file
 * into a local folder and subscribes the progress and state handlers. StateChanged sets the path
 * on completion or faults the task on interruption. The token, the close button or closing the
 * window cancels both the operation and the task, and the finally block clears the shared fields
 * and closes the window.
 */
using DormeTec.Services;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace DormeTec;

public partial class ModDownloadWindow : Window
{
    private TaskCompletionSource<string>? downloadCompletion;
    private CoreWebView2DownloadOperation? downloadOperation;
    private IProgress<FiveMDownloadProgress>? downloadProgress;
    private string modId = string.Empty;
    private bool closeRequestedByCode;

    public ModDownloadWindow()
    {
        InitializeComponent();
    }

    public async Task<string> DownloadAsync(
        Uri downloadUri,
        string requestedModId,
        IProgress<FiveMDownloadProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        // downloadCompletion is non-null only while a download is pending, because finally clears
        // it, so a second concurrent call is rejected here.
        if (downloadCompletion is not null)
            throw new InvalidOperationException("Загрузка мода уже выполняется.");

        modId = SanitizeFileName(requestedModId);
        downloadProgress = progress;
        // RunContinuationsAsynchronously keeps the awaiting caller from running inline inside the
        // WebView2 event handler that completes the task.
        downloadCompletion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        Show();
        Activate();

        try
        {
            // WebView2 is given its own writable profile folder under local application data;
            // CreateDirectory does nothing if the folder already exists.
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ObvaVexRP",
                "WebView2");
            Directory.CreateDirectory(userDataFolder);
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder);
            await DownloadBrowser.EnsureCoreWebView2Async(environment);

            DownloadBrowser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            DownloadBrowser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            DownloadBrowser.CoreWebView2.DownloadStarting += CoreWebView2_DownloadStarting;
            DownloadBrowser.Source = downloadUri;

            // The token callback can run on any thread, so the cancel is marshalled to the
            // window's dispatcher where the WebView2 objects live. Disposing the registration when
            // the method exits stops late callbacks.
            using var cancellationRegistration = cancellationToken.Register(() => _ = Dispatcher.BeginInvoke(() =>
            {
                downloadOperation?.Cancel();
                downloadCompletion?.TrySetCanceled(cancellationToken);
            }));
            return await downloadCompletion.Task;
        }
        finally
        {
            if (DownloadBrowser.CoreWebView2 is not null)
                DownloadBrowser.CoreWebView2.DownloadStarting -= CoreWebView2_DownloadStarting;

            downloadOperation = null;
            downloadProgress = null;
            downloadCompletion = null;
            // This is set before Close so that Window_Closing does not treat this close as a user
            // cancellation.
            closeRequestedByCode = true;

            if (IsVisible)
                Close();
        }
    }

    private void CoreWebView2_DownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs eventArgs)
    {
        // Only .zip and .asi keep their extension. Any other name, such as "setup.exe", is saved
        // with ".download".
        var extension = Path.GetExtension(eventArgs.ResultFilePath);
        if (!extension.Equals(".zip", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".asi", StringComparison.OrdinalIgnoreCase))
        {
            extension = ".download";
        }

        var downloadFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObvaVexRP",
            "ModDownloads");
        Directory.CreateDirectory(downloadFolder);

        // For example, modId "car" and a .zip file give "car-" plus 32 hex digits plus ".zip". The
        // GUID keeps repeated downloads of the same mod apart. Handled = true suppresses
        // WebView2's own download UI.
        eventArgs.ResultFilePath = Path.Combine(downloadFolder, $"{modId}-{Guid.NewGuid():N}{extension}");
        eventArgs.Handled = true;

        downloadOperation = eventArgs.DownloadOperation;
        downloadOperation.BytesReceivedChanged += DownloadOperation_ProgressChanged;
        downloadOperation.StateChanged += DownloadOperation_StateChanged;
        // This sends an initial progress report before any bytes arrive.
        DownloadOperation_ProgressChanged(downloadOperation, EventArgs.Empty);
    }

    private void DownloadOperation_ProgressChanged(object? sender, object? eventArgs)
    {
        if (downloadOperation is null) return;

        // An unknown or zero total becomes null. Values above long.MaxValue are clamped before the
        // cast.
        long? totalBytes = downloadOperation.TotalBytesToReceive is { } total and > 0
            ? total > long.MaxValue ? long.MaxValue : (long)total
            : null;
        downloadProgress?.Report(new FiveMDownloadProgress(downloadOperation.BytesReceived, totalBytes));
    }

    private void DownloadOperation_StateChanged(object? sender, object? eventArgs)
    {
        // Events that arrive after finally cleared the fields are ignored.
        if (downloadOperation is null || downloadCompletion is null) return;

        DownloadOperation_ProgressChanged(downloadOperation, EventArgs.Empty);

        // Interrupted faults the task, and Completed returns the saved path. Any other state only
        // reports progress.
        switch (downloadOperation.State)
        {
            case CoreWebView2DownloadState.Interrupted:
                downloadCompletion.TrySetException(new IOException(
                    $"LCPDFR прервал загрузку: {downloadOperation.InterruptReason}."));
                break;
            case CoreWebView2DownloadState.Completed:
                downloadCompletion.TrySetResult(downloadOperation.ResultFilePath);
                break;
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs)
    {
        if (eventArgs.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        downloadOperation?.Cancel();
        downloadCompletion?.TrySetCanceled();
        Close();
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs eventArgs)
    {
        // A close made by DownloadAsync itself, or one with no pending download, cancels nothing.
        if (closeRequestedByCode || downloadCompletion is null) return;

        downloadOperation?.Cancel();
        downloadCompletion.TrySetCanceled();
    }

    private static string SanitizeFileName(string value)
    {
        var invalidCharacters = Path.GetInvalidFileNameChars();
        // Characters that cannot appear in a file name are dropped, so on Windows "a/b:c" becomes
        // "abc". An empty or whitespace-only result falls back to "mod".
        var sanitized = new string(value.Where(character => !invalidCharacters.Contains(character)).ToArray());
        return string.IsNullOrWhiteSpace(sanitized)
            ? "mod"
            : sanitized;
    }
}
