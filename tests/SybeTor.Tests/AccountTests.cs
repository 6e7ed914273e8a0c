/*
 * Drives account flows through ChatStore against the server shared by the "server" collection:
 * sign-up by e-mail code, login and logout, password reset and change, account deletion, sign-up
 * cancel and profile rules. Calls that return an error text are checked directly, while calls that
 * return nothing are followed by awaiting Pending before any assertion.
 */
namespace SybeTor.Tests;

[Collection("server")]
public sealed class AccountTests(ServerFixture server)
{
    [Fact]
    public async Task SignUpByCodeThenProfileOutlivesARestart()
    {
        // A fresh file per run, so the store's saved state comes from this test only.
        var file = Path.Combine(Path.GetTempPath(), "ttalk-tests", Guid.NewGuid() + ".json");
        var store = server.Store(file);
        var handle = server.NewHandle();
        var email = handle + "@example.com";
        // The padded, upper-case address must count as the same e-mail as the plain one, so the
        // second send below replaces this pending sign-up.
        Assert.Null(await store.SendRegisterCode(" " + email.ToUpperInvariant(), ServerFixture.Password));
        var first = ServerFixture.Code(email);
        Assert.Null(await store.SendRegisterCode(email, ServerFixture.Password));
        var second = ServerFixture.Code(email);
        // Two random codes can be equal by chance, so the stale-code check runs only when they
        // differ.
        if (first != second) Assert.Equal("코드가 맞지 않습니다.", await store.VerifyRegister(email, first));
        Assert.Null(await store.VerifyRegister(email, second));
        Assert.Null(store.Me!.Handle);

        // The padded name comes back trimmed, and the first profile save is what makes the account
        // follow T Talk.
        Assert.Null(await store.SaveProfile(" 새 사람 ", handle, [1, 2, 3]));
        Assert.Equal("새 사람", store.Me!.DisplayName);
        Assert.Equal("T Talk", Assert.Single(store.FollowedOfficials()).DisplayName);

        // A second store over the same file plays the app starting again: it must take up the
        // saved session and get the handle from Sync.
        var restarted = server.Store(file);
        await restarted.Sync();
        Assert.Equal(handle, restarted.Me!.Handle);
    }

    [Fact]
    public async Task LoginRefusesAWrongPasswordAndLogoutEndsTheSession()
    {
        var store = await server.SignUp();
        var email = ServerFixture.Email(store);
        store.Logout();
        await store.Pending;
        Assert.Null(store.Session);
        Assert.Equal("이메일 또는 비밀번호가 맞지 않습니다.", await store.Login(email, "wrong1234"));
        // Login must not depend on the letter case of the e-mail.
        Assert.Null(await store.Login(email.ToUpperInvariant(), ServerFixture.Password));
        Assert.NotNull(store.Me?.Handle);
    }

    [Fact]
    public async Task ResetPasswordByCode()
    {
        var store = await server.SignUp();
        var email = ServerFixture.Email(store);
        Assert.Equal("가입하지 않은 이메일입니다.", await store.SendResetCode("nobody@example.com"));
        Assert.Null(await store.SendResetCode(email));
        Assert.Equal("코드가 맞지 않습니다.", await store.ResetPassword(email, "000000x", "newpass99"));
        Assert.Null(await store.ResetPassword(email, ServerFixture.Code(email), "newpass99"));
        // After a reset the old password is refused and only the new one works.
        Assert.NotNull(await store.Login(email, ServerFixture.Password));
        Assert.Null(await store.Login(email, "newpass99"));
    }

    [Fact]
    public async Task ChangePasswordChecksTheCurrentOne()
    {
        var store = await server.SignUp();
        Assert.Equal("현재 비밀번호가 맞지 않습니다.", await store.ChangePassword("wrong1234", "changed77"));
        Assert.Null(await store.ChangePassword(ServerFixture.Password, "changed77"));
        Assert.Null(await store.Login(ServerFixture.Email(store), "changed77"));
    }

    [Fact]
    public async Task DeletedAccountsHandleStaysTaken()
    {
        var gone = await server.SignUp();
        var other = await server.SignUp();
        var handle = gone.Me!.Handle!;
        var id = gone.Session!.MeId;
        // Opening a chat before the deletion leaves a conversation behind to check afterwards.
        Assert.NotNull(await other.OpenChat(id));
        gone.DeleteAccount();
        await gone.Pending;
        Assert.Null(gone.Session);

        await other.Sync();
        Assert.Null(other.Account(id));
        // The deleted partner is gone from accounts, so the leftover chat shows the unknown-user
        // title.
        Assert.Contains(other.SortedList(), item => other.ConversationTitle(item) == "알 수 없음");
        Assert.Equal(ProfileSaveError.Taken, await other.SaveMe("다른 사람", handle, null));
        Assert.NotNull(await gone.Login(handle + "@example.com", ServerFixture.Password));
    }

    [Fact]
    public async Task CancelSignupRemovesTheUnfinishedAccount()
    {
        var store = server.Store();
        var email = server.NewHandle() + "@example.com";
        await store.SendRegisterCode(email, ServerFixture.Password);
        await store.VerifyRegister(email, ServerFixture.Code(email));
        store.CancelSignup();
        await store.Pending;
        Assert.Null(store.Session);
        // Sending a code again for the same e-mail succeeding shows the unfinished account is
        // gone.
        Assert.Null(await store.SendRegisterCode(email, ServerFixture.Password));
    }

    [Fact]
    public async Task ProfileSaveChecksNameAndHandleFirstAndTheHandleChangesOnce()
    {
        var store = await server.SignUp();
        var taken = (await server.SignUp()).Me!.Handle!;
        // Checks run in order: display name first, then handle format, then whether the handle is
        // free.
        Assert.Equal(ProfileSaveError.Display, await store.SaveMe("  ", "good_handle", null));
        Assert.Equal(ProfileSaveError.Display, await store.SaveMe(new string('가', 21), "good_handle", null));
        Assert.Equal(ProfileSaveError.Handle, await store.SaveMe("이름", "Bad-Handle", null));
        Assert.Equal(ProfileSaveError.Taken, await store.SaveMe("이름", taken, null));

        Assert.Null(await store.SaveMe("이름", server.NewHandle(), null));
        Assert.True(store.Me!.HandleChanged);
        // SignUp already set a handle, so the save above used up the one change; the server's
        // refusal arrives as Notice, not as a ProfileSaveError.
        Assert.Null(await store.SaveMe("이름", server.NewHandle(), null));
        Assert.Equal("아이디는 한 번만 바꿀 수 있습니다.", store.Notice);
    }
}
