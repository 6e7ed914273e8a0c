using ChatServer;
using Microsoft.AspNetCore.Builder;

namespace SybeTor.Tests;

// Starts the stand-in service once for the tests, on a free port of this machine.
public sealed class ServerFixture : IAsyncLifetime
{
    public const string Password = "secret123";
    WebApplication? _app;
    int _count;

    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _app = Server.Create(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public Task DisposeAsync() => _app!.StopAsync();

    public ChatStore Store(string? file = null) =>
        new(Url, file ?? Path.Combine(Path.GetTempPath(), "ttalk-tests", Guid.NewGuid() + ".json"));

    public string NewHandle() => "user" + Interlocked.Increment(ref _count);

    public static string Email(ChatStore store) => store.Me!.Handle + "@example.com";

    // The code of the last mail the stand-in would have sent to this address.
    public static string Code(string email) => Server.Mail.Last(line => line.StartsWith($"mail to {email}: "))[^6..];

    // A new account through the sign-up screens' calls: code, verify, profile.
    public async Task<ChatStore> SignUp(string name = "사람")
    {
        var handle = NewHandle();
        var email = handle + "@example.com";
        var store = Store();
        Assert.Null(await store.SendRegisterCode(email, Password));
        Assert.Null(await store.VerifyRegister(email, Code(email)));
        Assert.Null(await store.SaveProfile(name, handle, null));
        return store;
    }
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;
