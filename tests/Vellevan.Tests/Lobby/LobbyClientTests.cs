using System.Linq;
using System.Threading.Tasks;
using Vellevan.Lobby;

namespace Vellevan.Tests.Lobby;

public class LobbyClientTests
{
    [Fact]
    public async Task MakesAnAccountSignsInAgainFromItsKeepAndMakesAParty()
    {
        using var backend = StandIn.Start();
        var keep = new MemoryKeep();
        using (var first = new LobbyClient(backend.Url, keep))
            Assert.True((await Done(first, first.CreateAccount("ada"))).Ok);
        using var ada = new LobbyClient(backend.Url, keep);
        Assert.True(ada.HasAccount && !ada.SignedIn);
        Assert.True((await Done(ada, ada.SignIn())).Ok);
        Assert.Equal("ada", ada.Nickname);

        using var bob = new LobbyClient(backend.Url, new MemoryKeep());
        await Done(bob, bob.CreateAccount("bob"));
        await Done(ada, ada.AskFriend("bob"));
        Assert.True((await Done(bob, bob.AcceptFriend(ada.AccountId))).Ok);
        Assert.True((await Done(ada, ada.InviteFriend(bob.AccountId))).Ok);
        Assert.True((await Done(bob, bob.JoinFriend(ada.AccountId))).Ok);
        await Done(ada, ada.LoadParty());
        Assert.Equal(ada.AccountId, ada.Party.LeaderId);
        Assert.Equal(new[] { "ada", "bob" }, ada.Party.Members.Select(m => m.Nickname));
        Assert.Equal(ada.Party.Id, bob.Party.Id);
    }

    [Fact]
    public async Task ACallWithASpentTokenRenewsTheSessionOnce()
    {
        using var backend = StandIn.Start("--tokenSeconds", "2");
        var keep = new MemoryKeep();
        using var ada = new LobbyClient(backend.Url, keep);
        await Done(ada, ada.CreateAccount("ada"));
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
