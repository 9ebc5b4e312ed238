using System.Text.Json;
using Jalvitec.Core.Interfaces;
using Jalvitec.Core.Models;

namespace Jalvitec.Core.Services;

public sealed class SettingsService : ISettingsService
{
    public AppSettings Current { get; } = Load();

    private static AppSettings Load()
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalvitec", "settings.json");
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception)
        {
            return new();
        }
    }
}

public sealed class NetworkMutationGate : INetworkMutationGate
{
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public bool IsBusy { get; private set; }
    public event EventHandler? BusyChanged;

    public async Task<IDisposable> EnterAsync()
    {
        await _semaphore.WaitAsync();
        SetBusy(true);
        return new Releaser(this);
    }

    private void SetBusy(bool busy)
    {
        IsBusy = busy;
        BusyChanged?.Invoke(this, EventArgs.Empty);
    }

    private sealed class Releaser(NetworkMutationGate gate) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            gate.SetBusy(false);
            gate._semaphore.Release();
        }
    }
}
