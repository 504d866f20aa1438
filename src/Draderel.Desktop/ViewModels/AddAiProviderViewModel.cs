/*
 * Backs a form for creating an AI provider configuration from a name, provider type, API key,
 * model and base URL. Changing the provider type refills the model list with fixed names for that
 * type and selects the first one. GetResult turns the current inputs into a new, inactive
 * AiConfiguration, or returns null while the name or API key is blank.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Draderel.Domain.Models;

namespace Draderel.Desktop.ViewModels;

public partial class AddAiProviderViewModel: ObservableObject
{
    /// <summary>
    /// Every enum value except None, in declaration order, so the picker never offers None.
    /// </summary>
    public List<AiProviderType> ProviderTypes { get; } = Enum.GetValues<AiProviderType>()
        .Where(t => t != AiProviderType.None)
        .ToList();

    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private AiProviderType selectedProviderType = AiProviderType.Google;

    [ObservableProperty]
    private string apiKey = string.Empty;

    [ObservableProperty]
    private string selectedModel;

    [ObservableProperty]
    private string baseUrl;

    [ObservableProperty]
    private ObservableCollection<string> availableModels = new ObservableCollection<string>();
    public AddAiProviderViewModel()
    {
        // The field initializer sets Google without running the change hook, so the list must be
        // filled here explicitly.
        UpdateAvailableModels();
        Name = "New Provider";
    }

    /// <summary>
    /// Runs on each new provider type, replacing the model list and the selection.
    /// </summary>
    partial void OnSelectedProviderTypeChanged(AiProviderType value)
    {
        UpdateAvailableModels();
    }
    private void UpdateAvailableModels()
    {
        // Clears and refills the same collection instance instead of assigning a new one, so the
        // existing binding sees the changes.
        AvailableModels.Clear();
        // A type with no case leaves the list empty and keeps the previous SelectedModel and
        // BaseUrl.
        switch (SelectedProviderType)
        {
            case AiProviderType.OpenAI:
                AvailableModels.Add("o1-pro");
                AvailableModels.Add("o3-pro");
                AvailableModels.Add("gpt-5.2-pro");
                AvailableModels.Add("gpt-5-mini");
                AvailableModels.Add("gpt-4o-mini");
                AvailableModels.Add("gpt-5-nano");
                BaseUrl = null;
                break;
            case AiProviderType.Google:
                AvailableModels.Add("gemini-2.0-pro-exp-02-05");
                AvailableModels.Add("gemini-1.5-pro");
                AvailableModels.Add("gemini-1.5-pro-002");
                AvailableModels.Add("gemini-2.0-flash");
                AvailableModels.Add("gemini-1.5-flash");
                AvailableModels.Add("gemini-1.5-flash-8b");
                BaseUrl = null;
                break;
            case AiProviderType.Anthropic:
                AvailableModels.Add("claude-3-5-sonnet-20240620");
                AvailableModels.Add("claude-3-5-haiku-20241022");
                AvailableModels.Add("claude-3-opus-20240229");
                AvailableModels.Add("claude-3-sonnet-20240229");
                AvailableModels.Add("claude-3-haiku-20240307");
                BaseUrl = null;
                break;
        }

        // Only reached with models for the three listed types; otherwise the old selection stays.
        if (AvailableModels.Any())
        {
            SelectedModel = AvailableModels.First();
        }
    }

    public AiConfiguration? GetResult()
    {
        // SelectedModel and BaseUrl are not checked and may be null in the result.
        if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(ApiKey))
            return null;

        // IsActive is false, so a newly added provider starts inactive.
        return new AiConfiguration
        {
            Name = Name,
            ProviderType = SelectedProviderType,
            ApiKey = ApiKey,
            DefaultModel = SelectedModel,
            BaseUrl = BaseUrl,
            IsActive = false
        };
    }
}
