/*
 * Polls the signed-in account's notification summary on the window's dispatcher timer every 45
 * seconds while the setting is on. It passes each summary to a NotificationTracker and shows a
 * Windows app notification for each channel that has something new. Clicking a notification brings
 * the window forward and opens the matching messages view. Settings and session events reset the
 * state through ConfigurationChanged. A generation counter and a replaceable cancellation source
 * make async work started under an older configuration drop its result. Progress and problems are
 * reported as the localized Status text.
 */
using Microsoft.UI.Dispatching;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QualeRen.Windows.Services;

public sealed class NativeNotifications : IDisposable
{
    private readonly MainWindow _window;
    private readonly AppServices _services;
    private readonly DispatcherQueueTimer _timer;
    /// <summary>
    /// Holds the newest item seen per channel; it is reset whenever the account or enabled flag
    /// changes.
    /// </summary>
    private readonly NotificationTracker _tracker = new();
    /// <summary>
    /// Replaced on each configuration change, so cancelling it aborts only requests made for the
    /// previous account.
    /// </summary>
    private CancellationTokenSource _request = new();
    private string? _account;
    private bool _enabled;
    private bool _registered;
    private bool _disposed;
    private bool _polling;
    /// <summary>
    /// Bumped by every effective configuration change and by Dispose; async paths capture it and
    /// give up when it has moved on.
    /// </summary>
    private int _generation;
    private string _status = "";
    public string Status => _status;
    public event EventHandler? StatusChanged;
    public NativeNotifications(MainWindow window)
    {
        _window = window;
        _services = window.Services;
        _timer = window.DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(45);
        // Ticks can overlap a slow request; the _polling flag in PollAsync makes such a tick
        // return without doing anything.
        _timer.Tick += async (_, _) => await PollAsync();
        _services.Settings.Changed += ConfigurationChanged;
        _services.Auth.SessionChanged += ConfigurationChanged;
        // Applies the current state at once. When notifications are off and no one is signed in,
        // this matches the initial field values, returns early and leaves Status empty.
        ConfigurationChanged(this, EventArgs.Empty);
    }
    private string T(string en, string zh, string es) => UiText.Pick(_services.Settings.Language, en, zh, es);
    private void SetStatus(string value)
    {
        _status = value;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }
    private async void ConfigurationChanged(object? sender, EventArgs args)
    {
        if (_disposed) return;
        var account = _services.Auth.CurrentUser?.Id;
        var enabled = _services.Settings.NotificationsWhileRunning;
        // Only a change of account or enabled flag goes further; any other settings change returns
        // here.
        if (_account == account && _enabled == enabled) return;
        // The generation is bumped before the cancel, so a poll resuming from the cancelled
        // request already sees a stale generation.
        _generation++;
        _request.Cancel();
        _request.Dispose();
        _request = new CancellationTokenSource();
        _account = account;
        _enabled = enabled;
        // After a reset, the first poll only records a baseline, so existing unread items for the
        // new account raise no alerts.
        _tracker.Reset(account);
        _timer.Stop();
        var generation = _generation;
        if (_registered)
        {
            // Clears notifications shown under the previous configuration; failures here are
            // ignored.
            try { await AppNotificationManager.Default.RemoveAllAsync(); }
            catch { }
        }
        // Another change or Dispose may have run during the await; in that case the newer call
        // owns the state.
        if (_disposed || generation != _generation) return;
        if (!_enabled || account is null)
        {
            SetStatus(_enabled ? T("Sign in to receive message notifications.", "登录后接收消息通知。", "Inicia sesión para recibir notificaciones.") : T("Notifications are off on this device.", "此设备的通知已关闭。", "Las notificaciones están desactivadas en este equipo."));
            return;
        }
        // Register sets its own status on failure, and then the timer stays stopped.
        if (!Register()) return;
        _timer.Start();
        // Polls right away, so the baseline exists before the first 45-second tick.
        await PollAsync();
    }
    /// <summary>
    /// Returns true even when the user has blocked the app's notifications in Windows, so polling
    /// continues with only a status warning.
    /// </summary>
    private bool Register()
    {
        try
        {
            if (!AppNotificationManager.IsSupported())
            {
                SetStatus(T("Windows notifications are unavailable on this device.", "此设备暂时不支持 Windows 通知。", "Las notificaciones de Windows no están disponibles en este equipo."));
                return false;
            }
            if (!_registered)
            {
                AppNotificationManager.Default.NotificationInvoked += OnNotificationInvoked;
                try
                {
                    AppNotificationManager.Default.Register();
                    _registered = true;
                }
                catch
                {
                    // Detaching on failure means a later retry does not attach the handler twice.
                    AppNotificationManager.Default.NotificationInvoked -= OnNotificationInvoked;
                    throw;
                }
            }
            if (AppNotificationManager.Default.Setting != AppNotificationSetting.Enabled)
            {
                SetStatus(T("Allow QualeRen notifications in Windows Settings to show alerts.", "请在 Windows 设置中允许 QualeRen 通知。", "Permite notificaciones de QualeRen en Configuración de Windows."));
            }
            return true;
        }
        catch
        {
            SetStatus(T("Windows could not enable notifications. Check the Windows App Runtime installation and notification settings.", "Windows 未能启用通知，请检查 Windows App Runtime 安装及通知设置。", "Windows no pudo activar las notificaciones."));
            return false;
        }
    }
    private async Task PollAsync()
    {
        // The timer and ConfigurationChanged can both start a poll; _polling lets only one run at
        // a time.
        if (_disposed || _polling || !_enabled || !_registered || _account is not { } account) return;
        _polling = true;
        var generation = _generation;
        var token = _request.Token;
        try
        {
            var summary = await _services.Api.GetAsync<NotificationSummaryDto>("api/account/notifications", token);
            // Drops a reply that is stale or belongs to a different account than the one
            // requested.
            if (_disposed || token.IsCancellationRequested || generation != _generation ||
                _services.Auth.CurrentUser?.Id != account || summary?.AccountId != account)
            {
                return;
            }
            // The tracker advances before the Windows setting is checked, so items that arrive
            // while alerts are blocked are never shown later.
            var changed = _tracker.Observe(summary);
            if (AppNotificationManager.Default.Setting != AppNotificationSetting.Enabled)
            {
                SetStatus(T("Allow QualeRen notifications in Windows Settings to show alerts.", "请在 Windows 设置中允许 QualeRen 通知。", "Permite notificaciones de QualeRen en Configuración de Windows."));
                return;
            }
            if (changed.Direct)
                Show("direct", T("You have a new private message. Open QualeRen to read it.", "你收到了一条新私信，打开 QualeRen 查看。", "Tienes un nuevo mensaje privado. Abre QualeRen para leerlo."));
            if (changed.System)
                Show("system", T("You have a new notification. Open QualeRen to read it.", "你收到了一条新通知，打开 QualeRen 查看。", "Tienes una nueva notificación. Abre QualeRen para leerla."));
            // Set only after both Show calls succeed; a Show that throws falls to the general
            // catch below.
            SetStatus(T("Checking for new messages every 45 seconds while the app runs.", "应用运行时每 45 秒检查一次新消息。", "Comprobando mensajes nuevos cada 45 segundos mientras la app está abierta."));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch
        {
            // Network errors and rejected notifications leave the timer running, so the next tick
            // retries.
            if (!_disposed && generation == _generation) SetStatus(T("Notifications will retry when QualeRen can be reached.", "连接恢复后会继续检查通知。", "Se volverá a comprobar al recuperar la conexión."));
        }
        finally
        {
            _polling = false;
        }
    }
    /// <summary>
    /// Tag and group let a newer alert on the same channel replace the older one.
    /// </summary>
    private static void Show(string channel, string text)
    {
        var notification = new AppNotificationBuilder()
            .AddArgument("destination", NativeNotificationRoute.Encode(channel))
            .AddText("QualeRen")
            .AddText(text)
            .BuildNotification();
        notification.Tag = channel;
        notification.Group = "messages";
        AppNotificationManager.Default.Show(notification);
        // Windows returning an Id of 0 is treated as a refusal.
        if (notification.Id == 0) throw new InvalidOperationException("Windows did not accept the notification.");
    }
    private void OnNotificationInvoked(AppNotificationManager sender, AppNotificationActivatedEventArgs args)
    {
        // Activations without a decodable destination argument are ignored.
        if (_disposed || !args.Arguments.TryGetValue("destination", out var encoded) ||
            NativeNotificationRoute.Decode(encoded) is not { } route)
        {
            return;
        }
        // The window and navigation are used only on the window's dispatcher queue.
        _window.DispatcherQueue.TryEnqueue(() =>
        {
            if (_disposed) return;
            _window.Activate();
            // Any decoded route other than Direct opens the system messages view.
            if (route == NativeNotificationDestination.Direct) _services.Navigation.ShowMessages();
            else _services.Navigation.ShowSystemMessages();
        });
    }
    /// <summary>
    /// Safe to call twice. The generation bump and cancel make pending async work return without
    /// acting.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _generation++;
        _request.Cancel();
        _request.Dispose();
        _timer.Stop();
        _services.Settings.Changed -= ConfigurationChanged;
        _services.Auth.SessionChanged -= ConfigurationChanged;
        if (_registered)
        {
            AppNotificationManager.Default.NotificationInvoked -= OnNotificationInvoked;
            try { AppNotificationManager.Default.Unregister(); }
            catch { }
        }
    }
}
