namespace QualeRen.Windows.Models;

/// <summary>
/// The app theme; the lowercase names are what the lesson and website surfaces accept.
/// </summary>
public enum AppearancePreference
{
    System,
    Light,
    Dark
}
