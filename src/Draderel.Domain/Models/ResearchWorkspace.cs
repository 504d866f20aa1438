/*
 * Holds one research workspace as an observable object, so bound views are notified when its name,
 * query, dates or stored synthesis and verification strings change.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Draderel.Domain.Models;

public partial class ResearchWorkspace : ObservableObject
{
    /// <summary>
    /// Every new instance gets a fresh GUID string as its Id, and the two dates below start at the
    /// current UTC time.
    /// </summary>
    [ObservableProperty]
    private string _id = Guid.NewGuid().ToString();

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private DateTime _createdAt = DateTime.UtcNow;

    [ObservableProperty]
    private DateTime _lastModifiedAt = DateTime.UtcNow;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private string? _synthesisReport;

    [ObservableProperty]
    private string? _synthesisSelectedPaperIds;

    [ObservableProperty]
    private string? _claimHistoryJson;

    [ObservableProperty]
    private string? _lastVerificationResultsJson;

    /// <summary>
    /// A plain auto-property, unlike the rest: setting it raises no change notification.
    /// </summary>
    public int PaperCount { get; set; }
}
