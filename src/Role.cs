namespace NestCoop
{
    /// <summary>This machine's part in a session; None whenever there is no transport.</summary>
    internal enum Role { None, Host, Guest }
}
