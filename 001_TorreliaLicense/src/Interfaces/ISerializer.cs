namespace Torrelia.License.Interfaces
{
    /// <summary>
    /// JSON conversion contract used inside the SDK.
    /// </summary>
    internal interface ISerializer
    {
        /// <summary>
        /// Deserialize a json string
        /// </summary>
        /// <returns>Return default(T) => A defualt instance, mostly null</returns>
        T Deserialize<T>(string content);

        /// <summary>
        /// Serialize an object to json
        /// </summary>
        /// <param name="obj">object</param>
        /// <returns>string</returns>
        string Serialize(object obj);
    }
}
