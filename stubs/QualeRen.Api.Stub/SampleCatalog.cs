// Stand-in API server: the sample course catalog it serves, in English, Chinese and Spanish.
namespace QualeRen.Api.Stub;

public static class SampleCatalog
{
    private sealed record Model(string Id, string Discipline, string Access, string Status, string Level, string En, string Zh, string Es, string Summary);

    private static readonly Model[] Models =
    [
        new("animal_cell", "biology", "open", "ready", "intro", "Animal cell", "动物细胞", "Célula animal", "Explore the organelles of an animal cell."),
        new("derivative_curve", "math", "open", "ready", "intro", "The derivative as a slope", "导数与切线斜率", "La derivada como pendiente", "Drag a point and watch the tangent line."),
        new("lever_gears", "physics", "planned", "planned", "middle", "Levers and gears", "杠杆与齿轮", "Palancas y engranajes", "Mechanical advantage, step by step.")
    ];

    public static object Response(string locale)
    {
        string Pick(Model m) => locale.StartsWith("zh", StringComparison.Ordinal) ? m.Zh : locale == "es" ? m.Es : m.En;
        return new
        {
            models = Models.Select(m => new
            {
                id = m.Id, title = Pick(m), english = m.En, summary = m.Summary, goal = (string?)null, tags = new[] { m.Discipline },
                discipline = m.Discipline, access = m.Access, status = m.Status, level = m.Level, trackId = "foundations", track = "Foundations",
                previewRaster = (string?)null, preview = (string?)null
            }),
            tracks = new[]
            {
                new { id = "foundations", discipline = "biology", level = "intro", models = Models.Select(m => m.Id).ToArray(), title = "Foundations", summary = "First lessons in every section." }
            }
        };
    }
}
