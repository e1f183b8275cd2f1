namespace DotNetUtils
{
    /// <summary>
    /// Turns an answer's text into the object a caller wants, in place of the default JSON reading.
    /// </summary>
    public delegate object CustomResponseDeserializer(string content);
}
