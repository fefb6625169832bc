namespace EllaRa.Core.Net;

/// <summary>
/// The whole change password dialog copy in one place, so the shell, the 401
/// handling and its test all read the same words.
/// </summary>
public static class PasswordChangeCopy
{
    public const string Title = "修改密码";
    public const string Next = "新密码";
    public const string Confirm = "确认新密码";
    public const string Cancel = "取消";
    public const string Button = "保存新密码";
    public const string Working = "保存中...";

    /// <summary>
    /// Sits under the title and is the reason the dialog exists: it answers the
    /// question users will ask before agreeing.
    /// </summary>
    public const string Lead = "改完密码后，其他设备需要用新密码重新登录，这台电脑不用重新登录。";

    /// <summary>The optional strength sentence.</summary>
    public const string Hint = "至少 10 个字符，需包含字母、数字、符号中的两类";

    /// <summary>
    /// Matches Lead: only other devices have to sign in again, not this one.
    /// </summary>
    public const string DoneTitle = "密码已修改";
    public const string DoneBody = "这台电脑不用重新登录。别的已经登录的电脑要用新密码重新登。";
    /// <summary>
    /// Pairs with PasswordChangeKind.NeedsSignIn. The password has already changed, so this copy
    /// must not read as a failure.
    /// </summary>
    public const string NeedsSignIn = "密码已经改了。请用新密码重新登录。";

    public const string FillBoth = "请填写新密码";
    public const string Mismatch = "两次输入的新密码不一致";
    public const string Same = "新密码不能与当前密码相同";
    public const string Network = "网络连接失败，请检查网络后重试";
    /// <summary>
    /// Pairs with PasswordChangeKind.Unauthorized. The session layer, not this dialog, owns the
    /// forced sign-out.
    /// </summary>
    public const string Unauthorized = "登录已失效，请重新登录";
    public const string Failed = "修改密码失败，请稍后重试";
}

/// <summary>Classified change password outcome.</summary>
public enum PasswordChangeKind
{
    /// <summary>Saved to the account. Newly returned tokens replace local tokens.</summary>
    Changed,

    /// <summary>Saved, but the session layer could not take the returned tokens.</summary>
    NeedsSignIn,

    /// <summary>Validation or server failure while credentials stay unchanged.</summary>
    Failed,

    /// <summary>Session already stale; the session layer owns forced sign out.</summary>
    Unauthorized,
}
