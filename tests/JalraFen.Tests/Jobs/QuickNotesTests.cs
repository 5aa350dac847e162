/*
 * Renders the quick notes page in a started desktop program and feeds it typed text plus a WAV
 * file built in memory. AI settings are saved first in both tests. One test follows the draft to
 * the note it creates and reads that note back by the id taken from the navigation address. The
 * other fills the workspace's transcription quota in the server store so a part fails, then clears
 * the quota and retries that part.
 */
using Bunit;
using JalraFen.Contracts.Ai;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Sharing;
using JalraFen.ServerStub;
using JalraFen.Tests.Desktop;
using JalraFen.Tests.Support;
using JalraFen.UI.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace JalraFen.Tests.Jobs;

/// <summary>U10: quick notes through the program, against the server stand-in.</summary>
[Collection(nameof(DesktopProgramTests))]
public class QuickNotesTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task U10_AnImportedFilesTranscript_AndTheTypedNotes_BecomeANote()
    {
        await using var program = await DesktopProgram.StartAsync(server, "u10@jalrafen.test");
        await ConfigureAiAsync(program);
        using var context = program.CreateContext();

        var page = context.Render<QuickNotesPage>();
        page.WaitForElement("input[type=file]");
        await page.On("textarea", e => e.Input("Budget validé pour le chantier."));
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(Wav(seconds: 3), "reunion.wav", contentType: "audio/wav"));
        await page.On(".an-quick-result .an-btn.primary", e => e.ClickAsync(new()));

        var navigation = context.Services.GetRequiredService<NavigationManager>();
        page.WaitForAssertion(() => Assert.Contains("/notes/", navigation.Uri));
        // The new note's id is the last path segment of the address the page navigated to.
        var note = await program.Services.GetRequiredService<INotesApi>().GetAsync(Guid.Parse(navigation.Uri.Split('/')[^1]));
        Assert.Contains("- Budget validé pour le chantier.", note.Content);
        // The transcript line comes from the 3-second file: the first part is named part-0,
        // stamped at zero and given its length.
        Assert.Contains("**00:00** Enregistrement « part-0 » : 3 s", note.Content);
    }

    [Fact]
    public async Task U10_AFailedPartIsRetried_AndTheDraftWaitsForIt()
    {
        await using var program = await DesktopProgram.StartAsync(server, "u10-retry@jalrafen.test");
        await ConfigureAiAsync(program);
        var workspace = (await program.Services.GetRequiredService<IWorkspacesApi>().GetCurrentAsync()).Id;
        // Writes the workspace's used transcription seconds into the shared store under its lock.
        // Set to the limit, the next upload fails; set back to zero, the retry can go through.
        void Transcribed(double seconds)
        {
            lock (server.Store.Sync)
            {
                server.Store.TranscribedSeconds[workspace] = seconds;
            }
        }
        Transcribed(TranscriptionEndpoints.SecondsLimit);
        using var context = program.CreateContext();
        var page = context.Render<QuickNotesPage>();
        page.WaitForElement("input[type=file]");

        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(Wav(seconds: 2), "reunion.wav", contentType: "audio/wav"));
        // The retry button sits right after the failed marker, and while a part has failed the
        // draft's primary button is absent.
        var retry = page.WaitForElement(".an-rec-failed + button");
        Assert.Empty(page.FindAll(".an-quick-result .an-btn.primary"));
        Transcribed(0);
        await retry.ClickAsync(new());

        page.WaitForElement(".an-quick-result .an-btn.primary");
        Assert.Empty(page.FindAll(".an-rec-failed"));
    }

    /// <summary>
    /// Saves the AI settings through the program's own API with the last flag set; both tests call
    /// this before rendering the page.
    /// </summary>
    private static Task ConfigureAiAsync(DesktopProgram program) =>
        program.Services.GetRequiredService<IAiApi>().SaveSettingsAsync(
            new SaveAiSettingsRequest("mistral", "https://api.mistral.ai/v1", "mistral-small-latest", "sk-test-1234", true));

    /// <summary>A silent 8 kHz, 8-bit mono WAV file of the given length.</summary>
    private static byte[] Wav(int seconds)
    {
        // Eight thousand one-byte samples per second, all zero, so 3 seconds gives 24000 bytes.
        var data = new byte[8000 * seconds];
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        // The RIFF size counts everything after this field: 4 bytes for the WAVE tag, 24 for the
        // fmt chunk with its header, 8 for the data header, plus the samples. For 3 seconds that
        // is 36 + 24000 = 24036.
        writer.Write(36 + data.Length);
        writer.Write("WAVEfmt "u8);
        // The fmt fields in order are chunk size 16, PCM format 1, one channel, 8000 samples per
        // second, 8000 bytes per second, block align 1 and 8 bits per sample. Each pair holds the
        // value and its width in bytes.
        foreach (var (value, bytes) in new[] { (16, 4), (1, 2), (1, 2), (8000, 4), (8000, 4), (1, 2), (8, 2) })
        {
            // Only the first width bytes of the four-byte integer are written. On a little-endian
            // machine those are the low bytes, so the 16-bit fields get their correct value.
            writer.Write(BitConverter.GetBytes(value), 0, bytes);
        }
        writer.Write("data"u8);
        writer.Write(data.Length);
        writer.Write(data);
        return stream.ToArray();
    }
}
