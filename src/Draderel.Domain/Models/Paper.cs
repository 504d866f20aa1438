using CommunityToolkit.Mvvm.ComponentModel;

namespace Draderel.Domain.Models;

public partial class Paper : ObservableObject
{
    /// <summary>
    /// Empty by default; the tools match papers by this value using exact, case-sensitive string
    /// comparison.
    /// </summary>
    [ObservableProperty]
    private string _id = string.Empty;

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _abstract = string.Empty;

    [ObservableProperty]
    private int? _year;

    [ObservableProperty]
    private string[] _authors = Array.Empty<string>();

    [ObservableProperty]
    private string? _venue;

    [ObservableProperty]
    private string? _url;

    [ObservableProperty]
    private string? _doi;

    [ObservableProperty]
    private string? _pdfUrl;

    /// <summary>
    /// Set only when the PDF has been downloaded; ReadDocumentTool cannot read a paper without it.
    /// </summary>
    [ObservableProperty]
    private string? _localPdfPath;

    [ObservableProperty]
    private string? _content; // Extracted text content for AI analysis/NotebookLM

    [ObservableProperty]
    private string? _summary; // AI Summary of the paper

    [ObservableProperty]
    private string? _methodology; // AI Methodology of the paper

    [ObservableProperty]
    private string? _findings; // AI Key Findings of the paper

    [ObservableProperty]
    private bool _isAnalyzed; // Flag to track if AI analysis was performed

    [ObservableProperty]
    private bool _isFavorite;

    [ObservableProperty]
    private string? _userNotes;

    /// <summary>
    /// Plain properties that raise no change notification, unlike the generated ones.
    /// </summary>
    public int CitationsCount { get; set; }
    public int ReferenceCount { get; set; }

    [ObservableProperty]
    private bool _isAbstractExpanded;

}
