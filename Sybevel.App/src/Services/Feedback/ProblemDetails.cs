namespace Sybevel.App.Services.Feedback;

/// <summary>What a Problem report carries beyond the message: facts about the PC and index, and tidied log lines.</summary>
public sealed record ProblemDetails(IReadOnlyList<KeyValuePair<string, string>> Facts, string Lines);

public interface IProblemDetailsSource
{
    Task<ProblemDetails> CollectAsync(CancellationToken ct = default);
}
