/*
 * Builds the profile step of signup, where the user may pick a JPEG photo, enters a nickname and
 * handle, and submits them to ChatStore. The photo bytes sit in one field shared by the photo,
 * skip and save handlers, so save sends the latest pick, or null after skip.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace SybeTor;

sealed class ProfileView : UserControl
{
    byte[]? _photo;

    public ProfileView(ChatStore store)
    {
        var name = Ui.Field("닉네임", "");
        var handle = Ui.Field("아이디", "영문 소문자, 숫자, 밑줄");
        var error = Ui.Error();

        var photo = Ui.Link("사진");
        photo.Click += async (_, _) =>
        {
            var picked = await Pictures.PickJpeg(WinRT.Interop.WindowNative.GetWindowHandle(App.Main), 512);
            // A cancelled picker returns null, so the earlier choice is kept rather than cleared.
            if (picked is not null) _photo = picked;
            photo.Content = _photo is null ? "사진" : "사진을 골랐습니다";
        };
        var none = Ui.Link("건너뛰기");
        none.Click += (_, _) => { _photo = null; photo.Content = "사진"; };

        var save = Ui.Submit("시작");
        save.Click += async (_, _) =>
        {
            // Disabling the button during the await keeps a second click from submitting twice.
            save.IsEnabled = false;
            var result = await store.SaveProfile(name.Text, handle.Text, _photo);
            save.IsEnabled = true;
            // Any result not listed shows store.Notice instead of a fixed message.
            Ui.SetError(error, result switch
            {
                ProfileSaveError.Display => "이름을 확인해 주세요.",
                ProfileSaveError.Handle => "영문 소문자, 숫자, 밑줄. 3–20자.",
                ProfileSaveError.Taken => "이미 사용 중입니다.",
                _ => store.Notice,
            });
        };
        var cancel = Ui.Link("취소");
        cancel.Click += (_, _) => store.CancelSignup();

        var form = Ui.Form();
        form.Children.Add(Ui.Mark(48));
        form.Children.Add(Ui.Title("프로필", 28));
        form.Children.Add(photo);
        form.Children.Add(none);
        form.Children.Add(name);
        form.Children.Add(handle);
        form.Children.Add(error);
        form.Children.Add(save);
        form.Children.Add(cancel);
        Content = Ui.Stage(form);
    }
}
