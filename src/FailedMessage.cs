/// <summary>
/// Byte-sized codes 0 to 2, in declaration order, for three failure cases.
/// </summary>
public enum FailedMessage : byte
{
    WrongPassword,
    WrongLogin,
    RepeatedLogin
}
