/*
 * Round-trips a NoteDto through NoteFile.Write and NoteFile.Read, using a title with quotes and a
 * newline and content with a heading, a "---" line and a colon, so the file format must keep these
 * text values intact.
 */
using JalraFen.Contracts.Notes;
using JalraFen.Desktop.Core.Offline;

namespace JalraFen.Tests.Desktop;

public class NoteFileTests
{
    [Fact]
    public void WriteThenRead_GivesTheSameNote()
    {
        var at = new DateTimeOffset(2025, 3, 5, 14, 30, 0, TimeSpan.FromHours(1));
        var note = new NoteDto(Guid.NewGuid(), "Plan \"Q2\"\nfin", "# Titre\n---\ncorps: oui", Guid.NewGuid(), NoteFontDto.Mono,
            ["projet", "a b"], true, false, 7, at, at.AddHours(2), Guid.NewGuid(), at.AddDays(1), Guid.NewGuid(), true);

        var read = NoteFile.Read(NoteFile.Write(note));

        Assert.NotNull(read);
        Assert.Equal(note.Tags, read.Tags);
        // Record equality compares the tag collection by reference, so tags are checked element by
        // element above and the original list is swapped in for the rest of the comparison.
        Assert.Equal(note, read with { Tags = note.Tags });
    }
}
