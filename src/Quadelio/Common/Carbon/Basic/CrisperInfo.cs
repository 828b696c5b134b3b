namespace Quadelio.Common.Carbon.Basic;

/// <summary>
/// Name, product, company and copyright of an assembly, as its attributes give them; each field
/// is empty when the assembly has no such attribute.
/// </summary>
public class CrisperInfo
{
    private string _name = string.Empty;

    private string _product = string.Empty;

    private string _company = string.Empty;

    private string _copyright = string.Empty;

    public string Name
    {
        get => _name;
        set => _name = value;
    }

    public string Product
    {
        get => _product;
        set => _product = value;
    }

    public string Company
    {
        get => _company;
        set => _company = value;
    }

    public string Copyright
    {
        get => _copyright;
        set => _copyright = value;
    }
}
