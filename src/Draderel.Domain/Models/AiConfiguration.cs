namespace Draderel.Domain.Models;

/// <summary>
/// A cloud provider entry. ApiKey holds the encrypted key as stored by Settings.
/// </summary>
public class AiConfiguration
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public AiProviderType ProviderType { get; set; }
    public string? ApiKey { get; set; }
    public string? BaseUrl { get; set; }
    public string? DefaultModel { get; set; }
    public bool IsActive { get; set; }
}
