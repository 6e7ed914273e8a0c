/*
 * Runs the sign-in flow as four forms that replace one another inside a single host grid: login,
 * signup, email-code verification and password reset. Each form builds its controls and wires
 * click handlers that await a ChatStore call. That call returns a failure message, or null for
 * success. Signup and reset move to the next form on success, while login and verification only
 * update their error line. Every form is handed to Show, which swaps it in.
 */
namespace SybeTor;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;

// The login, account creation, and password reset screen. Each screen is rebuilt in place.
internal sealed class AuthView : UserControl
{
	private readonly ChatStore _store;
	private readonly Grid _host = new();

	/// <summary>
	/// info is an optional notice for the first login form; null or empty adds nothing.
	/// </summary>
	public AuthView(ChatStore store, string info = null)
	{
		_store = store;
		Content = _host;
		ShowLogin(info);
	}

	private void ShowLogin(string info)
	{
		var email = Ui.Field("이메일");
		var password = Ui.SecretField("비밀번호");
		var error = Ui.Error();
		var button = Ui.Submit("로그인");

		button.Click += async (_, _) =>
		{
			// The button stays disabled while the call is awaited, so it cannot start a second
			// login, and the old error is cleared before the attempt.
			button.IsEnabled = false;
			Ui.SetError(error, null);
			var failure = await _store.Login(email.Text, password.Password);
			Ui.SetError(error, failure);
			button.IsEnabled = true;
		};

		var create = Ui.Link("계정 만들기");
		create.Click += (_, _) => ShowSignup();
		var reset = Ui.Link("비밀번호 재설정");
		reset.Click += (_, _) => ShowReset();

		var secondary = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
		secondary.Children.Add(create);
		secondary.Children.Add(reset);

		var form = Ui.Form();
		form.Children.Add(Ui.Mark(64));
		form.Children.Add(Ui.Title("T Talk", 32));
		var hint = Ui.Caption("아는 사람과 대화합니다.");
		hint.FontSize = 14;
		form.Children.Add(hint);
		if (!string.IsNullOrEmpty(info)) form.Children.Add(Ui.Caption(info));
		form.Children.Add(error);
		form.Children.Add(email);
		form.Children.Add(password);
		form.Children.Add(button);
		form.Children.Add(secondary);
		Show(form);
	}

	private void ShowSignup()
	{
		var email = Ui.Field("이메일");
		var password = Ui.SecretField("비밀번호");
		var confirm = Ui.SecretField("비밀번호 확인");
		var error = Ui.Error();
		var button = Ui.Submit("코드 받기");

		button.Click += async (_, _) =>
		{
			// Checks run in order (email, match, strength); the first that fails sets its message
			// and returns before any store call.
			if (!ChatRules.IsValidEmail(email.Text)) { Ui.SetError(error, "이메일을 확인해 주세요."); return; }
			if (password.Password != confirm.Password) { Ui.SetError(error, "비밀번호가 서로 다릅니다."); return; }
			if (!ChatRules.IsValidPassword(password.Password)) { Ui.SetError(error, "8자 이상, 영문과 숫자를 포함합니다."); return; }
			button.IsEnabled = false;
			var failure = await _store.SendRegisterCode(email.Text, password.Password);
			button.IsEnabled = true;
			// On success the verify form receives the normalized email and the password, which the
			// resend link reuses to repeat SendRegisterCode.
			if (failure != null) Ui.SetError(error, failure);
			else ShowVerify(ChatRules.NormalizedEmail(email.Text), password.Password);
		};

		var cancel = Ui.Link("취소");
		cancel.Click += (_, _) => ShowLogin(null);

		var form = Ui.Form();
		form.Children.Add(Ui.Mark(48));
		form.Children.Add(Ui.Title("계정 만들기", 28));
		form.Children.Add(email);
		form.Children.Add(password);
		form.Children.Add(Ui.Caption("8자 이상, 영문과 숫자."));
		form.Children.Add(confirm);
		form.Children.Add(error);
		form.Children.Add(button);
		form.Children.Add(cancel);
		Show(form);
	}

