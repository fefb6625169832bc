/*
 * Validates a new password and its confirmation before submission. Returns a message on failure,
 * or null when all checks pass.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Net;

/// <summary>
/// 已登录后修改密码时的本机校验。
///
/// 这里用的校验和注册页是同一组（<see cref="RegisterForm.ValidatePassword"/>），所以密码规则只在一处定义。
/// </summary>
public static class PasswordChange
{
    /// <summary>
    /// 改密表单提交前的本机校验。出错时返回中文提示，通过时返回 null。
    /// 先检查新密码是否为空，再核对两次输入是否一致，最后才套用完整的密码规则。
    /// </summary>
    public static string? Check(string? next, string? confirm)
    {
        var value = next ?? string.Empty;
        if (value.Length == 0) return "请填写新密码";
        // A null confirmation counts as empty. The comparison is ordinal, so any difference in
        // case or Unicode form counts as a mismatch.
        if (!string.Equals(value, confirm ?? string.Empty, StringComparison.Ordinal))
        {
            return "两次输入的新密码不一致";
        }
        return RegisterForm.ValidatePassword(value);
    }
}
