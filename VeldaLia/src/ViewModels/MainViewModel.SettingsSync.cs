using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using VeldaLia.Models;
using VeldaLia.Services;

namespace VeldaLia.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IUpsellHost
{
    public enum PqState { Active, Handshaking, Classical }
    private async Task UpdateSetting(object update)
    {
        try
        {
            await _api.UpdateSettingsAsync(update).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            var msg = ex.Message;
            // ConfigureAwait(false) lets this catch run off the UI thread, so logging goes through
            // the dispatcher. It is skipped when there is no current Application.
            Application.Current?.Dispatcher.Invoke(() => LogWarning(msg));
        }
    }

    /// <summary>
    /// Edits the loaded account's settings in place and sends them whole. Before the account has
    /// loaded there is nothing to edit, so nothing is sent. The partial sends of settings this copy
    /// holds (DNS blocking, the DNS server, favourites) update it too, so a send never undoes them.
    /// </summary>
    private Task UpdateSetting(Action<AccountSettings> edit)
    {
        if (Account?.Settings is not { } settings) return Task.CompletedTask;
        edit(settings);
        return UpdateSetting((object)settings);
    }
}
