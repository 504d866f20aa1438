/*
 * Builds the prompt strings for the language models by plain concatenation: each method puts a
 * fixed instruction first, then a blank line, then each caller value under an upper-case label
 * line such as TEXT:, PAPER: or CLAIM:. Nothing is escaped, trimmed or shortened, so the caller's
 * text goes in exactly as given, and a very long paper makes an equally long prompt.
 */
namespace Draderel.Domain.Services;

/// <summary>
/// The prompt texts shared by the local and the cloud AI services and the agent.
/// </summary>
public static class OllamaAIPrompts
{
    /// <summary>
    /// Unlike the other methods, this takes no input. It is the fixed system text for the
    /// tool-using agent, telling it to call a tool before answering about papers, a workspace or a
    /// document.
    /// </summary>
    public static string ScholarAgentSystemPrompt() =>
        "You are Draderel's Scholar Agent, a careful research assistant. " +
        "Answer with facts from the user's papers and your tools. " +
        "When a task names papers, a workspace or a document, call the matching tool first " +
        "and base the answer on its result. When the tools give you enough, answer in plain text.";

    public static string Summarize(string text) =>
        $"Summarize the following text in a short paragraph, keeping its key points.\n\nTEXT:\n{text}";

    /// <summary>
    /// The JSON template sets the three key names a reply should use, so renaming one here changes
    /// the shape that any reader of the reply has to expect.
    /// </summary>
    public static string AnalyzePaper(string text) =>
        "Analyze the following academic paper. Reply with JSON only, in the form " +
        "{\"summary\": \"...\", \"findings\": \"...\", \"methodology\": \"...\"}.\n\n" +
        $"PAPER:\n{text}";

    public static string SynthesizeFindings(string papers) =>
        "Synthesize the findings of these papers. Name where they agree, where they contradict " +
        $"each other and what gaps remain.\n\nPAPERS:\n{papers}";

    public static string SummarizeCollection(string papers) =>
        $"Write one unified summary of this collection of papers.\n\nPAPERS:\n{papers}";

    public static string AnalyzeCommonalities(string papers) =>
        "Identify the common themes, methodologies and findings across these papers.\n\n" +
        $"PAPERS:\n{papers}";

    public static string Chat(string message, string context) =>
        $"Use the context to answer the question.\n\nCONTEXT:\n{context}\n\nQUESTION:\n{message}";

    public static string PeerReview(string text) =>
        "Act as an academic peer reviewer. Review the following manuscript: its strengths, " +
        $"weaknesses, methodology and clarity, with concrete suggestions.\n\nMANUSCRIPT:\n{text}";

    public static string Paraphrase(string text) =>
        $"Paraphrase the following text in clear academic English, keeping its meaning.\n\nTEXT:\n{text}";

    public static string GrammarCheck(string text) =>
        "Check the grammar, spelling and punctuation of the following text. Give the corrected " +
        $"text, then list the changes.\n\nTEXT:\n{text}";

    /// <summary>
    /// The required last line is one of exactly three strings, so the verdict can be found by
    /// matching text instead of interpreting the free-form reason above it.
    /// </summary>
    public static string VerifyPaperAgainstClaim(string claim, string content) =>
        "Decide whether the paper below supports or refutes the claim. Give a short reason, then " +
        "end with exactly one line: VERDICT: SUPPORT, VERDICT: REFUTE or VERDICT: NEUTRAL.\n\n" +
        $"CLAIM:\n{claim}\n\nPAPER:\n{content}";

    public static string SynthesizeAuditResults(string claim, string audits) =>
        "Here are the audits of several papers against one claim. Weigh the supporting and the " +
        "refuting evidence and write a final verdict on the claim.\n\n" +
        $"CLAIM:\n{claim}\n\nAUDITS:\n{audits}";
}
