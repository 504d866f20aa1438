namespace Draderel.Domain.Models;

/// <summary>
/// Stored as its number in Draderel_AiConfigs.ProviderType, so the order must stay.
/// </summary>
public enum AiProviderType
{
    None,
    OpenAI,
    Google,
    Anthropic
}
