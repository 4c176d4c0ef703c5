/*
 * Exercises the process-wide account list: offline accounts are added, renamed, selected,
 * reordered and removed through AccountStore.Shared, and a second instance built with the same
 * private constructor reads back what was saved. Each test makes its names unique with a random
 * suffix and removes its own accounts before it ends, since the shared list and its file outlive
 * every test in the collection.
 */
using System.Text.Json.Nodes;

namespace Kiln.Core.Tests;

// The account list is one per process, like the settings.
[Collection("Shared state")]
public class AccountTests
{
    static readonly AccountStore Store = AccountStore.Shared;
    /// <summary>
    /// Appends the first six hex digits of a fresh GUID, so repeated runs against the same saved
    /// file do not collide; "Steve" becomes "Steve" followed by six hex characters.
    /// </summary>
    static string Unique(string name) => name + Guid.NewGuid().ToString("N")[..6];

    /// <summary>The list the launcher reads at its next start: Shared's own constructor over the same file.</summary>
    static AccountStore NextStart() => (AccountStore)Activator.CreateInstance(typeof(AccountStore), nonPublic: true)!;

    [Fact]
    public void OfflineAccountsAreAddedRenamedSelectedMovedAndRemoved()
    {
        string steveName = Unique("Steve"), alexName = Unique("Alex"), newName = Unique("Herobrine");
        Assert.Null(AccountStore.ValidateOffline(steveName));
        Store.AddOffline(steveName);
        Store.AddOffline(alexName);
        Account Named(string name) => Store.Accounts.Single(a => a.Name == name);
        var steve = Named(steveName);
        // A new account lands at index 0 and becomes the selection: Alex, added after Steve, is
        // both first and selected.
        Assert.Equal((Named(alexName).Id, 0), (Store.Selected!.Id, Store.Accounts.IndexOf(Named(alexName))));

        Store.Select(steve);
        var renamed = Store.RenameOffline(steve, newName)!;
        // Renaming changes the Id, because an offline Id is built from the name's UUID, so the
        // selection has to follow the new Id instead of keeping the old one.
        Assert.Equal(renamed.Id, Store.SelectedId);
        Assert.Equal("offline:" + Account.OfflineUuid(newName), renamed.Id);

        Store.Move(renamed, -1);
        Assert.Equal(renamed.Id, Store.Selected!.Id);
        // Moving by -1 shifts the account one place toward the front without touching the
        // selection, leaving it directly before Alex.
        Assert.Equal(Store.Accounts.IndexOf(Named(alexName)) - 1, Store.Accounts.IndexOf(Named(newName)));
        var next = NextStart();
        Assert.Equal(Store.SelectedId, next.SelectedId);
        Assert.Equal(Store.Accounts.Select(a => a.Id), next.Accounts.Select(a => a.Id));

        Store.Remove(renamed);
        Assert.Null(Store.AccountById(renamed.Id));
        // Removing the selected account hands the selection to whichever account is now first.
        Assert.Equal(Store.Accounts[0].Id, Store.SelectedId);
        Store.Remove(Named(alexName));
    }

    [Fact]
    public void OfflineNamesAreCheckedAndNeverDuplicated()
    {
        Assert.NotNull(AccountStore.ValidateOffline("   "));
        Assert.NotNull(AccountStore.ValidateOffline("say \"hi\""));

        string one = Unique("One"), two = Unique("Two");
        Store.AddOffline(one);
        Store.SetSkin(Store.Selected!, new Account.OfflineSkin { File = "skin.png" });
        Store.AddOffline(two);
        Assert.Null(Store.RenameOffline(Store.Selected!, one));
        // Adding a name again replaces the account at the top, without its skin.
        Store.AddOffline(one);
        Assert.Equal(one, Store.Accounts[0].Name);
        Assert.Single(Store.Accounts, a => a.Name == one);
        Assert.Null(Store.Accounts[0].Skin);
        // Moving past either end stops there.
        Store.Move(Store.Accounts[0], -5);
        Assert.Equal(one, Store.Accounts[0].Name);
        Store.Move(Store.Accounts[0], 1000);
        Assert.Equal(one, Store.Accounts[^1].Name);

        foreach (var name in new[] { one, two }) Store.Remove(Store.Accounts.Single(a => a.Name == name));
        Assert.DoesNotContain(JsonNode.Parse(File.ReadAllText(Path.Combine(Paths.Support, "Accounts.json")))!["accounts"]!.AsArray(),
            a => (string?)a!["name"] == one);
    }

    [Fact]
    public async Task AnOfflineLoginPlaysUnderTheNamesOwnIdentity()
    {
        var name = Unique("Player");
        Store.AddOffline(name);
        var account = Store.Selected!;
        try
        {
            var login = await Store.Login(account);
            Assert.Equal((name, account.Uuid, account.Uuid, "legacy"), (login.Name, login.Uuid, login.AccessToken, login.UserType));
            Assert.Empty(login.JvmArgs);
            Assert.Equal(Account.OfflineUuid(name), account.Uuid);
            Assert.Matches("^[0-9a-f]{12}3[0-9a-f]{3}[89ab][0-9a-f]{15}$", account.Uuid);
        }
        finally { Store.Remove(account); }
    }
}
