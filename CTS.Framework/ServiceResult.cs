namespace CTS.Framework
{
    /// <summary>
    /// The outcome of a service call, such as one file's import.
    /// </summary>
    public class ServiceResult
    {
        public bool Successful { get; set; }
    }
}
