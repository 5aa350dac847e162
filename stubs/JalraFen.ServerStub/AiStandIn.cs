// Placeholder until the AI stand-in (server2b) lands: the summary is the text's first sentences.
namespace JalraFen.ServerStub;

public static class AiStandIn
{
    public static string Summarize(string markdown) =>
        string.Join(' ', JalraFen.Contracts.Notes.NoteExcerpt.From(markdown).Split(". ").Take(3));
}
