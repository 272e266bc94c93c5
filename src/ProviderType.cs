/// <summary>
/// Byte-sized codes 0 to 5, in declaration order, for six provider kinds.
/// </summary>
public enum ProviderType : byte
{
    Auto,
    Guest,
    Login,
    Register,
    Facebook,
    Google
}
