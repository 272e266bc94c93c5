/// <summary>
/// The answer of the country-lookup web service (ipwhois) for an address.
/// </summary>
public class IP_Info
{
    public string country_code;
}
