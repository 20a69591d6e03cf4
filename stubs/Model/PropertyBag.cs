// Stand-in for the device maker's older engine client, which cannot be had: a state payload.
namespace Tobii.EyeX.Model
{
    /// <summary>
    /// A payload for a state write, in the older client's terms; the engine stores it like the interaction
    /// engine client's bags (named properties whose values are plain values or further bags).
    /// </summary>
    public class PropertyBag : Tobii.Interaction.Model.PropertyBag
    {
        internal PropertyBag(PropertyBagType type)
            : base(Tobii.Interaction.Model.PropertyBagType.Object)
        {
        }
    }
}
