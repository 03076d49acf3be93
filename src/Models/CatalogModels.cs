namespace QualeRen.Windows.Models;

/// <summary>
/// The live catalog and the bundled offline catalogs share this shape.
/// </summary>
public sealed class CatalogResponse
{
    public List<CatalogModelDto>? Models { get; set; }
    public List<CatalogTrackDto>? Tracks { get; set; }
}

public sealed class CatalogModelDto
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// The English title, used where the title is not in the reader's script.
    /// </summary>
    public string? English { get; set; }
    public string? Summary { get; set; }
    public string? Goal { get; set; }
    public List<string> Tags { get; set; } = new();
    public string Discipline { get; set; } = "";
    /// <summary>
    /// "open", "planned" or another access tier; empty when the server gives none.
    /// </summary>
    public string Access { get; set; } = "";
    /// <summary>
    /// "ready" or "planned".
    /// </summary>
    public string Status { get; set; } = "";
    public string? Level { get; set; }
    public string? TrackId { get; set; }
    public string Track { get; set; } = "";
    public string? PreviewRaster { get; set; }
    public string? Preview { get; set; }
}

public sealed class CatalogTrackDto
{
    public string Id { get; set; } = "";
    public string Discipline { get; set; } = "";
    public string? Level { get; set; }
    public List<string> Models { get; set; } = new();
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
}
