/*
 * Holds camera speeds, axis inversion, a debug flag and a key map for seven named actions. It
 * turns them into a checked copy or a versioned JSON string. Serialize always goes through
 * Validated, so invalid settings throw ArgumentException instead of being written.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace QualeRen.Windows.Models;
public sealed class LessonPreferences {
    /// <summary>
    /// Validated walks only this list, so map entries for any other action name are dropped from
    /// its result.
    /// </summary>
    public static readonly string[] Actions = { "forward", "back", "left", "right", "up", "down", "faster" };
    /// <summary>
    /// Names must match whole and with exact case, e.g. KeyW or Numpad5; keyw or Numpad10 is
    /// rejected.
    /// </summary>
    private static readonly Regex AllowedKey = new(@"^(?:Key[A-Z]|Digit[0-9]|Arrow(?:Up|Down|Left|Right)|Space|Shift(?:Left|Right)|Enter|CapsLock|Page(?:Up|Down)|Home|End|Numpad[0-9]|Semicolon|Quote|Comma|Period|Slash|Backslash|Bracket(?:Left|Right)|Minus|Equal|Backquote)$", RegexOptions.CultureInvariant);
    public double MoveSpeed { get; set; } = 1;
    public double TurnX { get; set; } = 1;
    public double TurnY { get; set; } = 1;
    public bool InvertX { get; set; }
    public bool InvertY { get; set; }
    public bool Debug { get; set; }
    public Dictionary<string, string[]> Keys { get; set; } = DefaultKeys();
    public static Dictionary<string, string[]> DefaultKeys() {
        return new Dictionary<string, string[]> { ["forward"] = new[] { "KeyW" }, ["back"] = new[] { "KeyS" }, ["left"] = new[] { "KeyA", "ArrowLeft" }, ["right"] = new[] { "KeyD", "ArrowRight" }, ["up"] = new[] { "ArrowUp", "Space" }, ["down"] = new[] { "ArrowDown", "ShiftLeft" }, ["faster"] = new[] { "KeyC" } };
    }
    public LessonPreferences Validated() {
        if (!double.IsFinite(MoveSpeed) || !double.IsFinite(TurnX) || !double.IsFinite(TurnY))
            throw new ArgumentException("Choose a finite camera speed.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var validated = new Dictionary<string, string[]>();
        var defaults = DefaultKeys();
        foreach (var action in Actions) {
            // A null map, a missing action or a null entry each fall back to that action's default
            // keys.
            var chosen = Keys?.GetValueOrDefault(action) ?? defaults[action];
            // The seen set spans all actions, so a key repeated inside one action or reused across
            // two throws; e.g. ArrowLeft on both left and up fails. An empty array passes.
            if (chosen.Length > 2 || chosen.Any(key => key is null || !AllowedKey.IsMatch(key) || !seen.Add(key))) {
                throw new ArgumentException("Each action accepts two keys, and a key can belong to only one action.");
            }
            // The array is copied, so later edits to the caller's arrays cannot change the
            // validated map.
            validated[action] = chosen.ToArray();
        }
        // Clamping runs after the finiteness check: 5 becomes 3 and 0.1 becomes 0.25.
        return new LessonPreferences { MoveSpeed = Math.Clamp(MoveSpeed, 0.25, 3), TurnX = Math.Clamp(TurnX, 0.25, 3), TurnY = Math.Clamp(TurnY, 0.25, 3), InvertX = InvertX, InvertY = InvertY, Debug = Debug, Keys = validated };
    }
    public string Serialize(AppearancePreference theme) {
        var value = Validated();
        // The theme is written as its enum name in lowercase.
        return JsonSerializer.Serialize(new { version = 1, theme = theme.ToString().ToLowerInvariant(), preferences = new { value.MoveSpeed, value.TurnX, value.TurnY, value.InvertX, value.InvertY, value.Debug }, keys = value.Keys });
    }
}
