namespace Torrelia.License.SDK.Interfaces
{
    /// <summary>
    /// Marker of the types that ReflectionHandler finds and creates.
    /// </summary>
    internal interface IReflection
    {
    }
}
