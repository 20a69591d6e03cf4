// Stand-in for the device maker's older engine client, which cannot be had: the engine context.
namespace Tobii.EyeX.Model
{
    using System;
    using Tobii.EyeX.Client;

    /// <summary>
    /// The older client's view of the engine. It is the interaction engine client's context (the same engine:
    /// states are read and written there), with connection changes and property bags in the older client's terms.
    /// </summary>
    public interface IContext : Tobii.Interaction.Model.IContext
    {
        new event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        PropertyBag CreatePropertyBag(PropertyBagType type);
    }
}
