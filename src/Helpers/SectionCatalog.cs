/*
 * Keeps a fixed table of five subject sections, each with localized names and a hex color, plus
 * the model ids guests may open in each section. Label and ColorOf find a section by exact id,
 * treat the pseudo-id "all" separately and return a fallback for unknown ids. IsGuestOpen checks a
 * model id against every guest list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QualeRen.Windows.Helpers;

public sealed record SectionInfo(
    string Id,
    string English,
    string Chinese,
    string Spanish,
    string Color);

public static class SectionCatalog
{
    public static readonly IReadOnlyList<SectionInfo> All =
    [
        new("math", "Mathematics", "数学", "Matemáticas", "#3F6FA8"),
        new("physics", "Physics", "物理", "Física", "#8A5A9E"),
        new("chemistry", "Chemistry", "化学", "Química", "#2F8A6D"),
        new("biology", "Biology", "生物", "Biología", "#B06A3B"),
        new("informatics", "Informatics", "信息学", "Informática", "#5B6B7A")
    ];

    public static readonly IReadOnlyDictionary<string, string[]> GuestOpen = new Dictionary<string, string[]>
    {
        ["math"] = ["derivative_curve", "four_subspaces"],
        ["physics"] = ["strong_force_gluon", "lever_gears"],
        ["chemistry"] = ["covalent_bonding", "hybrid_orbitals"],
        ["biology"] = ["animal_cell", "heartbeat_circulation"],
        ["informatics"] = ["time_complexity", "cpu_architecture"]
    };

    public static string Label(string id, string language, string fallback = "")
    {
        if (id == "all") return UiText.Pick(language, "Announcement", "全站公告", "Anuncio");
        var item = All.FirstOrDefault(item => item.Id == id);
        if (item is null) return fallback;

        // Any language other than "zh" or "es" gets English, so "fr" with "math" returns
        // "Mathematics".
        return language switch
        {
            "zh" => item.Chinese,
            "es" => item.Spanish,
            _ => item.English
        };
    }

    public static string Label(string id, bool chinese, string fallback = "")
    {
        // The flag maps only to "zh" or "en", so this overload never returns the Spanish label.
        return Label(id, chinese ? "zh" : "en", fallback);
    }

    public static string ColorOf(string id)
    {
        // Unknown ids get a default color instead of null.
        return id == "all" ? "#A8801F" : All.FirstOrDefault(item => item.Id == id)?.Color ?? "#7A838D";
    }

    public static bool IsGuestOpen(string modelId)
    {
        // "lab_chemistry" is open even though no guest list holds it; matching is case-sensitive.
        return modelId == "lab_chemistry" || GuestOpen.Values.Any(ids => ids.Contains(modelId, StringComparer.Ordinal));
    }
}
