/*
 * Signs in against YggdrasilStub and checks Resolve, Authenticate and AccountStore's login flows:
 * token refresh after expiry, a forced new sign-in after revocation, and refusal of wrong
 * passwords and of servers that are not sign-in servers. The constructor writes the
 * authlib-injector jar and its .checked file under Paths.Support before each test, and the
 * expected -javaagent argument names that jar. Each test that adds an account removes it in
 * finally, so the shared store does not keep it.
 */
using Kiln.Stubs;

namespace Kiln.Core.Tests;

// Signing in adds to the process-wide account list.
[Collection("Shared state")]
public class YggdrasilTests
{
    static readonly string Jar = Path.Combine(Paths.Support, "authlib-injector.jar");

    // authlib-injector as its cache holds it after a check today, so launching fetches nothing.
    public YggdrasilTests()
    {
        File.WriteAllText(Jar, "authlib-injector stand-in");
        File.WriteAllBytes(Path.Combine(Paths.Support, "authlib-injector.checked"), []);
    }

    static string NewId() => Guid.NewGuid().ToString("N");

    [Fact]
    public async Task AThirdPartyAccountSignsInAndIsLoggedInAtLaunch()
    {
        using var server = new YggdrasilStub();
        var id = NewId();
        server.Register("alice@example.com", "secret", (id, "Alice"));

        // Given the server's root address with a trailing slash, Resolve is expected to return the
        // stub's API root, which differs from it, along with the server metadata.
        var (root, meta) = await Yggdrasil.Resolve(server.Root + "/");
        Assert.Equal(server.ApiRoot, root);
        var session = await Yggdrasil.Authenticate(root, "alice@example.com", "secret");
        AccountStore.Shared.AddYggdrasil(root, Yggdrasil.ServerName(meta, root), "alice@example.com", session.Selected!,
            session.AccessToken, session.ClientToken);
        var account = AccountStore.Shared.Selected!;
        try
        {
            // The account id is expected to combine the profile id with the server's host.
            Assert.Equal(("Alice", "Stub Yggdrasil", "yggdrasil:" + id + "@127.0.0.1"), (account.Name, account.ServerName, account.Id));

            var login = await AccountStore.Shared.Login(account);
            Assert.Equal((id, session.AccessToken, "mojang"), (login.Uuid, login.AccessToken, login.UserType));
            // The first JVM argument loads the agent jar pointed at the API root.
            Assert.Equal("-javaagent:" + Jar + "=" + root, login.JvmArgs[0]);
            // The second argument carries base64 JSON after its -D prefix; decoding it shows the
            // server metadata with its serverName.
            var prefetched = Json.Parse(Convert.FromBase64String(login.JvmArgs[1]["-Dauthlibinjector.yggdrasil.prefetched=".Length..]));
            Assert.Equal("Stub Yggdrasil", prefetched["meta"]["serverName"].String);

            // A token the server stopped taking is refreshed, and a new profile name is taken over.
            server.Expire(session.AccessToken);
            // An expired token is expected to be refreshed, not refused, and the refreshed profile
            // name is expected to replace the stored one.
            server.RenameProfile(id, "Alicia");
            var again = await AccountStore.Shared.Login(account);
            Assert.NotEqual(session.AccessToken, again.AccessToken);
            Assert.Equal(("Alicia", "Alicia"), (again.Name, AccountStore.Shared.AccountById(account.Id)!.Name));
            // A third login reuses the refreshed token, so only one refresh call reaches the
            // server.
            Assert.Equal(again.AccessToken, (await AccountStore.Shared.Login(account)).AccessToken);
            Assert.Equal(1, server.Calls.Count(c => c.EndsWith("/refresh")));
        }
        finally { AccountStore.Shared.Remove(account); }
    }

    [Fact]
    public async Task ASessionTheServerNoLongerKnowsAsksForThePasswordAgain()
    {
        using var server = new YggdrasilStub();
        var id = NewId();
        server.Register("bob", "pw", (id, "Bob"));
        var session = await Yggdrasil.Authenticate(server.ApiRoot, "bob", "pw");
        AccountStore.Shared.AddYggdrasil(server.ApiRoot, "Stub", "bob", session.Selected!, session.AccessToken, session.ClientToken);
        var account = AccountStore.Shared.Selected!;
        try
        {
            // Unlike Expire, a revoked token is expected to fail the login and mark the account as
            // needing a new sign-in.
            server.Revoke(session.AccessToken);
            await Assert.ThrowsAsync<LauncherException>(() => AccountStore.Shared.Login(account));
            Assert.True(AccountStore.Shared.AccountById(account.Id)!.NeedsLogin);

            // Signing in again stores fresh tokens and the next launch clears the flag.
            var fresh = await Yggdrasil.Authenticate(server.ApiRoot, "bob", "pw");
            // Adding the same profile again is expected to update the existing account, because
            // AccountById still finds it under the same id.
            AccountStore.Shared.AddYggdrasil(server.ApiRoot, "Stub", "bob", fresh.Selected!, fresh.AccessToken, fresh.ClientToken);
            Assert.Equal(fresh.AccessToken, (await AccountStore.Shared.Login(AccountStore.Shared.AccountById(account.Id)!)).AccessToken);
            // The successful login clears NeedsLogin back to null.
            Assert.Null(AccountStore.Shared.AccountById(account.Id)!.NeedsLogin);
        }
        finally { AccountStore.Shared.Remove(account); }

        // A removed account's tokens go with it.
        await Assert.ThrowsAsync<LauncherException>(() => AccountStore.Shared.Login(account));
    }

    [Fact]
    public async Task WrongPasswordsAndServersThatAreNotSignInServersAreRefused()
    {
        using var server = new YggdrasilStub();
        // The stub holds two profiles for this user.
        server.Register("carol", "right", (NewId(), "Carol"), (NewId(), "Carol2"));
        await Assert.ThrowsAsync<LauncherException>(() => Yggdrasil.Authenticate(server.ApiRoot, "carol", "wrong"));
        // Several profiles and none chosen: the caller picks.
        var session = await Yggdrasil.Authenticate(server.ApiRoot, "carol", "right");
        Assert.Null(session.Selected);
        Assert.Equal(["Carol", "Carol2"], session.Profiles.Select(p => p.Name));

        // An ordinary web server answering JSON at its root is not accepted as a sign-in server.
        using var web = new LocalServer().Add("/", """{"hello": "world"}""");
        await Assert.ThrowsAsync<LauncherException>(() => Yggdrasil.Resolve(web.Root));
        // An address that cannot be parsed is expected to give a LauncherException as well.
        await Assert.ThrowsAsync<LauncherException>(() => Yggdrasil.Resolve("http://[bad"));
    }
}
