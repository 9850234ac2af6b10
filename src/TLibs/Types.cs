namespace TLibs
{
    public class MyTicks
    {
    }

    public struct ChatInfo
    {
        public string NameColor, MsgColor;
    }

    public enum ChangePasswordResult
    {
        Unhandled,
        Mismatch,
        Handled
    }

    /// <summary>
    /// Unhandled leaves the change to the caller; Handled names the table, field and the
    /// password value to store.
    /// </summary>
    public class ChangePasswordRec
    {
        public ChangePasswordResult Result;
        public string TableName;
        public string PasswordField;
        public string NewPassword;
    }

    public enum UserType : byte
    {
        Admin,
        User
    }

    public enum TranType : byte
    {
        StockIn,
        StockAdj
    }
}
