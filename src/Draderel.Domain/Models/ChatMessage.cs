using CommunityToolkit.Mvvm.ComponentModel;

namespace Draderel.Domain.Models;

/// <summary>
/// One turn of a conversation. Content notifies, because a streamed reply rewrites it in place.
/// </summary>
public partial class ChatMessage : ObservableObject
{
    [ObservableProperty]
    private string _role = "user";

    [ObservableProperty]
    private string _content = string.Empty;

    public List<ToolCall>? ToolCalls { get; set; }

    public string? ToolCallId { get; set; }

    public DateTime Timestamp { get; set; } = DateTime.Now;
}
