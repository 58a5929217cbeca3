namespace Torrelia.License.Interfaces
{
    /// <summary>
    /// Marker of what the licence server answers.
    /// </summary>
    internal interface IResponse
    {
    }

    /// <summary>
    /// Marker of what is posted to the licence server.
    /// </summary>
    internal interface IRequest
    {
    }
}
