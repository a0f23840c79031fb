using GalreLor.Core.Connection;
using GalreLor.Stubs;
using Xunit;

namespace GalreLor.Tests;

/// <summary>
/// A test class with its own relay stand-in on free loopback ports, over plain TCP; what the tests
/// add to <see cref="Disposables"/> is disposed last-added first, then the stand-in.
/// </summary>
/// <remarks>Every test class that connects joins the "Relay" collection: the insecure mode is static.</remarks>
[Collection("Relay")]
public abstract class RelayStandInTest : IAsyncLifetime
{
    protected RelayServer Server { get; } = new(0, 0, null);
    protected List<IAsyncDisposable> Disposables { get; } = [];

    public Task InitializeAsync()
    {
        AlreDexConnection.InsecureConnectionMode = true;
        Server.Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        for (var index = Disposables.Count - 1; index >= 0; index--)
            await DisposeOneAsync(Disposables[index]);
        await Server.DisposeAsync();
    }

    protected virtual Task DisposeOneAsync(IAsyncDisposable disposable) => disposable.DisposeAsync().AsTask();
}
