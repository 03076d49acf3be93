/*
 * Exposes app settings and sign-out to a settings screen, mapping the stored language and theme to
 * selection indexes and raising the matching index after each change is saved.
 */
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;

namespace QualeRen.Windows.ViewModels
{
    public sealed class SettingsViewModel : ObservableObject
    {
        private readonly AppServices _services;

        public SettingsViewModel(AppServices services)
        {
            _services = services;
            L = new UiText(services.Settings.Language);
        }

        public UiText L { get; }
        /// <summary>
        /// Shows the first three version components, or a dash when the assembly has no version.
        /// </summary>
        public string Version => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "—";
        public bool IsSignedIn => _services.Auth.IsSignedIn;
        /// <summary>
        /// Unknown languages fall back to index 0, as do themes other than Light and Dark.
        /// </summary>
        public int LanguageIndex => _services.Settings.Language switch
        {
            "zh" => 1,
            "es" => 2,
            _ => 0,
        };
        public int ThemeIndex => _services.Settings.Theme switch
        {
            AppearancePreference.Light => 1,
            AppearancePreference.Dark => 2,
            _ => 0,
        };

        public async Task SetLanguageAsync(string language)
        {
            await _services.Settings.SetLanguageAsync(language);
            OnPropertyChanged(nameof(LanguageIndex));
        }

        public async Task SetThemeAsync(AppearancePreference theme)
        {
            await _services.Settings.SetThemeAsync(theme);
            OnPropertyChanged(nameof(ThemeIndex));
        }

        /// <summary>
        /// Logs out first, then switches the learning service to no user.
        /// </summary>
        public async Task SignOutAsync()
        {
            await _services.Auth.LogoutAsync();
            await _services.Learning.SwitchUserAsync(null);
        }
    }
}
