/*
 * Saves the page shown in the application WebView as a PDF file the user chooses, then opens that
 * file. SaveAsync moves the work to the UI thread, where the picker and WebView2 calls run. The
 * method finds the WebView2 core and the first native window, asks for a target file and prints to
 * it. It returns false only when printing fails.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using Windows.Storage;
using Windows.Storage.Pickers;
using PickerLocationId = Windows.Storage.Pickers.PickerLocationId;
using CorePrintSettings = Microsoft.Web.WebView2.Core.CoreWebView2PrintSettings;
using NativeWindow = Microsoft.UI.Xaml.Window;

namespace JalraFen.Desktop.Services;

/// <summary>
/// Windows PDF export through WebView2 <c>PrintToPdfAsync</c> on the application WebView.
/// </summary>
internal sealed class WindowsPdfExporter(ILogger<WindowsPdfExporter> logger) : INotePdfExporter
{
    /// <inheritdoc />
    public Task<bool> SaveAsync(string title) =>
        MainThread.InvokeOnMainThreadAsync(() => SaveOnUiThreadAsync(title));

    /// <summary>
    /// Returns false when the PDF could not be written; every other path returns true, including a
    /// cancelled picker.
    /// </summary>
    private async Task<bool> SaveOnUiThreadAsync(string title)
    {
        // When the WebView2 core or a native window is not available, nothing is exported and true
        // is returned, so the caller sees no failure.
        if (AppWebView.Current is not { Handler.PlatformView: WebView2 { CoreWebView2: { } core } }
            || Microsoft.Maui.Controls.Application.Current?.Windows is not { Count: >= 1 } windows
            || windows[0] is not { Handler.PlatformView: NativeWindow { } window })
        {
            return true;
        }

        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = AppWebView.FileName(title)
        };
        picker.FileTypeChoices.Add("PDF", new List<string> { ".pdf" });
        // A desktop WinUI picker needs an owner window handle before it is shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));

        StorageFile? file = await picker.PickSaveFileAsync();
        if (file is null)
            return true;

        CorePrintSettings settings = core.Environment.CreatePrintSettings();
        settings.ShouldPrintBackgrounds = true;
        settings.ShouldPrintHeaderAndFooter = false;
        if (!await core.PrintToPdfAsync(file.Path, settings))
        {
            logger.LogWarning("Export PDF : échec de l'écriture du fichier.");
            return false;
        }

        // After a successful write, the saved file is opened with the default handler for PDFs.
        await Launcher.Default.OpenAsync(
            new OpenFileRequest(file.Name, new ReadOnlyFile(file.Path)));
        return true;
    }
}
