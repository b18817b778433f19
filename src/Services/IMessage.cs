namespace ObmeDor.Services
{
    /// <summary>
    /// A short toast; the platform head implements it.
    /// </summary>
    public interface IMessage
    {
        void ShortAlert(string message);
    }

    /// <summary>
    /// Closes the app; the platform head implements it.
    /// </summary>
    public interface ICloseApplication
    {
        void closeApplication();
    }
}
