/*
 * Sets a new password for a local user through NetUserSetInfo once the user name and the password
 * both pass checks. Bad input throws ArgumentException, and a failed API call throws
 * Win32Exception.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TorvaRix.ServerGuard.Agent;

internal static class NativeLocalAccountManager
{
    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int NetUserSetInfo(string? serverName, string userName, int level, ref UserInfo1003 buffer, out int parameterError);

    internal static void ValidateLocalUserName(string userName)
    {
        var name = userName?.Trim() ?? string.Empty;
        // A null name becomes empty and fails the length check. Names with a backslash, an @,
        // control characters or a trailing $ are refused.
        if (name.Length < 1 || name.Length > 256 ||
            name.Contains('\\') || name.Contains('@') || name.Any(char.IsControl) || name.EndsWith('$'))
        {
            throw new ArgumentException("로컬 사용자 이름이 올바르지 않습니다.");
        }

        if (name.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("LOCAL SERVICE", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("NETWORK SERVICE", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("서비스 계정의 암호는 변경할 수 없습니다.");
        }
    }

    public static void ResetPassword(string userName, string password)
    {
        ValidateLocalUserName(userName);
        // Null or empty passwords and those longer than 256 characters are refused, as are NUL, CR
        // and LF.
        if (string.IsNullOrEmpty(password) || password.Length > 256 ||
            password.Any(static ch => ch is '\0' or '\r' or '\n'))
        {
            throw new ArgumentException("새 암호가 올바르지 않습니다.");
        }

        var info = new UserInfo1003 { Password = password };
        // A null server name targets the local computer, and level 1003 changes only the password.
        // A nonzero status becomes a Win32Exception, and the failing parameter index is discarded.
        var result = NetUserSetInfo(null, userName.Trim(), 1003, ref info, out _);
        if (result != 0) throw new Win32Exception(result);
    }

    /// <summary>
    /// Matches USER_INFO_1003, whose single field is a pointer to a wide-character password.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct UserInfo1003
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Password;
    }
}