	private void ShowVerify(string email, string password)
	{
		var code = Ui.Field("코드");
		var info = Ui.Caption("코드를 보냈습니다. 받은 편지함을 확인해 주세요.");
		var error = Ui.Error();
		var button = Ui.Submit("확인");

		button.Click += async (_, _) =>
		{
			// Keeps only digit characters and at most six of them, so "12 34-56" becomes "123456";
			// digits past the sixth are dropped, and fewer than six fail the length check.
			var digits = new string(code.Text.Where(char.IsDigit).Take(6).ToArray());
			if (digits.Length != 6) { Ui.SetError(error, "6자리 코드를 입력하세요."); return; }
			button.IsEnabled = false;
			var failure = await _store.VerifyRegister(email, digits);
			button.IsEnabled = true;
			// A null failure clears the error line; this handler does not switch forms on success.
			Ui.SetError(error, failure);
		};

		var resend = Ui.Link("코드 다시 받기");
		resend.Click += async (_, _) =>
		{
			// Resend reuses the values captured from the signup form and does not disable any
			// control while it waits.
			var failure = await _store.SendRegisterCode(email, password);
			// On failure the sent notice is blanked so it does not sit beside the error.
			if (failure != null) { Ui.SetError(error, failure); info.Text = ""; }
			else { Ui.SetError(error, null); info.Text = "코드를 보냈습니다. 받은 편지함을 확인해 주세요."; }
		};
		var cancel = Ui.Link("취소");
		cancel.Click += (_, _) => ShowLogin(null);

		var form = Ui.Form();
		form.Children.Add(Ui.Mark(48));
		form.Children.Add(Ui.Title("메일 인증", 28));
		form.Children.Add(Ui.Text("받은 편지함의 6자리 코드를 입력하세요.", 14, secondary: true));
		form.Children.Add(Ui.Caption(email));
		form.Children.Add(code);
		form.Children.Add(info);
		form.Children.Add(error);
		form.Children.Add(button);
		form.Children.Add(resend);
		form.Children.Add(cancel);
		Show(form);
	}

	private void ShowReset()
	{
		var email = Ui.Field("이메일");
		var code = Ui.Field("코드");
		var password = Ui.SecretField("새 비밀번호");
		var confirm = Ui.SecretField("새 비밀번호 확인");
		// Starts empty and gets text only after a reset code is sent successfully.
		var info = Ui.Caption("");
		var error = Ui.Error();

		var send = Ui.Link("코드 받기");
		send.Click += async (_, _) =>
		{
			if (!ChatRules.IsValidEmail(email.Text)) { Ui.SetError(error, "이메일을 확인해 주세요."); return; }
			// The raw email text is passed here, not the normalized form used by the signup flow.
			var failure = await _store.SendResetCode(email.Text);
			if (failure != null) Ui.SetError(error, failure);
			else { Ui.SetError(error, null); info.Text = "코드를 보냈습니다. 받은 편지함을 확인해 주세요."; }
		};

		var button = Ui.Submit("비밀번호 바꾸기");
		button.Click += async (_, _) =>
		{
			// Same digit rule as verification: the first six digits are kept, and fewer than six
			// are rejected.
			var digits = new string(code.Text.Where(char.IsDigit).Take(6).ToArray());
			if (digits.Length != 6) { Ui.SetError(error, "6자리 코드를 입력하세요."); return; }
			if (password.Password != confirm.Password) { Ui.SetError(error, "비밀번호가 서로 다릅니다."); return; }
			if (!ChatRules.IsValidPassword(password.Password)) { Ui.SetError(error, "8자 이상, 영문과 숫자를 포함합니다."); return; }
			button.IsEnabled = false;
			// The email is read from the field again at submit time, not taken from the earlier
			// send.
			var failure = await _store.ResetPassword(email.Text, digits, password.Password);
			button.IsEnabled = true;
			// On success the login form opens with a notice asking the user to sign in.
			if (failure != null) Ui.SetError(error, failure);
			else ShowLogin("비밀번호를 바꿨습니다. 로그인해 주세요.");
		};

		var cancel = Ui.Link("취소");
		cancel.Click += (_, _) => ShowLogin(null);

		var form = Ui.Form();
		form.Children.Add(Ui.Mark(48));
		form.Children.Add(Ui.Title("비밀번호 재설정", 26));
		form.Children.Add(email);
		form.Children.Add(send);
		form.Children.Add(code);
		form.Children.Add(password);
		form.Children.Add(confirm);
		form.Children.Add(info);
		form.Children.Add(error);
		form.Children.Add(button);
		form.Children.Add(cancel);
		Show(form);
	}

	private void Show(StackPanel form)
	{
		// Clearing first leaves exactly one form in the host; the new panel is added wrapped by
		// Ui.Stage.
		_host.Children.Clear();
		_host.Children.Add(Ui.Stage(form));
	}
}
