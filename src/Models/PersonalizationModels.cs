/*
 * Holds personalization settings and a response wrapping them with an optional account id and age.
 * Activity collection and the personalized feed default off, folding defaults on, and the
 * curriculum defaults to "auto".
 */
namespace QualeRen.Windows.Models;
public sealed class PersonalizationPreferences {
    public bool CollectActivity { get; set; }
    public bool PersonalizedFeed { get; set; }
    public bool FoldEarlier { get; set; } = true;
    public string Curriculum { get; set; } = "auto";
    public long UpdatedAt { get; set; }
}
public sealed class PersonalizationResponse {
    public string? AccountId { get; set; }
    public int? Age { get; set; }
    public PersonalizationPreferences Preferences { get; set; } = new();
}
