/// <summary>
/// Holds an address string and a port number as plain public fields, without validation.
/// </summary>
public class AddressInfoLan
{
    public string address;
    public int port;
}
