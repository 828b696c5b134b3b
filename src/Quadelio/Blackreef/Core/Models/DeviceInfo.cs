/*
 * Model and product strings of a device, both empty rather than null by default.
 */
namespace Quadelio.Blackreef.Core.Models;

public class DeviceInfo
{
    private string _model = string.Empty;

    private string _product = string.Empty;

    public string Model
    {
        get => _model;
        set => _model = value;
    }

    public string Product
    {
        get => _product;
        set => _product = value;
    }
}
