/*
 * Builds a starter Mermaid snippet for one of four diagram kinds, in English or French, and wraps
 * it in a fenced code block ready to insert into Markdown.
 */
using System.Globalization;

namespace JalraFen.UI.Markdown;

/// <summary>Starter snippets that seed a Mermaid diagram body.</summary>
public static class DiagramTemplates
{
    /// <summary>
    /// `All` lists these in declaration order, so reordering them reorders the insertion menu.
    /// </summary>
    public enum Kind { Flowchart, Sequence, Gantt, Mindmap }

    /// <summary>Returns a Mermaid fence for the chosen diagram type.</summary>
    public static string For(Kind kind, DateOnly today, CultureInfo culture)
    {
        // English text is used only when the culture's language is English, so "en-GB" gets
        // English and "de" gets French.
        var en = culture.TwoLetterISOLanguageName == "en";
        // Only the Gantt snippet uses the date; the invariant culture gives plain digits in the
        // layout that its `dateFormat YYYY-MM-DD` line expects.
        var date = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // The last arm covers Mindmap and also any Kind value cast from a number outside the enum.
        var body = kind switch
        {
            Kind.Flowchart => en
                ? "flowchart TD\n    A[Start] --> B{Decision?}\n    B -->|Yes| C[Action]\n    B -->|No| D[Other action]"
                : "flowchart TD\n    A[Début] --> B{Décision ?}\n    B -->|Oui| C[Action]\n    B -->|Non| D[Autre action]",
            Kind.Sequence => en
                ? "sequenceDiagram\n    participant A as Client\n    participant B as Server\n    A->>B: Request\n    B-->>A: Response"
                : "sequenceDiagram\n    participant A as Client\n    participant B as Serveur\n    A->>B: Requête\n    B-->>A: Réponse",
            Kind.Gantt => en
                ? "gantt\n    title Schedule\n    dateFormat YYYY-MM-DD\n    section Phase 1\n    Task A :a1, " + date + ", 5d\n    Task B :after a1, 3d"
                : "gantt\n    title Planning\n    dateFormat YYYY-MM-DD\n    section Étape 1\n    Tâche A :a1, " + date + ", 5d\n    Tâche B :after a1, 3d",
            _ => en
                ? "mindmap\n  root((Topic))\n    Idea 1\n      Detail\n    Idea 2"
                : "mindmap\n  root((Sujet))\n    Idée 1\n      Détail\n    Idée 2",
        };

        // The opening "```mermaid" marks the block as a Mermaid diagram, and the closing fence
        // sits on its own line after the body.
        return "```mermaid\n" + body + "\n```";
    }

    /// <summary>Insertion menu entries.</summary>
    public static IReadOnlyList<Kind> All { get; } = Enum.GetValues<Kind>();
}
