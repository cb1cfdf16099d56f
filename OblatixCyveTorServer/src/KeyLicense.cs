/*
 * Wraps a license key, quantity and name given at construction and exposes them read-only, with
 * the key overriding the License base property.
 */
using System.ComponentModel;

internal class KeyLicense : License
{
    private string _licenseKey;
    private int _quantity;
    private string _name;

    public KeyLicense(string licenseKey, int quantity, string name)
    {
        _licenseKey = licenseKey;
        _quantity = quantity;
        _name = name;
    }

    public override string LicenseKey
    {
        get
        {
            return _licenseKey;
        }
    }

    public string Name
    {
        get
        {
            return _name;
        }
    }

    public int Quantity
    {
        get
        {
            return _quantity;
        }
    }

    /// <summary>
    /// Holds no resources of its own, so disposal does nothing.
    /// </summary>
    public override void Dispose()
    {
    }
}
