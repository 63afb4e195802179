using System.Threading.Tasks;
using Vellevan.Lobby;

namespace Vellevan.Tests.Lobby;

public class LobbyClientTests
{
    [Fact]
    public async Task MakesAnAccountAndSignsInAgainFromItsKeep()
    {
        using var backend = StandIn.Start();
        // Shared by every client in the test, so a later client finds the account an earlier one
        // made.
        var keep = new MemoryKeep();
        using (var first = new LobbyClient(backend.Url, keep))
            Assert.True((await Done(first, first.CreateAccount("ada"))).Ok);
        using var ada = new LobbyClient(backend.Url, keep);
        // A new client that finds a kept account does not sign in until SignIn is called.
        Assert.True(ada.HasAccount && !ada.SignedIn);
        Assert.True((await Done(ada, ada.SignIn())).Ok);
        Assert.Equal("ada", ada.Nickname);
    }

    [Fact]
    public async Task ACallWithASpentTokenRenewsTheSessionOnce()
    {
        using var backend = StandIn.Start("--tokenSeconds", "2");
        var keep = new MemoryKeep();
        using var ada = new LobbyClient(backend.Url, keep);
        await Done(ada, ada.CreateAccount("ada"));
        // Waits longer than the 2 s token life set above, so the next call starts with a spent
        // token.
        await Task.Delay(3000);
        Reply renewed = await Done(ada, ada.LoadFriends());
        Assert.True(renewed.Ok, renewed.ToString());

        // Once the account is gone the renewal is refused: the call answers its own 401, and stops there.
        using (var other = new LobbyClient(backend.Url, keep))
        {
            await Done(other, other.SignIn());
            Assert.True((await Done(other, other.DeleteAccount())).Ok);
        }
        Reply refused = await Done(ada, ada.LoadFriends());
        Assert.Equal((401, "bad_token"), (refused.Status, refused.Reason));
    }
}
