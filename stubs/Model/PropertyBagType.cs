// Stand-in for the device maker's older engine client, which cannot be had: the kind of a bag.
namespace Tobii.EyeX.Model
{
    /// <summary>
    /// The kind of a property bag.
    /// </summary>
    public enum PropertyBagType
    {
        Ordered
    }
}
